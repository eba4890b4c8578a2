/*
 * Keeps two bounded in-memory journals, one of text messages and one of exchange frames, and also
 * appends each entry to messages.log or frames.log through its own writer. Every entry gets the
 * next number from a per-list counter and a UTC timestamp, so each list stays in ascending Id
 * order. Readers poll with the last Id or time they have seen and get only newer entries back. All
 * mutable state is guarded by a lock on the logger instance. Frames are recorded only while
 * IsLoggingFrames is true, while messages are always recorded.
 */
using System;
using System.Collections;
using MetaTech.Library;
using AlvaVio.MasterOpc.Common;
using ALVAVIOSystem.Library;
using ALVAVIOSystem.Library.Logging;
using DarkGray.OpcServer;

namespace MasterOpc.Processing
{
	///<summary>
	///	Журнал сообщений и кадров обмена. Хранит последние записи в памяти и дублирует их в файлы
	///</summary>
	public class Logger : ILogging, DarkGray.OpcServer.ILogger
	{
		/// <summary>
		/// Used only to read Config.IsEnableLogging, so the logger needs a core whose Config is
		/// available by the time logging is queried.
		/// </summary>
		private Core core;
		private bool _isLoggingFrames;
		/// <summary>
		/// Set once IsLoggingFrames is assigned; until then the frame switch follows the
		/// configuration.
		/// </summary>
		private bool _isLoggingFramesSet;

		private MessagesToFileWriter WriterToFile = new MessagesToFileWriter("messages.log", MessagesToFileWriter.AssemblyDir);
		private MessagesToFileWriter WriterFramesToFile = new MessagesToFileWriter("frames.log", MessagesToFileWriter.AssemblyDir);

		/// <summary>
		/// Trimming bounds: when a list grows past its maximum it is cut back to its minimum. With
		/// 300 and 200, adding the 301st entry removes the 101 oldest, leaving 200.
		/// </summary>
		private int _messagesMinimum = 200;
		private int _messagesMaximum = 300;
		private int _framesMinimum = 200;
		private int _framesMaximum = 300;

		private ArrayList _messages = new ArrayList();
		/// <summary>
		/// Starts at -1 so the first entry gets Id 0; while the list is empty the last-Id
		/// properties report -1.
		/// </summary>
		private long _messagesCounter = -1L;
		private ArrayList _frames = new ArrayList();
		private long _framesCounter = -1L;


		public Logger(Core core)
		{
			this.core = core;
		}


		public void AddFrame(byte[] frame, AlvaVio.MasterOpc.Common.FrameKind kind, string description)
		{
			lock(this)
			{
				// Skipped frames neither consume an Id nor reach the file.
				if(!IsLoggingFrames)
					return;

				LoggerFrame loggerFrame = new LoggerFrame(++_framesCounter, DateTime.UtcNow, (DarkGray.OpcServer.FrameKind)kind, frame, description);
				WriterFramesToFile.AddMessage(loggerFrame.FullString);
				_frames.Add(loggerFrame);

				// A maximum of 0 switches trimming off, so the list then grows without limit.
				if(_frames.Count > FramesMaximum && FramesMaximum > 0)
					_frames.RemoveRange(0, _frames.Count - FramesMinimum);
			}
		}


		/// <summary>
		/// Monitor locks are re-entrant, so taking the lock here and again inside the
		/// three-argument overload does not deadlock.
		/// </summary>
		public void AddFrame(byte[] frame, AlvaVio.MasterOpc.Common.FrameKind kind)
		{
			lock(this)
			{
				AddFrame(frame, kind, null);
			}
		}


		/// <summary>
		/// Not gated by IsEnableLogging; every message is numbered, stored and written to the file.
		/// </summary>
		public void AddMessage(string message)
		{
			lock(this)
			{
				LoggerMessage loggerMessage = new LoggerMessage(++_messagesCounter, DateTime.UtcNow, message);
				WriterToFile.AddMessage(loggerMessage.FullString);
				_messages.Add(loggerMessage);

				if(_messages.Count > MessagesMaximum && MessagesMaximum > 0)
					_messages.RemoveRange(0, _messages.Count - MessagesMinimum);
			}
		}


		public bool IsEnableLogging(object category)
		{
			// The category is ignored; logging is on only when both the build default and the
			// configuration allow it.
			return MasterOpc_BuildConfig_Defaults.IsEnableLogging && core.Config.IsEnableLogging;
		}


		///<summary>Время последнего добавленного сообщения</summary>
		public DateTime MessageAddedLastTick
		{
			get
			{
				lock(this)
				{
					// DateTime.MinValue signals an empty journal.
					if(_messages.Count == 0)
						return DateTime.MinValue;

					return ((LoggerMessage)ArrayHlp.LastElement(_messages)).Time;
				}
			}
		}


		///<summary>Время последнего добавленного кадра</summary>
		public DateTime FrameAddedLastTick
		{
			get
			{
				lock(this)
				{
					if(_frames.Count == 0)
						return DateTime.MinValue;

					return ((LoggerMessage)ArrayHlp.LastElement(_frames)).Time;
				}
			}
		}


