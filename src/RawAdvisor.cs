using System;
using DarkGray.Opc.Hard;
using ALVAVIOSystem.Library;

namespace MasterOpc.Processing
{
	/// <summary>
	/// Pushes cached history values to the reader once the initial explicit read has finished.
	/// </summary>
	public class RawAdvisor : DataAdvisor
	{
		private IHdaReading reading;
		public RawAdvisor(IHistoryDataCache cash, IHdaReading reading, TimeSpan updateInterval, DateTime startTime) : base (cash, updateInterval, startTime)
		{
			this.reading = reading;
		}

		public override void OnTick()
		{
			if (! ExplicitReading.IsComplete)
				return;
			// Sends values from the last delivered time up to now; lastOnData moves just past the
			// newest timestamp sent.
			if (DateTime.UtcNow - lastOnData > updateInterval)
			{
				OpcHdaValues values = cash.FindValues (lastOnData, DateTime.UtcNow);
				if (values != null)
				{
					reading.OnRead (values, 0);
					if ((values.TimeStamps != null)&& (values.TimeStamps.Length > 0))
					{
						// The range is inclusive, so the next one starts one tick after the last
						// value sent, which is then not sent again.
						DateTime last = (DateTime)ArrayHlp.LastElement (values.TimeStamps);
						lastOnData = last.AddTicks(1);
					}
				}
			}
		}
		
		/// <summary>
		/// Answer object for the first explicit read; it marks completion so ticks may start
		/// pushing.
		/// </summary>
		public class TExplicitReading : IHdaReading
		{
			RawAdvisor rawAdvisor;
			public bool IsComplete;
			public TExplicitReading (RawAdvisor rawAdvisor)
			{
				this.rawAdvisor = rawAdvisor;
			}

			public void OnRead(OpcHdaValues values, int result)
			{
				IsComplete = true;
				rawAdvisor.reading.OnRead (values, result);
			}
		}
		
		TExplicitReading _ExplicitReading;
		public TExplicitReading ExplicitReading
		{
			get 
			{
				if (_ExplicitReading== null)
					_ExplicitReading = new TExplicitReading (this);
				return _ExplicitReading; 
			}
		}
	}
}
