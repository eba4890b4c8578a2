/*
 * Keeps one HdaProcessingItem per scheme element in a Hashtable and stamps ChangeTick on every
 * AddOrFind and RemoveItem. HdaProcessingItem.Unregister calls RemoveItem once its client count
 * drops below one, so AddOrFind and Unregister pair up.
 */
using System.Collections;
using DarkGray.Win32;
using MasterOpc.Configurator;

namespace MasterOpc.Processing
{
	public class ProcessingItems : IEnumerable
	{
		public ProcessingItems(Processing processing)
		{
			this.processing = processing;
		}

		Processing processing;

		Hashtable items = new Hashtable();

		/// <summary>
		/// Every call counts a client on the item, new or existing, and moves ChangeTick even when
		/// nothing was added.
		/// </summary>
		public HdaProcessingItem AddOrFind(ISchemeElement element)
		{
			if (false == items.ContainsKey(element))
			{
				items[element] = new HdaProcessingItem(processing, element);
			}
			UpdateTick();
			
			HdaProcessingItem processingItem = (HdaProcessingItem)items[element];
			processingItem.AddOpcClient();
			return processingItem;
		}

		/// <summary>
		/// Unknown elements get a new NullProcessingItem, never null.
		/// </summary>
		public ICallbacker Find(object element)
		{
			if (false == items.ContainsKey(element))
			{
				return new NullProcessingItem();
			}
			return (ICallbacker)items[element];
		}

		long _changeTick;

		public long ChangeTick
		{
			get { return _changeTick; }
		}

		private void UpdateTick()
		{
			_changeTick = HighPerformanceTimer.Now;
		}

		public void RemoveItem(object key)
		{
			items.Remove(key);
			UpdateTick();
		}

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			return items.Values.GetEnumerator();
		}

		#endregion
	}
}