		///<summary>Сообщения с идентификатором больше заданного</summary>
		public LoggerMessage[] GetNewMessages(long minId)
		{
			lock(this)
			{
				// A probe carrying only the Id, so the binary search can compare it with stored
				// entries by their Id property.
				LoggerMessage etalon = new LoggerMessage(minId, DateTime.MinValue, null);
				int index = SearchGreater(_messages, etalon);
				// When nothing is newer, index equals Count and an empty array is returned.
				int count = _messages.Count - index;
				ArrayList range = _messages.GetRange(index, count);
				return (LoggerMessage[])range.ToArray(typeof(LoggerMessage));
			}
		}


		///<summary>Сообщения, добавленные не раньше заданного времени</summary>
		public LoggerMessage[] GetNewMessages(DateTime minDate)
		{
			lock(this)
			{
				// -1 means every entry is older than minDate, so an empty array is returned.
				int index = SearchGreaterEqualMessages(minDate);
				if(index == -1)
					return Array<LoggerMessage>.Empty;

				int count = _messages.Count - index;
				ArrayList range = _messages.GetRange(index, count);
				return (LoggerMessage[])range.ToArray(typeof(LoggerMessage));
			}
		}


		///<summary>Кадры с идентификатором больше заданного</summary>
		public LoggerFrame[] GetNewFrames(long minId)
		{
			lock(this)
			{
				LoggerFrame etalon = new LoggerFrame(minId, DateTime.MinValue, DarkGray.OpcServer.FrameKind.Send, null, null);
				int index = SearchGreater(_frames, etalon);
				int count = _frames.Count - index;
				ArrayList range = _frames.GetRange(index, count);
				return (LoggerFrame[])range.ToArray(typeof(LoggerFrame));
			}
		}


		///<summary>Кадры, добавленные не раньше заданного времени</summary>
		public LoggerFrame[] GetNewFrames(DateTime minDate)
		{
			lock(this)
			{
				int index = SearchGreaterEqualFrames(minDate);
				if(index == -1)
					return Array<LoggerFrame>.Empty;

				int count = _frames.Count - index;
				ArrayList range = _frames.GetRange(index, count);
				return (LoggerFrame[])range.ToArray(typeof(LoggerFrame));
			}
		}


		public long MessageAddedLastId
		{
			get { lock(this) { return _messagesCounter; } }
		}


		public long FrameAddedLastId
		{
			get { lock(this) { return _framesCounter; } }
		}


		///<summary>До скольких сообщений обрезается список при достижении максимума</summary>
		public int MessagesMinimum
		{
			get { lock(this) { return _messagesMinimum; } }
			set
			{
				lock(this)
				{
					// Negative values are silently ignored and the previous limit stays.
					if(value >= 0)
						_messagesMinimum = value;
				}
			}
		}


		///<summary>Максимальное число хранимых сообщений</summary>
		public int MessagesMaximum
		{
			get { lock(this) { return _messagesMaximum; } }
			set
			{
				lock(this)
				{
					if(value >= 0)
						_messagesMaximum = value;
				}
			}
		}


		///<summary>До скольких кадров обрезается список при достижении максимума</summary>
		public int FramesMinimum
		{
			get { lock(this) { return _framesMinimum; } }
			set
			{
				lock(this)
				{
					if(value >= 0)
						_framesMinimum = value;
				}
			}
		}


		///<summary>Максимальное число хранимых кадров</summary>
		public int FramesMaximum
		{
			get { lock(this) { return _framesMaximum; } }
			set
			{
				lock(this)
				{
					if(value >= 0)
						_framesMaximum = value;
				}
			}
		}


		public void ClearFrames()
		{
			lock(this)
			{
				_frames.Clear();
				// After a clear, Ids restart at 0, so a reader still holding a higher Id gets
				// nothing until the counter passes it.
				_framesCounter = -1L;
			}
		}


		public void ClearMessages()
		{
			lock(this)
			{
				_messages.Clear();
				_messagesCounter = -1L;
			}
		}


		///<summary>Записывать ли кадры; пока не задано явно, берётся из конфигурации</summary>
		public bool IsLoggingFrames
		{
			get
			{
				lock(this)
				{
					// An explicit assignment overrides the configuration for good, even if it sets
					// the same value.
					if(_isLoggingFramesSet)
						return _isLoggingFrames;

					return core.Config.IsEnableLogging;
				}
			}
			set
			{
				lock(this)
				{
					_isLoggingFrames = value;
					_isLoggingFramesSet = true;
				}
			}
		}


		/// <summary>
		/// Returns the index of the first entry whose Id is strictly greater than the probe's,
		/// relying on ascending Ids. With Ids 5,6,7: probe 6 is found at 1 and gives 2; probe 3 is
		/// missing, ~index is 0, so everything is returned; probe 9 gives 3, an empty range.
		/// </summary>
		private int SearchGreater(ArrayList collection, object etalon)
		{
			IComparer comparer = new ComparerByProperty("Id");
			int index = collection.BinarySearch(etalon, comparer);
			if(index >= 0)
				return index + 1;

			return ~index;
		}


		/// <summary>
		/// Linear scan for the first entry whose Time is not earlier than minTime; -1 when none
		/// qualifies.
		/// </summary>
		private int SearchGreaterEqualMessages(DateTime minTime)
		{
			for(int i = 0; i < _messages.Count; i++)
			{
				if(!(((LoggerMessage)_messages[i]).Time < minTime))
					return i;
			}
			return -1;
		}


		private int SearchGreaterEqualFrames(DateTime minTime)
		{
			for(int i = 0; i < _frames.Count; i++)
			{
				if(!(((LoggerFrame)_frames[i]).Time < minTime))
					return i;
			}
			return -1;
		}
	}
}
