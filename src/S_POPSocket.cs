namespace VELDEMEX
{
	/// <summary>
	/// the POP Socket that connects to a pop3 server over SSL
	/// </summary>
	public class S_POPSocket : SMTPSocket
	{
		/// <summary>
		/// S_POPSocket constructor: connects and negotiates SSL
		/// </summary>
		/// <param name="name">Destination Host Name or IP</param>
		/// <param name="port">Port</param>
		public S_POPSocket(string name, int port) : base(name, port, true)
		{
		}

		/// <summary>
		/// return the response to the last command
		/// </summary>
		/// <returns>The Servers response, or null once the server has closed the connection</returns>
		public string RecvResponse()
		{
			return reader.ReadLine();
		}
	}
}
