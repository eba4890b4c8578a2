/*
 * Gives the designer side one facade over Core: most members forward to the wrapped core, and the
 * three invoke methods marshal calls to the interactive thread named Main. It also keeps two
 * tray-icon flags up to date. A timer created for the Main thread fires every five seconds, and
 * its handler copies the run-time state and an unread-messages test into fields under a lock that
 * GetState_ForTrayIcon shares. Dispose stops and releases that timer.
 */
using System;
using DarkGray.OpcServer;
using MasterOpc.Configurator;
using MasterOpc.Engine;
using SoftTech.Diagnostics;
using System.Windows.Forms;

namespace MasterOpc.Processing
{
	public class DesignCore : IDesignCore, ICommonCore, IDisposable
	{
		private Core core;
		
		public DesignCore(Core core)
		{
			this.core = core;

			// Field initializers have already run, so timer_ForTrayIcon exists here. The wrapped
			// handler is kept in a field because Dispose must remove this same delegate instance.
			timerHandler_ForTrayIcon = TimeMeasureHlp.MakeTimeMeasureWrapper("DesignCore.timer_ForTrayIcon", delegate(object sender, EventArgs e)
			{
				lock(sync_ForTrayIcon)
				{
					isRunTime_ForTrayIcon = Processing.IsRunTime;
					// Messages count as unread when the last id the viewer has shown is below the
					// logger's last added id: viewed 41 against added 43 gives true.
					isNewMessages_ForTrayIcon = LoggerViewerState.ViewedMessageLastId < Logger.MessageAddedLastId;
				}
			});
			timer_ForTrayIcon.Tick += timerHandler_ForTrayIcon;
			// Five seconds becomes 5000 ms; until the first tick both flags keep their default
			// false.
			timer_ForTrayIcon.Interval = (int)System.TimeSpan.FromSeconds(5).TotalMilliseconds;
			timer_ForTrayIcon.Start();
		}
	
		/// <summary>
		/// Calls go to the interactive thread named Main, and the result of BeginInvoke is what
		/// EndInvoke expects back.
		/// </summary>
		public IAsyncResult BeginInvoke(Delegate method, object[] args)
		{
			return InteractiveThreads.Current.BeginInvoke("Main", method, args);
		}

		public object Invoke(Delegate method, object[] args)
		{
			return InteractiveThreads.Current.Invoke("Main", method, args);
		}

		public object EndInvoke(IAsyncResult result)
		{
			return InteractiveThreads.Current.EndInvoke("Main", result);
		}
	
		public bool IsLightMode
		{
			get {return core.IsLightMode;	}
		}

		public string ProjectFileDescription
		{
			get
			{
				return "Файлы Master OPC";
			}
		}

		public string ProjectFileExtention
		{
			get
			{
				return "m_opc";
			}
		}

		public ILoggerViewerState LoggerViewerState
		{
			get { return core.LoggerViewerState; }
		}
		
		public void DumpState()
		{
			core.DumpState();
		}

		public object Root
		{
			get { return core.Root;	}
		}

		public ISchemer Schemer
		{
			get {return core.Schemer;}
		}

		public ILogger Logger
		{
			get	{return core.Logger;}
		}

		public IToolkitFeatures ToolkitFeatures
		{
			get {return core.ToolkitFeatures;}
		}

		public IDriverInfo DriverInfo
		{
			get {return core.DriverInfo;}
		}

		public ISchemeLibraryManager SchemeLibraryManager
		{
			// Core itself serves as the scheme library manager.
			get { return core; }
		}

		/// <summary>
		/// Открыть окно главного приложения
		/// </summary>
		public void ShowGui()
		{
			core.ShowGui();
		}

		public IConfig Config
		{
			get	{return core.Config;}
		}
		
		public IPassport Passport
		{
			get	{return core.Passport;}
		}

		public MasterOpc.Engine.IProcessing Processing
		{
			get	{return core.Processing;}
		}

		public void AddMessage(string message)
		{
			core.AddMessage(message);
		}

		public ISchemeStatInfo SchemeStatInfo
		{
			get { return core.SchemeStatInfo; }
		}

		public ILicenseConstraints LicenseConstraints
		{
			get { return core.LicenseConstraints; }
		}

		#region For TrayIcon

		System.Windows.Forms.Timer	timer_ForTrayIcon = InteractiveThreadHlp.CreateTimerInThread("Main");

		object					sync_ForTrayIcon = new object();
		bool					isRunTime_ForTrayIcon;
		bool					isNewMessages_ForTrayIcon;

		EventHandler	timerHandler_ForTrayIcon;


		/// <summary>
		/// Both flags are written inside one lock in the tick handler and read here under the same
		/// lock, so they always come from the same tick.
		/// </summary>
		public void GetState_ForTrayIcon(out bool isRunTime, out bool isNewMessages)
		{
			lock (sync_ForTrayIcon)
			{
				isRunTime	= isRunTime_ForTrayIcon;
				isNewMessages = isNewMessages_ForTrayIcon;
			}
		}
		#endregion


		#region Implementation of IDisposable

		/// <summary>
		/// The null check plus clearing the field makes a second Dispose do nothing; the timer is
		/// stopped and unhooked before it is disposed.
		/// </summary>
		public void Dispose()
		{
			if (timer_ForTrayIcon != null)
			{
				timer_ForTrayIcon.Stop();
				timer_ForTrayIcon.Tick -= timerHandler_ForTrayIcon;
				timer_ForTrayIcon.Dispose();
				timer_ForTrayIcon = null;
			}
		}

		#endregion
	}
}
