using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace VELDEMEX.Tests
{
	/// <summary>
	/// A mail client's sessions through the listeners that LoadAccounts starts, relayed to the
	/// account's own servers on [::1], with the central stand-in answering for the sender.
	/// </summary>
	public class ProxyTests
	{
		/// <summary>
		/// Bob reads and sends mail, Alice is the sender with an account, and Carol is the address
		/// the reading tests list as black in mllist.ini.
		/// </summary>
		const string BOB = "bob@example.test";
		const string ALICE = "alice@example.test";
		const string CAROL = "carol@example.test";

		/// <summary>
		/// Joins lines with CRLF, extra headers first, so Upstream's RETR can split them back. The
		/// body line "Hello Bob," is what tests look for to tell whether the original body reached
		/// the client.
		/// </summary>
		static string Message(string from, string subject, params string[] headers)
		{
			return string.Join("\r\n", headers.Concat(new[] { "From: \"Sender\" <" + from + ">", "To: <" + BOB + ">",
				"Subject: " + subject, "Date: Mon, 14 Dec 2026 10:00:00 +0000", "", "Hello Bob,", "", "see you." }));
		}

		/// <summary>
		/// Signs a message from Alice as SMTPProcessor does once the key check lets it.
		/// </summary>
		static MLMail Signed(string subject, string recips = BOB + ",")
		{
			// Every caller writes Alice's account with Setup.Account first, and SetUserVariables
			// must succeed on it.
			MLMail m = new MLMail();
			m.EmailAddress = ALICE;
			Assert.True(m.SetUserVariables(m));
			m.FromAddress = ALICE;
			m.FromDomain = "example.test";
			m.Recips = recips;
			m.RecipCount = 1;
			m.Subject = " " + subject;
			m.SMTPDate = "Mon, 14 Dec 2026 10:00:00 +0000";
			string response = new QuaveRo(m).ProcessOutgoingMail();
			Assert.StartsWith("+OK X-ML1: ", response);
			return m;
		}

		[Fact]
		public void OutgoingMailIsSignedByTheCentralService()
		{
			Setup.Installed();
			// Ports of 0 are enough, as nothing is relayed; only the central service is reached.
			Setup.Account(ALICE, 0, 0);
			MLMail m = Signed("Lunch");
			Assert.StartsWith("X-ML1: ", m.ML1);
			// ML2 is built from the date string alone, Base64-encoded.
			Assert.Equal("X-ML2: " + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(m.SMTPDate)), m.ML2);
		}

		[Fact]
		public void EachRecipientGoesToTheCentralServiceInSortedOrder()
		{
			Setup.Installed();
			Setup.Account(ALICE, 0, 0);
			// The list is comma-terminated and out of order; both the signing and the incoming
			// path must yield "abob...,bob..." without the trailing comma.
			string recips = BOB + ",abob@example.test,";
			Assert.Equal("abob@example.test," + BOB, Signed("Lunch", recips).RecipsSorted);
			// The incoming path needs no server; only the sorted list it leaves is checked.
			MLMail incoming = new MLMail();
			incoming.FromAddress = ALICE;
			incoming.Recips = recips;
			new QuaveRo(incoming).ProcessIncomingMail();
			Assert.Equal("abob@example.test," + BOB, incoming.RecipsSorted);
		}

		/// <summary>
		/// Starts the listener that LoadAccounts starts for a POP3 port with or without SSL.
		/// </summary>
		static Action Listen(int port, int ssl)
		{
			// The secure listener speaks TLS to Upstream only; the test client always talks plain
			// text to the proxy. Returning Stop lets callers stop either kind in a finally block.
			if (ssl == 1)
			{
				S_POP3Listener secure = new S_POP3Listener(IPAddress.Any, port);
				secure.Start();
				return secure.Stop;
			}
			POP3Listener listener = new POP3Listener(IPAddress.Any, port);
			listener.Start();
			return listener.Stop;
		}

		static void ReadMail(int ssl)
		{
			string dir = Setup.Installed();
			Setup.Global("VerTag", "[Verified]");
			Setup.Global("SpoofSound", Path.Combine(dir, "alarm.wav"));
			File.WriteAllText(Path.Combine(dir, "alarm.wav"), "");
			File.WriteAllText(Path.Combine(dir, "mllist.ini"), CAROL + "\tblack\r\n");
			Globals.AutoSubmit = true;
			using (Upstream server = new Upstream(false, ssl == 1))
			{
				// Both accounts point at the one Upstream; only Bob logs in.
				Setup.Account(BOB, server.Port, 0, ssl);
				Setup.Account(ALICE, server.Port, 0, ssl);
				MLMail signed = Signed("Lunch");
				// Message 1 carries Alice's real X-ML1/X-ML2 headers, 2 is from Alice without
				// them, 3 is from blacklisted Carol, and 4 is from an unknown sender with an empty
				// To, an unclosed Cc bracket and an X-ML1 that is not Base64.
				server.Mailbox.Add(Message(ALICE, "Lunch", signed.ML1, signed.ML2));
				server.Mailbox.Add(Message(ALICE, "Invoice"));
				server.Mailbox.Add(Message(CAROL, "Offer"));
				server.Mailbox.Add(Message("erin@example.test", "Odd headers", "To:   ", "Cc: Dan <dan@example.test", "X-ML1: not*base64"));
				Action stop = Listen(server.Port, ssl);
				try
				{
					using (Client client = new Client(server.Port))
					{
						// "+OK Welcome" differs from Upstream's greeting, proving the client
						// reached the proxy.
						Assert.StartsWith("+OK Welcome", client.Read());
						Assert.StartsWith("+OK", client.Send("USER " + BOB));
						Assert.StartsWith("+OK", client.Send("PASS secret"));

						// ReadToDot's text includes the "+OK n octets" status line.
						client.Write("RETR 1");
						string authentic = client.ReadToDot();
						Assert.Contains("Subject: [Verified]", authentic);
						Assert.Contains("Hello Bob,", authentic);

						client.Write("RETR 2");
						string spoofed = client.ReadToDot();
						// Bob's action defaults to Hold: the client gets a notice instead of the
						// body, and the original is saved under spoof.
						Assert.Contains("Subject: Spoofed Message Stopped by QuaveRo", spoofed);
						Assert.DoesNotContain("Hello Bob,", spoofed);
						Assert.Contains("Hello Bob,", File.ReadAllText(Path.Combine(dir, "spoof", "message[1].quavero.eml")));
						// The report for the unsigned Invoice starts with [HEADER].
						lock (Setup.Central.Reports)
							Assert.Contains(Setup.Central.Reports, r => r.StartsWith("[HEADER]") && r.Contains("Invoice"));

						client.Write("RETR 3");
						string blacklisted = client.ReadToDot();
						Assert.Contains("Subject: Blacklisted Message Stopped by QuaveRo", blacklisted);
						Assert.Contains("Hello Bob,", File.ReadAllText(Path.Combine(dir, "blacklisted", "message[1].quavero.eml")));

						// Headers it can't read leave a message from an unknown sender as it is.
						client.Write("RETR 4");
						Assert.Contains("Hello Bob,", client.ReadToDot());

						// "+OK bye" is Upstream's reply, relayed.
						Assert.Equal("+OK bye", client.Send("QUIT"));
					}
					// Message 4 counts in none of these, so each counter reads one.
					Assert.Equal(1, Setup.Value(Setup.ACCOUNTS + BOB, "Verified"));
					Assert.Equal(1, Setup.Value(Setup.ACCOUNTS + BOB, "Spoofed"));
					Assert.Equal(1, Setup.Value(Setup.ACCOUNTS + BOB, "Blacklisted"));
				}
				finally
				{
					// Stopping in finally frees the port even when an assert fails.
					stop();
				}
			}
		}

		[Fact]
		public void MailIsReadThroughThePop3Listener()
		{
			ReadMail(0);
		}

		[Fact]
		public void MailIsReadThroughTheSslPop3Listener()
		{
			ReadMail(1);
		}

		[Theory]
		[InlineData("Tag", "Subject: [Spoofed]  Invoice", false, true, 0)]
		[InlineData("Attach", "filename=\"SpoofedMessage.eml\"", false, true, 0)]
		[InlineData("Delete", "has deleted the spoofed message", false, false, 0)]
		[InlineData("Delete", "has deleted the spoofed message", false, false, 1)]
		[InlineData("Hold", "has held the spoofed message", true, false, 0)]
		public void SpoofedAndBlacklistedMailIsHandledAsTheAccountsActionSays(string action, string text, bool held, bool delivered, int ssl)
		{
			string dir = Setup.Installed();
			Setup.Global("SpoofTag", "[Spoofed]");
			Setup.Global("BlkTag", "[Blacklisted]");
			File.WriteAllText(Path.Combine(dir, "mllist.ini"), CAROL + "\tblack\r\n");
			using (Upstream server = new Upstream(false, ssl == 1))
			{
				// The action goes into both SpoofAction and BlacklistAction, so one row checks
				// both kinds.
				Setup.Account(BOB, server.Port, 0, ssl, action);
				Setup.Account(ALICE, server.Port, 0);
				Signed("Lunch");
				server.Mailbox.Add(Message(ALICE, "Invoice"));
				server.Mailbox.Add(Message(CAROL, "Invoice"));
				Action stop = Listen(server.Port, ssl);
				try
				{
					using (Client client = new Client(server.Port))
					{
						client.Read();
						client.Send("USER " + BOB);
						client.Send("PASS secret");
						// Message 1 is the spoof and 2 the blacklisted one; the expected text is
						// mapped, e.g. "Subject: [Spoofed]  Invoice" becomes "Subject:
						// [Blacklisted]  Invoice".
						foreach (string kind in new[] { "spoof", "blacklisted" })
						{
							client.Write("RETR " + (kind == "spoof" ? 1 : 2));
							string message = client.ReadToDot();
							Assert.Contains(kind == "spoof" ? text : text.Replace("Spoofed", "Blacklisted").Replace("spoofed", "blacklisted"), message);
							// Tag and Attach deliver the body, Delete and Hold withhold it, and
							// only Hold saves message[1] in the kind's own folder.
							Assert.Equal(delivered, message.Contains("Hello Bob,"));
							Assert.Equal(held, File.Exists(Path.Combine(dir, kind, "message[1].quavero.eml")));
						}
					}
				}
				finally
				{
					stop();
				}
			}
		}

		[Theory]
		[InlineData(0)]
		[InlineData(1)]
		public void AClientThatGoesAwayEndsOnlyItsOwnSession(int ssl)
		{
			Setup.Installed();
			using (Upstream server = new Upstream(false, ssl == 1))
			{
				Setup.Account(BOB, server.Port, 0, ssl);
				Action stop = Listen(server.Port, ssl);
				try
				{
					// First a normal close, then a reset, as a zero linger time makes Close send
					// RST.
					foreach (bool reset in new[] { false, true })
					{
						Client gone = new Client(server.Port);
						gone.Read();
						gone.Send("USER " + BOB);
						gone.Send("PASS secret");
						gone.Drop(reset);
						// The pause gives the proxy time to see the drop before the next step.
						System.Threading.Thread.Sleep(1000);
					}
					// Upstream logs each line with "\n", so "secret\n\n" would mean an empty line
					// reached it right after the password line.
					lock (server.Received)
						Assert.DoesNotContain("secret\n\n", server.Received.ToString());
					// A fresh greeting shows the listener still accepts after both drops.
					using (Client client = new Client(server.Port))
						Assert.StartsWith("+OK Welcome", client.Read());
				}
				finally
				{
					stop();
				}
			}
		}

		/// <summary>
		/// Shared by the plain and SSL tests; the listener and Upstream use the same port number.
		/// </summary>
		static void SendMail(SMTPListener listener, int port, Upstream server)
		{
			listener.Start();
			try
			{
				using (Client client = new Client(port))
				{
					// The proxy's greeting, not Upstream's "220 upstream ESMTP".
					Assert.StartsWith("220 Welcome", client.Read());
					Assert.StartsWith("250 ", client.Send("EHLO client"));
					// AUTH LOGIN's two 334 prompts, answered with the user name and password, each
					// in Base64.
					Assert.Equal("334 VXNlcm5hbWU6", client.Send("AUTH LOGIN"));
					Assert.Equal("334 UGFzc3dvcmQ6", client.Send(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(BOB))));
					Assert.StartsWith("235 ", client.Send(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("secret"))));
					// Two messages in one session, the first with a body line that reads like a command.
					foreach (string subject in new[] { "Hi", "Again" })
					{
						Assert.Equal("250 OK", client.Send("MAIL FROM:<" + BOB + ">"));
						Assert.Equal("250 OK", client.Send("RCPT TO:<" + CAROL + ">"));
						Assert.StartsWith("354", client.Send("DATA"));
						// The line "data" must reach Upstream as body text, not as a command.
						foreach (string line in new[] { "From: <" + BOB + ">", "To: <" + CAROL + ">", "Cc: Dan <dan@example.test", "Subject: " + subject, "", "Hello Carol,", "data", "bye" })
							client.Write(line);
						// "250 queued" is Upstream's reply to the closing dot, relayed.
						Assert.Equal("250 queued", client.Send("."));
					}
					Assert.Equal("221 bye", client.Send("QUIT"));
				}
				// No valid key can be made, so the message goes out unsigned and frmKey says so.
				Form key = Setup.Answer("QuaveRo Key");
				// The key window is answered with Cancel, Answer's default, after the session has
				// ended.
				Assert.Contains("sent without QuaveRo authentication", Setup.Field<Label>(key, "lblMessage").Text);
				string received = server.Received.ToString();
				// Received holds commands and body lines one per line; the closing dot is not
				// stored.
				Assert.Contains("MAIL FROM:<" + BOB + ">\nRCPT TO:<" + CAROL + ">\nDATA\n", received);
				Assert.Contains("Subject: Hi\n", received);
				Assert.Contains("Hello Carol,\ndata\nbye\n", received);
				// The second MAIL FROM follows "bye" directly, so the first DATA ended at its dot
				// with nothing in between.
				Assert.Contains("bye\nMAIL FROM:<" + BOB + ">\nRCPT TO:<" + CAROL + ">\nDATA\n", received);
				Assert.Contains("Subject: Again\n", received);
				Assert.DoesNotContain("X-ML1", received);
				Assert.Equal(1, Setup.Value(Setup.ACCOUNTS + BOB, "Sent"));
			}
			finally
			{
				// Stopping in finally frees the port for later tests.
				listener.Stop();
			}
		}

		[Fact]
		public void MailIsSentThroughTheSmtpListener()
		{
			Setup.Installed();
			using (Upstream server = new Upstream(true, false))
			{
				Setup.Account(BOB, 0, server.Port);
				// SMTPListener binds IPv4 while Upstream is on ::1, so both share the port number.
				SendMail(new SMTPListener(IPAddress.Any, server.Port), server.Port, server);
			}
		}

		[Fact]
		public void MailIsSentThroughTheSslSmtpListener()
		{
			Setup.Installed();
			using (Upstream server = new Upstream(true, true))
			{
				// SSL on Bob's account and on Upstream covers only the upstream leg.
				Setup.Account(BOB, 0, server.Port, 1);
				SendMail(new S_SMTPListener(IPAddress.Any, server.Port), server.Port, server);
			}
		}

		[Fact]
		public void UnknownAccountIsRefusedOnEachProxy()
		{
			Setup.Installed();
			// One free port serves three listeners in turn, each stopped before the next starts.
			int port = Setup.FreePort();
			POP3Listener pop3 = new POP3Listener(IPAddress.Any, port);
			pop3.Start();
			using (Client client = new Client(port))
			{
				client.Read();
				// Written, not sent: the window is answered before the reply is read, so a reply
				// that waits on it can still arrive.
				client.Write("USER nobody@example.test");
				// The plain listener's window is answered No and the SSL one's with Cancel.
				Setup.Answer("Missing Account", DialogResult.No);
				Assert.Equal("-ERR nobody@example.test is not setup in the QuaveRo Control Center", client.Read());
			}
			pop3.Stop();

			S_POP3Listener spop3 = new S_POP3Listener(IPAddress.Any, port);
			spop3.Start();
			using (Client client = new Client(port))
			{
				client.Read();
				client.Write("USER nobody@example.test");
				Setup.Answer("Missing Account");
				Assert.Equal("-ERR nobody@example.test is not setup in the QuaveRo Control Center", client.Read());
			}
			spop3.Stop();

			SMTPListener smtp = new SMTPListener(IPAddress.Any, port);
			smtp.Start();
			using (Client client = new Client(port))
			{
				client.Read();
				client.Send("HELO client");
				// The unknown sender is accepted here; refusal comes only after the closing dot,
				// with 221. Dispose's QUIT then may meet a closed connection, whose IOException it
				// catches.
				Assert.Equal("250 OK", client.Send("MAIL FROM:<nobody@example.test>"));
				Assert.Equal("250 OK", client.Send("RCPT TO:<" + CAROL + ">"));
				Assert.StartsWith("354", client.Send("DATA"));
				client.Write("Subject: trojan");
				client.Write("");
				Assert.Equal("221 Closing connection. Good bye!", client.Send("."));
			}
			// This window is answered No after the client has gone.
			Setup.Answer("Missing Account/Trojan Warning", DialogResult.No);
			smtp.Stop();
		}
	}
}
