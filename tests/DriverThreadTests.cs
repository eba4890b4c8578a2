/*
 * Checks that a driver wrapped by ThreadAdapter is created and disposed on the thread named
 * "DriverThread", while the answers to a client item arrive on the thread named "Main". The core
 * loads DriverThreadAddOn through Adapters.xml. The add-on wraps a Probe around the source
 * factory, and Probe and Driver write the current thread's name into two static fields that the
 * test reads after start and after stop. Item collects DA and HDA answers with their thread names
 * under one lock. The second test passes an array directly to a ThreadItemCallback and checks that
 * the same instance arrives on Main.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AlvaVio.MasterOpc.Common;
using AlvaVio.OPC;
using DarkGray.Opc.Hard;
using DarkGray.OpcServer;
using MasterOpc.Processing.ThreadAdapter;
using Xunit;

namespace MasterOpc.Processing.Tests
{
	/// <summary>The add-on Adapters.xml lists: runs the factory it is given on the thread "DriverThread".</summary>
	public class DriverThreadAddOn : IDriverFactory
	{
		/// <summary>
		/// These are static because the core builds the add-on from Adapters.xml itself, so the
		/// test holds no instance to ask. Each later create or dispose overwrites them.
		/// </summary>
		public static string DriverCreatedOn, DriverDisposedOn;
		readonly IDriverFactory wrapped;

		public DriverThreadAddOn(IDriverFactory source)
		{
			// Wrap takes a delegate that builds the factory, so ThreadAdapter constructs Probe,
			// and through it reaches the source. The test expects Probe's CreateDriver to run on
			// DriverThread.
			wrapped = ThreadAdapter.ThreadAdapter.Wrap(() => new Probe(source));
		}

		/// <summary>
		/// All three members go through the wrapped adapter and never call the source directly, so
		/// the thread switch applies to each of them.
		/// </summary>
		public IServices Services { get => wrapped.Services; set => wrapped.Services = value; }
		public IDescriptionGenerator CreateGenerator() => wrapped.CreateGenerator();
		public IDriver CreateDriver() => wrapped.CreateDriver();

		/// <summary>The source factory, noting the thread its driver is created on.</summary>
		class Probe : IDriverFactory
		{
			readonly IDriverFactory source;
			public Probe(IDriverFactory source) { this.source = source; }
			public IServices Services { get => source.Services; set => source.Services = value; }
			public IDescriptionGenerator CreateGenerator() => source.CreateGenerator();
			/// <summary>
			/// The thread name is recorded before the driver is built, so a test that reads
			/// DriverCreatedOn after start sees where creation ran.
			/// </summary>
			public IDriver CreateDriver() { DriverCreatedOn = Thread.CurrentThread.Name; return new Driver(source.Services); }
		}

		/// <summary>The simulated driver, noting the thread it is disposed on.</summary>
		class Driver : DeviceSimulator.SimulatorDriver, IDisposable
		{
			public Driver(IServices services) : base(services) { }
			/// <summary>
			/// This is an explicit interface implementation, so only a Dispose made through
			/// IDisposable records the thread before the simulator's own disposal runs.
			/// </summary>
			void IDisposable.Dispose() { DriverDisposedOn = Thread.CurrentThread.Name; base.Dispose(); }
		}
	}

	public class DriverThreadTests
	{
		/// <summary>A client item noting each answer and the thread it came on.</summary>
		class Item : IOpcItem, IReading, IWriting, IHdaClientItem, IHdaReading
		{
			public string Name;
			public readonly List<string> Threads = new List<string>();
			public readonly List<object> Answers = new List<object>();
			/// <summary>
			/// One lock keeps Answers and Threads the same length and aligned by index, because
			/// answers come on another thread than the one polling in Has.
			/// </summary>
			void Answer(object answer) { lock (Answers) { Answers.Add(answer); Threads.Add(Thread.CurrentThread.Name); } }
			public void OnData(OpcValue value) { }
			public TimeSpan SubscribePeriod => TimeSpan.Zero;
			public string GetFullName() => Name;
			public void OnRead(OpcValue value) => Answer(value.Value);
			public void OnWrite(int error) => Answer("written " + error);
			public string Id => Name;
			/// <summary>
			/// A null values argument records the result code instead of values. Otherwise the
			/// values are joined by commas, so a single value of 5.0 is recorded as the string "5".
			/// </summary>
			public void OnRead(OpcHdaValues values, int result) => Answer(values == null ? (object)result : string.Join(",", values.Values));
			/// <summary>
			/// Polls through Host.WaitUntil, taking the same lock, because answers arrive
			/// asynchronously.
			/// </summary>
			public bool Has(object answer) => Host.WaitUntil(() => { lock (Answers) return Answers.Contains(answer); });
		}

		[Fact]
		public void RuntimeRunsTheDriverOnItsThreadAndAnswersOnMain()
		{
			// The scheme is one started device with one tag, and Adapters.xml names
			// DriverThreadAddOn in the test assembly.
			using (new Gates())
			{
				var core = Host.NewCore("<Element><Element Kind=\"Device\" Name=\"Dev\" IsStarted=\"true\"><Element Kind=\"Tag\" Name=\"T1\" /></Element></Element>",
					adapters: "<Adapters><Adapter type=\"" + typeof(DriverThreadAddOn).FullName + "\" assembly=\"MasterOpc.Processing.Tests.dll\" /></Adapters>");
				try
				{
					Host.OnMain(() => core.Processing.IsRunTime = true);
					Assert.True(core.Processing.IsRunTime, string.Join("\n", Host.Messages(core)));
					Assert.Equal("DriverThread", DriverThreadAddOn.DriverCreatedOn);

					var item = new Item { Name = "Dev:T1" };
					var da = Host.OnMain(() => ((IProcessing)core.Processing).RegisterItem(item));
					var hda = Host.OnMain(() => core.Processing.RegisterItem((IHdaClientItem)item));
					Host.OnMain(() => da.Write(5.0, item));
					// The write answers error 0; the read that follows expects the same 5.0 back.
					Assert.True(item.Has("written 0"));
					Host.OnMain(() => da.Read(item));
					Assert.True(item.Has(5.0));
					Host.OnMain(() => hda.ReadRaw(DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow, false, 0, item));
					Assert.True(item.Has("5"));
					// An advise answers the past values, then each new one.
					Host.OnMain(() => hda.AdviseRaw(DateTime.UtcNow.AddMinutes(-1), TimeSpan.Zero, item));
					// Two "5" answers in total are expected: one from the ReadRaw above, and one
					// from the advise, which replays the past minute.
					Assert.True(Host.WaitUntil(() => item.Answers.Count(a => "5".Equals(a)) == 2));
					Host.OnMain(() => da.Write(6.0, item));
					Assert.True(item.Has("6"));
					// Every recorded answer, DA and HDA alike, must have come on Main, even though
					// the driver runs on DriverThread.
					Assert.All(item.Threads, name => Assert.Equal("Main", name));

					Host.OnMain(() => core.Processing.IsRunTime = false);
					Assert.False(core.Processing.IsRunTime);
					Assert.Equal("DriverThread", DriverThreadAddOn.DriverDisposedOn);
				}
				finally
				{
					Host.Dispose(core);
					// Adapters.xml is removed so that later cores in the same folder load no
					// add-on.
					File.Delete(Host.PathOf("Adapters.xml"));
				}
			}
		}

		/// <summary>A driver callback noting the arrays it is given and the thread they came on.</summary>
		class Callback : IItemCallback
		{
			public OpcValue[] Values;
			public string Thread;
			public void OnData(OpcValue value) { }
			/// <summary>
			/// Keeps the array reference itself, so Assert.Same can tell whether the array passed
			/// through whole.
			/// </summary>
			public void OnData(OpcValue[] values) { Thread = System.Threading.Thread.CurrentThread.Name; Values = values; }
			public TimeSpan SubscribePeriod => TimeSpan.Zero;
		}

		[Fact]
		public void AnArrayOfDataReachesTheToolkitThreadWhole()
		{
			var callback = new Callback();
			// The context is built inside Host.OnMain and the OnData call below is made from the
			// test thread; the asserts expect the callback to run on Main.
			var context = Host.OnMain(() => new ThreadContext(ThreadProxy.Create(), null));
			var values = new[] { new OpcValue(1.0, OpcQuality.Good, DateTime.UtcNow), new OpcValue(2.0, OpcQuality.Good, DateTime.UtcNow) };
			((IItemCallback)new ThreadItemCallback(context, callback)).OnData(values);
			Assert.True(Host.WaitUntil(() => callback.Values != null));
			Assert.Same(values, callback.Values);
			Assert.Equal("Main", callback.Thread);
		}
	}
}
