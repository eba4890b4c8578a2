// Stand-in for the server engine's contracts (MasterOpc.Engine) and for the CoreLocker that
// hands the one running core to whoever asks for it.
using System;
using System.Threading;

namespace MasterOpc.Engine
{
	public interface ICore
	{
		DarkGray.OpcServer.IProcessing DaProcessing { get; }
		bool IsLightMode { get; }
		ILicenseConstraints LicenseConstraints { get; }
		IDriverInfo DriverInfo { get; }
		ISchemeStatInfo SchemeStatInfo { get; }
		/// <summary>The driver's description, which types the scheme.</summary>
		MasterOpc.Configurator.RootDescription RootDescription { get; }
		void AddMessage(string message);
	}

	/// <summary>What the core and its design facade share; Invoke and its kin run on the "Main" thread.</summary>
	public interface ICommonCore
	{
		IConfig Config { get; }
		IProcessing Processing { get; }
		IAsyncResult BeginInvoke(Delegate method, object[] args);
		object Invoke(Delegate method, object[] args);
		object EndInvoke(IAsyncResult result);
	}

	/// <summary>The facade the user interface reaches the core through.</summary>
	public interface IDesignCore
	{
		MasterOpc.Configurator.ISchemer Schemer { get; }
	}

	public interface IProcessing
	{
		bool IsRunTime { get; }
	}

	public interface IConfig
	{
		string ConfigDirectory { get; }
		/// <summary>The scheme file loaded at start, relative to the program's folder.</summary>
		string DefaultFileName { get; }
	}

	public interface IPassport
	{
	}

	public interface IToolkitFeatures
	{
	}

	public interface IDriverInfo
	{
		string DriverFactoryName { get; }
		string DriverDisplayName { get; }
		string AboutDialog { get; }
	}

	public interface ILicenseConstraints
	{
		ILicenseConstraint[] Licences { get; }
	}

	public interface ILicenseConstraint
	{
		string Name { get; }
		string DisplayName { get; }
		string DriverName { get; }
		/// <summary>DateTime.MaxValue: no expiry.</summary>
		DateTime ExpireDate { get; }
		/// <summary>TimeSpan.MaxValue: no limit.</summary>
		TimeSpan RuntimeInterval { get; }
		/// <summary>int.MaxValue: no limit.</summary>
		int SchemeElementCount { get; }
		ILicenseConstraintBySchemeCategory[] SchemeCategories { get; }
	}

	public interface ILicenseConstraintBySchemeCategory
	{
		string Name { get; }
		int ElementCount { get; }
	}

	public interface ISchemeStatInfo
	{
		int ElementCount { get; }
		/// <summary>Null when the scheme has no such category.</summary>
		ISchemeCategoryStatInfo FindCategoryByName(string name);
	}

	public interface ISchemeCategoryStatInfo
	{
		string Name { get; }
		string DisplayName { get; }
		int Count { get; }
	}

	public interface IRootService
	{
		MasterOpc.Configurator.ISchemerItem GetItemByFullName(string fullName);
	}

	/// <summary>
	/// Hands out the one running core and holds the server until Dispose; here the server runs
	/// until the process ends, so the hold keeps nothing more. The start registers the core; a
	/// locker made with wait set waits until it is registered.
	/// </summary>
	public class CoreLocker : IDisposable
	{
		static readonly object sync = new object();
		static ICore registered;

		public static void Register(ICore core)
		{
			lock (sync)
			{
				registered = core;
				Monitor.PulseAll(sync);
			}
		}

		public CoreLocker(bool wait) : this(wait, null)
		{
		}

		public CoreLocker(bool wait, string owner)
		{
			lock (sync)
			{
				while (wait && registered == null)
					Monitor.Wait(sync);
				Core = registered;
			}
		}

		public ICore Core { get; }

		public void Dispose()
		{
		}
	}
}
