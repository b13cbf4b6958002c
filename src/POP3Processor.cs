/*
 * Acts as a filtering POP3 proxy between a mail client and its real mail server; one instance
 * serves the single client socket given to its constructor. Process reads client commands in a
 * loop, forwards most of them upstream through a POPSocket, and relays the replies. On RETR it
 * reads the message header by header, gathers sender, recipients, dates and relay IPs into one
 * shared MLMail, and asks for a verdict once the blank line ending the headers arrives. Depending
 * on the verdict code and the account's chosen action, the message is passed on, possibly with a
 * tagged subject, or replaced by a notice that attaches, saves or drops it. Per-message state is
 * reset after each RETR, TrackCount adds verdict counts to the registry, and GetFileName names
 * saved messages.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VELDEMEX
{
	/// <summary>
	/// Holds only the client socket and the quit flag as fields; all per-message parsing state
	/// lives in locals of Process, so one instance handles one session from greeting to close.
	/// </summary>
	public class POP3Processor{
		private Socket _socket;
		/// <summary>
		/// Set by a QUIT that was sent upstream or by the client closing the stream, and ends the
		/// command loop in Process.
		/// </summary>
		private bool _quitRequested = false;
		
		/// <summary>
		/// Stores the already connected client socket; nothing is read or written until Process
		/// runs.
		/// </summary>
		public POP3Processor(Socket socket)
		{
			this._socket = socket;
		}
		
		/// <summary>
		/// Runs the whole session on the calling thread and returns only when the client quits,
		/// disconnects or an exception ends the loop; the finally block closes both connections in
		/// every case.
		/// </summary>
		public void Process()
		{
			/////////////////////////////////////////////////
			/////
			/// Get the Global Sound from the Registry
			/// 
			/// 
			RegistryKey r,r2;
			r =	Registry.LocalMachine;
			// The global key supplies the sound file played at session end, and later the tag and
			// attachment-extension settings read after each verdict.
			r2 =	r.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Global");
			
			// One MLMail serves the whole session: USER fills its account fields, each RETR fills
			// its message fields, and ClearPOPVariables empties those message fields again after
			// each RETR.
			MLMail _mailData = new MLMail();
			
			string _sound="";
			// A missing SpoofSound value leaves _sound empty, which stops the finally block from
			// playing anything.
			if(r2.GetValue("SpoofSound") != null)
				_sound = r2.GetValue("SpoofSound").ToString();
			
			r2.Close();
			r.Close();
			/////
			//////////////////////////////////////////////////
			
			
			
			
			string _clientRequest = string.Empty;
			// Besides holding the last upstream reply, this value drives the multi-line loops,
			// which stop when it equals "."; it is cleared after each such command so that the
			// next loop does not stop at once.
			string _serverResponse = string.Empty;
			// Subject prefix chosen from the registry after a verdict; an empty tag leaves the
			// replayed Subject header unchanged.
			string _tag = "";
			// Separator for the multipart notices built for the Attach actions.
			string _boundary = "";
			// Set after any spoof verdict and never cleared within the session, so one spoofed
			// message is enough for the sound to play once when the session ends.
			bool _soundBit = false;
			// Stays null until a USER command names a configured account; the CAPA, LIST and UIDL
			// branch tests it to pick the fixed local answer.
			POPSocket _popSocket = null;

			// Reader and writer share one stream over the client socket, so replies and requests
			// travel over the same connection.
			NetworkStream _networkStream = new NetworkStream(this._socket);
			StreamReader _inputFromClient = new StreamReader(_networkStream);
			StreamWriter _outputToClient = new StreamWriter(_networkStream);

			// Working copy of the current upstream line; the header parsers cut it down in place,
			// while _serverResponse keeps the full line for buffering and relaying.
			string _inputFromServer = null;
			
			
			// True once the blank line ending the headers has been seen; from then on each line is
			// body and goes to the relay, save or drop branch.
			bool _headersSent = false;
			bool _fromSent = false;
			bool _toSent = false;
			bool _ccSent = false;
			bool _subjectSent = false;
			// Marks that the last parsed header was a Received line, so that an indented line
			// right after it is read for the date after the semicolon.
			bool _received = false; 
			bool _dateSent = false;
			// Set when a To or Cc value ends with a comma, so that the following folded line is
			// read as more addresses even though it has no header name.
			bool _continued = false;

			// Buffers every header line except the +OK status line, so the headers can be replayed
			// or saved after the verdict; it ends at the first null or empty slot.
			string[] _lineCollection = null;
			int _lineNumber = 0;

			// Results
			string _result = "";
			// Attachment
			string _scannedExt = ".eml";

			try 
			{
				// Every reply is flushed at once, because the client waits for each line before
				// sending its next command.
				_outputToClient.AutoFlush = true;
				_outputToClient.WriteLine("+OK Welcome to the QuaveRo Authentication POP3 Server");

				// Built once per session from the current time, so every attachment notice in the
				// session uses the same separator.
				_boundary = "----=_NextPart_12A_V79T_" + String.Format("{0:MMddyyyy.mmhhss}", System.DateTime.Now);

				while(!_quitRequested)
				{
					_inputFromServer = null;
					// ReadLine returns null when the client closes the connection, which is
					// handled at the end of the loop.
					_clientRequest = _inputFromClient.ReadLine();
					if(Globals.Logging && _clientRequest != null)
					{
						// The PASS line is logged masked, so the password never reaches the log.
						if(!_clientRequest.ToLower().StartsWith("pass "))
							Globals.WriteLog("Client: " + _clientRequest);
						else
							Globals.WriteLog("pass *********");
					}
						
					if(_clientRequest != null && _clientRequest != "" && _clientRequest.Length > 0)
					{
						if(_clientRequest.ToLower().StartsWith("user "))
						{
							// Substring(4) drops "user" and Trim drops the space, so "USER name"
							// leaves "name" as the address looked up in the account settings.
							_mailData.EmailAddress = _clientRequest.Substring(4).Trim();
							// On success the account's own server, port and user name are used
							// upstream; the client's USER value only selects the account.
							if(_mailData.SetUserVariables(_mailData))
							{
								_popSocket = new POPSocket(_mailData.POP3Server, _mailData.POP3Port);
								// The server greeting is read first; USER is sent only when that
								// greeting starts with +OK, otherwise the greeting itself is
								// relayed to the client.
								_serverResponse = _popSocket.RecvResponse();
								
								if(_serverResponse != null && _serverResponse.StartsWith("+OK"))
								{
									_popSocket.SendCommand("USER " + _mailData.UserName);
									_serverResponse = _popSocket.RecvResponse();
								}
								_outputToClient.WriteLine(_serverResponse);
							}
							else
							{
								if(_mailData.EmailAddress != "")
								{
									// An unknown but non-empty address opens a modal dialog on the
									// local desktop, which holds up the session until the user
									// answers.
									if(MessageBox.Show("Sending and Receiving mail for " + _mailData.EmailAddress + " has not been configured yet.\n\nThis message will not be received.\n\nPlease create an account for " + _mailData.EmailAddress + " under the 'Accounts' tab in the QuaveRo Control Center.\n\nWould you like to register this address with the QuaveRo Network?", "Missing Account", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
									{
										System.Diagnostics.Process.Start("http://www.quavero.com/register/ControlCenter2.aspx?e="+_mailData.EmailAddress);
									}
								}
								// The client gets -ERR and _popSocket stays as it was, so no
								// upstream session exists for this address.
								_outputToClient.WriteLine("-ERR " + _mailData.EmailAddress + " is not setup in the QuaveRo Control Center");
							}
						}
						else if(_clientRequest.ToLower().StartsWith("pass "))
						{
							// PASS is forwarded word for word, and the upstream reply decides
							// whether the client is logged in.
							_popSocket.SendCommand(_clientRequest);
							_serverResponse = _popSocket.RecvResponse();
							_outputToClient.WriteLine(_serverResponse);
						
						}
						else if(_clientRequest.ToLower() == "capa" || _clientRequest.ToLower() == "list" || _clientRequest.ToLower() == "uidl")
						{
							// Before USER has opened an upstream connection, any of the three
							// commands gets the same fixed capability list ended by a lone dot.
							if(_popSocket == null)
							{
								// Local Static Answers
								_outputToClient.WriteLine("+OK capabilitiy list follows");
								_outputToClient.WriteLine("TOP");
								_outputToClient.WriteLine("USER");
								_outputToClient.WriteLine("UIDL");
								_outputToClient.WriteLine("IMPLEMENTATION ML POP PROCESSOR");
								_outputToClient.WriteLine(".");
							}
							else
							{
								_popSocket.SendCommand(_clientRequest);
								// Relays reply lines until the lone "." terminator or an -ERR
								// line, which is relayed and ends the loop.
								while(_serverResponse != ".")
								{
									_serverResponse = _popSocket.RecvResponse();
									if(!_serverResponse.StartsWith("-ERR"))
									{
										_outputToClient.WriteLine(_serverResponse);
									}
									else
									{
										_outputToClient.WriteLine(_serverResponse);
										break;
									}
								}
							}
							// Cleared so the next multi-line loop starts from a value other than
							// ".".
							_serverResponse = "";
						}
						else if(_clientRequest.ToLower().StartsWith("retr"))
						{
							// The upstream RETR reply is read line by line below; what the client
							// receives depends on the verdict reached at the end of the headers.
							_popSocket.SendCommand(_clientRequest);
							// Starts with 1024 slots and doubles when full, so long headers are
							// not cut off.
							_lineCollection = new string[1024];
                            // Header collects the raw headers, joined by a "[CRLF]" marker, only
                            // when AutoSubmit is on; it is emptied here for each message.
                            _mailData.Header = "";

							while(_serverResponse != ".")
							{
								_serverResponse = _popSocket.RecvResponse();
								if(!_serverResponse.StartsWith("-ERR"))
								{
									_inputFromServer = _serverResponse;
									// The +OK status line is also non-empty, so it passes through
									// these parsers too; it matches none of the header names and
									// is kept out of the buffer further down.
									if(_inputFromServer != "" && !_headersSent)
									{
										if(Globals.AutoSubmit)
										{
											_mailData.Header = _mailData.Header + _inputFromServer + "[CRLF]";
										}

										if(Globals.Logging)
											Globals.WriteLog("Server: " + _serverResponse);

										// Only Received lines seen before the From header has been
										// parsed are read, and each IP found is put in front of
										// OriginationIP unless the text is already in it.
										if (_inputFromServer.ToLower().IndexOf("received:") == 0
											&& !_fromSent && _inputFromServer.Length > 9)
										{
											if (_inputFromServer.IndexOf("[") > -1 && _inputFromServer.IndexOf("]") > -1)
											{
												_inputFromServer = _inputFromServer.Substring(_inputFromServer.IndexOf("[")+1, _inputFromServer.IndexOf("]") - _inputFromServer.IndexOf("[")-1).Trim();
												if (Globals.IsIpAddress(_inputFromServer) && _mailData.OriginationIP.IndexOf(_inputFromServer) == -1)
												{
													_mailData.OriginationIP = _inputFromServer + "," + _mailData.OriginationIP;
												}
                                            }
											else if (_inputFromServer.IndexOf("from") > -1) 
											{
												// With no brackets the text after "from" is used: a
												// value starting with a digit drops its first word,
												// and a value with an "@" keeps what follows it up
												// to the next space.
												_inputFromServer = _inputFromServer.Substring(_inputFromServer.IndexOf("from")+4).Trim();
												if(_inputFromServer.IndexOf(" ") > -1 && Globals.IsNumeric(_inputFromServer.Substring(0,1)))
												{
													_inputFromServer = _inputFromServer.Substring(_inputFromServer.IndexOf(" ")).Trim();
												}
												else if (_inputFromServer.IndexOf("@") > -1)
												{
													_inputFromServer = _inputFromServer.Substring(_inputFromServer.IndexOf("@")+1).Trim();
													if (_inputFromServer.IndexOf(" ") > -1)
													{
														_inputFromServer = _inputFromServer.Substring(_inputFromServer.IndexOf("@")+1, _inputFromServer.IndexOf(" ") - _inputFromServer.IndexOf("@") - 1).Trim();
													}
												}
                                    
												if (Globals.IsIpAddress(_inputFromServer) && _mailData.OriginationIP.IndexOf(_inputFromServer) == -1)
												{
													_mailData.OriginationIP = _inputFromServer + "," + _mailData.OriginationIP;
												}
											}

											// Lets an indented line right after this Received line
											// supply the date.
											_received = true;
										}
										else if (_received && _inputFromServer.StartsWith("  "))
										{
											// Only the first date found this way is kept, and a
											// later Date header replaces it.
											if (_mailData.SMTPDate == "" && _inputFromServer.IndexOf(";") > -1)
												_mailData.SMTPDate = _inputFromServer.Substring(_inputFromServer.IndexOf(";") + 1).Trim();
												
											_received = false;
										}
										else if (_inputFromServer.ToLower().IndexOf("x-originating-ip:") == 0
											&& _inputFromServer.Length > 17)
										{
											// Keeps the text after the colon; a bracketed IP is
											// taken from inside the brackets, and a bare IP is
											// used as it is.
											_inputFromServer = _inputFromServer.Substring(_inputFromServer.ToLower().IndexOf(":")+1).Trim();
											
											if (_inputFromServer.IndexOf("[") > -1 && _inputFromServer.IndexOf("]") > -1)
											{
												_inputFromServer = _inputFromServer.Substring(_inputFromServer.IndexOf("[")+1, _inputFromServer.IndexOf("]") - _inputFromServer.IndexOf("[")-1).Trim();

												if (Globals.IsIpAddress(_inputFromServer) && _mailData.OriginationIP.IndexOf(_inputFromServer) == -1)
												{
													_mailData.OriginationIP = _inputFromServer + "," + _mailData.OriginationIP;
												}
											}
											else if(Globals.IsIpAddress(_inputFromServer) && _mailData.OriginationIP.IndexOf(_inputFromServer) == -1)
											{
												_mailData.OriginationIP = _inputFromServer + "," + _mailData.OriginationIP;
											}
										}
										else if (_inputFromServer.ToLower().StartsWith("x-apparently-to:"))
										{
											_inputFromServer = _inputFromServer.Substring(_inputFromServer.ToLower().IndexOf(":")+1).Trim();
												
											if (_inputFromServer.IndexOf("via") > -1 && _inputFromServer.IndexOf(";") > -1)
											{
												_inputFromServer = _inputFromServer.Substring(_inputFromServer.IndexOf("via")+3, _inputFromServer.IndexOf(";") - _inputFromServer.IndexOf("via") -3).Trim();

												if (Globals.IsIpAddress(_inputFromServer) && _mailData.OriginationIP.IndexOf(_inputFromServer) == -1)
												{
													_mailData.OriginationIP = _inputFromServer + "," + _mailData.OriginationIP;
												}
											}
											else if(Globals.IsIpAddress(_inputFromServer) && _mailData.OriginationIP.IndexOf(_inputFromServer) == -1)
											{
												_mailData.OriginationIP = _inputFromServer + "," + _mailData.OriginationIP;
											}
										}
										else
										{
											// Handles To lines and the folded lines after a To
											// value ending with a comma; each address is
											// lowercased and appended to Recips followed by a
											// comma.
											if (!_toSent && _inputFromServer.Length > 3
												&& (_inputFromServer.ToLower().IndexOf("to:") == 0 || _continued))
											{
												if (_inputFromServer.ToLower().IndexOf("to:") == 0)
													_inputFromServer = _inputFromServer.Substring(_inputFromServer.ToLower().IndexOf("to:")+3).Trim();

												// An address between angle brackets is preferred;
												// otherwise the whole value is kept when it holds an
												// "@" after its first character.
												if (_inputFromServer.IndexOf(">") > _inputFromServer.IndexOf("<") && _inputFromServer.IndexOf("<") > -1 && _inputFromServer.IndexOf("@") > 0)
												{
													_mailData.Recips = _mailData.Recips + _inputFromServer.ToLower().Substring(_inputFromServer.IndexOf("<")+1,_inputFromServer.IndexOf(">") - _inputFromServer.IndexOf("<")-1).Trim() + ",";
												}
												else if (_inputFromServer.IndexOf("@") > 0)
												{
													_mailData.Recips = _mailData.Recips + _inputFromServer.ToLower().Trim() + ",";
                                            
												}
												
												if (_inputFromServer.EndsWith(","))
												{
													_continued = true;
												}
												else
												{
													_continued = false;
													_toSent = true;
												}
											}
											else if (!_ccSent && _inputFromServer.Length > 3
												&& (_inputFromServer.ToLower().IndexOf("cc:") == 0 || _continued))
											{
												if (_inputFromServer.ToLower().IndexOf("cc:") == 0)
													_inputFromServer = _inputFromServer.Substring(_inputFromServer.ToLower().IndexOf("cc:")+3).Trim();

												if (_inputFromServer.IndexOf(">") > _inputFromServer.IndexOf("<") && _inputFromServer.IndexOf("<") > -1 && _inputFromServer.IndexOf("@") > 0)
												{
													_mailData.Recips = _mailData.Recips + _inputFromServer.ToLower().Substring(_inputFromServer.IndexOf("<")+1,_inputFromServer.IndexOf(">") - _inputFromServer.IndexOf("<")-1).Trim() + ",";
												}
												else if (_inputFromServer.IndexOf("@") > 0)
												{
													_mailData.Recips = _mailData.Recips + _inputFromServer.ToLower().Trim() + ",";
                                            
												}
												
												if (_inputFromServer.EndsWith(","))
												{
													_continued = true;
												}
												else
												{
													_ccSent = true;
												}
											}
											else if (_inputFromServer.ToLower().IndexOf("subject:") == 0 && !_subjectSent
												&& _inputFromServer.Length > 8)
											{										
												//Extract the part after Subject:
												_inputFromServer = _inputFromServer.Substring(_inputFromServer.ToLower().IndexOf("subject:")+8);

												_mailData.Subject = _inputFromServer;
												_subjectSent = true;
											}
											else if(_inputFromServer.ToLower().IndexOf("x-ml1:") == 0
												&& _inputFromServer.Length > 6)
											{
												_inputFromServer = _inputFromServer.Substring(_inputFromServer.ToLower().IndexOf("x-ml1:")+6);
												try
												{
													// The value is Base64-decoded and read as ASCII; a
													// value that does not decode leaves MLDatabaseKey as
													// it was.
													_mailData.MLDatabaseKey = ASCIIEncoding.ASCII.GetString(Convert.FromBase64String(_inputFromServer.Trim()));
												}
												catch (FormatException)
												{
													// A header that is not Base64 is passed over.
												}
											}
											else if(_inputFromServer.ToLower().IndexOf("x-ml2:") == 0
												&& _inputFromServer.Length > 6)
											{
												_inputFromServer = _inputFromServer.Substring(_inputFromServer.ToLower().IndexOf("x-ml2:")+6);
												try
												{
													// Decoded the same way as X-ML1, but into
													// MLSMTPDate.
													_mailData.MLSMTPDate = ASCIIEncoding.ASCII.GetString(Convert.FromBase64String(_inputFromServer.Trim()));
												}
												catch (FormatException)
												{
													// A header that is not Base64 is passed over.
												}
											}
											else if (_inputFromServer.ToLower().IndexOf("x-ml3:") == 0
												&& _inputFromServer.Length > 6)
											{
												_inputFromServer = _inputFromServer.Substring(_inputFromServer.ToLower().IndexOf("x-ml3:") + 6);
												// X-ML3 and X-ML4 are stored trimmed and not
												// decoded.
												_mailData.ML3 = _inputFromServer.Trim();
											}
											else if (_inputFromServer.ToLower().IndexOf("x-ml4:") == 0
												&& _inputFromServer.Length > 6)
											{
												_inputFromServer = _inputFromServer.Substring(_inputFromServer.ToLower().IndexOf("x-ml4:") + 6);
												_mailData.ML4 = _inputFromServer.Trim();
											}
											else if (_inputFromServer.ToLower().IndexOf("date:") == 0
												&& !_dateSent && _inputFromServer.Length > 5)
											{
												_inputFromServer = _inputFromServer.Substring(_inputFromServer.ToLower().IndexOf("date:") + 5);
												// The first Date header replaces any date taken from
												// a Received line.
												_mailData.SMTPDate = _inputFromServer.Trim();
												_dateSent = true;
											}
											else if (_mailData.FromAddress == ""
													&& _inputFromServer.ToLower().IndexOf("from:") == 0
													&& _inputFromServer.Length > 5)
											{								
												// The value is lowercased here, so FromAddress and
												// FromDomain are lowercase whichever branch below
												// picks the address.
												_inputFromServer = _inputFromServer.ToLower().Substring(5).Trim();
							
													// The address between angle brackets wins; otherwise
													// the first word, or the whole value when it has no
													// space.
													if(_inputFromServer.IndexOf("<") > -1 && _inputFromServer.IndexOf(">") > -1)
														_mailData.FromAddress = _mailData.FromAddress + _inputFromServer.ToLower().Substring(_inputFromServer.IndexOf("<")+1, _inputFromServer.IndexOf(">") - _inputFromServer.IndexOf("<")-1).Trim();
													else if(_inputFromServer.IndexOf(" ") > 0)
														_mailData.FromAddress = _mailData.FromAddress + _inputFromServer.Substring(0, _inputFromServer.IndexOf(" "));
													else
														_mailData.FromAddress = _mailData.FromAddress + _inputFromServer;

												// IndexOf gives -1 when there is no "@", and -1 plus
												// one is zero, so such a value is used whole as the
												// domain.
												_mailData.FromDomain = _mailData.FromAddress.Substring(_mailData.FromAddress.IndexOf("@")+1).ToLower().Trim();

												_fromSent = true;
											}
										}
											
										// The status line is kept out of the buffer, because the
										// replayed message is preceded by a +OK written by this
										// proxy.
										if(!_serverResponse.StartsWith("+OK"))
										{
											// Doubling keeps the buffer's growth cheap, for
											// example 1024 slots become 2048 on the 1025th stored
											// line.
											if(_lineNumber >= _lineCollection.Length)
												Array.Resize(ref _lineCollection, _lineCollection.Length * 2);
											_lineCollection[_lineNumber] = _serverResponse;
											_lineNumber++;
										}
									}
									else if(_inputFromServer == "" && !_headersSent)
									{
										_headersSent = true;
										// The sender address and the collected IPs are checked
										// against the lists first; a white or black entry sets a
										// fixed code, and only other senders go to the classifier
										// built on _mailData.
										_result = _mailData.IsListed(_mailData.FromAddress, _mailData.OriginationIP);
										if (_result.ToLower() == "white")
										{
											_result = "+OK 350";
										}
										else if (_result.ToLower() == "black")
										{
											_result = "+OK 360";
										}
										else
										{
											QuaveRo quaveRo = new QuaveRo(_mailData);
											_result = quaveRo.ProcessIncomingMail();
											quaveRo.Close();
										}

										if(Globals.Logging)
											Globals.WriteLog("Incoming Sophis Says: " + _result);


										/////////////////////////////
										////
										/// Getting Registry Setting
										/// 
										/// 
										r = Registry.LocalMachine;
										// Read again after each verdict, so changes to the tag and
										// extension settings take effect on the next message.
										r2 = r.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Global");
										/// 
										/// SpoofAction Attach, Hold, Delete, Tag
										/// BlacklistedAction Attach, Hold, Delete, Tag
										/// SpoofTag, BlkTag, VerTag 
										/// SpoofExt, BlkExt
										/// 
										/// 
										
										// Check Verified
										if(_result == "+OK 330" )
										{
											if(r2.GetValue("VerTag") != null)
												_tag = r2.GetValue("VerTag").ToString();
										}
										else if(_result.StartsWith("+OK 340") && _mailData.SpoofAction == "Tag")
										{
											if(r2.GetValue("SpoofTag") != null)
												_tag = r2.GetValue("SpoofTag").ToString();
										}
										else if((_result.StartsWith("+OK 360") || _result.StartsWith("+OK 362") || _result.StartsWith("+OK 365")) && _mailData.BlacklistedAction == "Tag")
										{
											if(r2.GetValue("BlkTag") != null)
												_tag = r2.GetValue("BlkTag").ToString();
										}

										// Get tha extension to used
										if(_result.StartsWith("+OK 340") && _mailData.SpoofAction == "Attach")
										{
											if(r2.GetValue("SpoofExt") != null)
												_scannedExt = r2.GetValue("SpoofExt").ToString();
										}
										else if((_result.StartsWith("+OK 360") || _result.StartsWith("+OK 362") || _result.StartsWith("+OK 365")) && _mailData.BlacklistedAction == "Attach")
										{
											if(r2.GetValue("BlkExt") != null)
												_scannedExt = r2.GetValue("BlkExt").ToString();
										}
										r.Close();
										r2.Close();
										
										
										// This should play a sound when finished.
										if(_result.StartsWith("+OK 340"))
										{
											_soundBit = true;
										}
										
										// These results pass the message through: its buffered
										// headers are replayed after a +OK of our own, with the
										// subject tagged if a tag was set.
										if(_result == "+OK 330" || _result == "+OK 350" || _result == "+OK 370" || _result == "+OK 380" || _result == "+OK 390" || _result.StartsWith("-ERR") || (_result.StartsWith ("+OK 340") && _mailData.SpoofAction == "Tag") || ((_result.StartsWith("+OK 360") && _mailData.BlacklistedAction == "Tag") || (_result.StartsWith("+OK 362") && _mailData.BlacklistedAction == "Tag") || (_result.StartsWith("+OK 365") && _mailData.BlacklistedAction == "Tag")) )
										{
											_outputToClient.WriteLine("+OK");
									
											foreach (string _messageLine in _lineCollection)
											{
												if(_messageLine != null && _messageLine != "")
												{
													if (_tag != "" && _messageLine.ToLower().StartsWith("subject:"))
													{
														// Rebuilds the line as "Subject: TAG rest", so a tag
														// "[X]" turns "Subject: hi" into "Subject: [X]  hi",
														// since the rest keeps its leading space.
														_outputToClient.WriteLine("Subject: " + _tag + " " + _messageLine.Substring(_messageLine.ToLower().IndexOf(":") + 1));
													}
													else
													{
														_outputToClient.WriteLine(_messageLine);
													}
												}
												else
													break;
											}
										
											// The string's own CRLF plus the writer's line ending
											// give two line breaks, which end the replayed headers
											// before the body lines relayed later.
											_outputToClient.WriteLine("\r\n");
                                
										}
										else if ((_result.StartsWith ("+OK 340") && _mailData.SpoofAction != "Tag")
											|| ((_result.StartsWith("+OK 360") && _mailData.BlacklistedAction != "Tag") || (_result.StartsWith("+OK 362") && _mailData.BlacklistedAction != "Tag") || (_result.StartsWith("+OK 365") && _mailData.BlacklistedAction != "Tag")))
										{
											_outputToClient.WriteLine("+OK");
											// These envelope-style lines are sent as the first
											// lines of the message text the client receives.
											_outputToClient.WriteLine("MAIL FROM: \"QuaveRo Control Center\"");
											_outputToClient.WriteLine("RCPT TO: <" + _mailData.EmailAddress + ">");
											_outputToClient.WriteLine("From: \"QuaveRo\"");
											_outputToClient.WriteLine("To: \"" + _mailData.YourName + "\" <" + _mailData.EmailAddress + ">");

											// Spoof
											if(_result.StartsWith("+OK 340"))
											{
												_outputToClient.WriteLine("Subject: Spoofed Message Stopped by QuaveRo");
												_outputToClient.WriteLine("Date: " + _mailData.SMTPDate);

												// Attach builds a two-part message: a text summary,
												// then the original headers as an attachment part
												// whose body lines follow as they arrive.
												if(_mailData.SpoofAction == "Attach")
												{
													_outputToClient.WriteLine("MIME-Version: 1.0");
													_outputToClient.WriteLine("Content-Type: multipart/mixed;");
													_outputToClient.WriteLine("\tboundary=\"" + _boundary + "\"");
													_outputToClient.WriteLine("\r\n");
													
													_outputToClient.WriteLine("This is a multi-part message in MIME format.");
													_outputToClient.WriteLine("\r\n");
													_outputToClient.WriteLine("--" + _boundary);
													_outputToClient.WriteLine("Content-Type: text/plain;");
													_outputToClient.WriteLine("\tcharset=\"iso-8859-1\"");
													_outputToClient.WriteLine("Content-Transfer-Encoding: 7bit");
													_outputToClient.WriteLine("\r\n");

													_outputToClient.WriteLine("At your request QuaveRo has attached the spoofed message from the following sender:\r\n");
													_outputToClient.WriteLine("From: " + _mailData.FromAddress);
													_outputToClient.WriteLine("Date: " + _mailData.SMTPDate);
													_outputToClient.WriteLine("Subject: " + _mailData.Subject);
													
													_outputToClient.WriteLine("\r\n");

													_outputToClient.WriteLine("--" + _boundary);
													
													if(_scannedExt == ".eml")
													{
														_outputToClient.WriteLine("Content-Type: message/rfc822;");
													}
													else
													{
														_outputToClient.WriteLine("Content-Type: text/plain;");
														_outputToClient.WriteLine("\tcharset=\"iso-8859-1\"");
													}
													
													// The extension only changes the offered file name
													// and content type; the lines sent are the same.
													_outputToClient.WriteLine("\tname=\"SpoofedMessage" + _scannedExt + "\"");
													_outputToClient.WriteLine("Content-Transfer-Encoding: 7bit");
													_outputToClient.WriteLine("Content-Disposition: attachment;");
													_outputToClient.WriteLine("\tfilename=\"SpoofedMessage" + _scannedExt + "\"\r\n");
											
													// Replays the buffered headers into the attachment
													// part; the body is added line by line after the
													// verdict.
													foreach (string _messageLine in _lineCollection)
													{
														if(_messageLine != null && _messageLine != "")
														{
															_outputToClient.WriteLine(_messageLine);
														}
														else
															break;
													}
													_outputToClient.WriteLine("\r\n");
												}
												else if(_mailData.SpoofAction == "Hold")
												{
													/////////////
													// Save Message
													/////
													_mailData.MailFile = GetFileName(_mailData, "spoof");

													_outputToClient.WriteLine("\r\n");
													_outputToClient.WriteLine("At your request QuaveRo has held the spoofed message from the following sender:\r\n");
													_outputToClient.WriteLine("You can view this message in the control center.\r\n");
													_outputToClient.WriteLine("From: " + _mailData.FromAddress);
													_outputToClient.WriteLine("Date: " + _mailData.SMTPDate);
													_outputToClient.WriteLine("Subject: " + _mailData.Subject);

													// OpenOrCreate followed by a seek to the end
													// appends, so the body lines written later go after
													// these headers in the same file.
													FileStream fS = new FileStream(_mailData.MailFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
													StreamWriter sW = new StreamWriter(fS);
													sW.AutoFlush = true;
													sW.BaseStream.Seek(0, SeekOrigin.End);
													foreach (string _holdLine in _lineCollection)
													{
														if(_holdLine != null && _holdLine != "")
														{
															sW.WriteLine(_holdLine);
														}
														else
															break;
													}
													sW.Close();
													fS.Close();
												}
												else if(_mailData.SpoofAction == "Delete")
												{
													// Delete sends only the notice; the body lines are
													// left out by the relay branch below.
													_mailData.MailFile = GetFileName(_mailData, "spoof");
											
													_outputToClient.WriteLine("\r\n");
													_outputToClient.WriteLine("At your request QuaveRo has deleted the spoofed message from the following sender:\r\n");
													_outputToClient.WriteLine("From: " + _mailData.FromAddress);
													_outputToClient.WriteLine("Date: " + _mailData.SMTPDate);
													_outputToClient.WriteLine("Subject: " + _mailData.Subject);
												}
											} // SPOOF
											// Blacklisted
											else if((_result.StartsWith("+OK 360") || _result.StartsWith("+OK 362") || _result.StartsWith("+OK 365")) && _mailData.BlacklistedAction != "Tag")
											{
												_outputToClient.WriteLine("Subject: Blacklisted Message Stopped by QuaveRo");
                            
												_outputToClient.WriteLine("Date: " + _mailData.SMTPDate);
												
												if(_mailData.BlacklistedAction == "Attach")
												{
													_outputToClient.WriteLine("MIME-Version: 1.0");
													_outputToClient.WriteLine("Content-Type: multipart/mixed;");
													_outputToClient.WriteLine("\tboundary=\"" + _boundary + "\"");
													_outputToClient.WriteLine("\r\n");
													
													_outputToClient.WriteLine("This is a multi-part message in MIME format.");
													_outputToClient.WriteLine("\r\n");
													_outputToClient.WriteLine("--" + _boundary);
													_outputToClient.WriteLine("Content-Type: text/plain;");
													_outputToClient.WriteLine("\tcharset=\"iso-8859-1\"");
													_outputToClient.WriteLine("Content-Transfer-Encoding: 7bit");
													_outputToClient.WriteLine("\r\n");

													if (_result.StartsWith("+OK 360:") || _result.StartsWith("+OK 365:"))
													{
														// For "+OK 360:" or "+OK 365:" each name after the
														// colon is listed on its own line, so "+OK 360:A|B"
														// prints "A" and "B".
														string[] _blacklists = _result.Substring(_result.IndexOf(":")+1).Split('|');
												
														_outputToClient.WriteLine("The following organizations have blacklisted the sender of this message:\r\n");

														foreach(string _blackline in _blacklists)
														{
															_outputToClient.WriteLine(_blackline);
														}

														_outputToClient.WriteLine("\r\n");
														_outputToClient.WriteLine("If you feel this sender has been mistakenly blacklisted please send a message to blacklist@quavero.com or visit http://blacklist.quavero.com to take actions to remove this sender.");
														_outputToClient.WriteLine("\r\n");
													}
													else if(_result.StartsWith("+OK 362"))
													{
														// A 362 result names the sender's own domain instead
														// of a list of organizations.
														_outputToClient.WriteLine(_mailData.FromDomain + " has blacklisted the sender of this message:\r\n");
														_outputToClient.WriteLine("\r\n");
														_outputToClient.WriteLine("If you feel this sender has been mistakenly blacklisted please send a message to blacklist@quavero.com or visit http://blacklist.quavero.com to take actions to remove this sender.");
														_outputToClient.WriteLine("\r\n");
													}

													_outputToClient.WriteLine("At your request QuaveRo has attached the blacklisted message from the following sender:\r\n");
													_outputToClient.WriteLine("From: " + _mailData.FromAddress);
													_outputToClient.WriteLine("Date: " + _mailData.SMTPDate);
													_outputToClient.WriteLine("Subject: " + _mailData.Subject);
													
													_outputToClient.WriteLine("\r\n");
													_outputToClient.WriteLine("--" + _boundary);

													if(_scannedExt == ".eml")
													{
														_outputToClient.WriteLine("Content-Type: message/rfc822;");
													}
													else
													{
														_outputToClient.WriteLine("Content-Type: text/plain;");
														_outputToClient.WriteLine("\tcharset=\"iso-8859-1\"");
													}
													
													_outputToClient.WriteLine("\tname=\"BlacklistedMessage" + _scannedExt + "\"");
													_outputToClient.WriteLine("Content-Transfer-Encoding: 7bit");
													_outputToClient.WriteLine("Content-Disposition: attachment;");
													_outputToClient.WriteLine("\tfilename=\"BlacklistedMessage" + _scannedExt + "\"\r\n");
											
													foreach (string _messageLine in _lineCollection)
													{
														if(_messageLine != null && _messageLine != "")
														{
															_outputToClient.WriteLine(_messageLine);
														}
														else
															break;
													}
													_outputToClient.WriteLine("\n");
												}
												else if(_mailData.BlacklistedAction == "Hold")
												{
													/////////////
													// Save Message
													/////
													_mailData.MailFile = GetFileName(_mailData, "blacklisted");

													_outputToClient.WriteLine("\r\n");
													if (_result.StartsWith("+OK 360:") || _result.StartsWith("+OK 365:"))
													{
														string[] _blacklists = _result.Substring(_result.IndexOf(":")+1).Split('|');
												
														_outputToClient.WriteLine("The following organizations have blacklisted the sender of this message:\r\n");

														foreach(string _blackline in _blacklists)
														{
															_outputToClient.WriteLine(_blackline);
														}

														_outputToClient.WriteLine("\r\n");
														_outputToClient.WriteLine("If you feel this sender has been mistakenly blacklisted please send a message to blacklist@quavero.com or visit http://blacklist.quavero.com to take actions to remove this sender.");
														_outputToClient.WriteLine("\r\n");
													}
													else if(_result.StartsWith("+OK 362"))
													{
														_outputToClient.WriteLine(_mailData.FromDomain + " has blacklisted the sender of this message:\r\n");
														_outputToClient.WriteLine("\r\n");
														_outputToClient.WriteLine("If you feel this sender has been mistakenly blacklisted please send a message to blacklist@quavero.com or visit http://blacklist.quavero.com to take actions to remove this sender.");
														_outputToClient.WriteLine("\r\n");
													}
													_outputToClient.WriteLine("At your request QuaveRo has held the blacklisted message from the following sender:\r\n");
													_outputToClient.WriteLine("You can view this message in the control center.\r\n");
													_outputToClient.WriteLine("From: " + _mailData.FromAddress);
													_outputToClient.WriteLine("Date: " + _mailData.SMTPDate);
													_outputToClient.WriteLine("Subject: " + _mailData.Subject);

													FileStream fS = new FileStream(_mailData.MailFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
													StreamWriter sW = new StreamWriter(fS);
													sW.AutoFlush = true;
													sW.BaseStream.Seek(0, SeekOrigin.End);
													foreach (string _holdLine in _lineCollection)
													{
														if(_holdLine != null && _holdLine != "")
														{
															sW.WriteLine(_holdLine);
														}
														else
															break;
													}
													sW.Close();
													fS.Close();
												}
												else if(_mailData.BlacklistedAction == "Delete")
												{
													_mailData.MailFile = GetFileName(_mailData, "blacklisted");
													
													
													_outputToClient.WriteLine("\r\n");
													if (_result.StartsWith("+OK 360:") || _result.StartsWith("+OK 365:"))
													{
														string[] _blacklists = _result.Substring(_result.IndexOf(":")+1).Split('|');
												
														_outputToClient.WriteLine("The following organizations have blacklisted the sender of this message:\r\n");

														foreach(string _blackline in _blacklists)
														{
															_outputToClient.WriteLine(_blackline);
														}

														_outputToClient.WriteLine("\r\n");
														_outputToClient.WriteLine("If you feel this sender has been mistakenly blacklisted please send a message to blacklist@quavero.com or visit http://blacklist.quavero.com to take actions to remove this sender.");
														_outputToClient.WriteLine("\r\n");
													}
													else if(_result.StartsWith("+OK 362"))
													{
														_outputToClient.WriteLine(_mailData.FromDomain + " has blacklisted the sender of this message:\r\n");
														_outputToClient.WriteLine("\r\n");
														_outputToClient.WriteLine("If you feel this sender has been mistakenly blacklisted please send a message to blacklist@quavero.com or visit http://blacklist.quavero.com to take actions to remove this sender.");
														_outputToClient.WriteLine("\r\n");
													}
													_outputToClient.WriteLine("At your request QuaveRo has deleted the blacklisted message from the following sender:\r\n");
													_outputToClient.WriteLine("From: " + _mailData.FromAddress);
													_outputToClient.WriteLine("Date: " + _mailData.SMTPDate);
													_outputToClient.WriteLine("Subject: " + _mailData.Subject);
												}
											} // Blacklisted
										} // Spoofed && Blacklisted
									}
									else if (_result != "")
									{
										if (_serverResponse != ".")
										{
											if (_result.StartsWith("+OK 340") && _mailData.SpoofAction == "Hold")
											{
												// The file is opened and closed again for every body
												// line, each time appending at its end.
												FileStream fS = new FileStream(_mailData.MailFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
												StreamWriter sW = new StreamWriter(fS);
												sW.AutoFlush = true;
												sW.BaseStream.Seek(0, SeekOrigin.End);
												sW.WriteLine(_serverResponse);
												sW.Close();
												fS.Close();
											}
											else if (_mailData.BlacklistedAction == "Hold" && (_result.StartsWith("+OK 360") || _result.StartsWith("+OK 362") || _result.StartsWith("+OK 365")))
											{
												FileStream fS = new FileStream(_mailData.MailFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
												StreamWriter sW = new StreamWriter(fS);
												sW.AutoFlush = true;
												sW.BaseStream.Seek(0, SeekOrigin.End);
												sW.WriteLine(_serverResponse);
												sW.Close();
												fS.Close();
											}
											else if (!(_result.StartsWith("+OK 340") && _mailData.SpoofAction == "Delete") && !(_mailData.BlacklistedAction == "Delete" && (_result.StartsWith("+OK 360") || _result.StartsWith("+OK 362") || _result.StartsWith("+OK 365"))))
											{
												_outputToClient.WriteLine(_serverResponse);
											}
										}
										else
										{
											// At the terminating "." an attachment notice first
											// gets a blank line and the boundary line, then the
											// dot that ends the reply.
											if (_mailData.SpoofAction == "Attach" || _mailData.BlacklistedAction == "Attach")
											{
												if (((_result.StartsWith ("+OK 340") && _mailData.SpoofAction == "Attach")
													|| (_mailData.BlacklistedAction == "Attach" && (_result.StartsWith("+OK 360") || _result.StartsWith("+OK 362") || _result.StartsWith("+OK 365")))))
												{
													_outputToClient.WriteLine("\r\n");
													_outputToClient.WriteLine("--"+_boundary);
													_outputToClient.WriteLine(_serverResponse);
												}
												else
												{
													_outputToClient.WriteLine(_serverResponse);
												}
											}
											else
											{
												_outputToClient.WriteLine(_serverResponse);
											}
										}
									}
								}
								else if (_popSocket.Connected)
								{
									_outputToClient.WriteLine(_serverResponse);
									break;
								}
							}
								
							// Only verified, spoofed and blacklisted results are counted; list
							// hits mapped to 350 are not.
							if(_result.StartsWith("+OK 330") || _result.StartsWith("+OK 340") || _result.StartsWith("+OK 360") || _result.StartsWith("+OK 362") || _result.StartsWith("+OK 365"))
							{
								TrackCount(_result, _mailData.EmailAddress);
							}

							// Resets every per-message value, so the next RETR on the same session
							// starts with empty headers, flags and buffer.
							_result = "";
							_serverResponse = "";
							_lineCollection = null;
							_headersSent = false;
							_fromSent = false;
							_toSent = false;
							_ccSent = false;
							_subjectSent = false;
							_received = false;
							_dateSent = false;
							_tag = "";
							_scannedExt = ".eml";
							_continued = false;
							_mailData.ClearPOPVariables();
                  
							_lineNumber = 0;
						}
						else if(_clientRequest.ToLower().StartsWith("quit") && _popSocket.Connected) // Make sure that if there was not an error, that the QUIT command is sent to the server.
						{
							_popSocket.SendCommand(_clientRequest);
							_outputToClient.WriteLine(_popSocket.RecvResponse());
							_quitRequested = true;
						}
						else if (!_clientRequest.ToLower().StartsWith("retr") && _popSocket.Connected) // If it is not a RETR, then forward the request.
						{
							_popSocket.SendCommand(_clientRequest);
							_outputToClient.WriteLine(_popSocket.RecvResponse());
						}
					}
					else if(_clientRequest == null)
					{
						// The client has closed the connection: the session ends, without a QUIT upstream.
						_quitRequested = true;
					}
				}
			}
			catch(Exception x)
			{
				// Reports the error to the client when the connection still allows it, then logs
				// it.
				try
				{
					_outputToClient.WriteLine("-ERR " + x.Message);
				}
				catch(IOException)
				{
					// The client has reset the connection, so there is no one to tell.
				}
				Globals.WriteLog("MLERROR: " + x.Message);
			}
			finally
			{
				// The writer, reader and stream are closed before the socket that carries them.
				_outputToClient.Close();
				_inputFromClient.Close();
				_networkStream.Close();
				_socket.Close();
				// Only an open upstream connection is closed; a failed USER leaves _popSocket
				// null.
				if (_popSocket != null && _popSocket.Connected)
				{
					_popSocket.Close();
				}
				_mailData.Close();
				_mailData = null;

                // SND_ASYNC lets the sound play without holding up the rest of this cleanup.
                if (_soundBit && _sound != "")
				    Globals.PlaySound(_sound, System.IntPtr.Zero, Globals.SoundFlags.SND_ASYNC);
				
                // Runs a generation-0 collection and waits for finalizers before the method
                // returns.
                GC.Collect(0);
                GC.WaitForPendingFinalizers();
			}
		}

		/// <summary>
		/// Adds one to the Verified, Spoofed or Blacklisted value under the account's key; an
		/// account without its own key is not counted.
		/// </summary>
		private void TrackCount(string response, string email)
		{
			RegistryKey r, r2;
			r = Registry.LocalMachine;
			// Opened for writing, because the count is stored back into the same key.
			r2 = r.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts\" + email, true);

			int _count = 0;
			
			if(r2 != null)
			{
				if(response.StartsWith("+OK 330"))
				{
                    // A missing value counts as zero, so the first spoofed message stores 1 and a
                    // stored 4 becomes 5.
                    if (r2.GetValue("Verified") != null)
                        _count = Convert.ToInt32(r2.GetValue("Verified"));

					r2.SetValue("Verified", _count+1);
				}
				else if(response.StartsWith("+OK 340"))
				{
                    if (r2.GetValue("Spoofed") != null)
                        _count = Convert.ToInt32(r2.GetValue("Spoofed"));

					r2.SetValue("Spoofed", _count+1);
				}
                else if (response.StartsWith("+OK 360") || response.StartsWith("+OK 362") || response.StartsWith("+OK 365"))
				{
                    if (r2.GetValue("Blacklisted") != null)
                        _count = Convert.ToInt32(r2.GetValue("Blacklisted"));

					r2.SetValue("Blacklisted", _count+1);
				}
				r2.Close();
			}
			
			r.Close();
		}

		/// <summary>
		/// An empty input returns an empty string without calling Globals.Decrypt; any other value
		/// is passed to it with fixed arguments.
		/// </summary>
		private string DecryptH3(string strVal)
		{
			string result = "";
			
			if(strVal != "")
			{
				result = Globals.Decrypt(strVal, "<header-passphrase>", "<header-salt>", "MD5", 2, "<init-vector>", 256);
			}
			return result;
		}

		/// <summary>
		/// Returns the path of a file that does not exist yet in InstallDir\type, creating that
		/// directory when needed, or an empty string if any step throws.
		/// </summary>
		private string GetFileName(MLMail mlmail, string type)
		{
			string result = "";

			try
			{
				if(!Directory.Exists(mlmail.InstallDir + "\\" + type))
				{
					Directory.CreateDirectory(mlmail.InstallDir + "\\" + type);
				}

				// The search starts at message[1]; the first loop pass checks index 1 again, so
				// with message[1] and message[2] present the result is message[3].
				string _filename = mlmail.InstallDir + "\\" + type + "\\message[1].quavero.eml";
				int _count = 1;
				
				while(File.Exists(_filename))
				{
					_filename = mlmail.InstallDir + "\\" + type + "\\message[" + _count.ToString() + "].quavero.eml";
					_count++;
				}

				result = _filename;
			}
			catch
			{
			}
			return (result);
		}
	}
}
