using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VELDEMEX
{
	/// <summary>
	/// SMTP listener dispatches SMTPProcessor objects on each connection.
	/// </summary>
	public class SMTPListener : POP3Listener
	{
		public SMTPListener(IPAddress serverAddress, int port) : base(serverAddress, port)
		{
		}

		protected override ThreadStart Processor(Socket client)
		{
			return new ThreadStart(new SMTPProcessor(client).Process);
		}
	}
}
