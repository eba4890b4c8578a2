// Stand-in for the ALVAVIOSystem.Library helper library: XML serialization, string, array and
// exception helpers, change ticks, set synchronization, periodic jobs, the file journal and
// the animated tray icon.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using ALVAVIOSystem.Library.Functors;

namespace ALVAVIOSystem.Library
{
	public static class XmlSerialization
	{
		public static object Load(Type type, TextReader reader)
		{
			return new XmlSerializer(type).Deserialize(reader);
		}

		public static object Load(Type type, Stream stream)
		{
			return new XmlSerializer(type).Deserialize(stream);
		}

		public static object Load(Type type, string path)
		{
			using (Stream stream = File.OpenRead(path))
				return Load(type, stream);
		}

		public static void Save(object value, string path)
		{
			using (Stream stream = File.Create(path))
				new XmlSerializer(value.GetType()).Serialize(stream, value);
		}
	}

	public static class StringHlp
	{
		public const char NameSeparator = ':';

		public static bool IsEmpty(this string value)
		{
			return string.IsNullOrEmpty(value);
		}

		/// <summary>Appends a segment to a full name; an empty full name gives the segment alone.</summary>
		public static string AddToEnd(this string fullName, string name)
		{
			return IsEmpty(fullName) ? name : fullName + NameSeparator + name;
		}
	}

	public static class ArrayHlp
	{
		public static object LastElement(IList list)
		{
			return list[list.Count - 1];
		}
	}

	public static class ExceptionHlp
	{
		/// <summary>The messages of the exception and its inner exceptions, outermost first.</summary>
		public static string[] GetInnersMessages(Exception exception)
		{
			var messages = new List<string>();
			for (var current = exception; current != null; current = current.InnerException)
				messages.Add(current.Message);
			return messages.ToArray();
		}
	}

	/// <summary>The caption of a property in a property grid.</summary>
	[AttributeUsage(AttributeTargets.All)]
	public class DisplayNameAttribute : System.ComponentModel.DisplayNameAttribute
	{
		public DisplayNameAttribute(string name) : base(name)
		{
		}
	}

	/// <summary>Compares two objects by the value of one of their properties.</summary>
	public class ComparerByProperty : IComparer
	{
		readonly string propertyName;

		public ComparerByProperty(string propertyName)
		{
			this.propertyName = propertyName;
		}

		public int Compare(object x, object y)
		{
			return Comparer.Default.Compare(ValueOf(x), ValueOf(y));
		}

		object ValueOf(object item)
		{
			return item?.GetType().GetProperty(propertyName).GetValue(item, null);
		}
	}

	/// <summary>An exception with a formatted message.</summary>
	public class FException : Exception
	{
		public FException(string format, params object[] args) : base(string.Format(format, args))
		{
		}
	}

	public interface IChangeTickKeeper
	{
		/// <summary>Changes whenever the keeper or anything below it changes.</summary>
		long ChangeTick { get; }
	}

	public interface IChangeTickable
	{
		IChangeTickKeeper TickKeeper { get; }
	}

	public interface IChangeTickKeeperViewer
	{
		/// <summary>Why the tick last changed.</summary>
		string LastUpdateMarker { get; }
	}

	/// <summary>
	/// A change tick of one node in a tree of keepers. Update marks a change; the change reaches
	/// this keeper and every keeper above it at the next ChangeTickManager.Check.
	/// </summary>
	public class ChangeTickKeeper : IChangeTickKeeper, IChangeTickKeeperViewer
	{
		readonly ChangeTickKeeper parent;
		long changeTick = ChangeTickManager.NextTick();

		public ChangeTickKeeper(ChangeTickKeeper parent)
		{
			this.parent = parent;
		}

		public long ChangeTick => Interlocked.Read(ref changeTick);

		public string LastUpdateMarker { get; private set; } = "";

		public void Update(string marker)
		{
			ChangeTickManager.AddPending(this, marker);
		}

		internal void Apply(long tick, string marker)
		{
			for (var keeper = this; keeper != null; keeper = keeper.parent)
			{
				Interlocked.Exchange(ref keeper.changeTick, tick);
				keeper.LastUpdateMarker = marker;
			}
		}
	}

