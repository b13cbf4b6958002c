/*
 * Runs one SMTP session for an accepted client socket, answering each line it reads and relaying
 * the mail to another SMTP server. HELO/EHLO, AUTH LOGIN, RSET, NOOP and QUIT are answered locally
 * when no upstream connection exists. MAIL FROM with a sender that MLMail accepts opens an
 * SMTPSocket to that sender's configured server and replays the saved HELO line. After that, RCPT
 * TO, DATA, the message lines and "." are forwarded, and the upstream replies are passed back to
 * the client. While forwarding, header lines are parsed into the MLMail object, and two lines from
 * it may be inserted before the blank line that ends the headers. A rejected sender makes the rest
 * of the session a local, logged conversation that never reaches upstream; when the session ends,
 * a registry counter is updated and dialogs may be shown.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Net.NetworkInformation;
using System.Net;
using System.Security.Cryptography;
using Microsoft.Win32;
using VELDEMEX;
using System.Text;
using System.Windows.Forms;
namespace VELDEMEX
{
	/// <summary>
	/// Each instance serves a single accepted connection; all per-session state lives in its fields
	/// and in Process's locals.
	/// </summary>
	public class SMTPProcessor
	{

		private Socket _socket;
		private string sServer;
		private int iPort;
		public string Server
		{
			get { return sServer; }
			set { sServer = value; }
		}
		public int Port 
		{
			get { return iPort; }
			set { iPort = value; }
		}
		private bool _quitRequested = false;
		private bool _dataPartStarted = false;
		/// <summary>
		/// Set when SetUserVariables rejects the MAIL FROM sender; every later command then gets a
		/// canned reply and nothing is sent upstream.
		/// </summary>
		private bool BadUser = false;
		private string mailFrom = "";
		private Guid _messageID = Guid.NewGuid();
		/// <summary>
		/// Gates the Username prompt and the replies to "*" and "=". The AUTH LOGIN branch sets it
		/// to true again after using it.
		/// </summary>
		private bool bAuth = true;
		public bool RequireAuthorization
		{
			get { return bAuth;}
			set { bAuth = value;}
		}
		public SMTPProcessor(Socket socket)
		{
			_socket=socket;
		}
		


		public void Process()
		{
			string cmd		= string.Empty;
			string response	= string.Empty;
			string strUser = "";
			string strLine = "";
			// Steps 0→1 on AUTH LOGIN, 1→2 on the username line and 2→0 on the password line.
			// While it is non-zero, incoming lines are kept out of the log.
			int iLogon = 0;
			// Stays -1 until MAIL FROM sets it from Globals.CheckExpired. A negative value allows
			// header injection; zero or more skips it and shows the key form after the session.
			int iExpire = -1;
			// Turns true at the blank line that ends the message headers, which stops header
			// parsing. It is reset at the closing ".".
			bool bHeader = false;
			bool bDate = false;
			bool bTo = false;
			bool bCC = false;
			bool bSubject = false;
			bool bReceived = false;
			// Keeps a To or Cc list open onto the next line when the current line ends with a
			// comma.
			bool bMultiAddress = false;
			bool bSocket = false;
			// Marks that the previous line was a Received header, so that a following line
			// indented by two spaces is scanned for the date.
			bool bMulti = false;
			// Holds the reply from ProcessOutgoingMail. A "-ERR" prefix blocks the injected lines,
			// and codes 622 and 623 trigger the key warning at the end.
			string backUp = "";
			// Saved because the upstream connection opens only later, at MAIL FROM, and needs the
			// client's greeting replayed.
			string strHelo = "";
			
			// Created by the first accepted MAIL FROM, so RCPT TO and DATA depend on that command
			// having run. bSocket keeps it to one connection per session.
			SMTPSocket socket = null;

			NetworkStream stream=new NetworkStream(_socket);
			StreamReader reader=new StreamReader(stream);
			StreamWriter writer=new StreamWriter(stream);
			MLMail m = new MLMail();
			try
			{
				
				writer.AutoFlush=true;
				writer.WriteLine("220 Welcome to the QuaveRo Authentication SMTP Server");
		
				while(!_quitRequested)
				{
					// cmd starts empty rather than null, so the first pass reads a line. When
					// ReadLine returns null because the client closed, the else branch ends the
					// loop.
					if(cmd != null)
					{
						cmd = reader.ReadLine();
						if(cmd != null)
						{
							if(Globals.Logging && bHeader == false && iLogon == 0)
							{
								Globals.WriteLog(cmd);
							}
							// Rejected-sender mode: DATA is accepted, "." or QUIT closes with 221,
							// and anything else before the data part gets "250 OK". Lines inside
							// the data part only get logged.
							if(BadUser)
							{
								Globals.WriteLog(cmd);
								if((!_dataPartStarted) && (cmd.ToLower() == "data"))
								{
									_dataPartStarted = true;
									response = "354 Start mail input; end with <CRLF>.<CRLF>";
								}		
								else if(_dataPartStarted && cmd == ".")
								{
									_dataPartStarted = false;
									response = "221 Closing connection. Good bye!";
									Globals.WriteLog("[Message END]");
									Globals.WriteLog("##########################################################");
									_quitRequested = true;
								}
								else if(!_dataPartStarted && !cmd.ToLower().StartsWith("quit"))
								{
									response = "250 OK";
								}
								else if(cmd.ToLower().StartsWith("quit"))
								{
									response = "221 Closing connection. Good bye!";
									Globals.WriteLog("[Message END]");
									Globals.WriteLog("##########################################################");
									_quitRequested = true;
								}

							}
							else if(!_dataPartStarted && cmd.ToLower() == "data")
							{
								
								_dataPartStarted = true;
								socket.SendCommand(cmd);
								response = socket.GetFullResponse();
							}
							else if((cmd == "") && (bHeader == false))
							{
								
								bHeader = true;
								if(iExpire < 0)
								{
									QuaveRo quaveRo = new QuaveRo(m);
									backUp = quaveRo.ProcessOutgoingMail();
									quaveRo.Close();
									if(Globals.Logging)
									{
										Globals.WriteLog("Outgoing Archivus Says: " + backUp);
									}
									if(!backUp.StartsWith("-ERR"))
									{
										socket.SendData(m.ML1);
										socket.SendData(m.ML2);
										
									}
								}
								socket.SendData("\r\n");
								// An empty response tells the loop's tail to write nothing to the
								// client.
								response = "";
								
							}
							else if((_dataPartStarted) && (bHeader == false) && cmd != ".")
							{
								
								strLine = cmd;
								
								// Each Received line adds an address to the front of
								// OriginationIP, each followed by a comma. Lines with brackets use
								// the text between them, which must be an IP.
								if(strLine.ToLower().IndexOf("received:") == 0 && bReceived == false && (strLine.Length > 9))
								{
									if((strLine.IndexOf("[") > -1) && (strLine.IndexOf("]") > -1))
									{
										strLine = strLine.Substring(strLine.IndexOf("[") + 1, strLine.IndexOf("]") - strLine.IndexOf("[") - 1).Trim();
										
										if(Globals.IsIpAddress(strLine))
										{
											m.OriginationIP = strLine + "," + m.OriginationIP;
										}
									}
									else if(strLine.IndexOf("from") > -1)
									{
										// Without brackets the text after "from" is used; if it
										// starts with a digit, everything up to the first space is
										// dropped. Whatever remains is kept only if the whole of
										// it is an IP.
										strLine = strLine.Substring(strLine.IndexOf("from") + 4).Trim();
										if((strLine.IndexOf(" ") > -1) && Globals.IsNumeric(strLine.Substring(0, 1)))
										{
											strLine = strLine.Substring(strLine.IndexOf(" ")).Trim();
										}
										if(Globals.IsIpAddress(strLine))
										{
											m.OriginationIP = strLine + "," + m.OriginationIP;
										}
									}
									
									bMulti = true;
								}				
								else if(bMulti == true && strLine.StartsWith("  "))
								{
									// Takes the text after the first ';' as the date, but only if
									// no date has been stored yet.
									if((m.SMTPDate == "") && (strLine.IndexOf(";") > -1))
									{
										m.SMTPDate = strLine.Substring(strLine.IndexOf(";") + 1).Trim();
										
									}
									bMulti = false;
								}
								else
								{
									if((bTo == false) && (strLine.Length > 3) && ((strLine.ToLower().IndexOf("to:") == 0) || (bMultiAddress == true)))
									{
										if(strLine.ToLower().IndexOf("to:") == 0)
										{
											strLine = strLine.Substring(strLine.ToLower().IndexOf("to:") + 3).Trim();
										}
										if((strLine.IndexOf(">") > strLine.IndexOf("<")) && (strLine.IndexOf("<") > -1) && strLine.IndexOf("@") > 0)
										{
											m.Recips = m.Recips + strLine.ToLower().Substring(strLine.IndexOf("<") + 1, strLine.IndexOf(">") - strLine.IndexOf("<") - 1).Trim() + ",";
										}
										else if(strLine.IndexOf("@") > 0)
										{
											m.Recips = m.Recips + strLine.ToLower().Trim() + ",";
										}
										if(strLine.EndsWith(","))
										{
											bMultiAddress = true;
										}
										else
										{
											bMultiAddress = false;
											bTo = true;
										}
									}
									else if((bCC == false) && (strLine.Length > 3) && ((strLine.ToLower().IndexOf("cc:") == 0) || (bMultiAddress == true)))
									{
										if(strLine.ToLower().IndexOf("cc:") == 0)
										{
											strLine = strLine.Substring(strLine.ToLower().IndexOf("cc:") + 3).Trim();
										}
										if((strLine.IndexOf(">") > strLine.IndexOf("<")) && (strLine.IndexOf("<") > -1) && strLine.IndexOf("@") > 0)
										{
											m.Recips = m.Recips + strLine.ToLower().Substring(strLine.IndexOf("<") + 1, strLine.IndexOf(">") - strLine.IndexOf("<") - 1).Trim() + ",";
										}
										else if(strLine.IndexOf("@") > 0)
										{
											m.Recips = m.Recips + strLine.ToLower().Trim() + ",";
										}
										if(strLine.EndsWith(","))
										{
											bMultiAddress = true;
										}
										else
										{
											bMultiAddress = false;
											bCC = true;
										}
									}
									else if((strLine.ToLower().IndexOf("subject:") == 0) && (bSubject == false) && (strLine.Length > 8))
									{
										// The text after "subject:" is kept untrimmed, so it
										// usually starts with a space.
										strLine = strLine.Substring(strLine.ToLower().IndexOf("subject:") + 8);
										m.Subject = strLine;
										
										bSubject = true;
									}
									else if((strLine.ToLower().IndexOf("date:") == 0) && (bDate == false) && (strLine.Length > 5))
									{
										strLine = strLine.Substring(strLine.ToLower().IndexOf("date:") + 5);
										// A Date header replaces any date taken from a Received
										// continuation line.
										m.SMTPDate = strLine.Trim();
										
										bDate = true;
									}

								}

								// Each header line is forwarded exactly as received, whatever the
								// parsing above extracted.
								socket.SendData(cmd);
								response = "";
							}
							else if(_dataPartStarted && cmd == ".")
							{
								
								// Every per-message flag is reset here so a second message on the
								// same connection is parsed from scratch.
								_dataPartStarted = false;
								bHeader = false;
								bDate = false;
								bTo = false;
								bCC = false;
								bSubject = false;
								bReceived = false;
								bMulti = false;
								bMultiAddress = false;
								backUp = "";
								socket.SendCommand(".");
								response = socket.GetFullResponse();
								if(Globals.Logging)
								{
									Globals.WriteLog("Server: " + response);
								}
				
								
							}
							else if(_dataPartStarted)
							{
								
								// Body lines after the headers are forwarded verbatim, with no
								// parsing.
								socket.SendData(cmd);
								response = "";
							
							}
							else if(cmd.ToLower().StartsWith("helo") || cmd.ToLower().StartsWith("ehlo"))
							{
								
								// The greeting is answered locally with the machine name and its
								// first resolved address. The client's line is kept in strHelo for
								// replay upstream.
								response = "250 " + Environment.MachineName + " Hello [" + Dns.Resolve(System.Environment.MachineName).AddressList[0].ToString() + "]";
								m.ClearPOPVariables();
								strHelo = cmd;
							}
							else if(iLogon == 0 && cmd.ToLower().StartsWith("auth login"))
							{
								if(this.RequireAuthorization)
								{
									// The 334 prompt carries the base64 text of "Username:", as
									// AUTH LOGIN expects.
									response = "334 " + Convert.ToBase64String(System.Text.Encoding.Default.GetBytes("Username:"));
								}
								this.RequireAuthorization = true;
								iLogon = iLogon + 1;
								
							}
							else if((iLogon == 1) || (iLogon == 2))
							{
								// The first line is stored as the user. The second line is
								// answered 235, and iLogon goes back to 0.
								if(strUser == "")
								{
									strUser = cmd;
								}
								if(iLogon == 1)
								{
									response = "334 " + Convert.ToBase64String(System.Text.Encoding.Default.GetBytes("Password:"));
									iLogon = iLogon + 1;
								}
								else
								{
									response = "235 Authentication successful";
									iLogon = 0;
								}	
							}
							else if(cmd.ToLower() == "rset")
							{
								// Without an upstream connection, RSET just gets "250".
								response = "250";
								if(socket != null && socket.Connected)
								{
									socket.SendCommand(cmd);
									response = socket.GetFullResponse();
								}
							}
							else if(this.RequireAuthorization && cmd == "*")
							{
								response = "501 Auth rejected";

							}
							else if(this.RequireAuthorization && cmd == "=")
							{
								response = "535 Auth failure";
							}
							else if(cmd.ToLower().StartsWith("noop"))
							{
						
								if(socket != null  && socket.Connected)
								{
									socket.SendCommand(cmd);
									response = socket.GetFullResponse();
								}
								else
								{
									response = "200 ";
								}
							}
							else if(cmd.ToLower().StartsWith("quit"))
							{
								if(socket != null && socket.Connected)
								{
									socket.SendCommand(cmd);
									response = socket.GetFullResponse();
									socket.Connected = false;
									socket.Close();
								}
								else
								{
									response = "221 Closing connection. Good bye!";
								}
								_quitRequested = true;
							}
							else if(cmd.ToLower().StartsWith("mail from:"))
							{
								
								mailFrom = cmd.Substring(cmd.IndexOf(":") + 1);
								mailFrom = mailFrom.Replace("<", "");
								mailFrom = mailFrom.Replace(">","");
								mailFrom = mailFrom.Trim();
								m.EmailAddress = mailFrom;
								if(m.SetUserVariables(m))
								{
									m.FromAddress = mailFrom;
									m.FromDomain = mailFrom.Substring(mailFrom.IndexOf("@") + 1); 
									iExpire = Globals.CheckExpired(m.MLKey, mailFrom);
									if(bSocket == false)
									{
										// Opening upstream: read the server greeting, send the
										// saved HELO line, read its reply, then forward MAIL FROM
										// below.
										socket = new SMTPSocket(m.SMTPServer, m.SMTPPort, m.SMTPSSL);
										bSocket = true;
										socket.GetFullResponse();
										socket.SendCommand(strHelo);
										socket.GetFullResponse();
									}
									socket.SendCommand(cmd);
									response = socket.GetFullResponse();
									
								}
								else
								{
									BadUser = true;
									// The client is still told "250 OK", so it carries on and its
									// lines go to the log instead of upstream.
									response = "250 OK";
									if(Globals.Logging)
									{
										Globals.WriteLog("550 " + mailFrom + " is not setup in the QuaveRo Control Center" );
										Globals.WriteLog("Possible Trojan Attack...Message will not be sent...Logging");
										Globals.WriteLog("##########################################################");
										Globals.WriteLog("[Message Begin]");
									}
								}
								
							}
							else if(cmd.ToLower().StartsWith("rcpt to:"))
							{
								socket.SendCommand(cmd);
								response = socket.GetFullResponse();
								// Counted whether or not upstream accepted the recipient.
								m.RecipCount = m.RecipCount + 1;
							}
							else
							{
								response = "500 Command not supported";
							}
						}
					}
					else
					{
						response = "250 Why are you passing me a Null?";
						_quitRequested = true;
					}
					if(response != "")
					{
						// Embedded CRLF pairs from multi-line upstream replies are removed, so
						// each WriteLine sends a single line.
						response = response.Replace("\r\n", "");
						writer.WriteLine(response);
						if(Globals.Logging)
						{
							Globals.WriteLog("Server: " + response);
						}
					}
					
					response = "";
				}
			}
			catch(Exception x)
			{
				// Any exception ends the session; it is logged only when logging is on.
				if(Globals.Logging)
				{
					Globals.WriteLog("MLERROR: SMTP Processing Error: " + x.Message);
				}
			}
			finally
			{
				writer.Close();
				reader.Close();
				
				stream.Close();
				_socket.Close();
				// The client connection is already closed before these dialogs block this thread.
				if(BadUser)
				{
					if(MessageBox.Show("Sending and Receiving mail for " + mailFrom + " has not been configured yet.\n\nThis message will not be sent.\n\nPlease create an account for " + mailFrom + " under the 'Accounts' tab in the QuaveRo Control Center." + 
						"\n\nWould you like to register this address with the QuaveRo Network?",
						"Missing Account/Trojan Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
					{
						System.Diagnostics.Process.Start("http://www.register.example/register/ControlCenter2.aspx?e=" + Uri.EscapeDataString(mailFrom));
					}
				}
				else if(backUp.StartsWith("-ERR 622") || backUp.StartsWith("-ERR 623"))
				{
					MessageBox.Show("QuaveRo could not validate the key for " + mailFrom + ".\n\nPlease obtain a new key from the 'Lost QuaveRo Key' Option under the Help tab and update your key under 'Accounts'.", "Invalid QuaveRo Key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				
			}
			// Runs after the connection is closed, including after an exception.
			TrackCount(m.EmailAddress);
			m.Close();
			if(iExpire > -1)
			{
				frmKey frmk = new frmKey();
				frmk.Email = mailFrom;
				frmk.Key = iExpire;
				frmk.From = 1;
				// This thread has no message loop of its own, so the form runs a modal one.
				frmk.ShowDialog();
			}
			GC.Collect(0);
			GC.WaitForPendingFinalizers();
		}


		/// <summary>
		/// Adds one to the "Sent" value under the account's key in HKEY_LOCAL_MACHINE. A missing
		/// value counts from 0 to 1; a missing account key changes nothing.
		/// </summary>
		private void TrackCount(string email)
		{
			RegistryKey rk  = Registry.LocalMachine;
			RegistryKey sk1;
			
			sk1 = rk.OpenSubKey("SOFTWARE\\QuaveRo\\Control Center\\Accounts\\" + email, true);
			int iCount = 0;
			if(sk1 != null)
			{
				if(sk1.GetValue("Sent") != null)
				{
					iCount = Convert.ToInt32(sk1.GetValue("Sent"));
				}
				sk1.SetValue("Sent", iCount + 1);
				sk1.Close();
			}
			rk.Close();
		}


		/// <summary>
		/// An empty input returns an empty string without calling Globals.Encrypt; any other input
		/// is encrypted with the fixed arguments below.
		/// </summary>
		private string EncryptH3(string strVal)
		{
			string encVal = "";

			if(strVal != "")
			{
				encVal = Globals.Encrypt(strVal, "PASSPHRASE_PLACEHOLDER", 
					"SALT_PLACEHOLDER", "MD5", 2, "PLACEHOLDER_IV16", 256);
			}
			return encVal;
		}


	}
}
