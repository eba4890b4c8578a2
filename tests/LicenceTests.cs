/*
 * Tests how licence files are checked when runtime starts. The first test writes three bad
 * licences beside the licence Gates provides: one edited after signing, one signed with another
 * key, and one truncated. It expects each to be reported with its reason while only "open" is
 * kept. The second writes licences that each fail one condition and expects a single refusal
 * listing every reason. It then shows that a runtime interval is enforced by CheckLicense while
 * running, not at start.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace MasterOpc.Processing.Tests
{
	public class LicenceTests
	{
		/// <summary>
		/// A licence carrying the simulator factory's name applies to this driver.
		/// </summary>
		const string ThisDriver = "<DriverName>" + Gates.SimulatorFactory + "</DriverName>";

		[Fact]
		public void EachRefusedLicenceFileIsReportedWithItsReason()
		{
			using (var gates = new Gates())
			{
				gates.WriteLicence("edited", "<SchemeElementCount>1</SchemeElementCount>" + ThisDriver);
				var edited = Host.PathOf("edited.m_opc_license");
				// Raising the count after signing makes the licence count as edited.
				File.WriteAllText(edited, File.ReadAllText(edited).Replace(">1<", ">1000<"));
				// Signed with a fresh 1024-bit RSA key, so the licence is reported as coming from
				// another server.
				gates.WriteLicence("foreign", ThisDriver, new RSACryptoServiceProvider(1024));
				File.WriteAllText(Host.PathOf("broken.m_opc_license"), "<Signature");
				var core = Host.NewCore(RuntimeTests.Scheme);
				try
				{
					Host.OnMain(() => core.Processing.IsRunTime = true);
					Assert.True(core.Processing.IsRunTime);
					Assert.Equal(new[] { "open" }, core.LicenseConstraints.Licences.Select(licence => licence.Name));
					var messages = Host.Messages(core);
					// Each refused file must have exactly one message naming it.
					string Reported(string name) => messages.Single(message => message.Contains("Ошибка при загрузке лицензии '" + name + "'"));
					Assert.Contains("Лицензия подтвергалась правке", Reported("edited"));
					Assert.Contains("Лицензия от другого сервера", Reported("foreign"));
					Assert.Contains("XmlException", Reported("broken"));
				}
				finally
				{
					Host.Dispose(core);
				}
			}
		}

		[Fact]
		public void CheckLicenseRefusesWithEveryReasonAndAcceptsTheFirstThatPasses()
		{
			using (var gates = new Gates(withLicence: false))
			{
				gates.WriteLicence("other", "<DriverName>Other.DriverFactory, Other</DriverName>");
				gates.WriteLicence("expired", "<ExpireDate>2000-01-01T00:00:00</ExpireDate>" + ThisDriver);
				// "small" allows 9 elements but the scheme has 10; "tags" allows 2 tags but the
				// scheme has 3.
				gates.WriteLicence("small", "<SchemeElementCount>9</SchemeElementCount>" + ThisDriver);
				gates.WriteLicence("tags", "<Category><Name>Tag</Name><DisplayName>Теги</DisplayName><ElementCount>2</ElementCount></Category>" + ThisDriver);
				var core = Host.NewCore(RuntimeTests.Scheme);
				try
				{
					Host.OnMain(() => core.Processing.IsRunTime = true);
					Assert.False(core.Processing.IsRunTime);
					var refusal = Host.Messages(core).Last();
					Assert.StartsWith("Ошибка при старте драйвера - 'Не найдена лицензия.  Лицензия '", refusal);
					Assert.Contains("Лицензия 'Лицензия other(other)': Лицензия от другого драйвера", refusal);
					Assert.Contains("Лицензия 'Лицензия expired(expired)': Истекло время действия лицензии", refusal);
					Assert.Contains("Лицензия 'Лицензия small(small)': Превышено общее кол-во элементов", refusal);
					Assert.Contains("Лицензия 'Лицензия tags(tags)': Превышено кол-во элементов категории Тег(Tag)", refusal);
				}
				finally
				{
					Host.Dispose(core);
				}

				// The runtime limit does not hold at start, only while the driver runs.
				gates.WriteLicence("short", "<RuntimeInterval>00:00:00.001</RuntimeInterval>" + ThisDriver);
				core = Host.NewCore(RuntimeTests.Scheme);
				try
				{
					Host.OnMain(() => core.Processing.IsRunTime = true);
					Assert.True(core.Processing.IsRunTime);
					// 20 ms is well past the 1 ms interval.
					Thread.Sleep(20);
					var exceeded = Host.OnMain(() => Record.Exception(() => core.Processing.CheckLicense()));
					Assert.IsType<Processing.CheckException>(exceeded);
					Assert.Contains("Лицензия 'Лицензия short(short)': Превышено время непрерывной работы runtime-а", exceeded.Message);
				}
				finally
				{
					Host.Dispose(core);
				}
			}
		}
	}
}
