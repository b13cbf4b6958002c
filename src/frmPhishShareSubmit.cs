using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace VELDEMEX
{
	/// <summary>
	/// Opened from btnPS with the held message's path.
	/// </summary>
	public class frmPhishShareSubmit : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// The held message's path
		/// </summary>
		public string Email = "";

		public frmPhishShareSubmit()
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
			// 
			// frmPhishShareSubmit
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(352, 108);
			this.Name = "frmPhishShareSubmit";
			this.Text = "Share Fraudulent Message";
		}
		#endregion
	}
}
