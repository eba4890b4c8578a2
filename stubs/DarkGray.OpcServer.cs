// Stand-in for the OPC server toolkit's DA side (DarkGray.OpcServer): the contracts between
// the toolkit and the processing core, the journal records, and the interactive threads the
// toolkit marshals its calls onto.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using AlvaVio.OPC;

namespace DarkGray.OpcServer
{
	/// <summary>The DA side of the processing core, as the toolkit calls it.</summary>
	public interface IProcessing
	{
		IProcessingItem RegisterItem(IOpcItem item);
	}

	public interface IProcessingItem
	{
		void Read(IReading reading);
		void Write(object value, IWriting writing);
		void Unregister(IOpcItem item);
	}

	/// <summary>A client's DA item.</summary>
	public interface IOpcItem
	{
		void OnData(OpcValue value);
		/// <summary>Zero means the default rate.</summary>
		TimeSpan SubscribePeriod { get; }
		string GetFullName();
	}

	public interface IReading
	{
		void OnRead(OpcValue value);
	}

	public interface IWriting
	{
		void OnWrite(int error);
	}

	public interface ILogger
	{
		/// <summary>-1 before the first message.</summary>
		long MessageAddedLastId { get; }
	}

	public interface ILoggerViewerState
	{
		long ViewedMessageLastId { get; set; }
	}

	public enum FrameKind
	{
		Send = 0,
		Receive = 1,
	}

	public class LoggerMessage
	{
		public LoggerMessage(long id, DateTime time, string message)
		{
			Id = id;
			Time = time;
			Message = message;
		}

		public long Id { get; }
		public DateTime Time { get; }
		public string Message { get; }

		public virtual string FullString => string.Format("{0:yyyy.MM.dd HH:mm:ss.fff} {1}", Time.ToLocalTime(), Message);
	}

	public class LoggerFrame : LoggerMessage
	{
		public LoggerFrame(long id, DateTime time, FrameKind kind, byte[] frame, string description)
			: base(id, time, description)
		{
			Kind = kind;
			Frame = frame;
		}

		public FrameKind Kind { get; }
		public byte[] Frame { get; }

		public override string FullString => string.Format("{0:yyyy.MM.dd HH:mm:ss.fff} {1} {2} {3}",
			Time.ToLocalTime(), Kind, BitConverter.ToString(Frame ?? new byte[0]), Message);
	}

	/// <summary>
	/// Named interactive threads: each is an STA thread that pumps a WinForms message loop;
	/// calls are marshalled onto it by name. A thread starts on first use of its name.
	/// </summary>
	public class InteractiveThreads
	{
		public static InteractiveThreads Current { get; } = new InteractiveThreads();

		readonly Dictionary<string, Control> marshallers = new Dictionary<string, Control>();

		Control Marshaller(string thread)
		{
			lock (marshallers)
			{
				Control control;
				if (marshallers.TryGetValue(thread, out control))
					return control;

				using (var created = new ManualResetEvent(false))
				{
					var pump = new Thread(delegate ()
					{
						control = new Control();
						control.CreateControl();
						IntPtr handle = control.Handle;
						created.Set();
						Application.Run();
					});
					pump.Name = thread;
					pump.IsBackground = true;
					pump.SetApartmentState(ApartmentState.STA);
					pump.Start();
					created.WaitOne();
				}
				marshallers[thread] = control;
				return control;
			}
		}

		/// <summary>Runs the call on the named thread and waits for it; on that thread it runs at once.</summary>
		public object Invoke(string thread, Delegate method, object[] args)
		{
			Control control = Marshaller(thread);
			if (!control.InvokeRequired)
				return method.DynamicInvoke(args);
			return control.Invoke(method, args);
		}

		public IAsyncResult BeginInvoke(string thread, Delegate method, object[] args)
		{
			return Marshaller(thread).BeginInvoke(method, args);
		}

		public object EndInvoke(string thread, IAsyncResult result)
		{
			return Marshaller(thread).EndInvoke(result);
		}
	}

	public static class InteractiveThreadHlp
	{
		/// <summary>A WinForms timer made on the named thread, so that it ticks there.</summary>
		public static System.Windows.Forms.Timer CreateTimerInThread(string thread)
		{
			return (System.Windows.Forms.Timer)InteractiveThreads.Current.Invoke(thread,
				new Func<System.Windows.Forms.Timer>(() => new System.Windows.Forms.Timer()), null);
		}
	}

	/// <summary>The tree the toolkit browses.</summary>
	public interface IBrowseTreeSpace
	{
		IBrowseTreeSpaceItem BrowseItem(string fullName);
		IBrowseTreeSpaceItem[] BrowseChilds(string fullName);
	}

	public interface IBrowseTreeSpaceItem
	{
		string Name { get; }
		string FullName { get; }
		bool IsDaGroup { get; }
		bool IsHdaGroup { get; }
		bool IsDaItem { get; }
		bool IsHdaItem { get; }
		IBrowseItemProperty[] Properties { get; }
		IStandartItemProperties StandardProperties { get; }
	}

	public interface IBrowseItemProperty
	{
		Type ValueType { get; }
		int PropertyID { get; }
		string ItemID { get; }
		string Description { get; }
		object Value { get; }
	}

	public interface ICommonStandartItemProperties
	{
		Type ValueType { get; }
		string Description { get; }
	}

	/// <summary>The standard properties of a browsed item.</summary>
	public interface IStandartItemProperties : ICommonStandartItemProperties
	{
	}

	public class BrowseStandardItemProperties : IStandartItemProperties
	{
		readonly ICommonStandartItemProperties properties;

		public BrowseStandardItemProperties(object opcProperties)
		{
			properties = (ICommonStandartItemProperties)opcProperties;
		}

		public Type ValueType => properties.ValueType;
		public string Description => properties.Description;
	}

	/// <summary>A scheme property as the toolkit sees it.</summary>
	public interface IProperty
	{
		string Name { get; }
		object Value { get; }
	}
}
