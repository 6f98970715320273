// Stand-in for the update's installer and the old version's uninstaller:
// appends "<its file name> <its arguments>" to setup.log in its working folder.
using System;
using System.IO;

namespace Setup
{
	public class Setup
	{
		static void Main(string[] args)
		{
			File.AppendAllText("setup.log", AppDomain.CurrentDomain.FriendlyName+" "+string.Join(" ", args)+Environment.NewLine);
		}
	}
}
