/*
 * Holds the id of the last logger message viewed, which starts at -1 until it is set.
 */
using DarkGray.OpcServer;

namespace MasterOpc.Processing
{
	public class LoggerViewerState : ILoggerViewerState
	{
		public LoggerViewerState()
		{
		}
		long _viewedMessageLastId = -1;
		public long ViewedMessageLastId 
		{
			get { return _viewedMessageLastId; }
			set { _viewedMessageLastId = value;}
		}
	}
}
