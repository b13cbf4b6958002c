/*
 * Checks for a newer release and can download and launch it. On load the form reads the installed
 * version from the registry, reads the latest version from an XML feed and compares them, then
 * restores the start-up check box from the registry. CompareVersions stores the feed's file name
 * in FileName, and btnUpdate_Click later reads it: it checks the name, downloads the file into the
 * install directory with a progress bar and offers to run it. The check box writes its state back
 * to the same registry key as 1 or 0.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Net;
using Microsoft.Win32;
using System.Xml;
using System.Diagnostics;

namespace VELDEMEX
{
	public class frmUpdates : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.Button btnUpdate;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label lblInstalledVersion;
		private System.Windows.Forms.Label lblLatestVersion;
		private System.Windows.Forms.GroupBox gbVersion;
		private System.Windows.Forms.GroupBox gbHistory;
		private System.Windows.Forms.TextBox txtHistory;
		private System.Windows.Forms.ProgressBar pbDownload;
		private System.Windows.Forms.CheckBox chkUpdates;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Empty until CompareVersions reads a FileName attribute; if the feed never supplies one,
		/// IsPlainFileName rejects the empty value and no download starts.
		/// </summary>
		private string FileName = "";
		public frmUpdates()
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmUpdates));
			this.btnClose = new System.Windows.Forms.Button();
			this.btnUpdate = new System.Windows.Forms.Button();
			this.gbVersion = new System.Windows.Forms.GroupBox();
			this.lblLatestVersion = new System.Windows.Forms.Label();
			this.lblInstalledVersion = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.gbHistory = new System.Windows.Forms.GroupBox();
			this.txtHistory = new System.Windows.Forms.TextBox();
			this.pbDownload = new System.Windows.Forms.ProgressBar();
			this.chkUpdates = new System.Windows.Forms.CheckBox();
			this.gbVersion.SuspendLayout();
			this.gbHistory.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnClose
			// 
			this.btnClose.Location = new System.Drawing.Point(264, 232);
			this.btnClose.Name = "btnClose";
			this.btnClose.TabIndex = 1;
			this.btnClose.Text = "Close";
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// btnUpdate
			// 
			this.btnUpdate.Enabled = false;
			this.btnUpdate.Location = new System.Drawing.Point(8, 232);
			this.btnUpdate.Name = "btnUpdate";
			this.btnUpdate.TabIndex = 2;
			this.btnUpdate.Text = "Update";
			this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
			// 
			// gbVersion
			// 
			this.gbVersion.Controls.Add(this.lblLatestVersion);
			this.gbVersion.Controls.Add(this.lblInstalledVersion);
			this.gbVersion.Controls.Add(this.label2);
			this.gbVersion.Controls.Add(this.label1);
			this.gbVersion.ForeColor = System.Drawing.Color.SteelBlue;
			this.gbVersion.Location = new System.Drawing.Point(8, 8);
			this.gbVersion.Name = "gbVersion";
			this.gbVersion.Size = new System.Drawing.Size(336, 96);
			this.gbVersion.TabIndex = 3;
			this.gbVersion.TabStop = false;
			this.gbVersion.Text = "Version";
			// 
			// lblLatestVersion
			// 
			this.lblLatestVersion.ForeColor = System.Drawing.SystemColors.ControlText;
			this.lblLatestVersion.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.lblLatestVersion.Location = new System.Drawing.Point(120, 56);
			this.lblLatestVersion.Name = "lblLatestVersion";
			this.lblLatestVersion.Size = new System.Drawing.Size(176, 23);
			this.lblLatestVersion.TabIndex = 3;
			this.lblLatestVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblInstalledVersion
			// 
			this.lblInstalledVersion.ForeColor = System.Drawing.SystemColors.ControlText;
			this.lblInstalledVersion.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.lblInstalledVersion.Location = new System.Drawing.Point(120, 24);
			this.lblInstalledVersion.Name = "lblInstalledVersion";
			this.lblInstalledVersion.Size = new System.Drawing.Size(176, 23);
			this.lblInstalledVersion.TabIndex = 2;
			this.lblInstalledVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label2
			// 
			this.label2.ForeColor = System.Drawing.SystemColors.ControlText;
			this.label2.Location = new System.Drawing.Point(24, 56);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(80, 24);
			this.label2.TabIndex = 1;
			this.label2.Text = "Latest Version:";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label1
			// 
			this.label1.ForeColor = System.Drawing.SystemColors.ControlText;
			this.label1.Location = new System.Drawing.Point(16, 24);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(96, 24);
			this.label1.TabIndex = 0;
			this.label1.Text = "Installed Version:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// gbHistory
			// 
			this.gbHistory.Controls.Add(this.txtHistory);
			this.gbHistory.ForeColor = System.Drawing.Color.SteelBlue;
			this.gbHistory.Location = new System.Drawing.Point(8, 112);
			this.gbHistory.Name = "gbHistory";
			this.gbHistory.Size = new System.Drawing.Size(336, 112);
			this.gbHistory.TabIndex = 4;
			this.gbHistory.TabStop = false;
			this.gbHistory.Text = "History";
			// 
			// txtHistory
			// 
			this.txtHistory.BackColor = System.Drawing.SystemColors.Control;
			this.txtHistory.ForeColor = System.Drawing.SystemColors.WindowText;
			this.txtHistory.Location = new System.Drawing.Point(8, 16);
			this.txtHistory.Multiline = true;
			this.txtHistory.Name = "txtHistory";
			this.txtHistory.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtHistory.Size = new System.Drawing.Size(320, 88);
			this.txtHistory.TabIndex = 0;
			this.txtHistory.Text = "";
			// 
			// pbDownload
			// 
			this.pbDownload.Location = new System.Drawing.Point(96, 240);
			this.pbDownload.Maximum = 674;
			this.pbDownload.Name = "pbDownload";
			this.pbDownload.Size = new System.Drawing.Size(160, 16);
			this.pbDownload.TabIndex = 0;
			this.pbDownload.Visible = false;
			// 
			// chkUpdates
			// 
			this.chkUpdates.Location = new System.Drawing.Point(8, 264);
			this.chkUpdates.Name = "chkUpdates";
			this.chkUpdates.Size = new System.Drawing.Size(184, 24);
			this.chkUpdates.TabIndex = 5;
			this.chkUpdates.Text = "Check for updates on start up";
			this.chkUpdates.CheckedChanged += new System.EventHandler(this.chkUpdates_CheckedChanged);
			// 
			// frmUpdates
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(352, 294);
			this.Controls.Add(this.chkUpdates);
			this.Controls.Add(this.pbDownload);
			this.Controls.Add(this.gbHistory);
			this.Controls.Add(this.gbVersion);
			this.Controls.Add(this.btnUpdate);
			this.Controls.Add(this.btnClose);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmUpdates";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Update Check";
			this.Load += new System.EventHandler(this.frmUpdates_Load);
			this.gbVersion.ResumeLayout(false);
			this.gbHistory.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// The version check runs first and reports any failure in the history box, so a network
		/// error never stops the check box state from being restored below.
		/// </summary>
		private void frmUpdates_Load(object sender, System.EventArgs e)
		{
			this.Text = "QuaveRo Checking for Updates";
			if(Globals.IsConnectedToInternet())
			{
				try
				{
					this.CompareVersions();
				}
				catch
				{
					this.txtHistory.Text = "Update failed. Please check your internet connection.";
				}
			}
			else
			{
				this.txtHistory.Text = "Update failed. Please check your internet connection.";
			}
			RegistryKey rk = Registry.LocalMachine;
			RegistryKey sk1 = rk.OpenSubKey("SOFTWARE\\QuaveRo\\Control Center\\Global");
			if (sk1.GetValue("Updates") != null)
			{
				// A registry value of 1 converts to true and 0 to false; if this changes the box,
				// CheckedChanged fires and writes the same value back.
				this.chkUpdates.Checked = Convert.ToBoolean(sk1.GetValue("Updates"));
			}
			sk1.Close();
			rk.Close();
		}

		/// <summary>
		/// Compares major, minor and revision numbers from the registry with those from the feed,
		/// then sets the title, history text, labels and Update button.
		/// </summary>
		private void CompareVersions()
		{
			RegistryKey rk = Registry.LocalMachine;
			RegistryKey sk1 = rk.OpenSubKey("SOFTWARE\\QuaveRo\\Control Center\\Global");
			string CurrVer = null;
			if(sk1.GetValue("Version") != null)
			{
				CurrVer = sk1.GetValue("Version").ToString();
			}
			int big = 0;
			int mid = 0;
			int small = 0;
			// Processes pending window messages before the blocking network read below.
			Application.DoEvents();
			this.txtHistory.Text = "Checking for updates...";
			if(CurrVer != null)
			{
				this.lblInstalledVersion.Text = CurrVer;
				// Splitting on both dots and spaces turns "2.1.5" into 2, 1, 5 and "2.1 Beta" into
				// 2, 1, "Beta"; an alphabetic third part leaves small at 0.
				string[] strVer = CurrVer.Split('.', ' ');
				big = Convert.ToInt32(strVer[0]);
				mid = Convert.ToInt32(strVer[1]);
				if(strVer.Length > 2 && !Globals.IsAlpha(strVer[2]))
				{
					small = Convert.ToInt32(strVer[2]);
				}
			}
			else
			{
				this.lblInstalledVersion.Text = "N/A";
			}
			int nBig = 0;
			int nMid = 0;
			int nSmall = 0;
			string strRel = "";
			string strHist = "";

			// Every node is visited, and only the first attribute of a node named version is read;
			// that attribute's name picks the field, and a later match overwrites an earlier one.
			// Fields the feed never supplies stay 0 or empty.
			XmlTextReader reader = new XmlTextReader("http://updates.example/Downloads/version.aspx?p_Id=101");
			reader.DtdProcessing = DtdProcessing.Ignore;
			while(reader.Read())
			{
				if(reader.Name == "version")
				{
					reader.MoveToAttribute(0);
					switch(reader.Name)
					{
						case "Major":
						{
							if(reader.HasValue && reader.Value != "")
							{
								nBig = Convert.ToInt32(reader.Value);
							}
							break;
						}
						case "Minor":
						{
							if(reader.HasValue && reader.Value != "")
							{
								nMid = Convert.ToInt32(reader.Value);
							}
							break;
						}
						case "Revision":
						{
							if(reader.HasValue && reader.Value != "")
							{
								nSmall = Convert.ToInt32(reader.Value);
							}
							break;
						}
						case "Release":
						{
							if(reader.HasValue && reader.Value != "")
							{
								strRel = reader.Value;
							}
							break;
						}
						case "FileName":
						{
							if(reader.HasValue && reader.Value != "")
							{
								FileName = reader.Value;
							}
							break;
						}
						case "History":
						{
							if(reader.HasValue && reader.Value != "")
							{
								strHist = reader.Value;
							}
							break;
						}
					}
				}
			}
			reader.Close();
			sk1.Close();
			rk.Close();

			// The comparison is ordered: major first, then minor, then revision. Installed 2.1.5
			// against feed 2.2.0 gives equal majors and a higher minor, so an update is offered;
			// installed 2.3.0 against 2.2.9 takes the next branch; equal numbers fall to the last.
			if(nBig > big || (nBig == big && nMid > mid) || (nBig == big && nMid == mid && nSmall > small))
			{
				this.txtHistory.Text = "There is an update available. Click update to download and install the latest version of QuaveRo" + "\r\n\r\n" + strHist;
				this.Text = "Update Available";
				this.btnUpdate.Enabled = true;
			}
			else if(big > nBig || (big == nBig && mid > nMid) || (big == nBig && mid == nMid && small > nSmall))
			{
				this.Text = "No Update";
				this.txtHistory.Text = "You must be running a special edition of the QuaveRo Control Center.";
			}
			else
			{
				this.Text = "No Update";
				this.txtHistory.Text = "You are running the latest version of QuaveRo Control Center.";
			}
			// Shown as, for example, "2.2.0 Beta"; it reads "0.0.0 " when the feed gave nothing.
			this.lblLatestVersion.Text = nBig + "." + nMid + "." + nSmall + " " + strRel;
		}

		/// <summary>
		/// Only reachable once CompareVersions has enabled the button after finding a newer
		/// version.
		/// </summary>
		private void btnUpdate_Click(object sender, System.EventArgs e)
		{
			// Limits the feed's value to a bare name, so the download can only land directly
			// inside the install directory.
			if(!IsPlainFileName(this.FileName))
			{
				MessageBox.Show("There was a problem downloading QuaveRo.", "Error Downloading", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
			this.pbDownload.Visible = true;
			try
			{
				string localPath = Globals.InstallDir + "\\" + this.FileName;
				bool bDownload = this.DownloadFile("http://updates.example/downloads/getfile.aspx?from=ControlCenter&filename=" + this.FileName, this.pbDownload, localPath);
				if (bDownload)
				{
					if(MessageBox.Show("QuaveRo has been downloaded successfully would you like to install it now?", "Install QuaveRo", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
					{
						// Opens the downloaded file through the shell, which runs it if it is an
						// executable.
						Process.Start(localPath);
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// "setup.exe" passes; "", ".", "..", and names holding a path separator or other invalid
		/// character fail.
		/// </summary>
		private static bool IsPlainFileName(string name)
		{
			if(string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			{
				return false;
			}
			// A name that still carries any directory or volume part differs from its GetFileName
			// result and fails.
			return Path.GetFileName(name) == name;
		}

		/// <summary>
		/// Creates or truncates the local file before requesting, copies the response in chunks
		/// while moving the progress bar, and returns true. On any exception it closes the file,
		/// shows the message and returns false, leaving whatever was written.
		/// </summary>
		private bool DownloadFile(string sURL, ProgressBar pProgress, string Filename)
		{
			Stream responseStream;
			HttpWebRequest httpWebRequest;
			HttpWebResponse httpWebResponse;
			FileStream localFile = null;
			byte[] buffer = new byte[1024];
			int bytesRead = 0;

			try
			{
				localFile = new FileStream(Filename, FileMode.Create, FileAccess.ReadWrite);
				httpWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
				httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
				responseStream = httpWebRequest.GetResponse().GetResponseStream();
				// ContentLength is -1 when the server omits it; clamping to 0 keeps the bar valid,
				// and every chunk then takes the else branch, holding Value at 0.
				pProgress.Maximum = Math.Max(0, Convert.ToInt32(httpWebResponse.ContentLength));
				pProgress.Visible = true;
				do
				{
					bytesRead = responseStream.Read(buffer, 0, 1000);
					localFile.Write(buffer, 0, bytesRead);
					// Keeps Value at or below Maximum, since a larger value would throw.
					if((pProgress.Value + bytesRead) <= pProgress.Maximum)
					{
						pProgress.Value += bytesRead;
					}
					else
					{
						pProgress.Value = pProgress.Maximum;
					}
					// Lets the bar repaint during this synchronous loop.
					Application.DoEvents();
				}while(bytesRead != 0);
				pProgress.Value = pProgress.Maximum;
				responseStream.Close();
				localFile.Close();
				return true;
			}
			catch(Exception ex)
			{
				if(localFile != null)
				{
					localFile.Close();
				}
				MessageBox.Show("There was a problem downloading QuaveRo." + "\r\n" + "You can submit this to the bug report on the main tab." + "\r\n" + ex.Message, "Error Downloading", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return false;
			}
		}

		private void btnClose_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Opens the key for writing and stores 1 or 0, which frmUpdates_Load reads back with
		/// Convert.ToBoolean.
		/// </summary>
		private void chkUpdates_CheckedChanged(object sender, System.EventArgs e)
		{
			RegistryKey rk = Registry.LocalMachine;
			RegistryKey sk1 = rk.OpenSubKey("SOFTWARE\\QuaveRo\\Control Center\\Global", true);
			if(this.chkUpdates.Checked)
			{
				sk1.SetValue("Updates", 1);
			}
			else
			{
				sk1.SetValue("Updates", 0);
			}
			sk1.Close();
			rk.Close();
		}
	}
}
