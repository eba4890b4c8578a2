/*
 * Passes one DA read result on to an IReading and then drops the reference, so a second answer on
 * the same adapter throws DoubleReadingException.
 */
using DarkGray.OpcServer;
using AlvaVio.OPC;
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing
{
	public class DaReadAnswerAdapter : IReadAnswer
	{
		private IReading reading;

		public DaReadAnswerAdapter (IReading reading)
		{
			this.reading = reading;
		}

		public void OnRead (OpcValue value)
		{
			if (reading == null)
				throw new DoubleReadingException();
			reading.OnRead (value);
			Dispose();
		}

		public void OnRead (int error)
		{
			if (reading == null)
				throw new DoubleReadingException();
			// The error code is not passed on; any error becomes a BadOutOfService value.
			reading.OnRead (new OpcValue (OpcQuality.BadOutOfService));
			Dispose();
		}

		private void Dispose ()
		{
			reading = null;
		}
	}
}
