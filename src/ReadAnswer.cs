using System;
using System.Collections;

using AlvaVio.MasterOpc.Common;
using DarkGray.Opc.Hard;
using AlvaVio.OPC;
using SoftTech.Diagnostics;

namespace MasterOpc.Processing
{
	public class DoubleReadingException : Exception
	{
		public DoubleReadingException() : base("Поддерживается только одна операция чтения")
		{
		}
	}

	// является обберткой для IHdaReading, интерфейса, который предоставляет движок
	// к интерфейсу IHistorianReadAnseawer, используемому драйвером
	// обертка используется основными классами для драйвера исторических тегов, а
	// изнутри (движка) можно использовать IHdaReading
	public class ReadAnswerAdapter : IHistorianReadAnswer
	{
		public ReadAnswerAdapter(IHdaReading hdareading)
		{
			this._hdaReading = hdareading;
		}
		private IHdaReading _hdaReading;
		public IHdaReading hdaReading
		{
			get 
			{
				// After Dispose the reading is swapped for a dummy, so answers arriving late are
				// only traced, not delivered twice.
				if (_hdaReading == null) _hdaReading = new DummyReading();
				return _hdaReading;
			}
		}

		#region IHistorianReadAnseawer Members

		public void Cancel()
		{
			// Cancel reports E_ABORT with no values, then detaches.
			hdaReading.OnRead(null, ResultHlp.E_ABORT);
			Dispose();
		}

		ArrayList values = new ArrayList();
		
		public void OnRead(OpcValue[] values)
		{
			if (values != null) this.values.AddRange(values);
			// Delivers the chunks gathered so far plus this one in a single call, then detaches.
			hdaReading.OnRead(OpcHdaValuesHlp.OpcValuesToHdaValues(this.values), 0);
			
			Dispose();
		}

		public void OnRead(OpcValue[] values, bool isInsufficient)
		{
			// Partial chunks are only buffered; the final chunk triggers delivery of everything.
			if (! isInsufficient)
			{
				OnRead(values);
				return;
			}
			if (values != null) this.values.AddRange(values);
		}

		public void OnRead(int error)
		{
			hdaReading.OnRead(null, error);
			Dispose();
		}
		#endregion
		
		void Dispose()
		{
			_hdaReading = null;
		}
	}

	// обертка для контроля количесва вызовов OnRead
	// (он должен быть один на Read и много на Advise)
	//  используется драйверным слоем
	public class AdviseAnswerAdapter : IHistoricAdviseAnswer
	{
		IHdaReading hdaReading;
		
		public AdviseAnswerAdapter(IHdaReading hdareading)
		{
			this.hdaReading = hdareading;
		}
		#region IHistorianReadAnseawer Members

		public void Cancel()
		{
			hdaReading.OnRead(null, ResultHlp.E_ABORT);
			Dispose();
		}

		public void OnRead(OpcValue[] values)
		{
			// For a subscription, each chunk is delivered at once and the adapter stays attached;
			// a null chunk is ignored.
			if (values != null)
				hdaReading.OnRead(OpcHdaValuesHlp.OpcValuesToHdaValues(values), 0);
		}

		public void OnRead(int error)
		{
			hdaReading.OnRead(null, error);
		}
		#endregion
		
		void Dispose()
		{
		}	
	}

	/// <summary>
	/// Пустой объект, чтобы не писать постоянно if (x != null)
	/// </summary>
	public class DummyReading : IHdaReading
	{
		#region IHdaReading Members
		public void OnRead(OpcHdaValues values, int result)
		{
			TraceHlp.WriteArgs();
		}
		#endregion
	}

}
