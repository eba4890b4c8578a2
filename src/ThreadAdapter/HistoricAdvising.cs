/*
 * Wraps a historic subscription so that Cancel is posted to the driver's thread through the driver
 * proxy, without waiting for the driver to finish.
 */
using ALVAVIOSystem.Library.Functors;
using MetaTech.Library;
using MasterOpc.Engine;
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing.ThreadAdapter
{
	public class HistoricAdvising : IHistoricAdvising
	{
		private IProxy driverProxy;
		private IHistoricAdvising advising;

		public HistoricAdvising(IThreadContext context, IHistoricAdvising advising)
		{
			driverProxy = context.DriverProxy;
			this.advising = advising;
		}

		public void Cancel()
		{
			driverProxy.AsyncInvoke(new ExecuteFunctor(advising.Cancel));
		}

	}
}
