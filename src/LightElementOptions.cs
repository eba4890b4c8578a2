using System;
using MetaTech.Library;
using AlvaVio.MasterOpc.Common;


namespace MasterOpc.Processing
{
	///<summary>Заглушка, 
	///чтоб можно было получить KIND для метода <see cref="IDriverElement.AddChild(IElementOptions options, IItemCallback callback)"/>, 
	///когда используется только сервис генерирования и не нужна привязка к переменным системы</summary>
	public class LightElementOptions : IElementOptions, IElementContext
	{
		///<copyof>IElementOptions.Context</copyof>
		public IElementContext Context
		{
			// The object serves as its own context so that it needs no separate context object.
			get { return this; }
		}


		/// <summary>
		/// Shared empty collections: every instance returns the same objects, with no references
		/// and no properties.
		/// </summary>
		private static IDriverElementCollection EmptyDriverElements = new DriverElementCollection(Array<object>.Empty);
		///<summary>Ссылки на другие элементы драйвера</summary>
		public IDriverElementCollection References
		{
			get { return EmptyDriverElements; }
		}


		string _Kind;
		///<summary>Вид этого элемента, например Channel/Device/Item</summary>
		public string Kind
		{
			get { return _Kind; }
		}



		public LightElementOptions(string kind)
		{
			_Kind = kind;
		}


		private static AlvaVio.MasterOpc.Common.IPropertyCollection EmptyPropertyCollection = new MasterOpc.Configurator.PropertyCollectionAdapter(Array<AlvaVio.MasterOpc.Common.IProperty>.Empty);
		///<summary>Свойства элемента драйвера</summary>
		public AlvaVio.MasterOpc.Common.IPropertyCollection Properties
		{
			get { return EmptyPropertyCollection; }
		}
		



		#region IElementContext
		///<summary>ID конфигурации, содержащей данный элемент. <see cref="IElementContext"/></summary>
		public string ConfigurationId
		{
			// A fixed placeholder string; it does not identify any configuration.
			get { return "TODO"; }
		}

		///<summary>Название конфигурации, содержащей данный элемент. <see cref="IElementContext"/></summary>
		public string ConfigurationName
		{
			get { return "TODO"; }
		}
		#endregion
	}
}
