using System;
using System.Threading;
using DarkGray.OpcServer;
using MasterOpc.Engine;

namespace MasterOpc.Processing
{
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			Start();
			// The server runs on the interactive threads until the process is ended.
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Creates the core on the interactive thread "Main", which runs its timers, registers it
		/// with CoreLocker and opens the main window.
		/// </summary>
		public static Core Start()
		{
			Core core = (Core)InteractiveThreads.Current.Invoke("Main", new Func<Core>(delegate { return new Core(true); }), null);
			CoreLocker.Register(core);
			core.ShowGui();
			return core;
		}
	}
}
