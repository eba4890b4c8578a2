/*
 * Passes the write result on to the wrapped answer by handing an OnWrite delegate and the error
 * code to the toolkit proxy's AsyncInvoke.
 */
namespace MasterOpc.Processing.ThreadAdapter
{
	using AlvaVio.MasterOpc.Common;
	using AlvaVio.OPC;
	using IProxy = global::IProxy;

	public class ThreadWriteAnswer : IWriteAnswer
	{
		private delegate void OnWriteHandler(int error);
		private IProxy toolkitProxy;
		private IWriteAnswer answer;
		public ThreadWriteAnswer(IThreadContext context, IWriteAnswer answer)
		{
			this.toolkitProxy = context.ToolkitProxy;
			this.answer = answer;
		}
		public void OnWrite(int error)
		{
			toolkitProxy.AsyncInvoke(new OnWriteHandler(answer.OnWrite), new object[]{error});
		}
	}
}
