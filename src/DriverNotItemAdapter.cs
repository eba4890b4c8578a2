/*
 * Adapter with no element behind it: every read, advise and write answers E_ABORT at once, Advise
 * returns null, and OnChange does nothing.
 */
using System;
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing
{
	public class DriverNotItemAdapter : IDriverItemAdapter
	{
		private const int E_ABORT = unchecked((int)0x80004004);

		public void Read (DateTime startTime, DateTime endTime, IHistorianReadAnswer reading)
		{
			reading.OnRead (E_ABORT);
		}

		public void Read (IReadAnswer reading)
		{
			reading.OnRead (E_ABORT);
		}
		
		public IHistoricAdvising Advise (DateTime startTime, IHistoricAdviseAnswer reading)
		{
			reading.OnRead (E_ABORT);
			return null;
		}

		public void Write (object value, IWriteAnswer writing)
		{
			writing.OnWrite (E_ABORT);
		}

		public void OnChange ()
		{}
	}
}
