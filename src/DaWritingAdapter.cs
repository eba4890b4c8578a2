using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing
{
	/// <summary>
	/// Hands the driver's write result to the toolkit's IWriting.
	/// </summary>
	public class DaWritingAdapter : IWriteAnswer
	{
		private DarkGray.OpcServer.IWriting writing;

		public DaWritingAdapter(DarkGray.OpcServer.IWriting writing)
		{
			this.writing = writing;
		}

		public void OnWrite(int error)
		{
			writing.OnWrite(error);
		}
	}
}
