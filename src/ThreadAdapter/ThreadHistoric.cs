using System;
using MetaTech.Library;
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing.ThreadAdapter
{
	public class ThreadHistoricAdviseAnswer : IHistoricAdviseAnswer
	{
		private IProxy toolkitProxy;
		IHistoricAdviseAnswer answer;
		
		public ThreadHistoricAdviseAnswer(IThreadContext context, IHistoricAdviseAnswer answer)
		{
			toolkitProxy = context.ToolkitProxy;
			this.answer = answer;
		}
		
		public void OnRead(AlvaVio.OPC.OpcValue[] values)
		{
			// The answer from the driver is handed back to the toolkit's thread without waiting.
			// The array is wrapped in an argument list of its own, so it travels as the one
			// argument (a bare cast to object[] would spread it over the params).
			toolkitProxy.AsyncInvoke(new OnReadHandler(answer.OnRead), new object[]{values});
		}

		public void OnRead(int error)
		{
			// The error code is passed to the toolkit's thread in the same way, without waiting.
			toolkitProxy.AsyncInvoke(new OnReadErrorHandler(answer.OnRead), error);
		}

		private delegate void OnReadHandler(AlvaVio.OPC.OpcValue[] values);
		private delegate void OnReadErrorHandler(int error);

	}

	public class HistoricRuntimeElement : IHistoricRuntimeElement
	{
		private IThreadContext context;
		private IProxy driverProxy;
		private IHistoricRuntimeElement element;
		

		public HistoricRuntimeElement(IThreadContext context, IHistoricRuntimeElement element)
		{
			this.context = context;
			driverProxy = context.DriverProxy;
			this.element = element;
		}
		

		public IHistoricAdvising Advise(DateTime startTime, IHistoricAdviseAnswer answer)
		{
			// Advise runs synchronously on the driver's thread; both the returned subscription and
			// the callbacks are wrapped so later calls cross threads again.
			return new HistoricAdvising(context, (IHistoricAdvising)driverProxy.Invoke(new AdviseHandler(element.Advise), startTime, new ThreadHistoricAdviseAnswer(context, answer)));
		}

		public void Read(DateTime startTime, DateTime endTime, IHistorianReadAnswer answer)
		{
			// Reading is queued to the driver's thread; the result comes back through the wrapped
			// answer.
			driverProxy.AsyncInvoke(new ReadHandler(element.Read), startTime, endTime, new ThreadHistorianReadAnswer(context, answer));
		}

		private delegate IHistoricAdvising AdviseHandler(DateTime startTime, IHistoricAdviseAnswer answer);
		private delegate void ReadHandler(DateTime startTime, DateTime endTime, IHistorianReadAnswer answer);

	}
}
