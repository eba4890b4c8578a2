/*
 * Tests the core's journal of messages and driver frames, and how the configuration is found and
 * saved. The logging test writes and reads Dev:T1 through WriteAndRead, queries the Logger by id
 * and by time, clears it, and then switches frame logging off and on again. A bare Logger with
 * small limits shows trimming. The configuration tests place MasterOpc.Config files beside the
 * program and in ServerConfig and load them through a Config subclass, or they start a core on a
 * broken file and wait for the periodic save.
 */
using System;
using System.IO;
using System.Linq;
using AlvaVio.OPC;
using DarkGray.OpcServer;
using Xunit;

namespace MasterOpc.Processing.Tests
{
	public class JournalConfigTests
	{
		public const string Scheme = "<Element><Element Kind=\"Device\" Name=\"Dev\" IsStarted=\"true\"><Element Kind=\"Tag\" Name=\"T1\" /></Element></Element>";

		public class Client : IOpcItem, IReading, IWriting
		{
			public string Name = "Dev:T1";
			public void OnData(OpcValue value) { }
			public TimeSpan SubscribePeriod => TimeSpan.Zero;
			public string GetFullName() => Name;
			public void OnRead(OpcValue value) { }
			public void OnWrite(int error) { }
		}

		/// <summary>Starts runtime on the scheme and writes the value to Dev:T1, then reads it.</summary>
		public static void WriteAndRead(Core core, object value)
		{
			var client = new Client();
			// Start, register, write and read all run in one Host.OnMain call, so nothing runs
			// between them.
			Host.OnMain(() =>
			{
				core.Processing.IsRunTime = true;
				var item = ((IProcessing)core.Processing).RegisterItem(client);
				item.Write(value, client);
				item.Read(client);
			});
		}

		[Fact]
		public void TheJournalKeepsMessagesAndTheDriversFramesWhileLoggingIsOn()
		{
			using (new Gates())
			{
				var core = Host.NewCore(Scheme);
				try
				{
					var logger = core.Logger;
					WriteAndRead(core, 5.0);
					// The first message after start is "Стартуем драйвер" with id 0: ids in a
					// fresh journal begin at 0, and -1 asks for everything.
					Assert.Equal("Стартуем драйвер", logger.GetNewMessages(-1L)[0].Message);
					Assert.Equal(0L, logger.GetNewMessages(-1L)[0].Id);
					var frames = logger.GetNewFrames(-1L);
					// One write and one read give two frames, ids 0 and 1: the write is the Send
					// and the read is the Receive.
					Assert.Equal(new[] { 0L, 1L }, frames.Select(f => f.Id));
					Assert.Equal(new[] { "Send", "Receive" }, frames.Select(f => f.Kind.ToString()));
					// Asking for frames after id 0 gives only the read frame.
					Assert.Equal("Чтение 'T1'", logger.GetNewFrames(0L).Single().Message);
					// The time overload includes the frame at the given time, so both frames are
					// returned.
					Assert.Equal(2, logger.GetNewFrames(frames[0].Time).Length);
					Assert.Empty(logger.GetNewMessages(DateTime.UtcNow.AddSeconds(1)));
					Assert.Contains("Запись 'T1'", File.ReadAllLines(Host.PathOf("frames.log"))[0]);
					Assert.Contains("Драйвер успешно стартовал", File.ReadAllText(Host.PathOf("messages.log")));

					Host.OnMain(() => { logger.ClearFrames(); logger.ClearMessages(); });
					Assert.Empty(logger.GetNewFrames(-1L));
					// After clearing, the last-added id is back at -1.
					Assert.Equal(-1L, logger.MessageAddedLastId);

					// Off by the configuration's switch, then on again by an explicit setting.
					Host.OnMain(() => core.Config.IsEnableLogging = false);
					WriteAndRead(core, 6.0);
					// With logging off in the configuration no frame is added. Setting
					// IsLoggingFrames afterwards turns frames back on, and ids start again at 0.
					Assert.Equal(-1L, logger.FrameAddedLastId);
					Host.OnMain(() => logger.IsLoggingFrames = true);
					WriteAndRead(core, 7.0);
					Assert.Equal(new[] { 0L, 1L }, logger.GetNewFrames(-1L).Select(f => f.Id));
				}
				finally
				{
					Host.Dispose(core);
				}
			}
		}

