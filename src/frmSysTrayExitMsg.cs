using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace VELDEMEX
{
	/// <summary>
	/// Asks before exiting, since exiting stops the mail protection.
	/// </summary>
	public class frmSysTrayExitMsg : frmSysTrayMsg
	{
		private System.Windows.Forms.Button btnCancel;
		private frmMain main;

		public frmSysTrayExitMsg(frmMain main)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			this.main = main;
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblMessage
			// 
			this.lblMessage.Text = "Exiting QuaveRo stops the protection of your mail: messages are no longer checked or authenticated until QuaveRo is started again.";
			// 
			// chkDontShow
			// 
			this.chkDontShow.Size = new System.Drawing.Size(168, 24);
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(184, 72);
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(264, 72);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// frmSysTrayExitMsg
			// 
			this.Controls.Add(this.btnCancel);
			this.Name = "frmSysTrayExitMsg";
			this.Setting = "Msg2";
			this.Text = "Exit QuaveRo";
			this.ResumeLayout(false);
		}
		#endregion

		protected override void btnOK_Click(object sender, System.EventArgs e)
		{
			this.Close();
			this.main.ExitQuaveRo();
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
