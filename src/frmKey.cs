using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;

namespace VELDEMEX
{
	/// <summary>
	/// Tells the user why their QuaveRo key stopped them, from the value Globals.CheckExpired returns.
	/// </summary>
	public class frmKey : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblMessage;
		private System.Windows.Forms.LinkLabel lnkLostKey;
		private System.Windows.Forms.Button btnOK;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// The address the key was checked for
		/// </summary>
		public string Email = "";
		/// <summary>
		/// 0 the trial has expired, 1 the key has expired, 2 the key was issued for another address, 10 no valid key
		/// </summary>
		public int Key = 10;
		/// <summary>
		/// 1 when shown after a message went out unsigned
		/// </summary>
		public int From = 0;

		public frmKey()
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
			this.lnkLostKey = new System.Windows.Forms.LinkLabel();
			this.btnOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblMessage
			// 
			this.lblMessage.Location = new System.Drawing.Point(16, 16);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(320, 120);
			this.lblMessage.TabIndex = 0;
			// 
			// lnkLostKey
			// 
			this.lnkLostKey.Location = new System.Drawing.Point(16, 144);
			this.lnkLostKey.Name = "lnkLostKey";
			this.lnkLostKey.Size = new System.Drawing.Size(160, 23);
			this.lnkLostKey.TabIndex = 1;
			this.lnkLostKey.TabStop = true;
			this.lnkLostKey.Text = "Lost QuaveRo Key";
			this.lnkLostKey.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkLostKey_LinkClicked);
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(264, 144);
			this.btnOK.Name = "btnOK";
			this.btnOK.TabIndex = 2;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// frmKey
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(352, 180);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.lnkLostKey);
			this.Controls.Add(this.lblMessage);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmKey";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "QuaveRo Key";
			this.Load += new System.EventHandler(this.frmKey_Load);
			this.ResumeLayout(false);
		}
		#endregion

		private void frmKey_Load(object sender, System.EventArgs e)
		{
			string strMessage;
			if (Key == 0)
			{
				strMessage = "Your trial has expired for " + Email + ".";
			}
			else if (Key == 1)
			{
				strMessage = "Your QuaveRo key has expired for " + Email + ".";
			}
			else if (Key == 2)
			{
				strMessage = "Please enter a valid QuaveRo key for " + Email + ": your key was issued for another address.";
			}
			else
			{
				strMessage = "Please enter a valid QuaveRo key for " + Email + ".";
			}
			if (From == 1)
			{
				strMessage = "Your message from " + Email + " was sent without QuaveRo authentication.\n\n" + strMessage;
			}
			this.lblMessage.Text = strMessage + "\n\nPlease obtain a new key from the 'Lost QuaveRo Key' page and update your key under 'Accounts'.";
		}

		private void lnkLostKey_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				Process.Start(@"http://www.vendor.example/Register/lostkey.aspx");
			}
			catch
			{
			}
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