		[Fact]
		public void TheJournalIsTrimmedBackToTheMinimumPastTheMaximum()
		{
			// The limits are small so trimming is visible: past 4 messages the journal drops back
			// to 2, and past 3 frames it drops back to 1.
			var logger = new Logger(null) { MessagesMaximum = 4, MessagesMinimum = 2, FramesMaximum = 3, FramesMinimum = 1, IsLoggingFrames = true };
			for (int i = 0; i < 5; i++)
				logger.AddMessage("m" + i);
			// The fifth message exceeds the maximum of 4, so only the last 2 remain, with ids 3
			// and 4. The id counter keeps running.
			Assert.Equal(new[] { "m3", "m4" }, logger.GetNewMessages(-1L).Select(m => m.Message));
			// After id 3 comes only 4. After id 1, which was trimmed, every kept message is
			// returned. After 9 nothing is returned.
			Assert.Equal(new[] { 4L }, logger.GetNewMessages(3L).Select(m => m.Id));
			Assert.Equal(new[] { 3L, 4L }, logger.GetNewMessages(1L).Select(m => m.Id));
			Assert.Empty(logger.GetNewMessages(9L));
			Assert.Equal(4L, logger.MessageAddedLastId);

			for (int i = 0; i < 4; i++)
				logger.AddFrame(new byte[] { (byte)i }, AlvaVio.MasterOpc.Common.FrameKind.Receive);
			// Four frames, ids 0 to 3, exceed the maximum of 3, leaving the minimum of 1, which is
			// id 3.
			Assert.Equal(new[] { 3L }, logger.GetNewFrames(-1L).Select(f => f.Id));

			// A maximum of 0 keeps everything.
			logger.MessagesMaximum = 0;
			for (int i = 0; i < 5; i++)
				logger.AddMessage("n" + i);
			// The 2 kept messages plus the 5 new ones give 7, with none trimmed.
			Assert.Equal(7, logger.GetNewMessages(-1L).Length);
		}

		class ConfigFiles : Config
		{
			/// <summary>
			/// Lets the test call Config's Load through this subclass.
			/// </summary>
			public static Config Loaded() => Load();
		}

		static void Write(string name, string defaultFileName)
		{
			Directory.CreateDirectory(Host.PathOf("ServerConfig"));
			// A null name writes a cut-off document, so that file fails to parse.
			File.WriteAllText(Host.PathOf(name), defaultFileName == null ? "<Config><Default" : "<Config><DefaultFileName>" + defaultFileName + "</DefaultFileName></Config>");
		}

		[Fact]
		public void TheConfigurationIsLoadedNextToTheProgramThenInServerConfigThenFromTheOldFile()
		{
			// On Main, where the save timers of earlier cores tick, so none writes in between.
			Host.OnMain(() =>
			{
				Host.Clean();
				Write("MasterOpc.Config", "exe.xml");
				Write("ServerConfig/MasterOpc.Config", "server.xml");
				Write("ServerConfig/MasterOpcHda.Config", "old.xml");
				// The search order is MasterOpc.Config beside the program, then
				// ServerConfig/MasterOpc.Config, then ServerConfig/MasterOpcHda.Config. A broken
				// or deleted file passes the search to the next one, and with none left
				// DefaultFileName is null.
				Assert.Equal("exe.xml", ConfigFiles.Loaded().DefaultFileName);
				// A file that may only be read, here because another reader holds it, loads too.
				using (new FileStream(Host.PathOf("MasterOpc.Config"), FileMode.Open, FileAccess.Read, FileShare.Read))
					Assert.Equal("exe.xml", ConfigFiles.Loaded().DefaultFileName);
				Write("MasterOpc.Config", null);
				Assert.Equal("server.xml", ConfigFiles.Loaded().DefaultFileName);
				File.Delete(Host.PathOf("ServerConfig/MasterOpc.Config"));
				Assert.Equal("old.xml", ConfigFiles.Loaded().DefaultFileName);
				File.Delete(Host.PathOf("ServerConfig/MasterOpcHda.Config"));
				Assert.Null(ConfigFiles.Loaded().DefaultFileName);
				Host.Clean();
			});
		}

		[Fact]
		public void ABrokenConfigurationIsReportedAndTheDefaultsAreSavedEvery30Seconds()
		{
			// The configuration fails to parse, so one message mentioning XML is logged and
			// defaults such as IsShowItemValues true are used.
			var core = Host.NewCore(config: "<Config><Default");
			try
			{
				var config = Host.OnMain(() => core.Config);
				Assert.Contains("XML", Host.Messages(core).Single());
				Assert.True(config.IsShowItemValues);
				Host.OnMain(() => config.DefaultFileName = "saved.xml");
				var path = Host.PathOf("ServerConfig/MasterOpc.Config");
				// Waits up to 35 s, longer than the 30 s save period. IOException counts as not
				// yet saved, since the file may be in use.
				Assert.True(Host.WaitUntil(() =>
				{
					try { return File.ReadAllText(path).Contains("<DefaultFileName>saved.xml<"); }
					catch (IOException) { return false; }
				}, 35000));
			}
			finally
			{
				Host.Dispose(core);
			}
		}
	}
}
