/*
 * Exercises the Control Center end to end. Each test prepares registry settings and folders
 * through Setup and opens a ControlCenter. It drives the window through Do, Call and Begin/End,
 * answers the dialogs that appear through Setup.Window and Setup.Answer, then checks the registry,
 * files, sockets or control texts the action left behind. Settings under LocalMachine, the static
 * Globals and WebRequest.DefaultWebProxy outlive a single test, so most tests begin from
 * Setup.Installed or Setup.Clear, and the update test resets the proxy in a finally block. Network
 * tests reach the listeners with Client, through an Upstream server, or through Central's
 * UpdateSite.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Central;
using Microsoft.Win32;
using Xunit;

namespace VELDEMEX.Tests
{
	/// <summary>
	/// The Control Center's window and the jobs it offers, run as a user runs them.
	/// </summary>
	public class ControlCenterTests
	{
		/// <summary>
		/// The account most network and account tests use; Retrieve logs in as this address.
		/// </summary>
		const string BOB = "bob@example.test";

		[Fact]
		public void FirstStartCreatesTheSettingsAndAsksForAnAccount()
		{
			// Starting from no settings means the ControlCenter constructor has to create them.
			Setup.Clear();
			string dir = Path.GetDirectoryName(Application.ExecutablePath);
			// The folders are deleted first, so their existence afterwards proves that this start
			// made them.
			foreach (string folder in new[] { "temp", "spoof", "blacklisted" })
				if (Directory.Exists(Path.Combine(dir, folder)))
					Directory.Delete(Path.Combine(dir, folder), true);
			using (ControlCenter cc = new ControlCenter())
			{
				Assert.Equal(dir, Setup.Value(Setup.GLOBAL, "InstallDir"));
				Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts"));
				foreach (string folder in new[] { "temp", "spoof", "blacklisted" })
					Assert.True(Directory.Exists(Path.Combine(dir, folder)), folder);
				// With no account recorded the status bar asks for one; the account-removal test
				// expects the same text once the last account is gone.
				Assert.Equal("Please add an account", cc.Get<StatusBar>("status").Text);
			}
		}

		[Fact]
		public void MessageReportOptionIsSavedAndReadBackAfterARestart()
		{
			Setup.Installed();
			using (ControlCenter cc = new ControlCenter())
			{
				cc.Do(() => cc.Get<CheckBox>("chkAutoSubmit").Checked = true);
				// The save button is asserted enabled before it is clicked, which shows that
				// ticking the box marks the options as changed.
				Assert.True(cc.Get<Button>("btnSaveOptions").Enabled);
				cc.Call("btnSaveOptions_Click");
			}
			// The option is stored as the string "on".
			Assert.Equal("on", Setup.Value(Setup.GLOBAL, "AutoSubmit"));
			// Clearing the static flag makes the second window prove that it reads the option back
			// from the registry.
			Globals.AutoSubmit = false;
			using (ControlCenter cc = new ControlCenter())
			{
				Assert.True(cc.Get<CheckBox>("chkAutoSubmit").Checked);
				Assert.True(Globals.AutoSubmit);
			}
		}

		[Fact]
		public void SwitchingTabsKeepsOneListenerPerPortAndExitFreesThem()
		{
			Setup.Installed();
			// Four distinct ports: POP3 and SMTP for the plain account, then POP3 and SMTP shared
			// by the two accounts whose fourth argument sets SMTPSSL to 1.
			int[] ports = { Setup.FreePort(), Setup.FreePort(), Setup.FreePort(), Setup.FreePort() };
			Setup.Account(BOB, ports[0], ports[1]);
			Setup.Account("dan@example.test", ports[2], ports[3], 1);
			// Two accounts on the same SSL ports share one listener each.
			Setup.Account("erin@example.test", ports[2], ports[3], 1);
			// Msg2 = 1 suppresses the exit question, so menuItem3_Click later exits at once.
			Setup.Global("Msg2", "1");
			using (ControlCenter cc = new ControlCenter())
			{
				// A session the proxy ends itself, so its side of the port is left in TIME_WAIT.
				using (Client client = new Client(ports[0]))
				{
					client.Read();
				}
				TabControl tabs = cc.Get<TabControl>("tabMain");
				// Switching tabs must not bind a port a second time. POP3Listener.Start reports a
				// failed bind in a MessageBox titled Error, which is why no such window may
				// appear.
				cc.Do(() => tabs.SelectedIndex = 1);
				cc.Do(() => tabs.SelectedIndex = 2);
				Assert.Null(Setup.Window("Error", 500));
				// Three accounts yield one plain POP3 listener and one SSL listener, because the
				// two SSL accounts share ports.
				Assert.Single(cc.Get<POP3Listener[]>("pop3"));
				Assert.Single(cc.Get<S_POP3Listener[]>("spop3"));
				// Every port greets with a line that starts with +OK (POP3) or 220 (SMTP),
				// followed by Welcome.
				foreach (int port in ports)
					using (Client client = new Client(port))
						Assert.Matches("^(\\+OK|220) Welcome", client.Read());

				cc.Call("menuItem3_Click");
				Assert.True(cc.Exited());
			}
			// After exit, TcpListener.Start throws if any listener still holds its port, so each
			// port must bind again.
			foreach (int port in ports)
			{
				TcpListener listener = new TcpListener(IPAddress.Any, port);
				listener.Start();
				listener.Stop();
			}
		}

		[Fact]
		public void ListEntryMadeInTheListsTabChangesWhatIsDelivered()
		{
			Setup.Installed();
			using (Upstream server = new Upstream(false, false))
			{
				Setup.Account(BOB, server.Port, Setup.FreePort());
				server.Mailbox.Add("From: <carol@example.test>\r\nTo: <" + BOB + ">\r\nSubject: Offer\r\n\r\nHello Bob,");
				using (ControlCenter cc = new ControlCenter())
				{
					// The first retrieval shows the message passes before any list entry exists,
					// so the later change comes from the entry alone.
					Assert.Contains("Hello Bob,", Retrieve(server.Port));
					cc.Do(() =>
					{
						cc.Get<TextBox>("txtAddress").Text = "carol@example.test";
						cc.Get<ComboBox>("cboList").Text = "Black";
					});
					// After carol is added to the Black list, the same mailbox message arrives as
					// a notice instead of its own text.
					cc.Call("btnAddList_Click");
					string delivered = Retrieve(server.Port);
					Assert.Contains("Subject: Blacklisted Message Stopped by QuaveRo", delivered);
					Assert.DoesNotContain("Hello Bob,", delivered);
				}
			}
		}

		/// <summary>
		/// Logs in as BOB with the password the accounts are set up with, then returns the reply to
		/// RETR 1 up to its terminating dot.
		/// </summary>
		static string Retrieve(int port)
		{
			using (Client client = new Client(port))
			{
				client.Read();
				client.Send("USER " + BOB);
				client.Send("PASS secret");
				client.Write("RETR 1");
				string message = client.ReadToDot();
				return message;
			}
		}

		[Fact]
		public void ExitAsksFirstUntilTheBoxIsTicked()
		{
			Setup.Installed();
			using (ControlCenter cc = new ControlCenter())
			{
				// The first exit is cancelled, and the window must still be running afterwards.
				cc.Call("menuItem3_Click");
				Form ask = Setup.Window("Exit QuaveRo");
				cc.Do(() => Setup.Field<Button>(ask, "btnCancel").PerformClick());
				Assert.False(cc.Exited(500));

				cc.Call("menuItem3_Click");
				ask = Setup.Window("Exit QuaveRo");
				// Ticking the box writes Msg2 at once through frmSysTrayMsg's CheckedChanged
				// handler, before OK is pressed.
				cc.Do(() => Setup.Field<CheckBox>(ask, "chkDontShow").Checked = true);
				Assert.Equal("1", Setup.Value(Setup.GLOBAL, "Msg2"));
				cc.Do(() => Setup.Field<Button>(ask, "btnOK").PerformClick());
				Assert.True(cc.Exited());
			}
			// A new window reads Msg2 = 1 and exits without asking.
			using (ControlCenter cc = new ControlCenter())
			{
				cc.Call("menuItem3_Click");
				Assert.True(cc.Exited());
			}
		}

		[Fact]
		public void ClosingTheWindowKeepsQuaveRoInTheTrayAndSaysSoUntilTheBoxIsTicked()
		{
			Setup.Installed();
			using (ControlCenter cc = new ControlCenter())
			{
				// Double-clicking the tray icon shows the window first, so Close has a visible
				// form to hide.
				cc.Call("notifyIcon1_DoubleClick");
				cc.Do(() => cc.Form.Close());
				// Closing only hides the form and shows the tray message, whose setting is the
				// base form's Msg1.
				Form message = Setup.Window("QuaveRo");
				Assert.False(cc.Form.Visible);
				cc.Do(() => Setup.Field<CheckBox>(message, "chkDontShow").Checked = true);
				Assert.Equal("1", Setup.Value(Setup.GLOBAL, "Msg1"));
				cc.Do(() => Setup.Field<Button>(message, "btnOK").PerformClick());

				// The second close finds Msg1 = 1, so no message appears and the window keeps
				// running.
				cc.Do(() => cc.Form.Visible = true);
				cc.Do(() => cc.Form.Close());
				Assert.Null(Setup.Window("QuaveRo", 1000));
				Assert.False(cc.Exited(100));
			}
		}

		/// <summary>
		/// Each row pairs Key and From with text that frmKey's Load handler must produce. Key 10
		/// takes the final else branch, and From = 1 puts the unauthenticated-message sentence
		/// before the key message.
		/// </summary>
		[Theory]
		[InlineData(0, 0, "Your trial has expired for a@example.test.")]
		[InlineData(1, 0, "Your QuaveRo key has expired for a@example.test.")]
		[InlineData(2, 0, "your key was issued for another address")]
		[InlineData(10, 0, "Please enter a valid QuaveRo key for a@example.test.")]
		[InlineData(10, 1, "Your message from a@example.test was sent without QuaveRo authentication.")]
		public void KeyWindowSaysWhyTheKeyStoppedTheUser(int key, int from, string text)
		{
			frmKey form = new frmKey();
			form.Email = "a@example.test";
			form.Key = key;
			form.From = from;
			// Show raises Load, and only Load builds the label text.
			form.Show();
			Assert.Contains(text, Setup.Field<Label>(form, "lblMessage").Text);
			form.Close();
		}

		[Fact]
		public void AboutShowsTheRunningVersion()
		{
			Setup.Installed();
			Setup.Global("Version", "2.1.0");
			using (ControlCenter cc = new ControlCenter())
			{
				cc.Call("menuItem7_Click");
				Form about = Setup.Window("About QuaveRo");
				// The label joins a fixed prefix with the Version value stored under Global.
				Assert.Equal("ML Control Center 2.1.0", Setup.Field<Label>(about, "lblVersion").Text);
				Setup.Answer("About QuaveRo", DialogResult.OK);
			}
		}

		[Fact]
		public void HeldMessagesAreListedShownAndDeleted()
		{
			// Installed returns the install directory, which holds the held-message folders.
			string dir = Setup.Installed();
			// Held messages are kept as POP3Processor writes them: the header lines, then the body.
			string held = "From: \"Sender\" <alice@example.test>\nTo: <" + BOB + ">\nSubject: Invoice\nDate: Mon, 14 Dec 2026 10:00:00 +0000\nHello Bob,\n";
			Directory.CreateDirectory(Path.Combine(dir, "spoof"));
			Directory.CreateDirectory(Path.Combine(dir, "blacklisted"));
			// The same file name is used in both folders and only the sender differs, so each list
			// can be shown to read its own folder.
			File.WriteAllText(Path.Combine(dir, "spoof", "message[1].quavero.eml"), held);
			File.WriteAllText(Path.Combine(dir, "blacklisted", "message[1].quavero.eml"), held.Replace("alice", "carol"));
			using (ControlCenter cc = new ControlCenter())
			{
				TabControl tabs = cc.Get<TabControl>("tabMain");
				cc.Do(() => tabs.SelectedTab = cc.Get<TabPage>("tabBlacklisted"));
				Assert.Equal("carol@example.test", cc.Get<ListView>("lvBlacklisted").Items[0].Text);

				cc.Do(() => tabs.SelectedTab = cc.Get<TabPage>("tabSpoofs"));
				ListView list = cc.Get<ListView>("lvMessages");
				ListViewItem item = list.Items[0];
				Assert.Equal("alice@example.test", item.Text);
				// The columns are the sender, the Date header as written, and the Subject.
				Assert.Equal("Mon, 14 Dec 2026 10:00:00 +0000", item.SubItems[1].Text);
				Assert.Equal("Invoice", item.SubItems[2].Text);

				cc.Do(() => { item.Selected = true; list.FocusedItem = item; });
				// Viewing opens a modal window titled with the sender, so the call is begun, the
				// window is answered, and then the call is ended.
				IAsyncResult view = cc.Begin("lvMessages_DoubleClick");
				Form shown = Setup.Window("alice@example.test");
				// The text box is read through the shown form's own Invoke.
				string text = (string)shown.Invoke(new Func<string>(() => shown.Controls[0].Text));
				Assert.Contains("Subject: Invoice", text);
				Assert.Contains("Hello Bob,", text);
				Setup.Answer("alice@example.test");
				cc.End(view);

				// Deletion follows the item's check box and is confirmed by answering Delete
				// Messages with OK.
				cc.Do(() => item.Checked = true);
				IAsyncResult delete = cc.Begin("btnDeleteSpoofed_Click");
				Setup.Answer("Delete Messages", DialogResult.OK);
				cc.End(delete);
				Assert.False(File.Exists(Path.Combine(dir, "spoof", "message[1].quavero.eml")));
				Assert.Empty(list.Items);
			}
		}

		[Fact]
		public void UpdateCheckOffersAndDownloadsTheNewerRelease()
		{
			string dir = Setup.Installed();
			Setup.Global("Version", "1.0.0");
			string releases = Path.Combine(dir, "releases");
			Directory.CreateDirectory(releases);
			// UpdateSite takes version 1.2.0 from the file name, the release word Beta from the
			// first line of the .txt beside it, and the history from the rest; so the label reads
			// "1.2.0 Beta".
			File.WriteAllText(Path.Combine(releases, "QuaveRo-1.2.0.exe"), "new build");
			File.WriteAllText(Path.Combine(releases, "QuaveRo-1.2.0.txt"), "Beta\nFaster checks");
			int port = Setup.FreePort();
			UpdateSite site = new UpdateSite(releases, port);
			site.Start();
			// The default proxy sends the update requests to the local site, and the finally block
			// clears it for the tests that follow.
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
			try
			{
				using (ControlCenter cc = new ControlCenter())
				{
					cc.Call("menuItem6_Click");
					Form updates = Setup.Window("Update Available");
					Assert.Contains("Faster checks", Setup.Field<TextBox>(updates, "txtHistory").Text);
					Assert.Equal("1.2.0 Beta", Setup.Field<Label>(updates, "lblLatestVersion").Text);

					IAsyncResult update = Setup.Begin(updates, "btnUpdate_Click");
					Setup.Answer("Install QuaveRo");
					Setup.End(updates, update);
					// The download lands in the install directory under the release's own file
					// name.
					Assert.Equal("new build", File.ReadAllText(Path.Combine(dir, "QuaveRo-1.2.0.exe")));
				}
			}
			finally
			{
				site.Stop();
				WebRequest.DefaultWebProxy = null;
			}
		}

		[Fact]
		public void EditingEachAccountShowsItsOwnSettingsAndWhyItsKeyIsRefused()
		{
			Setup.Installed();
			// Mono gives the accounts in directory order, not in the sorted order lvUsers shows them in.
			string[] accounts = { BOB, "carl@example.test", "dave@example.test", "erin@example.test" };
			for (int i = 0; i < accounts.Length; i++)
				Setup.Account(accounts[i], Setup.FreePort(), Setup.FreePort(), i % 2);
			using (ControlCenter cc = new ControlCenter())
			{
				ListView users = cc.Get<ListView>("lvUsers");
				for (int i = 0; i < accounts.Length; i++)
				{
					ListViewItem item = users.Items[i];
					// Settings are looked up by each row's own text, because the rows are sorted
					// and do not follow the array order.
					string account = Setup.ACCOUNTS + item.Text;
					cc.Do(() => { item.Selected = true; users.FocusedItem = item; });
					cc.Call("btnChangeAccount_Click");
					Assert.Equal(item.Text, cc.Get<TextBox>("txtEmail").Text);
					Assert.Equal("::1", cc.Get<TextBox>("txtPOP3").Text);
					Assert.Equal("::1", cc.Get<TextBox>("txtSMTP").Text);
					Assert.Equal(Setup.Value(account, "POP3Port"), cc.Get<TextBox>("txtPOP3Port").Text);
					Assert.Equal(Setup.Value(account, "SMTPPort"), cc.Get<TextBox>("txtSMTPPort").Text);
					Assert.Equal(Setup.Value(account, "SMTPSSL"), cc.Get<CheckBox>("chkSMTPSSL").Checked ? 1 : 0);
					Assert.Equal("secret", cc.Get<TextBox>("txtPassword").Text);
					// No account has a valid key, so each edit raises frmKey through its default
					// branch.
					Form key = Setup.Answer("QuaveRo Key");
					Assert.Contains("Please enter a valid QuaveRo key for " + item.Text, Setup.Field<Label>(key, "lblMessage").Text);
				}
			}
		}

		[Fact]
		public void AnAccountIsNotSavedWithoutAValidKey()
		{
			Setup.Installed();
			using (ControlCenter cc = new ControlCenter())
			{
				cc.Call("btnAddAccount_Click");
				cc.Do(() =>
				{
					cc.Get<TextBox>("txtYourName").Text = "New User";
					cc.Get<TextBox>("txtEmail").Text = "new@example.test";
					cc.Get<TextBox>("txtPOP3Port").Text = "pop";
					cc.Get<TextBox>("txtSMTPPort").Text = "25";
					cc.Get<TextBox>("txtPassword").Text = "secret";
				});
				cc.Call("btnApplyAccount_Click");
				// The non-numeric POP3 port is rejected before the key is checked.
				Assert.StartsWith("Please enter a valid port for the POP3 Server", cc.Get<Label>("lblValidate").Text);
				cc.Do(() =>
				{
					cc.Get<TextBox>("txtPOP3Port").Text = "110";
					cc.Get<TextBox>("txtSMTPPort").Text = "25";
					cc.Get<TextBox>("txtPassword").Text = "secret";
				});
				cc.Call("btnApplyAccount_Click");
				// With valid ports the key check refuses the account, and nothing is written under
				// Accounts.
				Assert.Equal("Please enter a valid QuaveRo key for new@example.test", cc.Get<Label>("lblValidate").Text);
				Assert.Null(Registry.LocalMachine.OpenSubKey(Setup.ACCOUNTS + "new@example.test"));
			}
		}

		[Fact]
		public void RemovingAnAccountStopsItsListener()
		{
			Setup.Installed();
			int port = Setup.FreePort();
			Setup.Account(BOB, port, Setup.FreePort());
			using (ControlCenter cc = new ControlCenter())
			{
				ListView users = cc.Get<ListView>("lvUsers");
				cc.Do(() => { users.Items[0].Selected = true; users.FocusedItem = users.Items[0]; });
				// Two windows titled Remove User Account follow in turn: the first is answered OK,
				// then the second is answered.
				IAsyncResult remove = cc.Begin("btnRemoveAccount_Click");
				Setup.Answer("Remove User Account", DialogResult.OK);
				Setup.Answer("Remove User Account");
				cc.End(remove);
				Assert.Null(Registry.LocalMachine.OpenSubKey(Setup.ACCOUNTS + BOB));
				Assert.Empty(users.Items);
				Assert.Equal("Please add an account", cc.Get<StatusBar>("status").Text);
				// Binding the freed port proves the removed account's listener has stopped.
				TcpListener listener = new TcpListener(IPAddress.Any, port);
				listener.Start();
				listener.Stop();
			}
		}

		[Fact]
		public void StatisticsAddUpTheAccountsCounters()
		{
			Setup.Installed();
			Setup.Account(BOB, Setup.FreePort(), Setup.FreePort());
			Setup.Account("dan@example.test", Setup.FreePort(), Setup.FreePort());
			foreach (string account in new[] { BOB, "dan@example.test" })
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(Setup.ACCOUNTS + account, true);
				// Two accounts with 600 verified each sum to 1,200 (shown with a thousands
				// separator), Sent values of 1 sum to 2, and the unset Fraudulent counters give 0.
				key.SetValue("Verified", 600);
				key.SetValue("Sent", 1);
				key.Close();
			}
			using (ControlCenter cc = new ControlCenter())
			{
				ListView stats = cc.Get<ListView>("lvStats");
				Func<string, string> count = name => stats.Items.Cast<ListViewItem>().Single(i => i.Text == name).SubItems[1].Text;
				Assert.Equal("1,200", count("Authenticated"));
				Assert.Equal("2", count("Sent"));
				Assert.Equal("0", count("Fraudulent"));
			}
		}
	}
}
