using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Central;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VELDEMEX.Tests
{
	/// <summary>
	/// The settings the program keeps in the registry, the central stand-in and the windows it opens.
	/// </summary>
	static class Setup
	{
		public const string GLOBAL = @"SOFTWARE\QuaveRo\Control Center\Global";
		public const string ACCOUNTS = @"SOFTWARE\QuaveRo\Control Center\Accounts\";
		public static readonly AuthenticationService Central = new AuthenticationService(6575);

		static Setup()
		{
			Central.Start();
			// The upstream servers' certificate is trusted as Mono's TLS reads its user store.
			X509Certificate2 cert = Certificate();
			string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
			Directory.CreateDirectory(trust);
			File.WriteAllText(Path.Combine(trust, "2c1b4df8.0"), "-----BEGIN CERTIFICATE-----\n"
				+ Convert.ToBase64String(cert.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
		}

		public static X509Certificate2 Certificate()
		{
			return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "server.pfx"), "");
		}

		/// <summary>
		/// No settings at all, as on a new machine.
		/// </summary>
		public static void Clear()
		{
			if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\QuaveRo") != null)
				Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\QuaveRo");
			Globals.AutoSubmit = false;
			Globals.Logging = false;
		}

		/// <summary>
		/// The settings of an installed Control Center whose install folder is a new one.
		/// </summary>
		public static string Installed()
		{
			Clear();
			string dir = Path.Combine(Path.GetTempPath(), "quavero-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			Global("InstallDir", dir);
			Registry.LocalMachine.CreateSubKey(ACCOUNTS).Close();
			Globals.InstallDir = dir;
			return dir;
		}

		public static void Global(string name, object value)
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey(GLOBAL);
			key.SetValue(name, value);
			key.Close();
		}

		public static object Value(string key, string name)
		{
			RegistryKey sub = Registry.LocalMachine.OpenSubKey(key);
			object value = sub == null ? null : sub.GetValue(name);
			if (sub != null)
				sub.Close();
			return value;
		}

		/// <summary>
		/// An account as AddNewAccount saves it, with its servers on [::1] and the central service
		/// (A100, as Archivus caches it) on this machine.
		/// </summary>
		public static void Account(string email, int pop3Port, int smtpPort, int ssl = 0, string action = "Hold")
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey(ACCOUNTS + email);
			key.SetValue("SMTP", "::1");
			key.SetValue("SMTPPort", smtpPort.ToString());
			key.SetValue("SMTPSSL", ssl);
			key.SetValue("POP3", "::1");
			key.SetValue("POP3Port", pop3Port.ToString());
			key.SetValue("POP3SSL", ssl);
			key.SetValue("UserName", email);
			key.SetValue("Password", Globals.EncryptPassword("secret"));
			key.SetValue("Email", email);
			key.SetValue("YourName", "Test User");
			key.SetValue("MLKey", "");
			key.SetValue("SpoofAction", action);
			key.SetValue("BlacklistAction", action);
			key.SetValue("A100", Globals.Encrypt("127.0.0.1", "PASSPHRASE_PLACEHOLDER", "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256));
			key.Close();
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Any, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Waits for a window with this title, answers it as a user would and returns it.
		/// </summary>
		public static Form Answer(string title, DialogResult answer = DialogResult.Cancel)
		{
			Form form = Window(title);
			Assert.True(form != null, "no window \"" + title + "\" opened");
			form.Invoke(new MethodInvoker(delegate
			{
				form.DialogResult = answer;
				if (!form.Modal)
					form.Close();
			}));
			DateTime end = DateTime.Now.AddSeconds(10);
			while (Open().Contains(form) && DateTime.Now < end)
				Thread.Sleep(20);
			return form;
		}

		public static Form Window(string title, int milliseconds = 20000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			do
			{
				Form form = Open().FirstOrDefault(f => f.Text == title && f.Visible);
				if (form != null)
					return form;
				Thread.Sleep(50);
			} while (DateTime.Now < end);
			return null;
		}

		static Form[] Open()
		{
			while (true)
			{
				try
				{
					return Application.OpenForms.Cast<Form>().ToArray();
				}
				catch (InvalidOperationException) { }
			}
		}

		/// <summary>
		/// Runs a handler of a window on the window's thread without waiting, for one that opens a
		/// dialog; End waits for it.
		/// </summary>
		public static IAsyncResult Begin(Control owner, string method)
		{
			MethodInfo m = owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			object[] args = m.GetParameters().Length == 2 ? new object[] { owner, EventArgs.Empty } : new object[0];
			return owner.BeginInvoke(new MethodInvoker(() => m.Invoke(owner, args)));
		}

		public static void End(Control owner, IAsyncResult call)
		{
			Assert.True(call.AsyncWaitHandle.WaitOne(30000), "the handler did not return");
			owner.EndInvoke(call);
		}

		public static T Field<T>(object owner, string name)
		{
			return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
		}
	}

	/// <summary>
	/// The Control Center's main window, run as Main runs it on a thread of its own.
	/// </summary>
	sealed class ControlCenter : IDisposable
	{
		public frmMain Form;
		private readonly Thread thread;

		public ControlCenter()
		{
			ManualResetEvent loaded = new ManualResetEvent(false);
			thread = new Thread(() =>
			{
				Form = new frmMain();
				Form.Load += delegate { loaded.Set(); };
				Application.Run(Form);
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			Assert.True(loaded.WaitOne(30000), "the Control Center did not load");
		}

		public T Get<T>(string field)
		{
			return Setup.Field<T>(Form, field);
		}

		public IAsyncResult Begin(string method)
		{
			return Setup.Begin(Form, method);
		}

		public void End(IAsyncResult call)
		{
			Setup.End(Form, call);
		}

		public void Call(string method)
		{
			End(Begin(method));
		}

		public void Do(MethodInvoker action)
		{
			End(Form.BeginInvoke(action));
		}

		public bool Exited(int milliseconds = 10000)
		{
			return thread.Join(milliseconds);
		}

		public void Dispose()
		{
			if (thread.IsAlive)
			{
				Form.BeginInvoke(new MethodInvoker(Form.ExitQuaveRo));
				thread.Join(10000);
			}
		}
	}

	/// <summary>
	/// A mail server of the test's own on [::1], the account's real server that the proxies relay
	/// to: POP3 over a mailbox, or SMTP that keeps what it is sent; with SSL from the first byte.
	/// </summary>
	sealed class Upstream : IDisposable
	{
		public readonly int Port;
		public readonly List<string> Mailbox = new List<string>();
		public readonly StringBuilder Received = new StringBuilder();
		private readonly TcpListener listener;
		private readonly bool smtp;
		private readonly X509Certificate2 certificate;

		public Upstream(bool smtp, bool ssl)
		{
			this.smtp = smtp;
			certificate = ssl ? Setup.Certificate() : null;
			listener = new TcpListener(IPAddress.IPv6Loopback, Setup.FreePort());
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						TcpClient client = listener.AcceptTcpClient();
						new Thread(() => Serve(client)) { IsBackground = true }.Start();
					}
				}
				catch (SocketException) { }
			}) { IsBackground = true }.Start();
		}

		private void Serve(TcpClient client)
		{
			using (client)
			{
				try
				{
					Stream stream = client.GetStream();
					if (certificate != null)
					{
						SslStream ssl = new SslStream(stream);
						ssl.AuthenticateAsServer(certificate);
						stream = ssl;
					}
					StreamReader reader = new StreamReader(stream);
					Action<string> send = line =>
					{
						byte[] data = Encoding.ASCII.GetBytes(line + "\r\n");
						stream.Write(data, 0, data.Length);
						stream.Flush();
					};
					if (smtp)
						Smtp(reader, send);
					else
						Pop3(reader, send);
				}
				catch (IOException) { }
			}
		}

		private void Pop3(StreamReader reader, Action<string> send)
		{
			string line;
			send("+OK upstream POP3 ready");
			while ((line = reader.ReadLine()) != null)
			{
				lock (Received)
					Received.Append(line + "\n");
				string[] cmd = line.Split(' ');
				if (cmd[0].ToUpper() == "RETR")
				{
					string message = Mailbox[Convert.ToInt32(cmd[1]) - 1];
					send("+OK " + message.Length + " octets");
					foreach (string text in message.Split(new[] { "\r\n" }, StringSplitOptions.None))
						send(text.StartsWith(".") ? "." + text : text);
					send(".");
				}
				else if (cmd[0].ToUpper() == "QUIT")
				{
					send("+OK bye");
					return;
				}
				else
					send("+OK");
			}
		}

		private void Smtp(StreamReader reader, Action<string> send)
		{
			string line;
			send("220 upstream ESMTP");
			while ((line = reader.ReadLine()) != null)
			{
				lock (Received)
					Received.Append(line + "\n");
				if (line.ToUpper().StartsWith("EHLO"))
				{
					send("250-upstream");
					send("250 SIZE 1000000");
				}
				else if (line.ToUpper() == "DATA")
				{
					send("354 go ahead");
					while ((line = reader.ReadLine()) != null && line != ".")
						lock (Received)
							Received.Append(line + "\n");
					send("250 queued");
				}
				else if (line.ToUpper() == "QUIT")
				{
					send("221 bye");
					return;
				}
				else
					send("250 OK");
			}
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}

	/// <summary>
	/// A mail client's connection to a proxy.
	/// </summary>
	sealed class Client : IDisposable
	{
		private readonly TcpClient tcp;
		private readonly Stream stream;
		private readonly StreamReader reader;

		public Client(int port)
		{
			tcp = new TcpClient("127.0.0.1", port);
			tcp.ReceiveTimeout = 30000;
			stream = tcp.GetStream();
			reader = new StreamReader(stream);
		}

		public string Read()
		{
			return reader.ReadLine();
		}

		public string Send(string line)
		{
			Write(line);
			return Read();
		}

		public void Write(string line)
		{
			byte[] data = Encoding.ASCII.GetBytes(line + "\r\n");
			stream.Write(data, 0, data.Length);
		}

		/// <summary>
		/// The lines of a multi-line reply, up to its closing ".".
		/// </summary>
		public string ReadToDot()
		{
			StringBuilder text = new StringBuilder();
			string line;
			while ((line = Read()) != null && line != ".")
				text.Append(line + "\n");
			return text.ToString();
		}

		/// <summary>
		/// Goes away without QUIT, closing the connection or resetting it.
		/// </summary>
		public void Drop(bool reset)
		{
			if (reset)
				tcp.Client.LingerState = new LingerOption(true, 0);
			tcp.Close();
		}

		/// <summary>
		/// Ends the session with QUIT: a proxy whose client just goes away fails on its next write.
		/// </summary>
		public void Dispose()
		{
			try
			{
				Send("QUIT");
			}
			catch (IOException) { }
			tcp.Close();
		}
	}
}
