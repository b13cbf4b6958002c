using System;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VELDEMEX
{
	/// <summary>
	/// POP3 listener dispatches POP3Processor objects on each connection.
	/// </summary>
	public class POP3Listener
	{
		/// <summary>
		/// Server Port
		/// </summary>
		private readonly int _port;
		/// <summary>
		/// Server Address
		/// </summary>
		private readonly IPAddress _serverAddress;
		/// <summary>
		/// Class used to handle the sockets
		/// </summary>
		private TcpListener _tcpListener;
		/// <summary>
		/// Set by Stop, which alone ends the accept loop
		/// </summary>
		private bool _stopped = false;

		/// <summary>
		///  Create the Listener objects with the Address and Port they want to except connections on
		/// </summary>
		/// <param name="serverAddress">IP it will listen to connections from</param>
		/// <param name="port">Port it will listen on</param>
		public POP3Listener(IPAddress serverAddress, int port)
		{
			_port = port;
			_serverAddress = serverAddress;
		}

		/// <summary>
		/// Starts the listening on provided port and address
		/// </summary>
		public void Start()
		{
			try
			{
				_tcpListener = new TcpListener(_serverAddress, _port);
				_tcpListener.Start();
				Thread tStart = new Thread(new ThreadStart(StartListen));
				tStart.Start();
			}
			catch (Exception e)
			{
				MessageBox.Show( "Error while listening :" + e.ToString() + "\n\nThis is a result of another application listening on port " +_port.ToString()+ "\n\nYou can go to the command line and type netstat -a to see what ports are listening." , "Error", MessageBoxButtons.OK , MessageBoxIcon.Error) ;
			}
		}
		/// <summary>
		/// Stops listening; the blocked accept throws a SocketException (the next accept an
		/// InvalidOperationException) and its thread ends.
		/// </summary>
		public void Stop()
		{
			_stopped = true;
			_tcpListener.Stop();
		}
		/// <summary>
		/// Constant listener
		/// </summary>
		private void StartListen()
		{
			while ( true )
			{
				try
				{
					Socket client = _tcpListener.AcceptSocket();
					if(client.Connected)
					{
						// Each connection gets its own thread.
						Thread pro = new Thread(Processor(client));
						pro.Start();
					}
				}
				catch (Exception e) when (e is SocketException || e is InvalidOperationException)
				{
					// A client that fails during accept ends only its own connection. A Stop that came
					// while this thread was not in the accept makes the next accept throw instead.
					if (_stopped)
						return;
				}
			}
		}
		/// <summary>
		/// The processor that serves one accepted connection
		/// </summary>
		protected virtual ThreadStart Processor(Socket client)
		{
			return new ThreadStart(new POP3Processor(client).Process);
		}
	}
}
