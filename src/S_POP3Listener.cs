using System;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Org.Mentalis.Security.Ssl;


namespace VELDEMEX
{
	/// <summary>
	/// SSL POP3 listener dispatches S_POP3Processor objects on each connection.
	/// </summary>
	public class S_POP3Listener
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
		/// Class used to handle secure sockets
		/// </summary>
		private SecureTcpListener _tcpListener;
		/// <summary>
		/// Flag set when the listener has been started.
		/// </summary>
		private bool blnStarted = false;
		/// <summary>
		/// Property for Started flag.  If all threads are stoped and the sockets
		/// are cleaned up change the value to blnStarted = false
		/// </summary>
		public bool Started
		{
			get { return blnStarted; }
			set { blnStarted = value; }
		}
		
		/// <summary>
		///  Create the Listener objects with the Address and Port they want to except connections on
		/// </summary>
		/// <param name="serverAddress">IP it will listen to connections from</param>
		/// <param name="port">Port it will listen on</param>
		public S_POP3Listener(IPAddress serverAddress, int port)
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
				// A port already taken by another listener makes this throw, which lands in the
				// message box below.
				_tcpListener = new SecureTcpListener(_serverAddress, _port);
				_tcpListener.Start();
				// Set before the accept thread starts: the loop goes on while Started is true.
				Started = true;
				Thread tStart = new Thread(new ThreadStart(StartListen));
				tStart.Start();
			}
			catch (Exception e)
			{

				Started = false;				
				MessageBox.Show( "Error while listening :" + e.ToString() + "\n\nThis is a result of another application listening on port " +_port.ToString()+ "\n\nIf you have stunnel running please stop this service to pop using ssl.\n\nYou can go to the command line and type netstat -a to see what ports are listening." , "Error", MessageBoxButtons.OK , MessageBoxIcon.Error) ;
			}
		}
		/// <summary>
		/// Brutally stops all listening for sockets
		/// </summary>
		public void Stop()
		{
			// Stopping the listener makes the blocked accept throw a SocketException (or the next
			// accept an InvalidOperationException), which ends the accept loop on its own thread
			// once Started is false.
			Started = false;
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
					// Blocks until a client arrives; this thread lives until the listener stops.
					SecureSocket client = _tcpListener.AcceptSocket();
					client.Blocking = true ;
				
					if(client.Connected)
					{
					
						// Each connection gets its own thread, so one slow client does not hold up
						// accepting the next.
						S_POP3Processor popProcessor = new S_POP3Processor(client);
						Thread pro = new Thread(new ThreadStart(popProcessor.Process));
						pro.Start();
						// Forces a collection of the youngest generation and waits for finalizers
						// after every accepted connection.
						GC.Collect(0);
						GC.WaitForPendingFinalizers();

					}
				}
				catch (Exception e) when (e is SocketException || e is InvalidOperationException)
				{
					// A client that fails during accept or setup ends only its own connection. A Stop
					// that came while this thread was not in the accept makes the next accept throw instead.
					if (!Started)
						return;
				}
			}
		}
	}
}
