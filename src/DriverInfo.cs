/*
 * Answers driver identity queries for the engine. The display name and about dialog are read from
 * the core's root description on every call; the factory name and light-mode flag come from the
 * static DriverSettings, whose first use loads Settings.xml beside the assembly and throws if that
 * file is absent.
 */
using ALVAVIOSystem.Library;

namespace MasterOpc.Processing
{
	internal class DriverInfo : MasterOpc.Engine.IDriverInfo
	{
		public DriverInfo(Core core)
		{
			this.core = core;
		}
		private DriverSettings _driverSettings;
		private Core core;

		public string DriverDisplayName
		{
			get 
			{
				// A non-empty system-level display name wins; otherwise the root description's own
				// DisplayName is used.
				if (! core.RootDescription.System.DriverDisplayName.IsEmpty())
					return core.RootDescription.System.DriverDisplayName;
				else
					return core.RootDescription.DisplayName;
			}
		}

		public string DriverFactoryName
		{
			get 
			{
				string code = DriverSettings.DriverConfigType;
				return code;
			}
		}

		public string isLightMode
		{
			get
			{
				return DriverSettings.isLightMode;
			}
		}

		public string AboutDialog
		{
			get 
			{
				return core.RootDescription.System.AboutDialog;
			}
		}
	}

}
