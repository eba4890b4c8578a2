/*
 * Presents a scheme element to a driver as its options and, through Context returning the same
 * object, as its configuration context. Kind, name and id are read from the element on each call.
 * The property collection is wrapped once on first use, and the references are the collection
 * given at construction.
 */
using MasterOpc.Configurator;

using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing
{
	public class OptionsAdapter : IElementOptions, IElementContext
	{
		protected ISchemeElement element;
		
		public OptionsAdapter(ISchemeElement element, IDriverElementCollection references) 
		{
			this._references = references;
			this.element =  element;
		}

		private IPropertyCollection _properties;
		public IPropertyCollection Properties
		{
			get 
			{
				// The adapter is built on first access and reused on every later call.
				if (_properties == null)
					_properties = new PropertyCollectionAdapter(element.Data.Properties);
				return _properties; 
			}
		}

		#region IElementOptions Members

		public string Kind
		{
			get { return element.Data.Kind; }
		}

		private IDriverElementCollection _references;
		public IDriverElementCollection References
		{
			get { return _references; }
		}

		// контекст конфигурирования имеет смысл закладывать в элемент, а не в опции.
		public IElementContext Context
		{
			get 
			{
				// Options and context are the same object, so a context request hands back this
				// adapter.
				return this;
			}
		}

		#endregion

		#region IElementContext Members
		public string ConfigurationName
		{
			get { return element.TreeElement.NameInTree; }
		}
		public string ConfigurationId
		{
			get { return element.Data.Id; }
		}
		#endregion
	}

}