	public static class ChangeTickManager
	{
		static long lastTick;
		static readonly List<KeyValuePair<ChangeTickKeeper, string>> pending = new List<KeyValuePair<ChangeTickKeeper, string>>();

		internal static long NextTick()
		{
			return Interlocked.Increment(ref lastTick);
		}

		internal static void AddPending(ChangeTickKeeper keeper, string marker)
		{
			lock (pending)
				pending.Add(new KeyValuePair<ChangeTickKeeper, string>(keeper, marker));
		}

		/// <summary>Moves the ticks of every keeper changed since the last check, and of their parents.</summary>
		public static void Check()
		{
			KeyValuePair<ChangeTickKeeper, string>[] changes;
			lock (pending)
			{
				changes = pending.ToArray();
				pending.Clear();
			}
			foreach (var change in changes)
				change.Key.Apply(NextTick(), change.Value);
		}
	}

	/// <summary>The state of one SingleEntrant guard.</summary>
	public class EntrantInfo
	{
		internal int Depth;
	}

	/// <summary>Guards a block against re-entry: only the outermost holder is running.</summary>
	public class SingleEntrant : IDisposable
	{
		readonly EntrantInfo info;

		public SingleEntrant(EntrantInfo info)
		{
			this.info = info;
			IsRunning = Interlocked.Increment(ref info.Depth) == 1;
		}

		public bool IsRunning { get; }

		public void Dispose()
		{
			Interlocked.Decrement(ref info.Depth);
		}
	}

	/// <summary>Runs each registered job whenever its period has passed since it last ran.</summary>
	public class PeriodicExecutor
	{
		class Job
		{
			public Action<object> Action;
			public TimeSpan Period;
			public DateTime LastRun;
		}

		readonly List<Job> jobs = new List<Job>();

		public void Register(Action<object> job, TimeSpan period)
		{
			jobs.Add(new Job { Action = job, Period = period, LastRun = DateTime.UtcNow });
		}

		public void ExecuteAll()
		{
			foreach (var job in jobs.ToArray())
			{
				if (DateTime.UtcNow - job.LastRun < job.Period)
					continue;
				job.LastRun = DateTime.UtcNow;
				job.Action(this);
			}
		}
	}

	/// <summary>Writes the process's start, its heartbeats and its stop to the trace.</summary>
	public class LifetimeLogger
	{
		readonly DateTime started = DateTime.UtcNow;

		public void Start()
		{
			System.Diagnostics.Trace.WriteLine(string.Format("Процесс {0} запущен", System.Diagnostics.Process.GetCurrentProcess().Id));
		}

		public void Alive()
		{
			System.Diagnostics.Trace.WriteLine(string.Format("Процесс {0} работает {1}", System.Diagnostics.Process.GetCurrentProcess().Id, DateTime.UtcNow - started));
		}

		public void Stop()
		{
			System.Diagnostics.Trace.WriteLine(string.Format("Процесс {0} остановлен", System.Diagnostics.Process.GetCurrentProcess().Id));
		}
	}

	/// <summary>Compares two sets by key.</summary>
	public static class Synchronizer
	{
		public class SynchroResults
		{
			/// <summary>The lefts whose key finds no right.</summary>
			public object[] Lefts;
			/// <summary>The rights whose key finds no left.</summary>
			public object[] Rights;
		}

		public static SynchroResults Synchronize(
			IEnumerable lefts, GetFunctor1 keyOfLeft, GetFunctor1 findLeftByKey,
			IEnumerable rights, GetFunctor1 keyOfRight, GetFunctor1 findRightByKey)
		{
			var onlyLefts = new ArrayList();
			foreach (object left in lefts)
				if (findRightByKey(keyOfLeft(left)) == null)
					onlyLefts.Add(left);

			var onlyRights = new ArrayList();
			foreach (object right in rights)
				if (findLeftByKey(keyOfRight(right)) == null)
					onlyRights.Add(right);

			return new SynchroResults { Lefts = onlyLefts.ToArray(), Rights = onlyRights.ToArray() };
		}
	}

