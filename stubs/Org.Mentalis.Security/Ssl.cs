// Stand-in for the Mentalis.org Security Library (Org.Mentalis.Security.Ssl), which no package
// registry serves. QuaveRo makes its listener with no security options, so the listener and its
// sockets are plain TCP over System.Net.Sockets; only the members QuaveRo calls are here.
using System.Net;
using System.Net.Sockets;

namespace Org.Mentalis.Security.Ssl
{
	/// <summary>
	/// Listens for connections and hands each one on as a SecureSocket. Stop makes a blocked
	/// AcceptSocket throw SocketException.
	/// </summary>
	public class SecureTcpListener : TcpListener
	{
		public SecureTcpListener(IPAddress localaddr, int port) : base(localaddr, port)
		{
		}

		public new SecureSocket AcceptSocket()
		{
			return new SecureSocket(base.AcceptSocket());
		}
	}

	/// <summary>
	/// An accepted connection.
	/// </summary>
	public class SecureSocket
	{
		internal readonly Socket socket;

		internal SecureSocket(Socket socket)
		{
			this.socket = socket;
		}

		public bool Blocking
		{
			get { return socket.Blocking; }
			set { socket.Blocking = value; }
		}

		public bool Connected
		{
			get { return socket.Connected; }
		}

		public void Close()
		{
			socket.Close();
		}
	}

	/// <summary>
	/// The stream over a SecureSocket that StreamReader and StreamWriter work over.
	/// </summary>
	public class SecureNetworkStream : NetworkStream
	{
		public SecureNetworkStream(SecureSocket socket) : base(socket.socket, true)
		{
		}
	}
}
