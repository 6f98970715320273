// Example of WINAPIInterface and PinkieControls: Example.exe <process name> [EWX_ENUM name]
using System;
using System.Text;
using PinkieControls;
using WINAPIInterface;

namespace Example
{
	public class Example
	{
		static void Main(string[] args)
		{
			string name = args[0];
			uint pid = WINAPIProcess.GetProcessIdForProcess(name);
			Console.WriteLine("running: "+WINAPIProcess.FindProcessByName(name));
			Console.WriteLine("how many: "+WINAPIProcess.GetNumberRunning(name));
			Console.WriteLine("more than one: "+WINAPIProcess.IsMoreThanOneRunning(name));
			Console.WriteLine("id: "+pid);
			Console.WriteLine("memory by name: "+WINAPIProcess.GetMemoryUsageForProcess(name));
			Console.WriteLine("memory by id: "+WINAPIProcess.GetMemoryUsageForProcess(pid));
			// A second argument is parsed by member name, so an unknown name throws before
			// ExitSystem runs. The tests pass EWX_FORCEREBOOT and read the flags from standard
			// error.
			if(args.Length>1)
				WINAPIProcess.ExitSystem((int)Enum.Parse(typeof(WINAPIProcess.EWX_ENUM), args[1]));

			// Each buffer's capacity is passed next to it, so the call knows how much it may
			// write.
			StringBuilder file = new StringBuilder(260), color = new StringBuilder(260), size = new StringBuilder(260);
			Console.WriteLine("themed: "+WinAPI.IsAppThemed());
			int result = WinAPI.GetCurrentThemeName(file, file.Capacity, color, color.Capacity, size, size.Capacity);
			// The result prints as eight hex digits: 0 shows as 0x00000000, and -1 as 0xffffffff.
			Console.WriteLine("theme: 0x"+result.ToString("x8")+" "+file+", "+color+", "+size);
		}
	}
}