	/// <summary>
	/// A tray icon that animates through the characters given to CreateIcon, for example a
	/// spinner while something loads. It runs on the thread that creates it, which must pump
	/// messages.
	/// </summary>
	public class SysTray : IDisposable
	{
		readonly NotifyIcon notifyIcon = new NotifyIcon();
		readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		readonly List<Icon> frames = new List<Icon>();
		int frame;
		int period;

		public SysTray(string text, Icon icon, ContextMenu menu)
		{
			notifyIcon.Text = text ?? "";
			notifyIcon.Icon = icon;
			notifyIcon.ContextMenu = menu;
			timer.Tick += delegate { NextFrame(); };
		}

		/// <summary>Draws one frame for each character.</summary>
		public void CreateIcon(string characters)
		{
			foreach (char c in characters)
			{
				using (var bitmap = new Bitmap(16, 16))
				{
					using (var graphics = Graphics.FromImage(bitmap))
					using (var font = new Font(FontFamily.GenericMonospace, 10))
						graphics.DrawString(c.ToString(), font, Brushes.Black, 1, 0);
					frames.Add(Icon.FromHandle(bitmap.GetHicon()));
				}
			}
		}

		/// <summary>Shows the first frame after delay ms, then the next one every period ms.</summary>
		public void StartAnimation(int delay, int period)
		{
			timer.Interval = Math.Max(1, delay);
			this.period = period;
			timer.Start();
		}

		public void StopAnimation()
		{
			timer.Stop();
			notifyIcon.Visible = false;
		}

		void NextFrame()
		{
			timer.Interval = Math.Max(1, period);
			if (frames.Count == 0)
				return;
			notifyIcon.Icon = frames[frame++ % frames.Count];
			notifyIcon.Visible = true;
		}

		public void Dispose()
		{
			timer.Dispose();
			notifyIcon.Dispose();
			foreach (var icon in frames)
				icon.Dispose();
		}
	}
}

namespace ALVAVIOSystem.Library.Functors
{
	public delegate object GetFunctor1(object arg);

	public delegate void ExecuteFunctor();
}

namespace ALVAVIOSystem.Library.Xml
{
	public static class XsltConverting
	{
		/// <summary>Applies the XSLT read from the stream to the XML text and returns the result.</summary>
		public static string Convert(string xml, Stream xslt)
		{
			var transform = new System.Xml.Xsl.XslCompiledTransform();
			using (var reader = System.Xml.XmlReader.Create(xslt))
				transform.Load(reader);
			using (var input = System.Xml.XmlReader.Create(new StringReader(xml)))
			using (var output = new StringWriter())
			{
				transform.Transform(input, null, output);
				return output.ToString();
			}
		}
	}
}

namespace ALVAVIOSystem.Library.Logging
{
	/// <summary>Appends journal lines to a file.</summary>
	public class MessagesToFileWriter
	{
		readonly string path;

		public MessagesToFileWriter(string file, string dir)
		{
			path = Path.Combine(dir, file);
		}

		/// <summary>The folder of the running program.</summary>
		public static string AssemblyDir => AppDomain.CurrentDomain.BaseDirectory;

		public void AddMessage(string text)
		{
			lock (this)
				File.AppendAllText(path, text + Environment.NewLine);
		}
	}
}

namespace ALVAVIOSystem.Library.Opc
{
	public static class OpcHlp
	{
		/// <summary>The COM VARTYPE of a .NET type.</summary>
		public static short Type2VarType(Type type)
		{
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.Boolean: return 11;
				case TypeCode.SByte: return 16;
				case TypeCode.Byte: return 17;
				case TypeCode.Int16: return 2;
				case TypeCode.UInt16: return 18;
				case TypeCode.Int32: return 3;
				case TypeCode.UInt32: return 19;
				case TypeCode.Int64: return 20;
				case TypeCode.UInt64: return 21;
				case TypeCode.Single: return 4;
				case TypeCode.Double: return 5;
				case TypeCode.Decimal: return 14;
				case TypeCode.DateTime: return 7;
				case TypeCode.String: return 8;
				default: return 12;
			}
		}
	}
}

namespace ALVAVIOSystem.Library.Endian
{
	public static class EndianHlp
	{
	}
}

namespace ALVAVIOSystem.Library.MetaData
{
	public static class MetaDataHlp
	{
	}
}
