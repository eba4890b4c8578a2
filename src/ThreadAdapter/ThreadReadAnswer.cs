/*
 * Passes each read result, a value or an error code, to the wrapped answer on the toolkit proxy's
 * thread and returns at once.
 */
namespace MasterOpc.Processing.ThreadAdapter
{
	using AlvaVio.MasterOpc.Common;
	using AlvaVio.OPC;
	using IProxy = global::IProxy;

	/// <summary>
	/// Runs the read answer on the toolkit proxy's thread without waiting for it.
	/// </summary>
	public class ThreadReadAnswer : IReadAnswer
	{
		/// <summary>
		/// One delegate type per OnRead overload, so each method group binds to the intended
		/// overload.
		/// </summary>
		private delegate void OnReadValueHandler(OpcValue value);
		private delegate void OnReadErrorHandler(int error);
		private IProxy toolkitProxy;
		private IReadAnswer answer;
		public ThreadReadAnswer(IThreadContext context, IReadAnswer answer)
		{
			this.toolkitProxy = context.ToolkitProxy;
			this.answer = answer;
		}
		public void OnRead(OpcValue value)
		{
			toolkitProxy.AsyncInvoke(new OnReadValueHandler(answer.OnRead), new object[]{value});
		}
		public void OnRead(int error)
		{
			toolkitProxy.AsyncInvoke(new OnReadErrorHandler(answer.OnRead), new object[]{error});
		}
	}
}
