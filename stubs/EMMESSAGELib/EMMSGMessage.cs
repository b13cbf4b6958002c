// Stand-in for the EMMESSAGELib COM mail-message component, which can't be had here. It reads
// a message file with MimeKit and offers the members QuaveRo's Control Center calls.
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MimeKit;

namespace EMMESSAGELib
{
	public interface EMMSGMessage
	{
		string LicenseKey { get; set; }
		string FromAddr { get; }
		string Date { get; }
		string Subject { get; }
		int LoadMessage(string path, int a, int b, int c);
		void _Clear();
		void DoViewDlg(int a, string title, int b);
	}

	public class EMMSGMessageClass : EMMSGMessage
	{
		private MimeMessage message;

		public string LicenseKey { get; set; }

		public string FromAddr
		{
			get { return message == null ? "" : message.From.Mailboxes.Select(m => m.Address).FirstOrDefault() ?? message.From.ToString(); }
		}

		public string Date
		{
			get { return message == null ? "" : message.Headers[HeaderId.Date] ?? ""; }
		}

		public string Subject
		{
			get { return message == null ? "" : message.Subject ?? ""; }
		}

		/// <summary>
		/// Returns 0 when the file was read as a message with headers, 1 otherwise.
		/// </summary>
		public int LoadMessage(string path, int a, int b, int c)
		{
			try
			{
				message = MimeMessage.Load(path);
			}
			catch (Exception)
			{
				message = null;
			}
			return message != null && message.Headers.Count > 0 ? 0 : 1;
		}

		public void _Clear()
		{
			message = null;
		}

		/// <summary>
		/// Shows the loaded message, headers and text, in a window.
		/// </summary>
		public void DoViewDlg(int a, string title, int b)
		{
			StringBuilder text = new StringBuilder();
			foreach (Header header in message.Headers)
				text.Append(header.Field + ": " + header.Value + "\r\n");
			text.Append("\r\n" + (message.TextBody ?? ""));

			Form form = new Form();
			form.Text = title;
			form.ClientSize = new Size(560, 400);
			TextBox box = new TextBox();
			box.Multiline = true;
			box.ReadOnly = true;
			box.ScrollBars = ScrollBars.Both;
			box.Dock = DockStyle.Fill;
			box.Text = text.ToString();
			form.Controls.Add(box);
			form.ShowDialog();
			form.Dispose();
		}
	}
}
