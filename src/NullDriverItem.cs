using System;
using AlvaVio.MasterOpc.Common;
using Alvavio.Opc;

namespace MasterOpc.Processing
{
	/// <summary>
	/// Placeholder adapter for elements with no driver binding. It answers every request at once
	/// with the same failure code and no data. Advise returns null.
	/// </summary>
	public class NullDriverItem : IDriverItemAdapter
	{
		#region IDriverItemAdapter Members

		public void Read(DateTime startTime, DateTime endTime, IHistorianReadAnswer reading)
		{
			reading.OnRead(unchecked((int)0x80004004));
		}

		public void ReadProcessed(DateTime startTime, DateTime endTime, TimeSpan resampleInterval, Aggregate aggregate, IHistorianReadAnswer reading)
		{
			reading.OnRead(unchecked((int)0x80004004));
		}

		public IHistoricAdvising Advise(DateTime startTime, IHistoricAdviseAnswer reading)
		{
			reading.OnRead(unchecked((int)0x80004004));
			return null;
		}

		public void Read(IReadAnswer reading)
		{
			reading.OnRead(unchecked((int)0x80004004));
		}

		public void Write(object value, IWriteAnswer writing)
		{
			writing.OnWrite(unchecked((int)0x80004004));
		}

        public void OnChange()
        {
        }

		#endregion
	}
}
