// Stand-in for the SoftTech.Diagnostics library: trace output, the diagnostics error log,
// time measurement, named state values for diagnostic snapshots, and the dump contract.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SoftTech.Diagnostics
{
	public static class TraceHlp
	{
		public static void WriteArgs(params object[] args)
		{
			Trace.WriteLine(string.Join(" ", args.Select(arg => Convert.ToString(arg))));
		}

		/// <summary>Traces the exception and records it in the diagnostics log.</summary>
		public static void WriteException(Exception exception)
		{
			Trace.WriteLine(exception.ToString());
			Logger.Current.AddError(exception.ToString());
		}

		public static void Write(string format, params object[] args)
		{
			Trace.WriteLine(string.Format(format, args));
		}
	}

	/// <summary>The diagnostics log of errors.</summary>
	public class Logger
	{
		public static Logger Current { get; } = new Logger();

		readonly List<Logging.Log.Message> errors = new List<Logging.Log.Message>();

		public void AddError(string text)
		{
			lock (errors)
				errors.Add(new Logging.Log.Message(text));
		}

		/// <summary>The errors logged after index lastIndex; lastIndex moves to the last one.</summary>
		public Logging.Log.Message[] GetNewErrorMessages(ref long lastIndex)
		{
			lock (errors)
			{
				int from = (int)Math.Max(0, lastIndex + 1);
				var result = errors.Skip(from).ToArray();
				lastIndex = errors.Count - 1;
				return result;
			}
		}
	}

	public static class TimeMeasureHlp
	{
		/// <summary>A handler that runs the given one and adds its time to MultiPeriodTimeMeasurer.Default.</summary>
		public static EventHandler MakeTimeMeasureWrapper(string name, EventHandler handler)
		{
			return delegate (object sender, EventArgs e)
			{
				using (MultiPeriodTimeMeasurer.Default.Measurer(name))
					handler(sender, e);
			};
		}
	}

	/// <summary>Sums the time spent in named blocks.</summary>
	public class MultiPeriodTimeMeasurer
	{
		public static MultiPeriodTimeMeasurer Default { get; } = new MultiPeriodTimeMeasurer();

		readonly Dictionary<string, TimeSpan> totals = new Dictionary<string, TimeSpan>();

		public IDisposable Measurer(string name)
		{
			return new Measuring(this, name);
		}

		void Add(string name, TimeSpan time)
		{
			lock (totals)
			{
				TimeSpan total;
				totals.TryGetValue(name, out total);
				totals[name] = total + time;
			}
		}

		class Measuring : IDisposable
		{
			readonly MultiPeriodTimeMeasurer owner;
			readonly string name;
			readonly Stopwatch watch = Stopwatch.StartNew();

			public Measuring(MultiPeriodTimeMeasurer owner, string name)
			{
				this.owner = owner;
				this.name = name;
			}

			public void Dispose()
			{
				owner.Add(name, watch.Elapsed);
			}
		}
	}

	/// <summary>Named values that a diagnostic snapshot saves.</summary>
	public class StateSaver
	{
		public static StateSaver Current { get; } = new StateSaver();

		class Item
		{
			public string Name;
			public Func<object> Getter;
		}

		readonly List<Item> items = new List<Item>();

		public object RegisterItem(string name, Func<object> getter)
		{
			var item = new Item { Name = name, Getter = getter };
			lock (items)
				items.Add(item);
			return item;
		}

		public void UnregisterItem(object handle)
		{
			lock (items)
				items.Remove((Item)handle);
		}

		/// <summary>Reads every registered value: name and value, in registration order.</summary>
		public KeyValuePair<string, object>[] Save()
		{
			lock (items)
				return items.Select(item => new KeyValuePair<string, object>(item.Name, item.Getter())).ToArray();
		}
	}

	/// <summary>Writes its state into a dump folder.</summary>
	public interface IDumping
	{
		void Dump(string folder);
	}
}

namespace SoftTech.Diagnostics.Logging
{
	public class Log
	{
		public class Message
		{
			public Message(string text)
			{
				Text = text;
			}

			public string Text { get; }
		}
	}
}
