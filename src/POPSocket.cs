using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;

namespace VELDEMEX
{
	/// <summary>
	/// the POP Socket that connects to a pop3 server like Ipswitch Imail
	/// </summary>
	public class POPSocket
	{
		TcpClient client = null;
		NetworkStream stream = null;
		
		StreamReader reader = null;
		StreamWriter writer = null;
		
		private bool bConnected			= false;
		private string resp = "";
		private string srv = "";
		private int pt =110;
		
		/// <summary>
		/// POPSocket constructor
		/// </summary>
		/// <param name="name">
		///  Destination Host Name or IP 
		/// </param>
		/// <param name="port">
		/// Port
		/// </param>
		public POPSocket( string name, int port)
		{
			// The connection opens here, so a host that does not resolve or refuses the connection
			// throws out of the constructor.
			client = new TcpClient( name, port );
			stream = client.GetStream();

			reader = new StreamReader( stream );
			writer = new StreamWriter( stream );

			srv = name;
			pt = port;

			Connected = true;

		}

		/// <summary>
		/// Send Data to the pop Server
		/// </summary>
		/// <param name="strData">string of a mesaage to pop server</param>
		public void SendData( string strData )
		{
			// This path writes straight to the stream with the system default encoding, bypassing
			// the writer, so nothing is left buffered in the writer.
			byte [] bt = System.Text.Encoding.Default.GetBytes( strData + "\r\n");
			stream.Write( bt,0,bt.Length);
			stream.Flush( );
		}
		/// <summary>
		/// Sends a command down the wire wrapped with \r\n
		/// </summary>
		/// <param name="cmd">Command to send</param>
		public void SendCommand(string cmd)
		{
			writer.WriteLine(cmd);
			writer.Flush();
		}

		/// <summary>
		/// return the response to the last command
		/// </summary>
		/// <returns>The Servers response</returns>
		public string RecvResponse()
		{
		
			// Returns null once the server has closed the connection, so callers must check for
			// null before parsing.
			resp = reader.ReadLine();
			
			return resp;

		}

		/// <summary>
		/// is it a number y/n
		/// </summary>
		/// <param name="c"></param>
		/// <returns>Is it a number</returns>
		private bool IsNumber( char c )
		{
			return  ( c >= '0' && c <= '9' );
		}

		/// <summary>
		/// ends the socket connection
		/// </summary>
		public void Close()
		{
			// The client is closed before the reader and writer, so any text still buffered in the
			// writer is not flushed to the server.
			client.Close ();
			stream.Close ();
			reader.Close ();
			writer.Close ();			
			Connected = false;
		}
		/// <summary>
		/// Reconnect to the last Host and port connected to
		/// </summary>
		public void ReConnect()
		{
			this.Connect( srv, pt );
		}
		/// <summary>
		/// Connect to the pop Server specified
		/// </summary>
		/// <param name="host">Host name</param>
		/// <param name="port">Port</param>
		public void Connect( string host, int port )
		{
			// Close runs first, so Connect is only valid after the constructor has set up the
			// client, streams and reader.
			Close();
			
			client = new TcpClient();
			client.Connect( host, port );
			stream = client.GetStream();
			
			reader = new StreamReader( stream );
			writer = new StreamWriter( stream );
			
			srv = host;
			pt = port;
			
			// The flag is set to true here and in the constructor; Close clears it.
			Connected = true;
		}
		/// <summary>
		/// Port Property
		/// </summary>
		public int Port
		{
			get { return pt; }
			set { pt = value; }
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
