/*
 * Checks how the core picks its driver factory and wraps it in add-ons, how it reads and caches
 * the driver's description, and where it finds scheme libraries. AddOn and its subclasses pass
 * every call through to the factory they wrap. OwnFactory returns whatever the static Describe
 * delegate gives. DriverType swaps DriverSettings.DriverConfigType for the length of a using
 * block. Describe, DriverConfigType and the reflected spinner field are all static, so these tests
 * share them across the process.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AlvaVio.MasterOpc.Common;
using DeviceSimulator;
using MasterOpc.Configurator;
using MasterOpc.Processing.DriverDummy;
using Xunit;

namespace MasterOpc.Processing.Tests
{
	/// <summary>An add-on as Adapters.xml lists it: it wraps the factory built before it.</summary>
	public class AddOn : IDriverFactory
	{
		/// <summary>
		/// Inner is the factory this add-on wraps; the first test walks the chain through it.
		/// </summary>
		public readonly IDriverFactory Inner;
		public AddOn(IDriverFactory inner) { Inner = inner; }
		/// <summary>
		/// Services passes straight through, so setting it on the outermost add-on reaches the real
		/// driver factory.
		/// </summary>
		public IServices Services { get { return Inner.Services; } set { Inner.Services = value; } }
		public IDescriptionGenerator CreateGenerator() => Inner.CreateGenerator();
		public IDriver CreateDriver() => Inner.CreateDriver();
	}

	public class FirstAddOn : AddOn { public FirstAddOn(IDriverFactory inner) : base(inner) { } }

	public class LastAddOn : AddOn { public LastAddOn(IDriverFactory inner) : base(inner) { } }

	/// <summary>A driver whose description the test gives.</summary>
	public class OwnFactory : IDriverFactory, IDescriptionGenerator
	{
		public const string TypeName = "MasterOpc.Processing.Tests.OwnFactory, MasterOpc.Processing.Tests";
		public static Func<string> Describe;
		public IServices Services { get; set; }
		public IDescriptionGenerator CreateGenerator() => this;
		/// <summary>
		/// Throws because these tests use only the description, not a driver.
		/// </summary>
		public IDriver CreateDriver() => throw new NotSupportedException();
		/// <summary>
		/// Each read calls Describe again, so the text returned depends on the delegate in place at
		/// that moment.
		/// </summary>
		public string Description => Describe();
	}

	/// <summary>Names another driver type in place of the Settings.xml one, and puts that back.</summary>
	public sealed class DriverType : IDisposable
	{
		/// <summary>
		/// The field initializer runs before the constructor body, so saved holds the setting as it
		/// was before the swap, and Dispose restores that value.
		/// </summary>
		readonly string saved = DriverSettings.DriverConfigType;
		public DriverType(string type) { DriverSettings.DriverConfigType = type; }
		public void Dispose() { DriverSettings.DriverConfigType = saved; }
	}

	public class DriverTests
	{
		/// <summary>
		/// Reads Core's private static animationState by reflection; GetValue(null) is valid only
		/// because the field is static.
		/// </summary>
		static int Spinner => (int)typeof(Core).GetField("animationState", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

		/// <summary>
		/// Cast throws InvalidCastException on any header that is not an ISchemeLibraryHeader.
		/// </summary>
		static string[] Names(ICollection headers) => headers.Cast<ISchemeLibraryHeader>().Select(h => h.Name).ToArray();

		[Fact]
		public void AddOnsWrapTheDriverFactoryInReverseFileOrder()
		{
			var core = Host.NewCore();
			try
			{
				// Of the four adapters, the disabled one and the one whose assembly does not exist
				// are skipped. The other two wrap in reverse file order, so the first listed ends
				// up outermost.
				File.WriteAllText(Host.PathOf("Adapters.xml"), @"<Adapters>
  <Adapter type=""MasterOpc.Processing.Tests.FirstAddOn"" assembly=""MasterOpc.Processing.Tests.dll"" />
  <Adapter type=""MasterOpc.Processing.Tests.AddOn"" assembly=""MasterOpc.Processing.Tests.dll"" disabled=""true"" />
  <Adapter type=""No.Such.AddOn"" assembly=""No.Such"" />
  <Adapter type=""MasterOpc.Processing.Tests.LastAddOn"" assembly=""MasterOpc.Processing.Tests.dll"" />
</Adapters>");
				var first = Assert.IsType<FirstAddOn>(Host.OnMain(() => core.DriverFactory));
				var last = Assert.IsType<LastAddOn>(first.Inner);
				var driver = Assert.IsType<SimulatorDriverFactory>(last.Inner);
				Assert.NotNull(driver.Services);
				// The add-ons leave DriverInfo alone: the display name is still the simulator's.
				Assert.Equal("Имитатор устройств", core.DriverInfo.DriverDisplayName);
			}
			finally { Host.Dispose(core); }
		}

		[Fact]
		public void ADriverThatFailsToLoadIsReplacedByTheDummy()
		{
			// An unloadable type name yields the dummy factory, a message starting with the fixed
			// text, and fixed display and about texts.
			using (new DriverType("No.Such.Factory, No.Such.Assembly"))
			{
				var core = Host.NewCore();
				try
				{
					Assert.IsType<DriverFactoryDummy>(Host.OnMain(() => core.DriverFactory));
					Assert.Contains(Host.Messages(core), m => m.StartsWith("Не удалось загрузить драйвер потому что "));
					Assert.Equal("Драйвер не загружен", core.DriverInfo.DriverDisplayName);
					Assert.Equal("Протокольный драйвер не загружен.", core.DriverInfo.AboutDialog);
				}
				finally { Host.Dispose(core); }
			}
		}

		[Fact]
		public void TheDescriptionGetsGroupKindsIsCachedNextToTheProgramAndNamesTheDriver()
		{
			const string description = @"<Description DisplayName=""Свой драйвер"">
  <System AboutDialog=""О своём"" />
  <Aggregates><Aggregate Id=""3"" Name=""Среднее"" /></Aggregates>
  <Kinds>
    <Kind Name=""Device""><Child Kind=""Tag"" /></Kind>
    <Kind Name=""Tag"" />
  </Kinds>
</Description>";
			using (new DriverType(OwnFactory.TypeName))
			{
				int spinning = -1;
				// Describe sleeps 700 ms and then records the spinner; the test expects 2 while
				// the description is being made and 0 once it is done.
				OwnFactory.Describe = () => { Thread.Sleep(700); spinning = Spinner; return description; };
				var core = Host.NewCore();
				try
				{
					var root = Host.OnMain(() => core.RootDescription);
					Assert.Equal(2, spinning);
					Assert.Equal(0, Spinner);
					// The group kind MasterOpcToolkitGroupDevice is appended after the driver's
					// kinds and can hold both Tag and itself.
					Assert.Equal(new[] { "Device", "Tag", "MasterOpcToolkitGroupDevice" }, root.Kinds.Select(k => k.Name));
					Assert.Equal(new[] { "Tag", "MasterOpcToolkitGroupDevice" }, root.FindKind("MasterOpcToolkitGroupDevice").Children.Select(c => c.Kind));
					Assert.Equal("Среднее", core.AdditionalAggregates.Single().Name);
					Assert.Equal("Свой драйвер", core.DriverInfo.DriverDisplayName);
					Assert.Equal("О своём", core.DriverInfo.AboutDialog);
					Assert.Equal(OwnFactory.TypeName, core.DriverInfo.DriverFactoryName);
					// The driver's text is cached verbatim in Description.str next to the program,
					// and the version with the group kinds added goes to DescriptionAddGroups.str.
					Assert.Equal(description, File.ReadAllText(Host.PathOf("Description.str")));
					Assert.Contains("MasterOpcToolkitGroupDevice", File.ReadAllText(Host.PathOf("DescriptionAddGroups.str")));
				}
				finally { Host.Dispose(core); }

				// A later core takes the description from the files, not from the driver.
				OwnFactory.Describe = () => throw new InvalidOperationException();
				core = Host.OnMain(() => new Core(false));
				try { Assert.Equal("Свой драйвер", core.DriverInfo.DriverDisplayName); }
				finally { Host.Dispose(core); }
			}
		}

		[Fact]
		public void LibrariesAreLookedForInTheDriverThenOnDisk()
		{
			var core = Host.NewCore();
			try
			{
				var folder = Host.PathOf(Core.StandardLibrariesFolderName);
				Assert.Empty(Host.OnMain(() => core.CustomSchemeLibraryHeaders));
				Assert.True(Directory.Exists(folder));
				// The malformed file is skipped without failing, and the well-formed file next to
				// it is still read.
				File.WriteAllText(Path.Combine(folder, "bad.m_opc_lib"), "<Description><Libraries>");
				File.WriteAllText(Path.Combine(folder, "own.m_opc_lib"), @"<Description><Libraries>
  <Library Name=""Simulator""><Element Kind=""Device"" Name=""С диска"" /></Library>
  <Library Name=""Own""><Element Kind=""Device"" Name=""Своё"" /></Library>
</Libraries></Description>");
				// Custom headers list the driver's Simulator followed by the disk's Own, and the
				// disk's own Simulator adds no second entry. FindSchemeLibrary("Simulator") then
				// returns the driver's "Устройство", not "С диска".
				Assert.Equal(new[] { "Simulator", "Own" }, Names(Host.OnMain(() => core.CustomSchemeLibraryHeaders)));
				Assert.Equal(new[] { "Simulator" }, Names(Host.OnMain(() => core.DriverSchemeLibraryHeaders)));
				Assert.Equal("Устройство", ((SchemeLibrary)Host.OnMain(() => core.FindSchemeLibrary("Simulator"))).Persist.Elements[0].Name);
				Assert.Equal("Своё", ((SchemeLibrary)Host.OnMain(() => core.FindSchemeLibrary("Own"))).Persist.Elements[0].Name);
				Assert.Null(Host.OnMain(() => core.FindSchemeLibrary("Nowhere")));
			}
			finally { Host.Dispose(core); }

			// A description without xmlns.
			using (new DriverType(OwnFactory.TypeName))
			{
				// The description has no xmlns, yet its libraries are still read and found by
				// name.
				OwnFactory.Describe = () => @"<Description DisplayName=""Свой""><Libraries><Library Name=""Plain"" /></Libraries></Description>";
				core = Host.NewCore();
				try
				{
					Assert.Equal(new[] { "Plain" }, Names(Host.OnMain(() => core.DriverSchemeLibraryHeaders)));
					Assert.Equal("Plain", Host.OnMain(() => core.FindSchemeLibrary("Plain")).Name);
				}
				finally { Host.Dispose(core); }
			}
		}
	}
}
