/*
 * Adapter used when no driver item exists for an element. Every request is answered at once with
 * ResultHlp.E_ABORT through its callback, and OnChange does nothing.
 */
using System;
using AlvaVio.MasterOpc.Common;
using Alvavio.Opc;
using AlvaVio.OPC;

namespace MasterOpc.Processing
{
	public class NullDriverItem : IDriverItemAdapter
	{
		#region IDriverItemAdapter Members

		public void Read(DateTime startTime, DateTime endTime, IHistorianReadAnswer reading)
		{
			reading.OnRead(ResultHlp.E_ABORT);
		}

		public void ReadProcessed(DateTime startTime, DateTime endTime, TimeSpan resampleInterval, Aggregate aggregate, IHistorianReadAnswer reading)
		{
			reading.OnRead(ResultHlp.E_ABORT);
		}

		/// <summary>
		/// After answering it returns null, which HdaProcessingItem.Unadvise ignores.
		/// </summary>
		public IHistoricAdvising Advise(DateTime startTime, IHistoricAdviseAnswer reading)
		{
			reading.OnRead(ResultHlp.E_ABORT);
			return null;
		}

		public void Read(IReadAnswer reading)
		{
			reading.OnRead(ResultHlp.E_ABORT);
		}

		public void Write(object value, IWriteAnswer writing)
		{
			writing.OnWrite(ResultHlp.E_ABORT);
		}

        public void OnChange()
        {
        }

		#endregion
	}
}
