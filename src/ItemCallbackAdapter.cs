/*
 * Stands in for an item callback that is looked up lazily by scheme element in a ProcessingItems
 * registry. Each access goes through InnerCallback, which caches the found callback and looks it
 * up again whenever the registry's ChangeTick has advanced. Single values are forwarded; the array
 * form of OnData always throws NotSupportedException.
 */
namespace MasterOpc.Processing
{
	using AlvaVio.MasterOpc.Common;
	using MasterOpc.Configurator;
	using AlvaVio.OPC;


	public class ItemCallbackAdapter : IItemCallback
	{
		public ItemCallbackAdapter(ProcessingItems procItems, ISchemeElement key)
		{
			this.procItems = procItems;
			this.key = key;
		}

		private ProcessingItems procItems;
		private ISchemeElement key;
		private IItemCallback _innerCallback;
		public virtual IItemCallback InnerCallback
		{
			get 
			{
				// Refresh rule: the stored tick starts at 0, so a registry tick of 3 triggers a
				// lookup, stores 3, and later calls reuse the cached callback until the registry
				// reports 4 or more.
				if (_innerCallback == null || procItems.ChangeTick > procItemsChangeTick) 
				{
					procItemsChangeTick = procItems.ChangeTick;
					_innerCallback = procItems.Find(key).ItemCallback;
				}
				return _innerCallback; 
			}
		}

		private long procItemsChangeTick;
		

		#region IItemCallback Members
		public System.TimeSpan SubscribePeriod
		{
			get { return this.InnerCallback.SubscribePeriod; }
		}

		public void OnData(OpcValue value)
		{
			this.InnerCallback.OnData(value);
		}

		void IItemCallback.OnData(OpcValue[] values)
		{
			throw new System.NotSupportedException("IItemCallback.OnData(values) больше не поддерживается, используется интерфейс IHistoricRuntimeElement");
		}
		#endregion
	}

}
