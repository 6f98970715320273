/*
 * Runs the built upgrade client end to end under Mono. Each run gets a fresh temp folder and a
 * free loopback port, and calls HijackThisRemoteClient.exe with a download URL, the Upgrade
 * command and Setup.exe /uninstall. One test serves Setup.exe once from an HttpListener, with and
 * without a Content-Length, and reads setup.log to check that the uninstaller ran before the
 * downloaded copy and that the client exited. The other test leaves the port unserved and expects
 * the client still running and nothing installed. StartMono is also used by WinApiTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
	public class UpgradeFormTests
	{
		static string Folder = AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>
		/// Starts a built program of this folder under Mono, as the README does
		/// </summary>
		public static Process StartMono(string exe, string arguments, string workingFolder)
		{
			// The path is quoted so a folder with spaces stays one argument. Shell execution is
			// off because redirecting standard error and setting environment variables need it.
			ProcessStartInfo info = new ProcessStartInfo("mono", "\""+Path.Combine(Folder, exe)+"\" "+arguments);
			info.UseShellExecute = false;
			info.RedirectStandardError = true;
			info.WorkingDirectory = workingFolder;
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			return Process.Start(info);
		}

		static string NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
		}

		static string ServerURL()
		{
			// Port 0 lets the system pick a free port. The port is read back and released, so
			// HttpListener can bind it, or so nothing listens there.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return "http://127.0.0.1:"+port+"/";
		}

		/// <summary>
		/// Runs the upgrade program against url with Setup.exe as the uninstaller; true where it ended by itself within milliseconds
		/// </summary>
		static bool RunUpgrade(string url, string folder, int milliseconds)
		{
			using(Process program = StartMono("HijackThisRemoteClient.exe", url+"Setup.exe Upgrade Setup.exe /uninstall", folder))
			{
				bool exited = program.WaitForExit(milliseconds);
				// A client still running at the deadline is killed, so none outlives the test.
				if(!exited)
					program.Kill();
				return exited;
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Upgrade_UninstallsInstallsAndExits(bool withoutLength)
		{
			string url = ServerURL(), folder = NewFolder();
			HttpListener server = new HttpListener();
			server.Prefixes.Add(url);
			server.Start();
			// Only one request is accepted, so the client gets Setup.exe from a single download.
			server.BeginGetContext(result =>
			{
				HttpListenerContext context = server.EndGetContext(result);
				byte[] setup = File.ReadAllBytes(Path.Combine(Folder, "Setup.exe"));
				if(withoutLength)
					context.Response.SendChunked = true;
				else
					context.Response.ContentLength64 = setup.Length;
				context.Response.OutputStream.Write(setup, 0, setup.Length);
				context.Response.Close();
			}, null);

			bool exited = RunUpgrade(url, folder, 60000);
			server.Close();
			Assert.True(exited);
			string[] log = File.ReadAllLines(Path.Combine(folder, "setup.log"));
			Assert.Equal(2, log.Length);
			Assert.EndsWith("Setup.exe /uninstall", log[0]);
			Assert.EndsWith("temp_setup.exe ", log[1]);
			Assert.False(File.Exists(Path.Combine(Folder, "temp_setup.exe")));
		}

		[Fact]
		public void FailedDownload_KeepsRunningAndInstallsNothing()
		{
			string folder = NewFolder();
			// Nothing listens on the released port, so the download fails, and the client must
			// still be running after 8000 ms.
			Assert.False(RunUpgrade(ServerURL(), folder, 8000));
			Assert.False(File.Exists(Path.Combine(folder, "setup.log")));
		}
	}
}
