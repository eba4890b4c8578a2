/*
 * Tests how the scheme loads and how starting and stopping runtime build and remove driver
 * elements. Most tests start a core through Host.InRuntime and compare DriverTree, a sorted list
 * of driver elements with their parents, against what start should build. Another test toggles
 * RuntimeMode and the build's driver key to see each refusal in turn. The last changes IsStarted,
 * then RuntimeMode, while running and waits for the effect.
 */
using System;
using System.Linq;
using DarkGray.OpcServer;
using DeviceSimulator;
using MasterOpc.Configurator;
using Xunit;

namespace MasterOpc.Processing.Tests
{
	public class RuntimeTests
	{
		/// <summary>A started device with a tag, its aggregate and a group to flatten; a device
		/// not started; one started with the runtime; one holding a kind the driver refuses there.</summary>
		internal const string Scheme = @"<Element>
  <Element Kind=""Device"" Name=""Dev"" IsStarted=""true"">
    <Element Kind=""Tag"" Name=""T1""><Property Name=""Unit"" Value=""V"" /><Element Kind=""Aggregate"" Name=""Avg"" /></Element>
    <Element Kind=""MasterOpcToolkitGroupDevice"" Name=""G""><Element Kind=""Tag"" Name=""T2"" /></Element>
  </Element>
  <Element Kind=""Device"" Name=""Off""><Element Kind=""Tag"" Name=""T3"" /></Element>
  <Element Kind=""Device"" Name=""Perm""><Property Name=""IsPermanentStarted"" Value=""true"" /></Element>
  <Element Kind=""Device"" Name=""Bad"" IsStarted=""true""><Element Kind=""Aggregate"" Name=""A"" /></Element>
</Element>";

		static ISchemeElement Element(Core core, string fullName) => Host.OnMain(() => SchemeElementHlp.GetChildByFullName(core.Root, fullName));

		/// <summary>
		/// Follows the scheme element to its driver element and casts it to the simulator's device.
		/// </summary>
		static DeviceElement Device(Core core, string fullName) => Host.OnMain(() => (DeviceElement)core.Processing.DriverItems2.Find(Element(core, fullName)).DriverElement);

		/// <summary>Each driver element as "source in parent driver element" ("-" for none or the
		/// driver), checking that every one belongs to the running driver.</summary>
		static string[] DriverTree(Core core)
		{
			// Every entry must belong to RuntimeDriver. A source that is not a scheme element is a
			// runtime property and is shown by its name. The ordinal sort keeps the order fixed so
			// it can be compared.
			return Host.OnMain(() => core.Processing.DriverItems2.All.Cast<IDriverElementInfo>().Select(info =>
			{
				Assert.Same(core.Processing.RuntimeDriver, ((SimulatedElement)info.DriverElement).Driver);
				var source = info.SourceElement as ISchemeElement;
				return (source != null ? source.GetFullName() : ((IRuntimeProperty)info.SourceElement).Name)
					+ " in " + ((info.ParentDriverElement as SimulatedElement)?.Name ?? "-");
			}).OrderBy(line => line, StringComparer.Ordinal).ToArray());
		}

		[Fact]
		public void SchemeLoadsTypedByTheDescriptionAndIsCounted()
		{
			var core = Host.NewCore(Scheme);
			try
			{
				Host.OnMain(() =>
				{
					Assert.IsType<DynamicSchemeElement>(core.Root);
					var dev = Element(core, "Dev").Data;
					// The flags follow the element kind: a device is startable and a DA group, a
					// tag is a DA and an HDA item, and an aggregate is only HDA.
					Assert.True(dev.IsStartable && dev.IsStarted && dev.IsDaGroup && !dev.IsDaItem && !dev.IsPermanentStarted);
					Assert.True(Element(core, "Perm").Data.IsPermanentStarted);
					var tag = Element(core, "Dev:T1").Data;
					Assert.True(tag.IsDaItem && tag.IsHdaItem && !tag.IsStartable);
					Assert.Equal("V", PropertiesHlp.FindProperty(tag.Properties, "Unit").Value);
					// T1 sets no HighEU here, yet it reads 100.0.
					Assert.Equal(100.0, PropertiesHlp.FindProperty(tag.Properties, "HighEU").Value);
					Assert.Equal("WriteCount", tag.RuntimeProperties.Cast<IRuntimeProperty>().Single().Name);
					var avg = Element(core, "Dev:T1:Avg").Data;
					Assert.True(avg.IsHdaItem && !avg.IsDaItem);
					// T2 sits under the group G and is found by its full name, with a double value
					// type.
					Assert.Equal(typeof(double), ((ICommonStandartItemProperties)core.RootService.GetItemByFullName("Dev:G:T2").OpcProperties).ValueType);

					// Ten elements are counted: Dev, T1, Avg, G, T2, Off, T3, Perm, Bad and A.
					// Three of them are tags.
					Assert.Equal(10, core.SchemeStatInfo.ElementCount);
					Assert.Equal(3, core.SchemeStatInfo.FindCategoryByName("Tag").Count);
					Assert.Equal("Устройство", core.SchemeStatInfo.FindCategoryByName("Device").DisplayName);
					Assert.Null(core.SchemeStatInfo.FindCategoryByName("DynamicGroup"));
				});
			}
			finally
			{
				Host.Dispose(core);
			}

			// A core with no scheme has an empty root and a count of 0.
			core = Host.NewCore();
			try
			{
				Assert.Empty(Host.OnMain(() => core.Root.TreeElement.ChildElements.Cast<object>().ToArray()));
				Assert.Equal(0, Host.OnMain(() => core.SchemeStatInfo.ElementCount));
			}
			finally
			{
				Host.Dispose(core);
			}
		}

