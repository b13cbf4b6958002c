using System.IO;
using System.Net.Security;
using System.Net.Sockets;

namespace VELDEMEX
{
	/// <summary>
	/// the SMTP Socket that connects SMTPProcessor to the account's SMTP server
	/// </summary>
	public class SMTPSocket
	{
		TcpClient client = null;
		Stream stream = null;

		protected StreamReader reader = null;

		private bool bConnected = false;

		/// <summary>
		/// SMTPSocket constructor
		/// </summary>
		/// <param name="name">Destination Host Name or IP</param>
		/// <param name="port">Port</param>
		/// <param name="ssl">Wrap the connection in SSL from its first byte</param>
		public SMTPSocket(string name, int port, bool ssl)
		{
			// The connection opens here, so a host that does not resolve or refuses the connection
			// throws out of the constructor.
			client = new TcpClient(name, port);
			stream = client.GetStream();
			if (ssl)
			{
				SslStream sslStream = new SslStream(stream);
				sslStream.AuthenticateAsClient(name);
				stream = sslStream;
			}

			reader = new StreamReader(stream);

			Connected = true;
		}

		/// <summary>
		/// return the whole reply: every continuation line ("250-") up to the final one ("250 ")
		/// </summary>
		/// <returns>The Servers response</returns>
		public string GetFullResponse()
		{
			string line = reader.ReadLine();
			string resp = line;
			while (line != null && line.Length > 3 && line[3] == '-')
			{
				line = reader.ReadLine();
				resp = resp + "\r\n" + line;
			}
			return resp;
		}

		/// <summary>
		/// Sends a command down the wire wrapped with \r\n
		/// </summary>
		/// <param name="cmd">Command to send</param>
		public void SendCommand(string cmd)
		{
			SendData(cmd);
		}

		/// <summary>
		/// Send a line of data to the server, ended with \r\n
		/// </summary>
		public void SendData(string strData)
		{
			byte[] bt = System.Text.Encoding.Default.GetBytes(strData + "\r\n");
			stream.Write(bt, 0, bt.Length);
			stream.Flush();
		}

		/// <summary>
		/// ends the socket connection
		/// </summary>
		public void Close()
		{
			reader.Close();
			stream.Close();
			client.Close();
		}

		/// <summary>
		/// Connected Property
		/// </summary>
		public bool Connected
		{
			get { return bConnected; }
			set { bConnected = value; }
		}
	}
}
