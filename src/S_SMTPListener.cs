using System.Net;

namespace VELDEMEX
{
	/// <summary>
	/// Listener for the accounts whose SMTP server is reached over SSL. The local side is the same
	/// as SMTPListener's; SMTPProcessor wraps the connection to the server (see SMTPSocket).
	/// </summary>
	public class S_SMTPListener : SMTPListener
	{
		public S_SMTPListener(IPAddress serverAddress, int port) : base(serverAddress, port)
		{
		}
	}
}
