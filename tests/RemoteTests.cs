/*
 * Runs the program under mono as a separate process in a temporary folder that holds a remoting
 * configuration. The test waits until the process's tcp port accepts connections, then activates
 * RemoteCore at that url and reads the scheme tree. The server loads scheme.xml because the
 * ServerConfig file names it as the default. The finally block kills the process and deletes the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Remoting.Activation;
using Xunit;

namespace MasterOpc.Processing.Tests
{
	public class RemoteTests
	{
		/// <summary>
		/// Must match the port and address given in RemoteConfig.
		/// </summary>
		const string Url = "tcp://127.0.0.1:47315";

		/// <summary>Remote.config as a user writes it: RemoteCore activated by clients over tcp on loopback.</summary>
		const string RemoteConfig = @"<configuration><system.runtime.remoting><application>
  <service><activated type=""MasterOpc.Processing.RemoteCore, MasterOpc.Processing"" /></service>
  <channels><channel ref=""tcp"" port=""47315"" bindTo=""127.0.0.1"" machineName=""127.0.0.1"" /></channels>
</application></system.runtime.remoting></configuration>";

		[Fact]
		public void AClientInAnotherProcessReadsTheSchemeTree()
		{
			// Remoting is configured once per process, so the server is the program itself in a
			// copy of its folder.
			var dir = Path.Combine(Path.GetTempPath(), "RemoteTests." + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dir, "ServerConfig"));
			foreach (var name in new[] { "MasterOpc.Processing.exe", "MasterOpc.Processing.exe.config", "MasterOpc.Stubs.dll", "Settings.xml" })
				File.Copy(Host.PathOf(name), Path.Combine(dir, name));
			File.WriteAllText(Path.Combine(dir, "Remote.config"), RemoteConfig);
			File.WriteAllText(Path.Combine(dir, "scheme.xml"), "<Element><Element Kind=\"Device\" Name=\"Dev\"><Element Kind=\"Tag\" Name=\"T1\" /><Element Kind=\"Tag\" Name=\"T2\" /></Element></Element>");
			File.WriteAllText(Path.Combine(dir, "ServerConfig", "MasterOpc.Config"), "<Config><DefaultFileName>scheme.xml</DefaultFileName></Config>");
			var server = Process.Start(new ProcessStartInfo("mono", "MasterOpc.Processing.exe") { WorkingDirectory = dir, UseShellExecute = false });
			try
			{
				// Polls for up to 30 s; the connection is refused with a SocketException until the
				// server listens.
				Assert.True(Host.WaitUntil(() =>
				{
					try { new TcpClient("127.0.0.1", 47315).Close(); return true; }
					catch (SocketException) { return false; }
				}, 30000));
				// UrlAttribute makes Activator create RemoteCore in the server process, so Root is
				// read over remoting.
				var root = ((RemoteCore)Activator.CreateInstance(typeof(RemoteCore), null, new object[] { new UrlAttribute(Url) })).Root;
				var device = Assert.Single(root.Childs);
				Assert.Equal("Dev", device.Name);
				Assert.Equal(new[] { "T1", "T2" }, device.Childs.Select(child => child.Name).ToArray());
				Assert.Equal("Dev:T1", device.Childs[0].OpcFullName);
			}
			finally
			{
				// WaitForExit follows Kill so the process has ended before its folder is deleted.
				server.Kill();
				server.WaitForExit();
				Directory.Delete(dir, true);
			}
		}
	}
}
