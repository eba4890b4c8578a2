/*
 * Tests the core's upkeep: the tray icon's text and reopening, the state dump, StopAllProcesses,
 * the periodic alive trace and the process ending on an OutOfMemoryException. Private state is
 * reached through Field by reflection, and MakeDue backdates Processing's periodic jobs so they
 * run at the next tick instead of after their real period. Each test builds its core through Host,
 * mostly behind Gates so runtime can start, and disposes it in finally on Main. The last test
 * reruns itself in a child process, because the outcome it checks is that process ending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SoftTech.Diagnostics;
using Xunit;

namespace MasterOpc.Processing.Tests
{
	public class UpkeepTests
	{
		/// <summary>
		/// Walks from the runtime type up through its base types, since GetField with NonPublic and
		/// Instance does not return private fields declared on a base class. If no level declares
		/// the name, it throws MissingFieldException.
		/// </summary>
		static object Field(object owner, string name)
		{
			for (var type = owner.GetType(); type != null; type = type.BaseType)
			{
				var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
				if (field != null)
					return field.GetValue(owner);
			}
			throw new MissingFieldException(name);
		}

		/// <summary>Makes Processing's periodic job of that period due at the next global tick.</summary>
		static void MakeDue(Core core, TimeSpan period)
		{
			Host.OnMain(() =>
			{
				// For each job whose Period equals the one given, LastRun is set one period back,
				// so with 5 minutes LastRun becomes now minus 5:00 and the job counts as due.
				foreach (var job in (IEnumerable)Field(Field(core.Processing, "periodicExecutor"), "jobs"))
					if ((TimeSpan)job.GetType().GetField("Period").GetValue(job) == period)
						job.GetType().GetField("LastRun").SetValue(job, DateTime.UtcNow - period);
			});
		}

		/// <summary>How many of the core's own state items StateSaver holds.</summary>
		static int CoreStateItems() => Host.OnMain(() => StateSaver.Current.Save().Count(item => item.Key == "BrowseTreeGeneration" || item.Key == "Scheme"));

		/// <summary>
		/// Records whether it was disposed, so a test can tell which handed-over object a window
		/// kept and which it let go.
		/// </summary>
		class Locker : IDisposable
		{
			public bool Disposed;
			public void Dispose() { Disposed = true; }
		}

		[Fact]
		public void TheTrayIconFollowsRuntimeAndNewMessagesAndOpensTheWindowAgainAfterItWasClosed()
		{
			using (new Gates())
			{
				var core = Host.NewCore(JournalConfigTests.Scheme);
				try
				{
					// The icon is private to trayStarter, so it is reached by reflection.
					var icon = (NotifyIcon)Field(Field(core, "trayStarter"), "notifyIcon");
					Func<string> text = () => Host.OnMain(() => icon.Text);
					Assert.Equal("Master OPC - остановлен", text());
					Host.OnMain(() => core.Processing.IsRunTime = true);
					// The second argument is evaluated after the wait, so a failure shows the text
					// the icon ended with.
					Assert.True(Host.WaitUntil(() => text() == "Master OPC - исполнение, новые сообщения", 7000), text());
					Host.OnMain(() =>
					{
						core.Processing.IsRunTime = false;
						// Marking every message as viewed drops the new-messages part, so the text
						// can return to plain stopped.
						core.LoggerViewerState.ViewedMessageLastId = core.Logger.MessageAddedLastId;
					});
					Assert.True(Host.WaitUntil(() => text() == "Master OPC - остановлен", 7000), text());

					// OnDoubleClick is protected on NotifyIcon, so it is invoked by reflection to
					// act as a user's double-click.
					Host.OnMain(() => icon.GetType().GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(icon, new object[] { EventArgs.Empty }));
					var form = Host.OnMain(() => core.GetMainForm());
					Assert.True(Host.OnMain(() => form.Visible));
					Host.OnMain(() => form.Close());
					// The first ShowGui after the close builds a new window that keeps held; the
					// second finds that window open and disposes spare.
					var held = new Locker();
					var spare = new Locker();
					Host.OnMain(() => core.ShowGui(held));
					Host.OnMain(() => core.ShowGui(spare));
					Assert.NotSame(form, core.GetMainForm());
					Assert.True(Host.OnMain(() => core.GetMainForm().Visible));
					// The new window holds the locker it was handed; the open one lets a second go.
					Assert.False(held.Disposed);
					Assert.True(spare.Disposed);
				}
				finally
				{
					Host.Dispose(core);
				}
			}
		}

		[Fact]
		public void TheStateIsDumpedNextToTheProgramWithTheDriversOwnDump()
		{
			using (new Gates())
			{
				var core = Host.NewCore(JournalConfigTests.Scheme);
				try
				{
					Func<string> dump = () =>
					{
						Host.OnMain(() => ((DesignCore)core.DesignCore).DumpState());
						// Dump folders are not removed between the two dumps, so the last one by
						// name is taken as the one just written.
						return Directory.GetDirectories(Host.Dir, "Состояние сервера. *").OrderBy(d => d).Last();
					};
					var stopped = dump();
					// While stopped, the dump holds only the server's own state file; the driver's
					// Simulator.txt is checked after WriteAndRead.
					Assert.Equal(new[] { "Состояние.txt" }, Directory.GetFiles(stopped).Select(Path.GetFileName));
					JournalConfigTests.WriteAndRead(core, 5.0);
					var running = dump();
					Assert.Contains("Кол-во подключеных Da-клиентов: 0", File.ReadAllText(Path.Combine(running, "Состояние.txt")));
					Assert.Contains("Tag 'T1' значение 5, записей 1", File.ReadAllText(Path.Combine(running, "Simulator.txt")));
					Assert.Contains("Состояние сервера сохранено в папку: '" + running + "'", Host.Messages(core));
				}
				finally
				{
					Host.Dispose(core);
				}
			}
		}

		[Fact]
		public void StopAllProcessesStopsRuntimeTheTimersTheTrayIconAndDesignCoreAndUnregistersTheState()
		{
			using (new Gates())
			{
				// Counted before the core exists because other items may already be registered;
				// the core must add exactly two and remove both on stop.
				var before = CoreStateItems();
				var core = Host.NewCore(JournalConfigTests.Scheme);
				try
				{
					Assert.Equal(before + 2, CoreStateItems());
					Host.OnMain(() => core.Processing.IsRunTime = true);
					Assert.True(core.Processing.IsRunTime);
					var icon = (NotifyIcon)Field(Field(core, "trayStarter"), "notifyIcon");
					// Kept in a local so the timer check below reads this same object after the
					// stop.
					var designCore = core.DesignCore;
					Host.OnMain(() => core.StopAllProcesses());

					Assert.False(core.Processing.IsRunTime);
					Assert.Equal(before, CoreStateItems());
					Assert.False(Host.OnMain(() => icon.Visible));
					Assert.Null(Field(core, "TreeSpace_checkTimer"));
					Assert.Null(Field(core.Processing, "checkTimer"));
					Assert.Null(Field(designCore, "timer_ForTrayIcon"));
				}
				finally
				{
					Host.Dispose(core);
				}
			}
		}

		/// <summary>
		/// Listeners may be called from other threads, so each access to Lines takes its lock;
		/// Write goes through WriteLine, so each piece becomes one entry.
		/// </summary>
		class TraceLines : TraceListener
		{
			public readonly List<string> Lines = new List<string>();
			public override void Write(string message) { WriteLine(message); }
			public override void WriteLine(string message) { lock (Lines) Lines.Add(message); }
			public bool Has(string part) { lock (Lines) return Lines.Any(line => line.Contains(part)); }
		}

		[Fact]
		public void TheAliveLogRunsEvery5MinutesUntilDispose()
		{
			var trace = new TraceLines();
			// Added before NewCore so the started line is caught.
			System.Diagnostics.Trace.Listeners.Add(trace);
			var core = Host.NewCore();
			try
			{
				var alive = string.Format("Процесс {0} работает", Process.GetCurrentProcess().Id);
				Assert.True(trace.Has(string.Format("Процесс {0} запущен", Process.GetCurrentProcess().Id)));
				MakeDue(core, TimeSpan.FromMinutes(5));
				Assert.True(Host.WaitUntil(() => trace.Has(alive)));
				Host.Dispose(core);
				Assert.True(trace.Has(string.Format("Процесс {0} остановлен", Process.GetCurrentProcess().Id)));
				// Cleared so only lines written after Dispose count: backdating the job again and
				// waiting 2.5 seconds must then bring no alive line.
				lock (trace.Lines)
					trace.Lines.Clear();
				MakeDue(core, TimeSpan.FromMinutes(5));
				Thread.Sleep(2500);
				Assert.False(trace.Has(alive));
			}
			finally
			{
				System.Diagnostics.Trace.Listeners.Remove(trace);
				Host.Dispose(core);
			}
		}

		/// <summary>
		/// Set only in the child's environment, where it switches this test into the child branch.
		/// </summary>
		const string ChildVariable = "MASTEROPC_TEST_OUT_OF_MEMORY_CHILD";

		/// <summary>
		/// Runs itself in a child process (the xunit console on this one test): there a core
		/// survives an ordinary error in the diagnostics log and is ended by an OutOfMemoryException.
		/// </summary>
		[Fact]
		public void AnOutOfMemoryExceptionInTheDiagnosticsLogEndsTheProcess()
		{
			if (Environment.GetEnvironmentVariable(ChildVariable) != null)
			{
				var core = Host.NewCore();
				TraceHlp.WriteException(new InvalidOperationException("обычная ошибка"));
				MakeDue(core, TimeSpan.FromMinutes(1));
				// The wait lets the backdated one-minute job run; surviving the ordinary error
				// lets the first marker print.
				Thread.Sleep(2500);
				Console.WriteLine("CHILD SURVIVED AN ORDINARY ERROR");
				TraceHlp.WriteException(new OutOfMemoryException());
				MakeDue(core, TimeSpan.FromMinutes(1));
				Thread.Sleep(5000);
				Console.WriteLine("CHILD NOT ENDED");
				return;
			}

			// The child runs only this one method, in the same folder, with its output redirected.
			var method = typeof(UpkeepTests).FullName + "." + nameof(AnOutOfMemoryExceptionInTheDiagnosticsLogEndsTheProcess);
			var start = new ProcessStartInfo("mono", "xunit.console.exe MasterOpc.Processing.Tests.dll -noshadow -method " + method)
			{
				WorkingDirectory = Host.Dir,
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			start.EnvironmentVariables[ChildVariable] = "1";
			using (var child = Process.Start(start))
			{
				// Output is read to its end before WaitForExit, so a full pipe cannot stall the
				// child.
				var output = child.StandardOutput.ReadToEnd();
				Assert.True(child.WaitForExit(60000));
				Assert.Contains("CHILD SURVIVED AN ORDINARY ERROR", output);
				Assert.DoesNotContain("CHILD NOT ENDED", output);
				// An ended child prints neither the second marker nor the runner's Finished
				// summary.
				Assert.DoesNotContain("Finished:", output);
			}
			// The child used the same folder, so its files are removed here.
			Host.Clean();
		}
	}
}
