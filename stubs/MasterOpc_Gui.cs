// Stand-in for the configurator's main window (MasterOpc_Gui): a plain window that holds the
// server's locker until it is disposed; the configurator itself is not rebuilt.
using System;
using System.Windows.Forms;
using MasterOpc.Engine;

namespace MasterOpc_Gui
{
	public class MainForm : Form
	{
		public MainForm(IDesignCore designCore, IDisposable serverLocker)
		{
			Text = "Конфигуратор";
			if (serverLocker != null)
				Disposed += delegate { serverLocker.Dispose(); };
		}
	}
}
