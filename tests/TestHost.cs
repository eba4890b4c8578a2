using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using DarkGray.OpcServer;
using MasterOpc.Processing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MasterOpc.Processing.Tests
{
	/// <summary>
	/// Runs the program's pieces as the program joins them: on the interactive thread "Main",
	/// in the program's folder (the test output folder), with the files the program reads.
	/// </summary>
	public static class Host
	{
		public static string Dir => Application.StartupPath;

		public static string PathOf(string name) => Path.Combine(Dir, name);

		public static T OnMain<T>(Func<T> call) => (T)InteractiveThreads.Current.Invoke("Main", call, null);

		public static void OnMain(Action call) => InteractiveThreads.Current.Invoke("Main", call, null);

		/// <summary>Removes every file the program writes or reads next to itself.</summary>
		public static void Clean()
		{
			foreach (var name in new[] { "Description.str", "DescriptionAddGroups.str", "MasterOpc.Config", "Adapters.xml", "Remote.config", "messages.log", "frames.log", "scheme.xml" })
				File.Delete(PathOf(name));
			foreach (var dir in Directory.GetDirectories(Dir).Where(d => Path.GetFileName(d).StartsWith("ServerConfig") || Path.GetFileName(d).StartsWith("ServerLibraries") || Path.GetFileName(d).StartsWith("Состояние сервера")))
				Directory.Delete(dir, true);
		}

		/// <summary>
		/// A new core in a clean folder, with the scheme given as XML (none: an empty root) and
		/// the configuration and the add-ons given as XML. The configuration is read at once, on
		/// Main, where the save timers of earlier cores tick, so none of them can write the file
		/// in between.
		/// </summary>
		public static Core NewCore(string scheme = null, string config = null, string adapters = null)
		{
			return OnMain(() =>
			{
				Clean();
				if (adapters != null)
					File.WriteAllText(PathOf("Adapters.xml"), adapters);
				if (scheme != null)
				{
					File.WriteAllText(PathOf("scheme.xml"), scheme);
					config = config ?? "<Config><DefaultFileName>scheme.xml</DefaultFileName></Config>";
				}
				if (config != null)
				{
					Directory.CreateDirectory(PathOf("ServerConfig"));
					File.WriteAllText(PathOf("ServerConfig/MasterOpc.Config"), config);
				}
				var core = new Core(false);
				core.Config.ToString();
				return core;
			});
		}

		public static void Dispose(Core core)
		{
			OnMain(() => core.Dispose());
		}

		/// <summary>Runs body with runtime started behind the gates on a new core with the scheme.</summary>
		public static void InRuntime(string scheme, Action<Core> body)
		{
			using (new Gates())
			{
				var core = NewCore(scheme);
				try
				{
					OnMain(() => core.Processing.IsRunTime = true);
					Assert.True(core.Processing.IsRunTime);
					body(core);
				}
				finally { Dispose(core); }
			}
		}

		public static bool WaitUntil(Func<bool> condition, int milliseconds = 5000)
		{
			var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
			while (!condition())
			{
				if (DateTime.UtcNow > deadline)
					return false;
				Thread.Sleep(20);
			}
			return true;
		}

		public static string[] Messages(Core core) => core.Logger.GetNewMessages(-1L).Select(m => m.Message).ToArray();
	}

	/// <summary>
	/// Opens the gates the way a test may: the protection key is set, the driver label check is
	/// turned off, and licences are signed with a key pair made here.
	/// </summary>
	public sealed class Gates : IDisposable
	{
		readonly Guid driverKey = MasterOpc_BuildConfig.DriverKey;
		readonly string signKey = MasterOpc_BuildConfig.SignKey;
		readonly RSA key = new RSACryptoServiceProvider(1024);

		public const string SimulatorFactory = "DeviceSimulator.SimulatorDriverFactory, MasterOpc.Stubs";

		public Gates(bool withLicence = true)
		{
			DarkGray.Working.Runtime.RuntimeMode = true;
			MasterOpc_BuildConfig.DriverKey = Guid.Empty;
			MasterOpc_BuildConfig.SignKey = key.ToXmlString(false);
			DeleteLicences();
			if (withLicence)
				WriteLicence("open", "<DriverName>" + SimulatorFactory + "</DriverName>");
		}

		/// <summary>Writes a licence file signed with this key, its License element holding body.</summary>
		public void WriteLicence(string name, string body, RSA signer = null)
		{
			var document = new XmlDocument { PreserveWhitespace = true };
			document.LoadXml(string.Format("<License name=\"{0}\" displayName=\"Лицензия {0}\">{1}</License>", name, body));
			File.WriteAllText(Host.PathOf(name + ".m_opc_license"), Sign(document.DocumentElement, signer ?? key));
		}

		public static string Sign(XmlElement license, RSA signer)
		{
			var signed = new SignedXml { SigningKey = signer };
			var data = new System.Security.Cryptography.Xml.DataObject { Id = "License", Data = license.SelectNodes(".") };
			signed.AddObject(data);
			signed.AddReference(new Reference("#License"));
			var keyInfo = new KeyInfo();
			keyInfo.AddClause(new RSAKeyValue(signer));
			signed.KeyInfo = keyInfo;
			signed.ComputeSignature();
			return signed.GetXml().OuterXml;
		}

		static void DeleteLicences()
		{
			foreach (var file in Directory.GetFiles(Host.Dir, "*.m_opc_license"))
				File.Delete(file);
		}

		public void Dispose()
		{
			DeleteLicences();
			DarkGray.Working.Runtime.RuntimeMode = false;
			MasterOpc_BuildConfig.DriverKey = driverKey;
			MasterOpc_BuildConfig.SignKey = signKey;
		}
	}
}
