/*
 * Starts the program through its real entry point in a cleaned folder and without Gates, then
 * checks that the window shows, runtime is refused for the missing key, and the description is
 * loaded and written.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace MasterOpc.Processing.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartShowsTheWindowLoadsTheDescriptionAndRefusesRuntimeWithoutTheKey()
		{
			// Cleaning first makes messages.log begin with this start, so log[0] and log[1] are
			// this run's lines.
			Host.Clean();
			var core = Program.Start();
			try
			{
				Assert.True(Host.OnMain(() => core.GetMainForm().Visible));
				var log = File.ReadAllLines(Host.PathOf("messages.log"));
				Assert.Contains("Стартуем драйвер", log[0]);
				Assert.Contains("Не найден электронный ключ защиты", log[1]);
				Assert.False(core.Processing.IsRunTime);

				Assert.NotNull(Host.OnMain(() => core.TreeSpace));
				Assert.Equal("Имитатор устройств", core.DriverInfo.DriverDisplayName);
				Assert.True(File.Exists(Host.PathOf("DescriptionAddGroups.str")));
			}
			finally
			{
				Host.Dispose(core);
			}
		}
	}
}
