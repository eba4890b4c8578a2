using System;
using System.Collections;

using AlvaVio.MasterOpc.Common;
using AlvaVio.OPC;

namespace MasterOpc.Processing.ThreadAdapter
{
	// потоковая обертка коллекции свойств на основе ReadOnlyCollectionBase, чтобы 
	// клиент драйвера мог вызывать только определенне методы
	public class ThreadPropertyCollection : System.Collections.ReadOnlyCollectionBase, IPropertyCollection
	{
		protected ThreadPropertyCollection()
		{
		}

		/// <summary>
		/// Each property is wrapped one by one; the list is fixed after this and is exposed
		/// read-only.
		/// </summary>
		public static ThreadPropertyCollection From(IPropertyCollection properties)
		{
			ThreadPropertyCollection collection = new ThreadPropertyCollection();
			foreach (IProperty prop in properties)
				// оборачивается само свойство, так что методы потоковые и защищены
			{
				collection.InnerList.Add(ThreadProperty.From(prop));
			}
			return collection;
		}

		public IProperty this[string name]
		{
			get	
			{
				IProperty prop = Find(name);
				if (prop != null) return prop;
				// Unlike Find, which returns null, the indexer throws when no property has the
				// name.
				throw new Exception(string.Format("Свойство '{0}' не найдено", name));
			}
		}
		IProperty IPropertyCollection.this[int index]
		{
			get { return (IProperty)InnerList[index]; }
		}
		public IProperty Find(string name)
		{
			foreach (IProperty property in this)
				if (property.Name == name) return property;
			return null;
		}
	}
}
