/*
 * Forwards current-value calls to a runtime element and historic calls to its historic
 * counterpart. When the needed element is null, the answer callback gets E_ABORT, or a
 * BadNotConnected value for plain reads.
 */
using System;
using AlvaVio.MasterOpc.Common;
using AlvaVio.OPC;

namespace MasterOpc.Processing
{
	public class DriverItemAdapter : IDriverItemAdapter
	{
		/// <summary>
		/// The standard COM HRESULT for an aborted operation, cast to int without overflow
		/// checking.
		/// </summary>
		private const int E_ABORT = unchecked((int)0x80004004);

		private IRuntimeElement item;
		private IHistoricRuntimeElement historicItem;
		
		public DriverItemAdapter (IRuntimeElement item, IHistoricRuntimeElement historicItem)
		{
			this.item = item;
			this.historicItem = historicItem;
		}

		public void Read (DateTime startTime, DateTime endTime, IHistorianReadAnswer reading)
		{
			if (historicItem != null)
				historicItem.Read ( startTime,  endTime, reading);
			else
				reading.OnRead (E_ABORT);
		}
		
		public IHistoricAdvising Advise (DateTime startTime, IHistoricAdviseAnswer reading)
		{
			if (historicItem != null)
				return historicItem.Advise (startTime, reading);
			else
			{
				// The failure goes to the callback and null is also returned, so callers must
				// handle a null advising handle.
				reading.OnRead(E_ABORT);
				return null;
			}
		}
		public void OnChange ()
		{
			if (item != null)
				item.OnChange ();
		}
	
		#region IDriverItemAdapter Members

		/// <summary>
		/// Explicit implementation: this Read can be called only through an IDriverItemAdapter
		/// reference.
		/// </summary>
		void IDriverItemAdapter.Read (AlvaVio.MasterOpc.Common.IReadAnswer reading)
		{
			if (item != null)
				item.Read (reading);
			else
				reading.OnRead (new AlvaVio.OPC.OpcValue(OpcQuality.BadNotConnected));
		}

        #endregion

        #region IDriverItemAdapter Members

        public void Write(object value, IWriteAnswer writing)
        {
            if (item != null)
                item.Write(value, writing);
            else
                writing.OnWrite(E_ABORT);
        }

        #endregion
    }
}