		[Fact]
		public void EachGateRefusesRuntimeInTurn()
		{
			using (new Gates(withLicence: false))
			{
				var core = Host.NewCore(Scheme);
				try
				{
					// Both conditions start out failing. Each round expects the next refusal and
					// then changes one condition: first RuntimeMode is turned on, then the driver
					// key is reset, leaving only the missing licence.
					DarkGray.Working.Runtime.RuntimeMode = false;
					MasterOpc_BuildConfig.DriverKey = Guid.NewGuid();
					foreach (var refusal in new[]
					{
						"Ошибка при старте драйвера - 'Не найден электронный ключ защиты'",
						"Драйвер не создан: 'Драйвер не подходит для данного сервера'",
						"Ошибка при старте драйвера - 'Не найдена лицензия.  '",
					})
					{
						Host.OnMain(() => core.Processing.IsRunTime = true);
						// Only the last two messages are compared: the start message and the
						// refusal.
						Assert.Equal(new[] { "Стартуем драйвер", refusal }, Host.Messages(core).Skip(Host.Messages(core).Length - 2));
						Assert.False(core.Processing.IsRunTime);
						if (!DarkGray.Working.Runtime.RuntimeMode)
							DarkGray.Working.Runtime.RuntimeMode = true;
						else
							MasterOpc_BuildConfig.DriverKey = Guid.Empty;
					}
				}
				finally
				{
					Host.Dispose(core);
				}
			}
		}

		[Fact]
		public void StartMakesTheSchemeDriverElementsAndStopRemovesThem()
		{
			Host.InRuntime(Scheme, core =>
			{
				// Group flattened, "Off" left out with its tag, runtime properties as children,
				// "Perm" started with the runtime, "Bad" stopped on its refused aggregate.
				Assert.Equal(new[]
				{
					" in -", "Dev in -", "Dev:G:T2 in Dev", "Dev:T1 in Dev", "Dev:T1:Avg in T1", "Perm in -", "WriteCount in T1", "WriteCount in T2",
				}, DriverTree(core));
				// dev is kept so its IsStarted can still be checked after stop removes it from
				// DriverItems2.
				var dev = Device(core, "Dev");
				Assert.True(dev.IsStarted && Device(core, "Perm").IsStarted);
				Assert.False(Element(core, "Bad").Data.IsStarted);
				var messages = Host.Messages(core);
				Assert.Contains("Элемент 'Bad' не может содержать элемент вида 'Aggregate'", messages);
				Assert.Contains("Ошибка. Элемент 'Bad' прекращаем переводить в режим исполнения", messages);
				Assert.Equal("Драйвер успешно стартовал", messages.Last());

				Host.OnMain(() => core.Processing.IsRunTime = false);
				Assert.False(core.Processing.IsRunTime);
				Assert.Empty(Host.OnMain(() => core.Processing.DriverItems2.All.Cast<object>().ToArray()));
				Assert.False(dev.IsStarted);
				Assert.Equal("Драйвер остановлен", Host.Messages(core).Last());
			});
		}

		[Fact]
		public void AnElementTheDriverRefusesLeavesTheOthersToBeAdded()
		{
			// A tag at the top, where the driver takes devices only, and no startable element above it.
			Host.InRuntime(@"<Element><Element Kind=""Tag"" Name=""Stray"" /><Element Kind=""Device"" Name=""Dev"" IsStarted=""true""><Element Kind=""Tag"" Name=""T1"" /></Element></Element>", core =>
			{
				// Stray is refused and reported, but Dev and its tag are still added.
				Assert.Equal(new[] { " in -", "Dev in -", "Dev:T1 in Dev", "WriteCount in T1" }, DriverTree(core));
				Assert.Contains(Host.Messages(core), message => message.EndsWith("не может содержать элемент вида 'Tag'"));
			});
		}

		[Fact]
		public void ASecondStartAddsTheElementsUnderTheNewDriver()
		{
			Host.InRuntime(Scheme, core =>
			{
				Host.OnMain(() => core.Processing.IsRunTime = false);
				Host.OnMain(() => core.Processing.IsRunTime = true);
				// The stop marked every startable element not started: only "Perm" runs again.
				Assert.Equal(new[] { " in -", "Perm in -" }, DriverTree(core));
			});
		}

		[Fact]
		public void GlobalTimerResynchronisesAndStopsTheDriverWhenTheKeyGoes()
		{
			Host.InRuntime(Scheme, core =>
			{
				// The change is applied later, not at once, hence the wait.
				Host.OnMain(() => Element(core, "Off").Data.IsStarted = true);
				Assert.True(Host.WaitUntil(() => DriverTree(core).Contains("Off:T3 in Off")));
				Assert.True(Device(core, "Off").IsStarted);

				// Turning RuntimeMode off is detected later and stops the driver.
				DarkGray.Working.Runtime.RuntimeMode = false;
				Assert.True(Host.WaitUntil(() => !core.Processing.IsRunTime));
				Assert.Equal("Драйвер остановлен", Host.Messages(core).Last());
			});
		}
	}
}
