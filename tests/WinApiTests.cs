/*
 * Checks WINAPIInterface and PinkieControls on Linux. Process lookups run against copies of
 * /bin/sleep with a fresh random name, so only processes started here can match. The exit request
 * is checked through Example.exe's standard error, and theme names through THEME_ environment
 * variables set in this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using PinkieControls;
using WINAPIInterface;
using Xunit;

namespace Tests
{
	public class WinApiTests
	{
		static Process StartSleep(string path)
		{
			Process process = Process.Start(path, "60");
			// wait until the started copy has replaced the forked process
			while(!File.ReadAllText("/proc/"+process.Id+"/cmdline").StartsWith(path))
				Thread.Sleep(10);
			return process;
		}

		[Fact]
		public void RunningProcess_IsFoundCountedAndMeasured()
		{
			string name = "sleep"+Guid.NewGuid().ToString("N"), path = Path.Combine(Path.GetTempPath(), name);
			File.Copy("/bin/sleep", path);
			Process first = StartSleep(path), second = null;
			try
			{
				Assert.True(WINAPIProcess.FindProcessByName(name));
				Assert.False(WINAPIProcess.IsMoreThanOneRunning(name));
				Assert.Equal((uint)first.Id, WINAPIProcess.GetProcessIdForProcess(name));
				Assert.True(WINAPIProcess.GetMemoryUsageForProcess((uint)first.Id) > 0);
				Assert.True(WINAPIProcess.GetMemoryUsageForProcess(name) > 0);

				second = StartSleep(path);
				Assert.Equal(2, WINAPIProcess.GetNumberRunning(name));
				Assert.True(WINAPIProcess.IsMoreThanOneRunning(name));
			}
			finally
			{
				// Both copies are killed and the file is removed even when an assertion fails.
				first.Kill();
				if(second!=null)
					second.Kill();
				File.Delete(path);
			}
		}

		[Fact]
		public void MissingProcess_IsNotFound()
		{
			string name = "missing"+Guid.NewGuid().ToString("N");
			Assert.False(WINAPIProcess.FindProcessByName(name));
			Assert.Equal(0, WINAPIProcess.GetNumberRunning(name));
			Assert.Equal(0u, WINAPIProcess.GetProcessIdForProcess(name));
		}

		[Fact]
		public void ExitSystem_AsksWithTheFlagsAndThePrivilege()
		{
			using(Process example = UpgradeFormTests.StartMono("Example.exe", "missing EWX_FORCEREBOOT", Path.GetTempPath()))
			{
				// Standard error is read to the end before waiting, so a full pipe cannot stall
				// the child. The name "missing" matches no process, so only the exit flags matter.
				string error = example.StandardError.ReadToEnd();
				example.WaitForExit();
				Assert.Contains("ExitWindowsEx: flags 0x6,", error);
			}
		}
	}

	public class ThemeTests
	{
		[Fact]
		public void Theme_GivesTheNamesSet_AndFailsWithNone()
		{
			StringBuilder file = new StringBuilder(260), color = new StringBuilder(260), size = new StringBuilder(260);
			// The file name holds a non-ASCII letter, which checks that it comes back unchanged
			// through the buffers.
			Environment.SetEnvironmentVariable("THEME_FILE", "Thème.msstyles");
			Environment.SetEnvironmentVariable("THEME_COLOR", "NormalColor");
			Environment.SetEnvironmentVariable("THEME_SIZE", "NormalSize");
			Assert.True(WinAPI.IsAppThemed());
			Assert.Equal(0, WinAPI.GetCurrentThemeName(file, file.Capacity, color, color.Capacity, size, size.Capacity));
			Assert.Equal("Thème.msstyles, NormalColor, NormalSize", file+", "+color+", "+size);

			// Clearing THEME_FILE alone makes the theme count as off and makes the name query
			// return a negative result.
			Environment.SetEnvironmentVariable("THEME_FILE", null);
			Assert.False(WinAPI.IsAppThemed());
			Assert.True(WinAPI.GetCurrentThemeName(file, file.Capacity, color, color.Capacity, size, size.Capacity) < 0);
		}
	}
}
