/*
 * Passes each historian read answer on to the wrapped answer through the toolkit proxy taken from
 * the thread context at construction, calling AsyncInvoke with the call's arguments.
 */
namespace MasterOpc.Processing.ThreadAdapter
{
	using AlvaVio.MasterOpc.Common;
	using AlvaVio.OPC;
	using IProxy = global::IProxy;

	public class ThreadHistorianReadAnswer : IHistorianReadAnswer
	{
		/// <summary>
		/// There is one delegate type per overload, so each method group conversion binds the
		/// matching OnRead overload of the wrapped answer.
		/// </summary>
		private delegate void OnReadHandler(OpcValue[] values, bool isInsufficient);
		private delegate void OnReadValuesHandler(OpcValue[] values);
		private delegate void OnReadErrorHandler(int error);
		private IProxy toolkitProxy;
		private IHistorianReadAnswer answer;
		public ThreadHistorianReadAnswer(IThreadContext context, IHistorianReadAnswer answer)
		{
			this.toolkitProxy = context.ToolkitProxy;
			this.answer = answer;
		}
		public void OnRead(OpcValue[] values, bool isInsufficient)
		{
			toolkitProxy.AsyncInvoke(new OnReadHandler(answer.OnRead), new object[]{values, isInsufficient});
		}
		public void OnRead(OpcValue[] values)
		{
			toolkitProxy.AsyncInvoke(new OnReadValuesHandler(answer.OnRead), new object[]{values});
		}
		public void OnRead(int error)
		{
			toolkitProxy.AsyncInvoke(new OnReadErrorHandler(answer.OnRead), new object[]{error});
		}
	}
}
