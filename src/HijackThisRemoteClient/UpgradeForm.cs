/*
 * Downloads an upgrade installer on a worker thread while showing progress, then runs an optional
 * uninstaller and the installer before exiting the application. The caller sets the public fields
 * before the form loads. UpgradeForm_Load starts DoDownloadThread, which calls DownloadFile, which
 * uses GetURLStream to open the response and fill iTotalSize. Every change the worker makes to the
 * controls goes through Invoke. UpgradeForm_Closing shares bSetupRunning and MyThread with the
 * worker: it refuses to close once setup has started, and otherwise pauses the download while it
 * asks the user to confirm.
 */
using System;
using System.IO;
using System.Net;
using System.Drawing;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;

namespace HijackThisRemoteClient
{
	public class UpgradeForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ProgressBar m_Progress;
		private System.Windows.Forms.Label m_PercentText;
		private System.Windows.Forms.Label m_StatusText;
		/// <summary>
		/// Set by GetURLStream and read by DownloadFile as the denominator of the percentage; it is
		/// -1 when the server sends no length.
		/// </summary>
		private int iTotalSize = 0;
		private string strTempFileName="";
		/// <summary>
		/// Set true by the worker just before the uninstaller runs and cleared after the installer
		/// exits; while it is true the Closing handler cancels every close.
		/// </summary>
		private bool bSetupRunning = false;
		private System.Threading.Thread MyThread=null;

