using System;
using System.Windows.Forms;

namespace HijackThisRemoteClient
{
	public class Program
	{
		/// <summary>
		/// Runs the upgrade dialog. Arguments: URL [title] [uninstaller] [uninstaller's arguments] [force]
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			UpgradeForm form = new UpgradeForm();
			if(args.Length>0)
				form.m_TargetURL = args[0];
			if(args.Length>1)
				form.strTitle = args[1];
			if(args.Length>2)
				form.m_UninstallFileName = args[2];
			if(args.Length>3)
				form.m_UninstallArguments = args[3];
			form.bForceUpgrade = args.Length>4 && args[4]=="force";
			Application.Run(form);
		}
	}
}
