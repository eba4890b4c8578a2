/*
 * Routes runtime element calls to the driver's thread through the driver proxy. Every call is
 * posted without waiting, so the callers get their results only through the answer objects.
 */
using ALVAVIOSystem.Library.Functors;
using MetaTech.Library;
using MasterOpc.Engine;
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing.ThreadAdapter
{
	public class ThreadRuntimeElement : IRuntimeElement
	{
		private IThreadContext context;
		private IProxy driverProxy;
		private IRuntimeElement element;

		public ThreadRuntimeElement(IThreadContext context, IRuntimeElement element)
		{
			this.context = context;
			driverProxy = context.DriverProxy;
			this.element = element;
		}

		public void OnChange()
		{
			driverProxy.AsyncInvoke(new ExecuteFunctor(element.OnChange));
		}

		/// <summary>
		/// The answer object is wrapped with the same context before being handed to the element,
		/// so the reply passes back through a thread adapter too.
		/// </summary>
		public void Write(object value, IWriteAnswer writing)
		{
			driverProxy.AsyncInvoke(new WriteHandler(element.Write), value, new ThreadWriteAnswer(context, writing));
		}

		public void Read(IReadAnswer reading)
		{
			driverProxy.AsyncInvoke(new ReadHandler(element.Read), new ThreadReadAnswer(context, reading));
		}

		private delegate void WriteHandler(object value, IWriteAnswer writing);
		private delegate void ReadHandler(IReadAnswer reading);

	}
}
