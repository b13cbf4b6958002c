/*
 * Runs one POP3 session as a go-between: it reads client commands from the secure socket, opens
 * its own connection to the upstream POP3 server named by the account's settings, and relays most
 * commands and replies as they are. RETR is the exception. Header lines of each retrieved message
 * are scanned for sender, recipients, dates and origin addresses, and these fill the shared MLMail
 * object. The gathered data is then judged, and the message is passed on (with or without a
 * subject tag), wrapped in a replacement notice, written to a hold file, or dropped. Per-message
 * state is reset after each RETR, and every stream and socket is closed when the session ends.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Windows.Forms;
using Org.Mentalis.Security.Ssl;
using Microsoft.Win32;
using System.IO;

namespace VELDEMEX
{
	/// <summary>
	/// Interface for sending commands to the MLPOP3 server.
	/// The socket should be already connected before passing to this class.
	/// </summary>
	public class S_POP3Processor
	{
		/// <summary>
		/// The connectd socket
		/// </summary>
		Org.Mentalis.Security.Ssl.SecureSocket _socket;

		/// <summary>
		/// Is the client requesting a disconnect
		/// </summary>
		bool _quitRequested=false;

		/// <summary>
		/// Create a new S_POP3Processor
		/// </summary>
		/// <param name="socket">The socket connection with that to establish the processor</param>
		public S_POP3Processor(Org.Mentalis.Security.Ssl.SecureSocket socket)
		{
			// The processor owns this socket from here on: Process closes it in its finally block,
			// so each instance serves a single session.
			_socket=socket;
		}

		/// <summary>
		/// Processes command from the client
		/// </summary>
		public void Process()
		{			
			// Machine-wide settings are read once per session; only the sound played at session
			// end is needed before any message arrives.
			RegistryKey key=Registry.LocalMachine;
			RegistryKey global=key.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Global");
			MLMail mlmail=new MLMail();

			string sound="";
			if(global.GetValue("SpoofSound")!=null)
			{
				sound=global.GetValue("SpoofSound").ToString();
			}

			global.Close();
			key.Close();

			// command holds the client's line and response the upstream's latest line; tag,
			// spoofExt, headers and x are per-message state that the RETR branch fills and resets.
			string	command=string.Empty, tag=string.Empty, response="", boundary="";
			bool isSpoof=false;
			S_POPSocket popSocket=null;

			SecureNetworkStream ssock=new SecureNetworkStream(_socket); 
			StreamReader sr=new StreamReader(ssock);
			StreamWriter sw=new StreamWriter(ssock);
			string line=null;
			bool headersSent=false;
			// These flags make each header kind count only once per message; isContinued is shared
			// by the To and Cc branches to follow addresses that run onto the next line.
			bool foundTo=false, foundCC=false, foundSub=false, foundDate=false, foundFrom=false, foundReceived=false, isContinued=false;
			string[] headers=null;
			int x=0;
			string strResponse="", spoofExt=".eml";
			
			try
			{
				// AutoFlush pushes every reply to the client as soon as it is written, which a
				// line-by-line protocol needs.
				sw.AutoFlush=true;
				sw.WriteLine("+OK Welcome to the QuaveRo Authentication POP3 Server");

				//you need something to use as a boundary for your attachments
				//using a datestamp should work fine
				boundary = @"----=_NextPart_12A_V79T_" +  string.Format("{0:MMddyyyy.mmhhss}", DateTime.Now);

				// Each pass handles one client command; the loop ends on QUIT, when the client
				// closes the stream, or when an exception leaves the try block.
				while(!_quitRequested)
				{
					line=null;
					
					command=sr.ReadLine();

					if(Globals.Logging && command!=null)
					{
						// The password line is logged masked so the secret never reaches the log;
						// every other client line is logged in full.
						if(command.ToLower().StartsWith("pass "))
						{
							Globals.WriteLog("pass *********");
						}
						else
						{
							Globals.WriteLog("Client: "+command);
						}
					}

					if(command!=null && command!="" && command.Length > 0)
					{
						if(command.ToLower().StartsWith("user "))
						{
							// Substring(4) removes the four-letter keyword, and Trim removes the
							// space after it, so "USER name" gives "name".
							mlmail.EmailAddress=command.Substring(4).Trim();

							// When the account is known, the upstream connection is opened here,
							// so PASS and all later relayed commands depend on a USER that
							// succeeded first.
							if(mlmail.SetUserVariables(mlmail))
							{									
								popSocket=new S_POPSocket(mlmail.POP3Server, mlmail.POP3Port);
							
								response=popSocket.RecvResponse();

								// USER is sent upstream only after a positive greeting; otherwise
								// the greeting itself is relayed, and the client sees why the
								// login cannot go on.
								if(response!=null && response.StartsWith("+OK"))
								{	
									popSocket.SendCommand("USER "+mlmail.UserName);
									response=popSocket.RecvResponse();
								}

								sw.WriteLine(response);
							}
							else
							{
								// An unknown account opens a desktop dialog on this machine, and
								// the processor waits for it to close before the -ERR reply goes
								// to the client.
								if(mlmail.EmailAddress!="")
								{
									if(MessageBox.Show("Sending and Receiving mail for "
										+mlmail.EmailAddress+" has not been configured yet.\n\nThis"
										+ " message will not be received.\n\nPlease create an account for "
										+mlmail.EmailAddress+" under the 'Accounts' tab in the QuaveRo "
										+"Control Center.\n\nWould you like to register this address with the "
										+"QuaveRo Network?", "Missing Account", MessageBoxButtons.OKCancel, 
										MessageBoxIcon.Exclamation)==DialogResult.OK)
									{
										System.Diagnostics.Process.Start("http://www.mailauth.example/register/ControlCenter2.aspx?e="+mlmail.EmailAddress);
									}
								}

								sw.WriteLine("-ERR "+mlmail.EmailAddress+" is not setup in the QuaveRo Control Center");
							}
						}
						else if(command.ToLower().StartsWith("pass "))
						{
							// PASS is forwarded as the client typed it, because the upstream
							// account only needs the password the client already holds.
							popSocket.SendCommand(command);
							response=popSocket.RecvResponse();

							sw.WriteLine(response);
						}
						else if(command.ToLower()=="capa" || command.ToLower()=="list" || command.ToLower()=="uidl")
						{
							// With no upstream connection yet, a fixed capability list is answered
							// locally so the client can carry on to USER.
							if(popSocket==null)
							{
								sw.WriteLine("+OK capabilitiy list follows");
								sw.WriteLine("TOP");
								sw.WriteLine("USER");
								sw.WriteLine("UIDL");
								sw.WriteLine("IMPLEMENTATION ML POP PROCESSOR");
								sw.WriteLine(".");
							}
							else
							{
								popSocket.SendCommand(command);

								// Multi-line replies are relayed line by line until the lone "."
								// terminator, or until an -ERR line, which is passed on and ends
								// the relay.
								while(response!=".")
								{
									response=popSocket.RecvResponse();

									if(!response.StartsWith("-ERR"))
									{
										sw.WriteLine(response);
									}
									else
									{
										sw.WriteLine(response);
										break;
									}
								}
							}

							// Clearing response matters: a "." left over would make the next
							// while(response!=".") loop end before it reads anything.
							response="";

						}
						else if(command.ToLower().StartsWith("retr"))
						{					
							popSocket.SendCommand(command);
							// A fresh array per message; unused slots stay null, and the loops
							// that replay the headers stop at the first null.
							headers=new string[1024];
							mlmail.Header="";

							// Every upstream line of the message passes through here. Before the
							// blank line that ends the headers, lines are scanned and stored. At
							// the blank line the verdict is computed. After it, body lines are
							// relayed, filed or dropped by that verdict, until ".".
							while(response!=".")
							{
								response=popSocket.RecvResponse();

								if(!response.StartsWith("-ERR"))
								{
									
									// line starts as a copy of response: the parsing below cuts
									// line down, while response keeps the full text that is stored
									// and relayed.
									line=response;

									if(line!="" && !headersSent)
									{
										if(Globals.AutoSubmit)
										{
											// With AutoSubmit on, the raw header is also collected
											// in one string, with "[CRLF]" marking where each line
											// ended.
											mlmail.Header+=line+"[CRLF]";
										}

										if(Globals.Logging)
										{
											Globals.WriteLog("Server: "+response);
										}

										// Received lines are read only until a From: header has
										// been seen. The origin is taken from the first bracketed
										// text if there is one, otherwise from what follows
										// "from".
										if(line.ToLower().IndexOf("received:")==0 && !foundFrom && line.Length > 9)
										{
											if(line.IndexOf("[") > -1 && line.IndexOf("]") > -1)
											{
												// Takes the text between the first "[" and the first
												// "]", so "Received: from host [text] by ..." gives
												// "text".
												line=line.Substring(line.IndexOf("[")+1, line.IndexOf("]")-line.IndexOf("[")-1).Trim();
												// Each accepted address is put in front of
												// OriginationIP with a trailing comma, so the most
												// recently read one comes first. The IndexOf check
												// skips any address already contained in the list.
												if(Globals.IsIpAddress(line) && mlmail.OriginationIP.IndexOf(line) <0)
												{
													mlmail.OriginationIP=line+","+mlmail.OriginationIP;
												}
											}
											else if(line.IndexOf("from") > -1)
											{
												line=line.Substring(line.IndexOf("from")+4).Trim();
												// After "from", a value that starts with a digit and
												// has a space keeps only what follows the first
												// space; otherwise the part after an "@" is used.
												if(line.IndexOf(" ") > -1 && Globals.IsNumeric(line.Substring(0, 1)))
												{
													line=line.Substring(line.IndexOf(" ")).Trim();
												}
												else if(line.IndexOf("@") > -1)
												{	
													line=line.Substring(line.IndexOf("@")+1).Trim();
													
													if(line.IndexOf(" ") > -1)
													{
														line=line.Substring(line.IndexOf("@")+1, line.IndexOf(" ")-line.IndexOf("@")-1).Trim();
													}
												}

												if(Globals.IsIpAddress(line) && mlmail.OriginationIP.IndexOf(line) <0)
												{
													mlmail.OriginationIP=line+","+mlmail.OriginationIP;
												}
											}

											// Marks that the next indented line may be this
											// Received header's continuation; the branch below
											// uses that line and then clears the mark.
											foundReceived=true;
										}
										else if(foundReceived && line.StartsWith("  "))
										{
											// The text after ";" on a continuation line is the
											// Received timestamp. It fills SMTPDate only while it
											// is still empty; a later Date: header replaces it.
											if(mlmail.SMTPDate=="" && line.IndexOf(";") > -1)
											{
												mlmail.SMTPDate=line.Substring(line.IndexOf(";")+1).Trim();
											}

											foundReceived=false;																						
										}
										else if(line.ToLower().IndexOf("x-originating-ip:")==0 && line.Length > 17)
										{
											// Everything after the first colon is the value; a
											// bracketed form such as "[text]" is unwrapped before
											// the address check.
											line=line.Substring(line.ToLower().IndexOf(":")+1).Trim();

											if(line.IndexOf("[") > -1 && line.IndexOf("]") > -1)
											{
												line=line.Substring(line.IndexOf("[")+1, line.IndexOf("]")-line.IndexOf("[")-1).Trim();

												if(Globals.IsIpAddress(line) && mlmail.OriginationIP.IndexOf(line) <0)
												{
													mlmail.OriginationIP=line+","+mlmail.OriginationIP;
												}
											}
											else
											{
												if(Globals.IsIpAddress(line) && mlmail.OriginationIP.IndexOf(line) <0)
												{
													mlmail.OriginationIP=line+","+mlmail.OriginationIP;
												}
											}				
										}
										else if(line.ToLower().StartsWith("x-apparently-to:"))
										{											
											line=line.Substring(line.ToLower().IndexOf(":")+1).Trim();

											// For X-Apparently-To, the text between "via" and ";"
											// is taken as the address candidate; without both
											// markers the whole value is tried.
											if(line.IndexOf("via") > -1 && line.IndexOf(";") > -1)
											{
												// The +3 skips the three letters of "via", and the
												// length ends just before ";", so "... via text;
												// ..." gives "text".
												line=line.Substring(line.IndexOf("via")+3, line.IndexOf(";")-line.IndexOf("via")-3).Trim();

												if(Globals.IsIpAddress(line) && mlmail.OriginationIP.IndexOf(line) <0)
												{
													mlmail.OriginationIP=line+","+mlmail.OriginationIP;
												}
											}
											else
											{
												if(Globals.IsIpAddress(line) && mlmail.OriginationIP.IndexOf(line) <0)
												{
													mlmail.OriginationIP=line+","+mlmail.OriginationIP;
												}
											}
										}
										else if(!foundTo && line.Length > 3 && ((line.ToLower().IndexOf("to:")==0 || isContinued)))
										{
											
											if(line.ToLower().IndexOf("to:")==0)
											{
												line=line.Substring(line.ToLower().IndexOf("to:")+3).Trim();
											}

											// An address in angle brackets is taken from inside
											// them and lowercased; a bare value is used whole only
											// if it has an "@" after its first character. Each
											// entry ends with a comma.
											if(line.IndexOf(">") > line.IndexOf("<") && line.IndexOf("<") > -1 && line.IndexOf("@") > 0)
											{
												mlmail.Recips+=line.ToLower().Substring(line.IndexOf("<")+1, line.IndexOf(">")-line.IndexOf("<")-1).Trim()+",";
											}
											else if(line.IndexOf("@") > 0)
											{
												mlmail.Recips+=line.ToLower().Trim()+",";
											}

											// A trailing comma means more addresses follow on the
											// next line; the header counts as done only when a
											// line ends without one.
											if(line.EndsWith(","))
											{
												isContinued=true;
											}
											else
											{
												isContinued=false;
												foundTo=true;
											}
										
										}
										else if(!foundCC && line.Length > 3 && ((line.ToLower().IndexOf("cc:")==0 || isContinued)))
										{
											
											if(line.ToLower().IndexOf("cc:")==0)
											{
												line=line.Substring(line.ToLower().IndexOf("cc:")+3).Trim();
											}

											if(line.IndexOf(">") > line.IndexOf("<") && line.IndexOf("<") > -1 && line.IndexOf("@") > 0)
											{
												mlmail.Recips+=line.ToLower().Substring(line.IndexOf("<")+1, line.IndexOf(">")-line.IndexOf("<")-1).Trim()+",";
											}
											else if(line.IndexOf("@") > 0)
											{
												mlmail.Recips+=line.ToLower().Trim()+",";
											}

											if(line.EndsWith(","))
											{
												isContinued=true;
											}
											else
											{
												foundCC=true;
											}	
										}
										else if(line.ToLower().IndexOf("subject:")==0 && !foundSub && (line.Length > 8))
										{										
											// The subject is kept as written, with its leading
											// space, and only the first Subject header is used.
											line=line.Substring(line.ToLower().IndexOf("subject:")+8);
											mlmail.Subject=line;
											foundSub=true;
										}
										else if(line.ToLower().IndexOf("x-ml1:")==0 && (line.Length > 6))
										{							
											line=line.Substring(line.ToLower().IndexOf("x-ml1:")+6);
											// X-ML1 and X-ML2 carry Base64 text that is decoded as
											// ASCII; a value that fails to decode leaves the
											// property as it was.
											try
											{
												mlmail.MLDatabaseKey=Encoding.ASCII.GetString(System.Convert.FromBase64String(line.Trim()));
											}
											catch(FormatException)
											{
												// A header that is not Base64 is passed over.
											}
										}
										else if(line.ToLower().IndexOf("x-ml2:")==0 && (line.Length > 6))
										{							
											line=line.Substring(line.ToLower().IndexOf("x-ml2:")+6);
											try
											{
												mlmail.MLSMTPDate=Encoding.ASCII.GetString(System.Convert.FromBase64String(line.Trim()));
											}
											catch(FormatException)
											{
												// A header that is not Base64 is passed over.
											}
										}
										else if(line.ToLower().IndexOf("x-ml3:")==0 && (line.Length > 6))
										{							
											line=line.Substring(line.ToLower().IndexOf("x-ml3:")+6);
											mlmail.ML3=line.Trim();
										}
										else if(line.ToLower().IndexOf("x-ml4:")==0 && (line.Length > 6))
										{							
											line=line.Substring(line.ToLower().IndexOf("x-ml4:")+6);
											mlmail.ML4=line.Trim();
										}
										else if(line.ToLower().IndexOf("date:")==0 && !foundDate && line.Length > 5)
										{										
											// An explicit Date header replaces any date taken from
											// a Received continuation; only the first Date header
											// counts.
											line=line.Substring(line.ToLower().IndexOf("date:")+5);											
											mlmail.SMTPDate=line.Trim();
											foundDate=true;
										}
										else if(mlmail.FromAddress=="" && line.ToLower().IndexOf("from:")==0 && line.Length > 5)
										{
											line=line.ToLower().Substring(5).Trim();

											// Angle brackets give the address inside them.
											// Otherwise the text up to the first space is used, or
											// the whole value.
											if(line.IndexOf("<")>-1 && line.IndexOf(">")>-1)
											{
												mlmail.FromAddress+=line.ToLower().Substring(line.IndexOf("<")+1, line.IndexOf(">")-line.IndexOf("<")-1).Trim();
											}
											else if(line.IndexOf(" ")>0)
											{
												mlmail.FromAddress+=line.Substring(0, line.IndexOf(" "));
											}
											else
											{
												mlmail.FromAddress+=line;
											}

											// The domain is the text after "@". With no "@",
											// IndexOf gives -1 and +1 makes 0, so the whole
											// address becomes the domain.
											mlmail.FromDomain=mlmail.FromAddress.Substring(mlmail.FromAddress.IndexOf("@")+1).ToLower().Trim();

											foundFrom=true;
										}

										// The "+OK" status line that opens the RETR reply also
										// passes through the parsing above, but it is kept out of
										// the stored headers, which must hold only message lines.
										if(!response.StartsWith("+OK"))
										{
											// The store doubles when full: when the 1025th header
											// arrives, 1024 slots become 2048 and the old entries
											// are copied over first.
											if(x>=headers.Length)
											{
												string[] grown=new string[headers.Length*2];
												Array.Copy(headers, grown, headers.Length);
												headers=grown;
											}

											headers[x]=response;
											x++;
										}
									}
									else if(line=="" && !headersSent)
									{	
										headersSent=true;
										
										// A local white or black listing wins over the full check
										// and is mapped to "+OK 350" or "+OK 360". Any other
										// result sends the mail to the fuller check.
										strResponse=mlmail.IsListed(mlmail.FromAddress, mlmail.OriginationIP);

										if(strResponse.ToLower()=="white")
										{
											strResponse="+OK 350";
										}
										else if(strResponse.ToLower()=="black")
										{
											strResponse="+OK 360"; 
										}
										else
										{
											// This object is built from the gathered MLMail; its
											// ProcessIncomingMail returns the verdict string, and
											// it is closed right after use.
											QuaveRo quaveRo=new QuaveRo(mlmail);
											strResponse=quaveRo.ProcessIncomingMail();
											quaveRo.Close();
										}

										if(Globals.Logging)
										{
											Globals.WriteLog("Incoming Sophis Says: "+strResponse);
										}

										// Settings are read again for each message, so changes to
										// tags or file extensions apply without restarting the
										// session.
										key=Registry.LocalMachine;
										global=key.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Global");

										// Only one of these branches runs. A verdict of "+OK 330"
										// picks the VerTag tag; "+OK 340" picks a tag or an
										// extension by SpoofAction; "+OK 360", "362" and "365" do
										// the same by BlacklistedAction.
										if(strResponse=="+OK 330")
										{
											if(global.GetValue("VerTag")!=null)
											{
												tag=global.GetValue("VerTag").ToString();
											}
											
										}
										else if(strResponse.StartsWith("+OK 340") && mlmail.SpoofAction=="Tag")
										{											
											
											if(global.GetValue("SpoofTag")!=null)
											{
												tag=global.GetValue("SpoofTag").ToString();
											}
										}
										else if((strResponse.StartsWith("+OK 360") || strResponse.StartsWith("+OK 362") || strResponse.StartsWith("+OK 365")) && mlmail.BlacklistedAction=="Tag")
										{											
											if(global.GetValue("BlkTag")!=null)
											{
												tag=global.GetValue("BlkTag").ToString();
											}
										}
										else if(strResponse.StartsWith("+OK 340") && mlmail.SpoofAction=="Attach")
										{
											if(global.GetValue("SpoofExt")!=null)
											{
												spoofExt=global.GetValue("SpoofExt").ToString();
											}
										}
										else if((strResponse.StartsWith("+OK 360") || strResponse.StartsWith("+OK 362") || strResponse.StartsWith("+OK 365"))  && mlmail.BlacklistedAction=="Attach")
										{
											if(global.GetValue("BlkExt")!=null)
											{
												spoofExt=global.GetValue("BlkExt").ToString();
											}
										}

										key.Close();
										global.Close();

										// isSpoof is never cleared in the session, so one message
										// judged "+OK 340" is enough for the sound to play when
										// the session closes.
										if(strResponse.StartsWith("+OK 340"))
										{
											isSpoof=true;
										}									

										// These verdicts let the original message through. The
										// stored headers are replayed, and the body lines follow
										// through the streaming branch below. Any -ERR verdict
										// also lets the message pass.
										if((strResponse=="+OK 330"
											|| strResponse=="+OK 350"
											|| strResponse=="+OK 370"
											|| strResponse=="+OK 380"
											|| strResponse=="+OK 390"
											|| strResponse.StartsWith("-ERR")
											|| (strResponse.StartsWith("+OK 340") && mlmail.SpoofAction=="Tag")
											|| (strResponse.StartsWith("+OK 360") && mlmail.BlacklistedAction=="Tag")
											|| (strResponse.StartsWith("+OK 362") && mlmail.BlacklistedAction=="Tag")
											|| (strResponse.StartsWith("+OK 365") && mlmail.BlacklistedAction=="Tag")))
										{
											sw.WriteLine("+OK");											
					
											foreach(string header in headers)
											{
												if(header!=null && header!="")
												{
													if(tag!="" && header.ToLower().StartsWith("subject:"))
													{
														// Inserts the tag after "Subject:" and keeps the
														// original value with its leading space. With tag
														// "[T]", "Subject: Hi" becomes "Subject: [T]  Hi",
														// with two spaces.
														sw.WriteLine("Subject: "+tag+" "+header.Substring(header.ToLower().IndexOf(":")+1));
													}
													else
													{
														sw.WriteLine(header);
													}
												}

												if(header==null)
												{
													break;
												}
											}

											// WriteLine of "\r\n" sends an empty line followed by
											// a line break: the blank line that ends the header
											// block, plus one more.
											sw.WriteLine("\r\n");					

										}
										else if(strResponse.StartsWith("+OK 340") && mlmail.SpoofAction!="Tag")
										{
											sw.WriteLine("+OK");
											sw.WriteLine("MAIL FROM: \"QuaveRo Control Center\"");
											sw.WriteLine("RCPT TO: <"+mlmail.EmailAddress+">");
											sw.WriteLine("From: \"QuaveRo\"");
											sw.WriteLine("To: \""+mlmail.YourName+"\" <"+mlmail.EmailAddress+">");
											sw.WriteLine("Subject: Spoofed Message Stopped by QuaveRo");							
											sw.WriteLine("Date: "+ mlmail.SMTPDate);	

											// Attach builds a two-part MIME message: a text part
											// that describes the sender, then the original headers
											// as an attachment. The body lines are added later by
											// the streaming branch.
											if(mlmail.SpoofAction=="Attach")
											{						
												sw.WriteLine("MIME-Version: 1.0");
												sw.WriteLine("Content-Type: multipart/mixed;");
												sw.WriteLine("\tboundary=\"" + boundary + "\"");
												sw.WriteLine("\r\n");					
						
												sw.WriteLine("This is a multi-part message in MIME format.");
												sw.WriteLine("\r\n");				

												sw.WriteLine("--"+boundary);
												sw.WriteLine("Content-Type: text/plain;");
												sw.WriteLine("\tcharset=\"iso-8859-1\"");
												sw.WriteLine("Content-Transfer-Encoding: 7bit");
												sw.WriteLine("\r\n");
					
												sw.WriteLine("At your request QuaveRo has attached the spoofed message from the following sender:\r\n");
												
												sw.WriteLine("From: "+mlmail.FromAddress);
												sw.WriteLine("Date: "+mlmail.SMTPDate);
												sw.WriteLine("Subject: "+mlmail.Subject);
												sw.WriteLine("\r\n");

												sw.WriteLine("--"+boundary);

												// With the default ".eml" extension the attachment
												// is declared as a whole mail message; any other
												// extension makes it plain text.
												if(spoofExt==".eml")
												{
													sw.WriteLine("Content-Type: message/rfc822;");
												}
												else
												{
													sw.WriteLine("Content-Type: text/plain;");
													sw.WriteLine("\tcharset=\"iso-8859-1\"");
												}

												sw.WriteLine("\tname=\"SpoofedMessage"+spoofExt+"\"");
												sw.WriteLine("Content-Transfer-Encoding: 7bit");
												sw.WriteLine("Content-Disposition: attachment;");
												sw.WriteLine("\tfilename=\"SpoofedMessage"+spoofExt+"\"\r\n");
					
												foreach(string header in headers)
												{
													if(header!=null && header!="")
													{
														sw.WriteLine(header);
													}

													if(header==null)
													{
														break;
													}
												}

												sw.WriteLine("\r\n");
											}
											else if(mlmail.SpoofAction=="Hold")
											{
												// Hold writes the headers to a new numbered file
												// here. Each body line is appended to that same file
												// later, one open and close per line, through
												// mlmail.MailFile.
												mlmail.MailFile=GetFileName(mlmail, "spoof");

												sw.WriteLine("\r\n");
												sw.WriteLine("At your request QuaveRo has held the spoofed message from the following sender:\r\n");
												sw.WriteLine("You can view this message in the control center.\r\n");
												
												sw.WriteLine("From: "+mlmail.FromAddress);
												sw.WriteLine("Date: "+mlmail.SMTPDate);
												sw.WriteLine("Subject: "+mlmail.Subject);

												// OpenOrCreate, together with the seek to the end,
												// makes the writes append to whatever the file
												// already holds.
												FileStream fs=new FileStream(mlmail.MailFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
												StreamWriter sw2=new StreamWriter(fs);
												sw2.AutoFlush=true;
												sw2.BaseStream.Seek(0, SeekOrigin.End);
					
												foreach(string header in headers)
												{
													if(header!=null && header!="")
													{
														sw2.WriteLine(header);
													}

													if(header==null)
													{
														break;
													}
												}

												sw2.Close();
												fs.Close();										
											}
											else if (mlmail.SpoofAction == "Delete")
											{
												// Delete still picks a file name, although nothing
												// is written to it; the client gets only the notice,
												// and the body is dropped below.
												mlmail.MailFile=GetFileName(mlmail, "spoof");
												sw.WriteLine("\r\n");
												sw.WriteLine("At your request QuaveRo has deleted the spoofed message from the following sender:\r\n");
												sw.WriteLine("From: "+mlmail.FromAddress);
												sw.WriteLine("Date: "+mlmail.SMTPDate);
												sw.WriteLine("Subject: "+mlmail.Subject);
											}	
										}	
										else if((strResponse.StartsWith("+OK 360") || strResponse.StartsWith("+OK 362") || strResponse.StartsWith("+OK 365")) && mlmail.BlacklistedAction!="Tag")
										{
											sw.WriteLine("+OK");
											sw.WriteLine("MAIL FROM: \"QuaveRo Control Center\"");
											sw.WriteLine("RCPT TO: <"+mlmail.EmailAddress+">");
											sw.WriteLine("From: \"QuaveRo\"");
											sw.WriteLine("To: \""+mlmail.YourName+"\" <"+mlmail.EmailAddress+">");
											sw.WriteLine("Subject: Blacklisted Message Stopped by QuaveRo");							
											sw.WriteLine("Date: "+ mlmail.SMTPDate);	
						
											if(mlmail.BlacklistedAction=="Attach")
											{						
												sw.WriteLine("MIME-Version: 1.0");
												sw.WriteLine("Content-Type: multipart/mixed;");
												sw.WriteLine("\tboundary=\"" + boundary + "\"");
												sw.WriteLine("\r\n");					
						
												sw.WriteLine("This is a multi-part message in MIME format.");
												sw.WriteLine("\r\n");				

												sw.WriteLine("--"+boundary);
												sw.WriteLine("Content-Type: text/plain;");
												sw.WriteLine("\tcharset=\"iso-8859-1\"");
												sw.WriteLine("Content-Transfer-Encoding: 7bit");
												sw.WriteLine("\r\n");
												
												// Only verdicts with a colon after the code carry a
												// list. For example "+OK 360:A|B" prints "A" and "B"
												// on separate lines. A plain "+OK 360" from the
												// local blacklist prints no list.
												if(strResponse.StartsWith("+OK 360:") || strResponse.StartsWith("+OK 365:"))
												{
													string[] blks=strResponse.Substring(strResponse.IndexOf(":")+1).Split('|');

													sw.WriteLine("The following organizations have blacklisted the sender of this message:\r\n");
					
													foreach(string blk in blks)
													{
														sw.WriteLine(blk);
													}

													sw.WriteLine("\r\n");
													sw.WriteLine("If you feel this sender has been mistakenly blacklisted please send a message to blacklist@mailauth.example or visit http://blacklist.mailauth.example to take actions to remove this sender.");
													sw.WriteLine("\r\n");
												}
												else if(strResponse.StartsWith("+OK 362"))
												{
													// Code 362 names the sender's own domain in the
													// notice instead of a list.
													sw.WriteLine(mlmail.FromDomain+" has blacklisted the sender of this message:\r\n");
													sw.WriteLine("\r\n");
													sw.WriteLine("If you feel this sender has been mistakenly blacklisted please send a message to blacklist@mailauth.example or visit http://blacklist.mailauth.example to take actions to remove this sender.");
													sw.WriteLine("\r\n");
												}

												sw.WriteLine("At your request QuaveRo has attached the blacklisted message from the following sender:\r\n");
												
												sw.WriteLine("From: "+mlmail.FromAddress);
												sw.WriteLine("Date: "+mlmail.SMTPDate);
												sw.WriteLine("Subject: "+mlmail.Subject);
												sw.WriteLine("\r\n");

												sw.WriteLine("--"+boundary);

												if(spoofExt==".eml")
												{
													sw.WriteLine("Content-Type: message/rfc822;");
												}
												else
												{
													sw.WriteLine("Content-Type: text/plain;");
													sw.WriteLine("\tcharset=\"iso-8859-1\"");
												}


												sw.WriteLine("\tname=\"BlacklistedMessage"+spoofExt+"\"");
												sw.WriteLine("Content-Transfer-Encoding: 7bit");
												sw.WriteLine("Content-Disposition: attachment;");
												sw.WriteLine("\tfilename=\"BlacklistedMessage"+spoofExt+"\"\r\n");
					
												foreach(string header in headers)
												{
													if(header!=null && header!="")
													{
														sw.WriteLine(header);
													}

													if(header==null)
													{
														break;
													}
												}

												// This one ends with "\n" where the spoof branch
												// writes "\r\n", so the attachment ends on a bare
												// line break.
												sw.WriteLine("\n");
											}
											else if(mlmail.BlacklistedAction=="Hold")
											{
												mlmail.MailFile=GetFileName(mlmail, "blacklisted");

												sw.WriteLine("\r\n");
												
												if(strResponse.StartsWith("+OK 360:") || strResponse.StartsWith("+OK 365:"))
												{
													string[] blks=strResponse.Substring(strResponse.IndexOf(":")+1).Split('|');
													sw.WriteLine("The following organizations have blacklisted the sender of this message:\r\n");			

													foreach(string blk in blks)
													{
														sw.WriteLine(blk);
													}

													sw.WriteLine("\r\n");
													sw.WriteLine("If you feel this sender has been mistakenly blacklisted please send a message to blacklist@mailauth.example or visit http://blacklist.mailauth.example to take actions to remove this sender.");
													sw.WriteLine("\r\n");
												}
												else if(strResponse.StartsWith("+OK 362"))
												{
													sw.WriteLine(mlmail.FromDomain+" has blacklisted the sender of this message:\r\n");
													sw.WriteLine("\r\n");
													sw.WriteLine("If you feel this sender has been mistakenly blacklisted please send a message to blacklist@mailauth.example or visit http://blacklist.mailauth.example to take actions to remove this sender.");
													sw.WriteLine("\r\n");
												}

												sw.WriteLine("At your request QuaveRo has held the blacklisted message from the following sender:\r\n");
												sw.WriteLine("You can view this message in the control center.\r\n");												
												sw.WriteLine("From: "+mlmail.FromAddress);
												sw.WriteLine("Date: "+mlmail.SMTPDate);
												sw.WriteLine("Subject: "+mlmail.Subject);

												FileStream fs=new FileStream(mlmail.MailFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
												StreamWriter sw2=new StreamWriter(fs);
												sw2.AutoFlush=true;
												sw2.BaseStream.Seek(0, SeekOrigin.End);																	
					
												foreach(string header in headers)
												{
													if(header!=null && header!="")
													{
														sw2.WriteLine(header);
													}

													if(header==null)
													{
														break;
													}
												}

												sw2.Close();
												fs.Close();	
											}
											else if(mlmail.BlacklistedAction=="Delete")
											{
												mlmail.MailFile=GetFileName(mlmail, "blacklisted");

												sw.WriteLine("\r\n");
												
												if(strResponse.StartsWith("+OK 360:") || strResponse.StartsWith("+OK 365:"))
												{
													string[] blks=strResponse.Substring(strResponse.IndexOf(":")+1).Split('|');

													sw.WriteLine("The following organizations have blacklisted the sender of this message:\r\n");													

													foreach(string blk in blks)
													{
														sw.WriteLine(blk);
													}

													sw.WriteLine("\r\n");
													sw.WriteLine("If you feel this sender has been mistakenly blacklisted please send a message to blacklist@mailauth.example or visit http://blacklist.mailauth.example to take actions to remove this sender.");
													sw.WriteLine("\r\n");
												}
												else if(strResponse.StartsWith("+OK 362"))
												{
													sw.WriteLine(mlmail.FromDomain+" has blacklisted the sender of this message:\r\n");
													sw.WriteLine("\r\n");
													sw.WriteLine("If you feel this sender has been mistakenly blacklisted please send a message to blacklist@mailauth.example or visit http://blacklist.mailauth.example to take actions to remove this sender.");
													sw.WriteLine("\r\n");
												}


												sw.WriteLine("At your request QuaveRo has deleted the blacklisted message from the following sender:\r\n");											
												sw.WriteLine("From: "+mlmail.FromAddress);
												sw.WriteLine("Date: "+mlmail.SMTPDate);
												sw.WriteLine("Subject: "+mlmail.Subject);
											}
										}																
									}
									else if(strResponse!="")
									{	
										if(response!=".")
										{									
											// For held messages each body line is appended to the
											// file opened earlier and goes no further; the client
											// has already received the notice.
											if(strResponse.StartsWith("+OK 340") && mlmail.SpoofAction=="Hold")
											{
												FileStream fs=new FileStream(mlmail.MailFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
												StreamWriter sw2=new StreamWriter(fs);
												sw2.AutoFlush=true;
												sw2.BaseStream.Seek(0, SeekOrigin.End);																	
												sw2.WriteLine(response);
												sw2.Close();
												fs.Close();	
											}
											else if((strResponse.StartsWith("+OK 360") || strResponse.StartsWith("+OK 362") || strResponse.StartsWith("+OK 365")) && mlmail.BlacklistedAction=="Hold")
											{

												FileStream fs=new FileStream(mlmail.MailFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
												StreamWriter sw2=new StreamWriter(fs);
												sw2.AutoFlush=true;
												sw2.BaseStream.Seek(0, SeekOrigin.End);															
												sw2.WriteLine(response);
												sw2.Close();
												fs.Close();
											}
											else if(!(strResponse.StartsWith("+OK 340") && mlmail.SpoofAction=="Delete") && !((strResponse.StartsWith("+OK 360") || strResponse.StartsWith("+OK 362") || strResponse.StartsWith("+OK 365")) && mlmail.BlacklistedAction=="Delete"))
											{	
												sw.WriteLine(response);
											}
										}
										else
										{
											// At the final ".", an attached message gets a blank
											// line and the boundary line before the terminator, so
											// the attachment part is closed off.
											if(strResponse.StartsWith("+OK 340") && mlmail.SpoofAction=="Attach")
											{
												sw.WriteLine("\r\n");
												sw.WriteLine("--"+boundary);
												sw.WriteLine(response);
											}
											else if((strResponse.StartsWith("+OK 360") || strResponse.StartsWith("+OK 362") || strResponse.StartsWith("+OK 365")) && mlmail.BlacklistedAction=="Attach")
											{
												sw.WriteLine("\r\n");
												sw.WriteLine("--"+boundary);
												sw.WriteLine(response);
											}
											else
											{
												sw.WriteLine(response);
											}
										}
									}
								}
								else
								{
									// An -ERR from upstream is relayed and ends the relay when the
									// upstream is still connected. The per-message reset below
									// then runs.
									if(popSocket.Connected)
									{
										sw.WriteLine(response);
										break;
									}
								}
								
							}

							// Only these verdicts add to the account's counters; passing verdicts
							// such as 350 or 370 are not counted.
							if(strResponse.StartsWith("+OK 330") || 
								strResponse.StartsWith("+OK 340") || 
								strResponse.StartsWith("+OK 360") || 
								strResponse.StartsWith("+OK 362") || 
								strResponse.StartsWith("+OK 365"))
							{
								TrackCount(strResponse, mlmail.EmailAddress);
							}

							// Resets every per-message value, including the verdict, so the next
							// RETR starts scanning with empty state.
							strResponse="";
							response="";
							headers=null;
							headersSent=false;
							foundTo=false;
							foundCC=false;
							foundSub=false;
							foundDate=false;
							foundFrom=false;
							foundReceived=false;
							mlmail.ClearPOPVariables();
							tag="";
							spoofExt=".eml";
							isContinued=false;
							x=0;							
						}
						else if(command.ToLower().StartsWith("quit") && popSocket.Connected)
						{
							popSocket.SendCommand(command);
							sw.WriteLine(popSocket.RecvResponse());
							_quitRequested=true;
						}						
						else if(!command.ToLower().StartsWith("retr") && popSocket.Connected)
						{
							popSocket.SendCommand(command);
							sw.WriteLine(popSocket.RecvResponse());
						}
					}
					else if(command==null)
					{
						// The client has closed the connection: the session ends, without a QUIT upstream.
						_quitRequested=true;
					}							
				}
			}
			catch(Exception ex)
			{
				// Any failure ends the session. The error text is sent to the client if it can
				// still be written; an IOException while sending it is swallowed.
				try
				{
					sw.WriteLine("-ERR "+ex.Message);	
				}
				catch(IOException)
				{
					// The client has reset the connection, so there is no one to tell.
				}
			}
			finally
			{
				// The writer, reader, secure stream and client socket are all closed, whatever way
				// the session ended.
				sw.Close();
				sr.Close();
				ssock.Close();

				_socket.Close();
				
				// The upstream connection exists only after a USER that succeeded, hence the null
				// check.
				if(popSocket!=null)
				{
					if(popSocket.Connected)
					{
						popSocket.Close();	
					}
				}
				
				mlmail.Close();
				mlmail=null;

				// The sound plays asynchronously, so closing the session is not held up by the
				// playback.
				if(isSpoof && sound!="")
				{
					Globals.PlaySound(sound, IntPtr.Zero, Globals.SoundFlags.SND_ASYNC);
				}

				// Forces a generation-0 collection and waits for finalizers after each session.
				GC.Collect(0);
				System.GC.WaitForPendingFinalizers();
			}		
		}

		/// <summary>
		/// Increments the verified, spoofed or blacklisted count on a Control Center account
		/// </summary>
		private void TrackCount(string response, string email)
		{
			// Counters sit under the account's key, which is opened writable so the new count can
			// be stored.
			RegistryKey key=Registry.LocalMachine;
			RegistryKey account=key.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts\"+email, true);
			int curVal=0;

			// Without a key for this address, nothing is counted.
			if(account!=null) //Make sure that this is not an 'All Accounts' Passcode
			{
				if(response.StartsWith("+OK 330"))
				{
					if(account.GetValue("Verified")!=null)
					{
						// A missing value counts as 0, so the first verified message stores 1;
						// otherwise the stored value is read, raised by one and written back.
						curVal=Convert.ToInt32(account.GetValue("Verified"));
					}					
					account.SetValue("Verified", curVal+1);
				}
				else if(response.StartsWith("+OK 340"))
				{
					if(account.GetValue("Spoofed")!=null)
					{
						curVal=Convert.ToInt32(account.GetValue("Spoofed"));
					}					
					account.SetValue("Spoofed", curVal+1);
				}
				else if(response.StartsWith("+OK 360") || response.StartsWith("+OK 362") || response.StartsWith("+OK 365"))
				{
					if(account.GetValue("Blacklisted")!=null)
					{
						curVal=Convert.ToInt32(account.GetValue("Blacklisted"));
					}					
					account.SetValue("Blacklisted", curVal+1);
				}
				
				account.Close();
			}			
			key.Close();
		}

		/// <summary>
		/// Decrypts the third authentication header
		/// </summary>
		/// <returns>The decrypted header</returns>
		private string DecryptH3(string strVal)
		{
			// Empty input returns empty without decrypting; any other value goes to
			// Globals.Decrypt with fixed arguments, and the result is returned.
			string	strTemp="";

			if(strVal!="")
			{				
				strTemp=Globals.Decrypt(strVal, "PASSPHRASE_PLACEHOLDER", "SALT_PLACEHOLDER", "MD5", 2, "IV_PLACEHOLDER16", 256);
			}

			return strTemp;
		}

		/// <summary>
		/// Returns the name of an available output message file
		/// </summary>
		/// <returns>The avalible file path and name</returns>
		private string GetFileName(MLMail mlmail, string type)
		{
			string fileName = "";

			try
			{		
				// The folder named by type, under the install directory, is created on first use.
				if (!Directory.Exists(mlmail.InstallDir+"\\"+type)) 
				{
					Directory.CreateDirectory(mlmail.InstallDir+"\\"+type);
				}
	
				fileName = mlmail.InstallDir+"\\" + type + "\\message[1].quavero.eml";

				int counter=1;

				// The first free numbered name is found by counting up. If message[1] and
				// message[2] exist, the loop checks [1] again, then [2], then [3], and returns
				// message[3] once [3] is missing.
				while (File.Exists(fileName)) 
				{				
					fileName=mlmail.InstallDir+"\\" + type + "\\message["+counter+"].quavero.eml";
					counter++;
				}
			}
			catch
			{
			}

			return fileName;
		}
	}
}
