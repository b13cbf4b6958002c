// Stand-in for the vendor's servers, which can't be reached: the central authentication service
// that QuaveRo's Archivus and Sophis dial on port 6575, and the update site that frmUpdates reads
// through http_proxy. Start: mono Central.exe [UPDATES-FOLDER [HTTP-PORT]]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Central
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			new AuthenticationService(6575).Start();
			Console.WriteLine("Authentication service on 127.0.0.1:6575");
			if (args.Length > 0)
			{
				int port = args.Length > 1 ? Convert.ToInt32(args[1]) : 8080;
				new UpdateSite(args[0], port).Start();
				Console.WriteLine("Update site on 127.0.0.1:" + port + " serving " + args[0]);
			}
			Thread.Sleep(Timeout.Infinite);
		}
	}

	/// <summary>
	/// A line server on 127.0.0.1 that accepts each connection on a thread of its own.
	/// </summary>
	public abstract class LineServer
	{
		private readonly TcpListener listener;

		protected LineServer(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
		}

		public void Start()
		{
			listener.Start();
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

		public void Stop()
		{
			listener.Stop();
		}

		private void Serve(TcpClient client)
		{
			using (client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					Talk(new StreamReader(stream, Encoding.ASCII), stream);
				}
				catch (IOException) { }
			}
		}

		protected abstract void Talk(StreamReader reader, Stream stream);

		protected static void Send(Stream stream, string line)
		{
			byte[] data = Encoding.ASCII.GetBytes(line + "\r\n");
			stream.Write(data, 0, data.Length);
		}
	}

	/// <summary>
	/// The central authentication service. An outgoing message (first line "MLK...") is recorded
	/// under a new key, answered with X-ML1 (the key) and X-ML2 (its date). An incoming message is
	/// "+OK 330" when its key K names a recorded message from the same sender, "+OK 3401" when
	/// that sender has recorded messages (so this one is spoofed), and "+OK 390" otherwise.
	/// </summary>
	public class AuthenticationService : LineServer
	{
		private static readonly string[] OUTGOING = { "MLK", "MLE", "A", "D", "RC", "RS", "S", "I", "C" };
		private static readonly string[] INCOMING = { "A", "D", "R", "RS", "S", "I", "H3", "H4", "C", "K" };

		private readonly Dictionary<string, Dictionary<string, string>> messages = new Dictionary<string, Dictionary<string, string>>();

		/// <summary>
		/// The Message Report lines received after a "+OK 3401" answer.
		/// </summary>
		public readonly List<string> Reports = new List<string>();

		public AuthenticationService(int port) : base(port)
		{
		}

		protected override void Talk(StreamReader reader, Stream stream)
		{
			Dictionary<string, string> fields = new Dictionary<string, string>();
			string[] names = null;
			int next = 0;
			string line;
			Send(stream, "+OK");
			while ((line = reader.ReadLine()) != null && line != "QUIT")
			{
				if (line.StartsWith("[HEADER]") || line.StartsWith("[BODY]"))
				{
					lock (Reports)
						Reports.Add(line);
					Console.WriteLine("Report: " + line);
				}
				else if (line == ".")
				{
					if (names == OUTGOING)
					{
						string key = Guid.NewGuid().ToString("N");
						lock (messages)
							messages[key] = fields;
						Send(stream, "+OK X-ML1: " + Convert.ToBase64String(Encoding.ASCII.GetBytes(key)));
						Send(stream, "+OK X-ML2: " + Convert.ToBase64String(Encoding.ASCII.GetBytes(Field(fields, "D"))));
					}
					else
						Send(stream, Verdict(fields));
				}
				else
				{
					if (names == null)
						names = line.StartsWith("MLK") ? OUTGOING : INCOMING;
					for (int i = next; i < names.Length; i++)
					{
						if (line.StartsWith(names[i]))
						{
							fields[names[i]] = line.Substring(names[i].Length);
							next = i + 1;
							break;
						}
					}
					Send(stream, "+OK");
				}
			}
		}

		private string Verdict(Dictionary<string, string> fields)
		{
			string sender = Field(fields, "A").Trim().ToLower();
			Dictionary<string, string> recorded;
			lock (messages)
			{
				if (messages.TryGetValue(Field(fields, "K"), out recorded) && Field(recorded, "A").Trim().ToLower() == sender)
					return "+OK 330";
				if (messages.Values.Any(m => Field(m, "A").Trim().ToLower() == sender))
					return "+OK 3401";
			}
			return "+OK 390";
		}

		private static string Field(Dictionary<string, string> fields, string name)
		{
			string value;
			return fields.TryGetValue(name, out value) ? value : "";
		}
	}

	/// <summary>
	/// The update site, reached through http_proxy: version.aspx describes the newest release in
	/// the folder (version from the file name; release word on the first line of the .txt file
	/// beside it, history on the rest) and getfile.aspx serves the named file from the folder.
	/// </summary>
	public class UpdateSite : LineServer
	{
		private readonly string folder;

		public UpdateSite(string folder, int port) : base(port)
		{
			this.folder = folder;
		}

		protected override void Talk(StreamReader reader, Stream stream)
		{
			string[] request = (reader.ReadLine() ?? "").Split(' ');
			while (!string.IsNullOrEmpty(reader.ReadLine())) { }
			Uri url = request.Length > 1 ? new Uri(new Uri("http://localhost/"), request[1]) : null;
			string path = url == null ? "" : url.AbsolutePath.ToLower();
			byte[] body = null;
			string type = "text/xml";
			if (path.EndsWith("/version.aspx"))
				body = Encoding.UTF8.GetBytes(Describe());
			else if (path.EndsWith("/getfile.aspx"))
			{
				Match name = Regex.Match(url.Query, "[?&]filename=([^&]*)");
				string file = name.Success ? Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(name.Groups[1].Value))) : "";
				if (File.Exists(file))
				{
					body = File.ReadAllBytes(file);
					type = "application/octet-stream";
				}
			}
			string head = body == null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n"
				: "HTTP/1.1 200 OK\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\n";
			byte[] data = Encoding.ASCII.GetBytes(head + "Connection: close\r\n\r\n");
			stream.Write(data, 0, data.Length);
			if (body != null)
				stream.Write(body, 0, body.Length);
		}

		private string Describe()
		{
			Version newest = null;
			string file = null;
			foreach (string candidate in Directory.GetFiles(folder).Where(f => !f.EndsWith(".txt")))
			{
				Match m = Regex.Match(Path.GetFileName(candidate), @"(\d+)\.(\d+)\.(\d+)");
				Version v = m.Success ? new Version(m.Value) : null;
				if (v != null && (newest == null || v > newest))
				{
					newest = v;
					file = candidate;
				}
			}
			string[] notes = file != null && File.Exists(Path.ChangeExtension(file, ".txt")) ? File.ReadAllLines(Path.ChangeExtension(file, ".txt")) : new string[0];

			StringWriter text = new StringWriter();
			using (XmlWriter xml = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				xml.WriteStartElement("versions");
				if (newest != null)
				{
					Attribute(xml, "Major", newest.Major.ToString());
					Attribute(xml, "Minor", newest.Minor.ToString());
					Attribute(xml, "Revision", newest.Build.ToString());
					Attribute(xml, "Release", notes.Length > 0 ? notes[0] : "");
					Attribute(xml, "FileName", Path.GetFileName(file));
					Attribute(xml, "History", string.Join("\r\n", notes.Skip(1)));
				}
				xml.WriteEndElement();
			}
			return text.ToString();
		}

		private static void Attribute(XmlWriter xml, string name, string value)
		{
			xml.WriteStartElement("version");
			xml.WriteAttributeString(name, value);
			xml.WriteEndElement();
		}
	}
}
