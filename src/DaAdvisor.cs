/*
 * Pushes the value in a shared data cache to one OPC item on a timer: each OnTick sends the cached
 * value once the item's subscribe period has passed and the value has changed.
 */
using System;
using DarkGray.OpcServer;
using AlvaVio.OPC;

namespace MasterOpc.Processing
{
	public class DaAdvisor : IAdvisor
	{
		private IDataCache cache;
		private IOpcItem item;
		private OpcValue lastValue;
		private DateTime lastOnData = DateTime.MinValue;
		
		public DaAdvisor (IDataCache cache, IOpcItem item)
		{
			this.cache = cache;
			this.item = item;
		}

		public IOpcItem Item { get {return item;} }
		
		public void OnTick()
		{
			if ((DateTime.UtcNow - lastOnData) >= UpdateInterval)
			{
				OpcValue value = cache.Value;
				// lastOnData moves only when a value is sent, so an unchanged or null value is
				// checked again on every tick.
				if ((value != null) && (value != lastValue))
				{
					item.OnData (value);
					lastOnData = DateTime.UtcNow;
					lastValue = value;
				}
			}
		}

		public TimeSpan UpdateInterval
		{
			get
			{
				return item.SubscribePeriod;
			}
		}
	}
}
