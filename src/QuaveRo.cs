/*
 * Sends one mail message's metadata to a remote service line by line and returns the service's
 * reply line. Both process methods first normalize the recipient and origin fields on the shared
 * MLMail. They then open a connection through Sophis (incoming) or Archivus (outgoing) and run a
 * lock-step exchange: each line read that begins "+OK" triggers the next tagged field, and a step
 * counter advances once per read. The final reply is kept in MLResponse and returned, and the
 * outgoing path also writes two values back to the MLMail. Close and Dispose only suppress
 * finalization.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;

namespace VELDEMEX
{
	public class QuaveRo : IDisposable
	{
		/// <summary>
		/// The message being processed; its Recips, OriginationIP and RecipsSorted are rewritten in
		/// place, and the outgoing path also sets ML1 and ML2.
		/// </summary>
		private MLMail mlmail;
		/// <summary>
		/// Holds no resources of its own, so only finalization is suppressed.
		/// </summary>
		public virtual void Close()
		{
			GC.SuppressFinalize(this);
		}

		void IDisposable.Dispose() {
			Close();
		}

		/// <summary>
		/// Result of the last exchange: the server's final "+OK" or "-ERR" line, a list status from
		/// Sophis, or a locally built "-ERR" message.
		/// </summary>
		private string MLResponse = "";

		public QuaveRo(MLMail ml)
		{
			mlmail = ml;
		}

		public string ProcessIncomingMail()
		{
			string strResponse = "";
			int iWhich = 0;
			bool blnClose = false;

			// Drops one trailing comma so the split below yields no empty last entry; a value that
			// is a lone comma is left as is.
			if(mlmail.Recips.Length > 1 && mlmail.Recips.Substring(mlmail.Recips.Length - 1, 1) == ",")
				mlmail.Recips = mlmail.Recips.Substring(0, mlmail.Recips.Length - 1);

			if(mlmail.OriginationIP.Length > 1 && mlmail.OriginationIP.Substring(mlmail.OriginationIP.Length - 1, 1) == ",")
				mlmail.OriginationIP = mlmail.OriginationIP.Substring(0, mlmail.OriginationIP.Length - 1);

			string[] recips = mlmail.Recips.Split(',');
			if(recips.Length > 1)
			{
				// Trimmed, non-empty entries fill the front of strVal; unused slots stay null,
				// which Array.Sort places first and the loop below skips.
				string[] strVal = new string[recips.Length];
				int i = 0;
				foreach(string strRecip in recips)
					if(strRecip.Trim() != "")
					{
						strVal[i] = strRecip.Trim();
						i++;
					}

				Array.Sort(strVal);
				// b counts positions in strVal, so every entry except the last gets a trailing
				// comma, and entries already in RecipsSorted are skipped. Example: Recips "b@x,
				// a@x" sorts to a@x then b@x and becomes "a@x,b@x".
				int b = 1;
				foreach(string str in strVal)
				{
					if(str != null && str != "" && Array.IndexOf(mlmail.RecipsSorted.Split(','), str) < 0)
					{
						if(b < recips.Length)
							mlmail.RecipsSorted = mlmail.RecipsSorted + str + ",";
						else
							mlmail.RecipsSorted += str;
					}
					b++;
				}
			}
			else
				mlmail.RecipsSorted = mlmail.Recips;

			Sophis sophis = new Sophis();
			sophis.Address = mlmail.FromAddress;
			sophis.Domain = mlmail.FromDomain;
			int intCounter = 0;
			try
			{
				TcpClient tcp = sophis.Connect(0);
				if(sophis.Connected)
				{
					NetworkStream ns = tcp.GetStream();

					StreamReader sr = new StreamReader(ns);
					StreamWriter sw = new StreamWriter(ns);
					sw.AutoFlush = true;
					if(Globals.Logging)
						Globals.WriteLog("Processing Connected to MLVS");
					try
					{
						while(!blnClose)
						{
							strResponse = sr.ReadLine();
							// The first four "-ERR" lines are logged and treated as "+OK", so the
							// step still advances; the fifth reaches the "-ERR" branch below and
							// ends the session.
							if(strResponse.StartsWith("-ERR") && intCounter < 4)
							{
								if(Globals.Logging)
									Globals.WriteLog(strResponse);
								
								strResponse = "+OK";
								intCounter++;
							}
							// Empty ML3 or ML4 headers are skipped. At step 6 with no ML3 the
							// counter jumps to 7, or to 8 if ML4 is empty too, before the send
							// chain picks the field.
							if(strResponse.StartsWith("+OK") && iWhich == 6 && mlmail.ML3 == "")
							{
								iWhich++;
								if(mlmail.ML4 == "")
									iWhich++;
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 7 && mlmail.ML4 == "")
							{
								iWhich++;
							}

							if(strResponse.StartsWith("+OK") && iWhich == 0)
							{
								sw.WriteLine("A" + mlmail.FromAddress);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 1)
							{
								sw.WriteLine("D" + mlmail.SMTPDate);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 2)
							{
								sw.WriteLine("R" + mlmail.EmailAddress);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 3)
							{
								sw.WriteLine("RS" + mlmail.RecipsSorted);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 4)
							{
								sw.WriteLine("S" + mlmail.Subject);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 5)
							{
								sw.WriteLine("I" + mlmail.OriginationIP);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 6)
							{
								sw.WriteLine("H3" + mlmail.ML3);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 7)
							{
								sw.WriteLine("H4" + mlmail.ML4);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 8)
							{
								sw.WriteLine("C" + Globals.Version);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 9)
							{
								// A key of "0" sends the terminator now and bumps iWhich, so with
								// the loop increment the next reply lands on step 11 and the
								// separate "." at step 10 is skipped.
								if(mlmail.MLDatabaseKey != "0")
									sw.WriteLine("K" + mlmail.MLDatabaseKey);
								else
								{
									sw.WriteLine(".");
									iWhich++;
								}
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 10)
							{
								sw.WriteLine(".");
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 11)
							{
								MLResponse = strResponse;
								// The full header and body are sent only on a "+OK 3401" reply
								// with AutoSubmit set; body line breaks become [CRLF] so the body
								// travels as one line.
								if(strResponse.StartsWith("+OK 3401") && Globals.AutoSubmit == true)
								{					
									sw.WriteLine("[HEADER]" + mlmail.Header + "[/HEADER]");
									sw.WriteLine("[BODY]" + mlmail.Body.Replace("\r\n", "[CRLF]") + "[/BODY]");
									if(Globals.Logging)
										Globals.WriteLog("Header and Body Sent");
								}
								sw.WriteLine("QUIT");
								blnClose = true;
							}
							else if(strResponse.StartsWith("-ERR"))
							{
								MLResponse = strResponse;
								blnClose = true;
							}
							iWhich++;
						}
					}
					finally
					{
						sw.Close();
						sr.Close();
						ns.Close();
					}
				}
				else
				{
					// When no connection is made, a blacklist status takes precedence over a
					// whitelist status, and a failure message is built only when neither is set.
					if(sophis.BlackListed != "")
						MLResponse = sophis.BlackListed;
					else if(sophis.Whitelisted != "")
						MLResponse = sophis.Whitelisted;
					else
						MLResponse = "-ERR Failed to connect to Sophis with " + sophis.SophisIP1;
				}
			}
			catch(Exception er)
			{
				// Any exception inside the exchange, including from reading a closed stream, is
				// reported as this generic socket error.
				MLResponse = "-ERR Socket Error";
				if(Globals.Logging)
					Globals.WriteLog("MLERROR: Incoming Error" + er.Message);
			}
			finally
			{
				sophis.Close();
				// Forces a generation-0 collection and waits for finalizers after every call,
				// whether it succeeded or failed.
				GC.Collect(0);
				GC.WaitForPendingFinalizers();
			}

			return MLResponse;
		}

		public string ProcessOutgoingMail()
		{
			string strResponse = "";
			int iWhich = 0;
			bool blnClose = false;

			if(mlmail.Recips.Length > 1 && mlmail.Recips.Substring(mlmail.Recips.Length - 1, 1) == ",")
				mlmail.Recips = mlmail.Recips.Substring(0, mlmail.Recips.Length - 1);

			if(mlmail.OriginationIP.Length > 1 && mlmail.OriginationIP.Substring(mlmail.OriginationIP.Length - 1, 1) == ",")
				mlmail.OriginationIP = mlmail.OriginationIP.Substring(0, mlmail.OriginationIP.Length - 1);

			// Same recipient normalization as the incoming path, producing a sorted, comma-joined
			// RecipsSorted.
			string[] recips = mlmail.Recips.Split(',');
			if(recips.Length > 1)
			{
				string[] strVal = new string[recips.Length];
				int i = 0;
				foreach(string strRecip in recips)
					if(strRecip.Trim() != "")
					{
						strVal[i] = strRecip.Trim();
						i++;
					}

				Array.Sort(strVal);
				int b = 1;
				foreach(string str in strVal)
				{
					if(str != null && str != "" && Array.IndexOf(mlmail.RecipsSorted.Split(','), str) < 0)
					{
						if(b < recips.Length)
							mlmail.RecipsSorted = mlmail.RecipsSorted + str + ",";
						else
							mlmail.RecipsSorted += str;
					}
					b++;
				}
			}
			else
				mlmail.RecipsSorted = mlmail.Recips;

			Archivus archivus = new Archivus();
			archivus.Address = mlmail.FromAddress;
			archivus.Domain = mlmail.FromDomain;

			try
			{
				TcpClient tcp = archivus.Connect(0);
				if(archivus.Connected)
				{
					NetworkStream ns = tcp.GetStream();

					StreamReader sr = new StreamReader(ns);
					StreamWriter sw = new StreamWriter(ns);
					sw.AutoFlush = true;
					try
					{
						while(!blnClose)
						{
							strResponse = sr.ReadLine();

							if(strResponse.StartsWith("+OK") && iWhich == 0)
							{
								sw.WriteLine("MLK" + mlmail.MLKey);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 1)
							{
								sw.WriteLine("MLE" + mlmail.EmailAddress);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 2)
							{
								sw.WriteLine("A" + mlmail.FromAddress);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 3)
							{
								sw.WriteLine("D" + mlmail.SMTPDate);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 4)
							{
								sw.WriteLine("RC" + mlmail.RecipCount);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 5)
							{
								sw.WriteLine("RS" + mlmail.RecipsSorted);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 6)
							{
								sw.WriteLine("S" + mlmail.Subject);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 7)
							{
								sw.WriteLine("I" + mlmail.OriginationIP);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 8)
							{
								sw.WriteLine("C" + Globals.Version);
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 9)
							{
								sw.WriteLine(".");
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 10)
							{
								// The reply to "." carries ML1 after its first space. A second
								// line is read at once, and if it is not "+OK", ML2 falls back to
								// "X-ML2: " plus the SMTP date text encoded in the system default
								// code page and then in base64.
								mlmail.ML1 = strResponse.Substring(strResponse.IndexOf(" ") + 1);
								MLResponse = strResponse;
								strResponse = sr.ReadLine();
								if(strResponse.StartsWith("+OK"))
									mlmail.ML2 = strResponse.Substring(strResponse.IndexOf(" ") + 1);
								else
									mlmail.ML2 = "X-ML2: " + System.Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(mlmail.SMTPDate));

								sw.WriteLine("QUIT");
								blnClose = true;
							}
							else if(strResponse.StartsWith("+OK") && iWhich == 11)
							{
								sw.WriteLine("QUIT");
								blnClose = true;
							}
							else if(strResponse.StartsWith("-ERR"))
							{
								MLResponse = strResponse;
								sw.WriteLine("QUIT");
								blnClose = true;
							}
							iWhich++;
						}
					}
					catch(Exception er)
					{
						// Errors during the exchange become "-ERR" plus the message. Outside it
						// only SocketException is caught, so other exceptions raised before the
						// exchange starts propagate to the caller.
						MLResponse = "-ERR " + er.Message;
					}
					finally
					{
						sw.Close();
						sr.Close();
						ns.Close();
						tcp.Close();
					}
				}
				else
					MLResponse = "-ERR Failed to connect to Archivus with " + archivus.ArchivusIP1;
			}
			catch(SocketException er2)
			{
				MLResponse = "-ERR Socket Error: " + er2.Message;
			}
			finally
			{
				archivus.Close();
				GC.Collect(0);
				GC.WaitForPendingFinalizers();
			}
			// Logging happens once here, after cleanup, for any "-ERR" result.
			if(MLResponse.StartsWith("-ERR") && Globals.Logging)
				Globals.WriteLog("MLERROR: Communicating with Archivus: " + MLResponse);

			return MLResponse;
		}

		public void SendData(StreamWriter streamWriter, string clientMessage) 
		{
			// Base64 output contains no line breaks, so each message goes out as exactly one line;
			// the key is derived again on every call.
			streamWriter.WriteLine(Globals.Encrypt(clientMessage, "PASSPHRASE_PLACEHOLDER", "SVAL_SALT_PLACEHOLDER", "MD5", 2, "IV_PLACEHOLDER16", 256));
		}
	}
}
