/*
 * Start creates the tray icon and a one-second timer whose ticks poll DesignCore for two flags and
 * redraw the icon and tooltip. The four flag combinations each get an icon, drawn on first need
 * and then reused. Dispose stops the timer and removes the icon, and it may be called more than
 * once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MasterOpc.Engine;

namespace MasterOpc.Processing
{
	/// <summary>
	/// The server's tray icon. Its tooltip shows the server name; it follows
	/// DesignCore.GetState_ForTrayIcon (runtime on or off, new messages not yet viewed), and a
	/// double click opens the main window. The icons are plainly drawn placeholders.
	/// </summary>
	public class TrayIconStarter : IDisposable
	{
		private DesignCore designCore;
		private string serverName;
		private NotifyIcon notifyIcon;
		private Timer timer;
		private Icon[] icons = new Icon[4];

		public TrayIconStarter(IDesignCore designCore, string serverName)
		{
			// The cast throws InvalidCastException for any IDesignCore that is not a DesignCore.
			this.designCore = (DesignCore)designCore;
			this.serverName = serverName;
		}

		public void Start()
		{
			notifyIcon = new NotifyIcon();
			notifyIcon.DoubleClick += delegate { designCore.ShowGui(); };
			timer = new Timer();
			timer.Interval = 1000;
			timer.Tick += delegate { UpdateState(); };
			timer.Start();
			// Sets the icon and tooltip before the icon is shown, so it appears at once instead of
			// a second later.
			UpdateState();
			notifyIcon.Visible = true;
		}

		private void UpdateState()
		{
			bool isRunTime, isNewMessages;
			designCore.GetState_ForTrayIcon(out isRunTime, out isNewMessages);
			// The index packs both flags into 0..3; for example runtime on with new messages gives
			// 1 + 2 = 3.
			int state = (isRunTime ? 1 : 0) + (isNewMessages ? 2 : 0);
			if (icons[state] == null)
				icons[state] = DrawIcon(isRunTime, isNewMessages);
			notifyIcon.Icon = icons[state];
			notifyIcon.Text = string.Format("{0} - {1}{2}", serverName,
				isRunTime ? "исполнение" : "остановлен",
				isNewMessages ? ", новые сообщения" : "");
		}

		private static Icon DrawIcon(bool isRunTime, bool isNewMessages)
		{
			using (Bitmap bitmap = new Bitmap(16, 16))
			{
				using (Graphics graphics = Graphics.FromImage(bitmap))
				{
					graphics.FillEllipse(isRunTime ? Brushes.Green : Brushes.Gray, 1, 1, 14, 14);
					if (isNewMessages)
						graphics.FillRectangle(Brushes.Red, 10, 0, 6, 6);
				}
				// The bitmap is disposed when the block ends; the icon keeps the separate handle
				// made by GetHicon.
				return Icon.FromHandle(bitmap.GetHicon());
			}
		}

		public void Dispose()
		{
			// Each field is cleared after disposal, so a second call, or a call before Start, does
			// nothing.
			if (timer != null)
			{
				timer.Dispose();
				timer = null;
			}
			if (notifyIcon != null)
			{
				notifyIcon.Visible = false;
				notifyIcon.Dispose();
				notifyIcon = null;
			}
		}
	}
}
