/*
 * Abstract base for advisors that keeps the history cache, the update interval reported through
 * IAdvisor, and the last data time, which starts at startTime; subclasses implement OnTick.
 */
using System;
using AlvaVio.OPC;

namespace MasterOpc.Processing
{
	public abstract class DataAdvisor : IAdvisor
	{
		public abstract void OnTick();
		protected TimeSpan updateInterval;
		protected DateTime lastOnData;

		public IHistoryDataCache cash = null;
		public DataAdvisor(IHistoryDataCache cash, TimeSpan updateInterval, DateTime startTime)
		{
			this.cash = cash;
			this.updateInterval = updateInterval;
			this.lastOnData = startTime;
		}

		#region IAdvisor Members

		public TimeSpan UpdateInterval
		{
			get { return updateInterval; } 
		}

		#endregion
	}

}
