using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VELDEMEX
{
	/// <summary>
	/// Shown when the main window is closed to the system tray.
	/// </summary>
	public class frmSysTrayMsg : System.Windows.Forms.Form
	{
		protected System.Windows.Forms.Label lblMessage;
		protected System.Windows.Forms.CheckBox chkDontShow;
		protected System.Windows.Forms.Button btnOK;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// The Global value that the "Do not show this message again" box writes
		/// </summary>
		protected string Setting = "Msg1";

		public frmSysTrayMsg()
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
			this.lblMessage = new System.Windows.Forms.Label();
			this.chkDontShow = new System.Windows.Forms.CheckBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblMessage
			// 
			this.lblMessage.Location = new System.Drawing.Point(16, 16);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(320, 48);
			this.lblMessage.TabIndex = 0;
			this.lblMessage.Text = "QuaveRo keeps running in the system tray and goes on protecting your mail. Double-click its icon to open the Control Center again.";
			// 
			// chkDontShow
			// 
			this.chkDontShow.Location = new System.Drawing.Point(16, 72);
			this.chkDontShow.Name = "chkDontShow";
			this.chkDontShow.Size = new System.Drawing.Size(224, 24);
			this.chkDontShow.TabIndex = 1;
			this.chkDontShow.Text = "Do not show this message again";
			this.chkDontShow.CheckedChanged += new System.EventHandler(this.chkDontShow_CheckedChanged);
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(264, 72);
			this.btnOK.Name = "btnOK";
			this.btnOK.TabIndex = 2;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// frmSysTrayMsg
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(352, 108);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.chkDontShow);
			this.Controls.Add(this.lblMessage);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmSysTrayMsg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "QuaveRo";
			this.ResumeLayout(false);
		}
		#endregion

		private void chkDontShow_CheckedChanged(object sender, System.EventArgs e)
		{
			RegistryKey rk = Registry.LocalMachine;
			RegistryKey sk1 = rk.OpenSubKey("SOFTWARE\\QuaveRo\\Control Center\\Global", true);
			sk1.SetValue(this.Setting, this.chkDontShow.Checked ? "1" : "0");
			sk1.Close();
			rk.Close();
		}

		protected virtual void btnOK_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