		public string strTitle = "";
		/// <summary>
		/// Must be non-empty, otherwise the load handler shows an error and no download starts.
		/// </summary>
		public string m_TargetURL="";
		/// <summary>
		/// Resolved relative to Application.StartupPath; when left empty, no uninstaller is run.
		/// </summary>
		public string m_UninstallFileName="";
		public string m_UninstallArguments="";
		/// <summary>
		/// When true, answering Yes in the Closing handler exits the whole application instead of
		/// only closing the form.
		/// </summary>
		public bool bForceUpgrade = false;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public UpgradeForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.m_StatusText = new System.Windows.Forms.Label();
			this.m_PercentText = new System.Windows.Forms.Label();
			this.m_Progress = new System.Windows.Forms.ProgressBar();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.m_StatusText);
			this.groupBox1.Controls.Add(this.m_PercentText);
			this.groupBox1.Controls.Add(this.m_Progress);
			this.groupBox1.Location = new System.Drawing.Point(16, 16);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(296, 88);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Downloading Update";
			// 
			// m_StatusText
			// 
			this.m_StatusText.Location = new System.Drawing.Point(14, 62);
			this.m_StatusText.Name = "m_StatusText";
			this.m_StatusText.Size = new System.Drawing.Size(230, 15);
			this.m_StatusText.TabIndex = 2;
			this.m_StatusText.Text = "Starting";
			// 
			// m_PercentText
			// 
			this.m_PercentText.Location = new System.Drawing.Point(251, 36);
			this.m_PercentText.Name = "m_PercentText";
			this.m_PercentText.Size = new System.Drawing.Size(39, 16);
			this.m_PercentText.TabIndex = 1;
			this.m_PercentText.Text = "0%";
			// 
			// m_Progress
			// 
			this.m_Progress.Location = new System.Drawing.Point(16, 32);
			this.m_Progress.Name = "m_Progress";
			this.m_Progress.Size = new System.Drawing.Size(228, 23);
			this.m_Progress.TabIndex = 0;
			// 
			// UpgradeForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(328, 125);
			this.Controls.Add(this.groupBox1);
			this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "UpgradeForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Upgrading Software ..";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.UpgradeForm_Closing);
			this.Load += new System.EventHandler(this.UpgradeForm_Load);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Inits this screen & begins download via thread
		/// </summary>
		private void UpgradeForm_Load(object sender, System.EventArgs e)
		{
			// Target URL verification..
			if(m_TargetURL.Length<1)
			{
				MessageBox.Show("Error: Target URL is empty.");
				return;
			}

			// The installer is always saved under this fixed name beside the executable, so
			// FileMode.Create overwrites any earlier download there.
			strTempFileName = Application.StartupPath+"\\temp_setup.exe";

			if(strTitle.Length>0)
				this.Text = strTitle;

			// The download runs off the UI thread so the form keeps painting; the thread reaches
			// the controls only through Invoke.
			MyThread = new System.Threading.Thread(new System.Threading.ThreadStart(DoDownloadThread));
			MyThread.Name = "DoDownload Thread";
			MyThread.Start();
		}

		private void DoDownloadThread()
		{
			// On failure nothing is launched, and the form stays open until the user closes it.
			if(DownloadFile(m_TargetURL, strTempFileName))
			{
				System.Diagnostics.Process myProcess = null;

				// remove old program (if parameter is given)...
				this.Invoke(new MethodInvoker(delegate
				{
					m_StatusText.Text = "Removing old version ..";
					m_PercentText.Text = "100%";
				}));
				// Set before the uninstaller starts so that the user cannot close the form during
				// uninstall or install.
				bSetupRunning = true;
				if(m_UninstallFileName.Length>0)
				{
					myProcess = new Process();
					myProcess.StartInfo.FileName = Application.StartupPath+"\\"+m_UninstallFileName;
					myProcess.StartInfo.Arguments = m_UninstallArguments;
					// Waiting here keeps the new installer from starting while the old version is
					// still being removed.
					if(myProcess.Start())
						myProcess.WaitForExit();
				}

				// install file
				this.Invoke(new MethodInvoker(delegate
				{
					m_StatusText.Text = "Launching upgrade installer ..";
				}));
				myProcess = new Process();
				myProcess.StartInfo.FileName = strTempFileName;
				if(myProcess.Start())
				{
					myProcess.WaitForExit();
					bSetupRunning = false;
					File.Delete(strTempFileName);
					// Unhooked first, because bSetupRunning was just cleared; otherwise this
					// handler would run again during Application.Exit and show the cancel prompt.
					this.Closing -= new System.ComponentModel.CancelEventHandler(this.UpgradeForm_Closing);
					Application.Exit();

				}
			} else
			{
				MessageBox.Show("There was a problem while downloading the update. Please try again at a later time.");
			}

		}

		/// <summary>
		/// Opens the response stream for strURL and records its total size
		/// </summary>
		private Stream GetURLStream(string strURL)
		{
			WebRequest objRequest ;
			WebResponse objResponse =null;
			
			try
			{
				objRequest = WebRequest.Create(strURL);
				// The 3000 ms timeout applies to GetResponse, so an unreachable server fails
				// within about three seconds and the method returns null.
				objRequest.Timeout=3000;
				objResponse = objRequest.GetResponse();
				// The length goes into a field rather than being returned, so DownloadFile must
				// call this method before it computes percentages.
				iTotalSize = (int)objResponse.ContentLength;
				Stream objStream ;

				objStream = objResponse.GetResponseStream();

				return objStream;
			}
			catch(Exception)
			{
				// Any failure, including a timeout, returns null; a response that was already
				// obtained is closed first.
				if(objResponse!=null)
					objResponse.Close();
				return null;
			}
		}

		/// <summary>
		/// Downloads a file at strURL & saves it to strPathName
		/// </summary>
		private bool DownloadFile(string strURL, string strPathName)
		{
			Stream objStream = null;
			bool bSuccess=true;
			FileStream fs = null;

			try
			{
				objStream = GetURLStream(strURL);
				// A null stream marks failure without throwing, and the finally block still runs.
				bSuccess = objStream!=null;

				if(objStream!=null)
				{
					fs = new FileStream(strPathName,FileMode.Create,FileAccess.Write);
					byte[] cBuff = new byte[8096];
					int iReadSize = 8096;
					int iCurRead=0;

					this.Invoke(new MethodInvoker(delegate
					{
						m_Progress.Minimum=0;
						m_Progress.Maximum=100;
						m_Progress.Value=0;
					}));

					// iReadSize starts at the buffer size only so the loop is entered; the loop
					// ends after Read returns 0, and that last pass still updates the display and
					// writes zero bytes.
					while(iReadSize>0)
					{
						cBuff.Initialize();
						iReadSize = objStream.Read(cBuff,0,8096);
						iCurRead += iReadSize;
						// Example: 4048 bytes read of 8096 gives 0.5 and iPerc 50; when iTotalSize
						// is -1 or 0, iPerc is forced to 0.
						float fPercent = (float)iCurRead/(float)iTotalSize;
						int iPerc = iTotalSize>0 ? (int)(fPercent*100) : 0;

						// Invoke blocks until the UI thread applies the update, so each chunk
						// waits for its repaint; a value above 100 would make the ProgressBar
						// throw, and the catch turns that into a failed download.
						this.Invoke(new MethodInvoker(delegate
						{
							m_Progress.Value= iPerc;
							m_StatusText.Text="Read "+iCurRead+" of "+iTotalSize+" bytes";
							m_PercentText.Text=(iPerc).ToString()+"%";
						}));
						fs.Write(cBuff,0,iReadSize);
					}
					fs.Close();
					objStream.Close();
				}
			}
			catch(Exception)
			{
				bSuccess = false;
			}
			finally
			{
				// Closing again here covers the exception path; on success both streams were
				// already closed in the try block.
				if(fs!=null)
					fs.Close();
				if(objStream!=null)
				{
					objStream.Close();
				}
			}

			return bSuccess;
		}

		private void UpgradeForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// if a setup is runnign, it means the user has 
			// finished downloading the setup and is installing it now.
			// we cant upgrade now, return to the dialog
			if(bSetupRunning)
			{
				// Closing is refused for the whole time the uninstaller and installer run.
				e.Cancel = true;
				return;
			}

			try
			{
				// The worker is paused while the question is open, so the download cannot finish
				// and launch setup meanwhile.
				if(MyThread.IsAlive)
					MyThread.Suspend();

				if(!bForceUpgrade)
				{
					DialogResult result;
					result = MessageBox.Show("Are you sure you wish to cancel the upgrade?", "HijackRemote", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

					if(result == DialogResult.Yes)
					{
						// User clicked Yes, abort ..
						if(MyThread.IsAlive)
							MyThread.Resume();
						// Yes stops the download thread and lets the form close, since e.Cancel
						// stays false.
						MyThread.Abort();

					} else
					{
						// cancel
						e.Cancel=true;
						// No keeps the form open and lets the paused download continue.
						if(MyThread.IsAlive)
							MyThread.Resume();
					}
				} else
				{
					DialogResult result;
					result = MessageBox.Show("You will not be able to continue without upgrading your software. Are you sure you wish to cancel the upgrade?", "HijackRemote", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

					if(result == DialogResult.Yes)
					{
						// User clicked Yes, abort ..
						if(MyThread.IsAlive)
							MyThread.Resume();
						MyThread.Abort();
						this.Closing -= new System.ComponentModel.CancelEventHandler(this.UpgradeForm_Closing);
						// With bForceUpgrade, Yes quits the application after unhooking this
						// handler so the quit is not prompted again.
						Application.Exit();
					} else
					{
						// cancel
						e.Cancel=true;
						if(MyThread.IsAlive)
							MyThread.Resume();
					}

				}
			}
			catch(Exception) {}

		}
	}
}
