/*
 * Runs a tray-resident control window for local mail listeners. On load it makes sure the registry
 * tree under LocalMachine and the working folders exist, and reads the Global settings into
 * Globals and the option controls. LoadAccounts then reads each account subkey and starts one POP3
 * or SMTP listener, plain or SSL, for each distinct port. Saving, deleting or switching tabs calls
 * LoadAccounts again, so every listener is stopped and rebuilt from the registry each time.
 * Closing the window only hides it to the tray, unless the Windows session is ending or the user
 * exits; both paths go through ExitQuaveRo.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.IO;
using Microsoft.Win32;
using EMMESSAGELib;

namespace VELDEMEX
{
	/// <summary>
	/// Main window, and also the owner of the listener arrays and the port lists they were built
	/// from.
	/// </summary>
	public class frmMain : System.Windows.Forms.Form
	{
		#region Declarations
		/// <summary>
		/// Controls built by InitializeComponent. menuItem1 is created only by InitTrayIcon, which
		/// also replaces contextMenu1, notifyIcon1 and menuItem2 through menuItem6 with new tray
		/// objects.
		/// </summary>
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.PictureBox picML;
		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.CheckBox chkAlwaysOnTop;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem menuItem6;
		private System.Windows.Forms.MenuItem menuItem7;
		private System.Windows.Forms.MenuItem menuItem8;
		private System.Windows.Forms.MenuItem menuItem9;
		private System.Windows.Forms.MenuItem menuItem10;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem menuItem11;
		private System.Windows.Forms.MenuItem menuItem12;
		private System.Windows.Forms.MenuItem menuItem13;
		private System.Windows.Forms.MenuItem menuItem14;
		private System.Windows.Forms.MenuItem menuItem15;
		private System.Windows.Forms.MenuItem menuItem16;		
		private System.Windows.Forms.MenuItem menuItem17;
		private System.Windows.Forms.MenuItem menuItem18;
		private System.Windows.Forms.MenuItem menuItem21;
		private System.Windows.Forms.MenuItem menuItem19;
		private System.Windows.Forms.MenuItem menuItem20;
		private System.Windows.Forms.MenuItem menuItem24;
		private System.Windows.Forms.MenuItem menuItem27;
		private System.Windows.Forms.Button btnOpenLog;
		private System.Windows.Forms.Button btnDeleteLog;
		private System.Windows.Forms.Panel panTop;
		private System.Windows.Forms.StatusBar status;
		private System.Windows.Forms.Panel panMain;
		private System.Windows.Forms.TabControl tabMain;
		private System.Windows.Forms.TabPage tabAccounts;
		private System.Windows.Forms.Panel panDetails;
		private System.Windows.Forms.Label lblSubscription;
		private System.Windows.Forms.Label lblExpiration;
		private System.Windows.Forms.Label lblSub;
		private System.Windows.Forms.Label lblExp;
		private System.Windows.Forms.ComboBox cboBlacklistedAction;
		private System.Windows.Forms.Label label17;
		private System.Windows.Forms.CheckBox chkSMTPSSL;
		private System.Windows.Forms.CheckBox chkPOP3SSL;
		private System.Windows.Forms.TextBox txtSMTPPort;
		private System.Windows.Forms.TextBox txtPOP3Port;
		private System.Windows.Forms.Button btnApplyAccount;
		private System.Windows.Forms.Label lblValidate;
		private System.Windows.Forms.ComboBox cboSpoofAction;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.Button btnCancelAccount;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.TextBox txtMLKey;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.TextBox txtPOP3;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.TextBox txtSMTP;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox txtEmail;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox txtUsername;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtYourName;
		private System.Windows.Forms.Panel panAccounts;
		private System.Windows.Forms.Button btnAddAccount;
		private System.Windows.Forms.Button btnChangeAccount;
		private System.Windows.Forms.Button btnRemoveAccount;
		private System.Windows.Forms.ListView lvUsers;
		private System.Windows.Forms.TabPage tabBlacklisted;
		private System.Windows.Forms.Button btnDeleteBlackListed;
		private System.Windows.Forms.ListView lvBlacklisted;
		private System.Windows.Forms.TabPage tabSpoofs;
		private System.Windows.Forms.Button btnPS;
		private System.Windows.Forms.Button btnDeleteSpoofed;
		private System.Windows.Forms.ListView lvMessages;
		private System.Windows.Forms.TabPage tabLists;
		private System.Windows.Forms.Label label18;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.ListView lvList;
		private System.Windows.Forms.ComboBox cboList;
		private System.Windows.Forms.TextBox txtAddress;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.Label label15;
		private System.Windows.Forms.Label label14;
		private System.Windows.Forms.Button btnRemoveList;
		private System.Windows.Forms.Button btnAddList;
		private System.Windows.Forms.TabPage tabOptions;
		private System.Windows.Forms.Label lblSize;
		private System.Windows.Forms.Label lblDate;
		private System.Windows.Forms.ListView lvLogs;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Button btnDeleteAllLogs;
		private System.Windows.Forms.Button btnSaveOptions;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label label22;
		private System.Windows.Forms.TextBox txtExtBlacklist;
		private System.Windows.Forms.Label label23;
		private System.Windows.Forms.TextBox txtExtSpoofed;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label24;
		private System.Windows.Forms.TextBox txtSbjBlacklist;
		private System.Windows.Forms.Label label25;
		private System.Windows.Forms.TextBox txtSbjSpoofed;
		private System.Windows.Forms.Label label26;
		private System.Windows.Forms.TextBox txtSbjVerified;
		private System.Windows.Forms.Label label19;
		private System.Windows.Forms.CheckBox chkLogging;
		private System.Windows.Forms.Button btnBrowseSpoofSound;
		private System.Windows.Forms.TextBox txtSpoofSound;
		private System.Windows.Forms.Label label20;
		private System.Windows.Forms.ColumnHeader chAccount;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader chFrom;
		private System.Windows.Forms.ColumnHeader chDate;
		private System.Windows.Forms.ColumnHeader chSubject;
		private System.Windows.Forms.ColumnHeader chAddress;
		private System.Windows.Forms.ColumnHeader chList;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ImageList images;
		private System.Windows.Forms.Label label21;
		private System.Windows.Forms.CheckBox chkAutoSubmit;
		private System.Windows.Forms.Button btnRegister;
		private System.Windows.Forms.ListView lvStats;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.ColumnHeader columnHeader6;
		private System.Windows.Forms.Button button3;
		private System.Windows.Forms.Button btnSelectAllBlacklist;
		private System.Windows.Forms.Label label27;
		private System.Windows.Forms.Label label28;
		private System.Windows.Forms.PictureBox picAlert;
		private System.Windows.Forms.Button btnShare;
		private System.Windows.Forms.Button button4;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.Label lblWelcome;
		private System.Windows.Forms.LinkLabel lnkConfig;
		private System.Windows.Forms.Label lblInform;
		private System.Windows.Forms.LinkLabel linkLabel1;
		private System.Windows.Forms.StatusBarPanel statusBarPanel1;
		/// <summary>
		/// Container for the NotifyIcon, ImageList and ToolTip made with this.components; Dispose
		/// releases them together.
		/// </summary>
		private System.ComponentModel.IContainer components;
		#endregion

		#region Client Tracking
		/// <summary>
		/// Each listener array runs parallel to its port array below: pop3[i] listens on
		/// POPPorts[i]. StopListeners depends on that pairing to find what to stop.
		/// </summary>
		private SMTPListener[] smtp = null;
		private POP3Listener[] pop3 = null;
		private S_POP3Listener[] spop3 = null;
		private S_SMTPListener[] ssmtp = null;
		/// <summary>
		/// Filled by LoadAccounts and set back to null by StopListeners. A null or empty array
		/// means no listener of that kind is running.
		/// </summary>
		public string[] POPPorts;
		public string[] S_POPPorts;
		public string[] SMTPPorts;
		public string[] S_SMTPPorts;

		#endregion
		#region Windows Message Handler
		/// <summary>
		/// Windows sends this message to ask whether the session may end; WndProc uses it to tell a
		/// logoff or shutdown apart from a user closing the window.
		/// </summary>
		private const int WM_QUERYENDSESSION = 0x11;
		private const int WM_DESTROY = 0x2;
		/// <summary>
		/// Set by WndProc on a session-end query and read by frmMain_Closing to choose between
		/// exiting and hiding to the tray.
		/// </summary>
		private bool isShuttingDown = false;


		#endregion

		/// <summary>
		/// InitTrayIcon must run after InitializeComponent because it overwrites the tray and menu
		/// fields the designer code has just assigned. The main menu keeps the designer's menu
		/// objects it already holds.
		/// </summary>
		public frmMain()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			InitTrayIcon();


		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit dispose, not when called from a
			// finalizer.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			// Lets the Form base class release the window handle and child controls.
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmMain));
			this.panTop = new System.Windows.Forms.Panel();
			this.chkAlwaysOnTop = new System.Windows.Forms.CheckBox();
			this.picML = new System.Windows.Forms.PictureBox();
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem10 = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItem8 = new System.Windows.Forms.MenuItem();
			this.menuItem9 = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuItem11 = new System.Windows.Forms.MenuItem();
			this.menuItem12 = new System.Windows.Forms.MenuItem();
			this.menuItem13 = new System.Windows.Forms.MenuItem();
			this.menuItem14 = new System.Windows.Forms.MenuItem();
			this.menuItem17 = new System.Windows.Forms.MenuItem();
			this.menuItem24 = new System.Windows.Forms.MenuItem();
			this.menuItem15 = new System.Windows.Forms.MenuItem();
			this.menuItem20 = new System.Windows.Forms.MenuItem();
			this.menuItem27 = new System.Windows.Forms.MenuItem();
			this.menuItem18 = new System.Windows.Forms.MenuItem();
			this.menuItem16 = new System.Windows.Forms.MenuItem();
			this.menuItem21 = new System.Windows.Forms.MenuItem();
			this.menuItem19 = new System.Windows.Forms.MenuItem();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.btnOpenLog = new System.Windows.Forms.Button();
			this.btnDeleteLog = new System.Windows.Forms.Button();
			this.status = new System.Windows.Forms.StatusBar();
			this.statusBarPanel1 = new System.Windows.Forms.StatusBarPanel();
			this.panMain = new System.Windows.Forms.Panel();
			this.tabMain = new System.Windows.Forms.TabControl();
			this.tabAccounts = new System.Windows.Forms.TabPage();
			this.panDetails = new System.Windows.Forms.Panel();
			this.linkLabel1 = new System.Windows.Forms.LinkLabel();
			this.button4 = new System.Windows.Forms.Button();
			this.picAlert = new System.Windows.Forms.PictureBox();
			this.lblSubscription = new System.Windows.Forms.Label();
			this.lblExpiration = new System.Windows.Forms.Label();
			this.lblSub = new System.Windows.Forms.Label();
			this.lblExp = new System.Windows.Forms.Label();
			this.cboBlacklistedAction = new System.Windows.Forms.ComboBox();
			this.label17 = new System.Windows.Forms.Label();
			this.chkSMTPSSL = new System.Windows.Forms.CheckBox();
			this.chkPOP3SSL = new System.Windows.Forms.CheckBox();
			this.txtSMTPPort = new System.Windows.Forms.TextBox();
			this.txtPOP3Port = new System.Windows.Forms.TextBox();
			this.btnApplyAccount = new System.Windows.Forms.Button();
			this.lblValidate = new System.Windows.Forms.Label();
			this.cboSpoofAction = new System.Windows.Forms.ComboBox();
			this.label12 = new System.Windows.Forms.Label();
			this.btnCancelAccount = new System.Windows.Forms.Button();
			this.label11 = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.txtMLKey = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.txtPOP3 = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.txtSMTP = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.txtEmail = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.txtUsername = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.txtYourName = new System.Windows.Forms.TextBox();
			this.panAccounts = new System.Windows.Forms.Panel();
			this.lblInform = new System.Windows.Forms.Label();
			this.lnkConfig = new System.Windows.Forms.LinkLabel();
			this.lblWelcome = new System.Windows.Forms.Label();
			this.btnShare = new System.Windows.Forms.Button();
			this.label28 = new System.Windows.Forms.Label();
			this.label27 = new System.Windows.Forms.Label();
			this.lvStats = new System.Windows.Forms.ListView();
			this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
			this.images = new System.Windows.Forms.ImageList(this.components);
			this.btnRegister = new System.Windows.Forms.Button();
			this.btnAddAccount = new System.Windows.Forms.Button();
			this.btnChangeAccount = new System.Windows.Forms.Button();
			this.btnRemoveAccount = new System.Windows.Forms.Button();
			this.lvUsers = new System.Windows.Forms.ListView();
			this.chAccount = new System.Windows.Forms.ColumnHeader();
			this.tabBlacklisted = new System.Windows.Forms.TabPage();
			this.btnSelectAllBlacklist = new System.Windows.Forms.Button();
			this.btnDeleteBlackListed = new System.Windows.Forms.Button();
			this.lvBlacklisted = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.tabSpoofs = new System.Windows.Forms.TabPage();
			this.button3 = new System.Windows.Forms.Button();
			this.btnPS = new System.Windows.Forms.Button();
			this.btnDeleteSpoofed = new System.Windows.Forms.Button();
			this.lvMessages = new System.Windows.Forms.ListView();
			this.chFrom = new System.Windows.Forms.ColumnHeader();
			this.chDate = new System.Windows.Forms.ColumnHeader();
			this.chSubject = new System.Windows.Forms.ColumnHeader();
			this.tabLists = new System.Windows.Forms.TabPage();
			this.label18 = new System.Windows.Forms.Label();
			this.label13 = new System.Windows.Forms.Label();
			this.lvList = new System.Windows.Forms.ListView();
			this.chAddress = new System.Windows.Forms.ColumnHeader();
			this.chList = new System.Windows.Forms.ColumnHeader();
			this.cboList = new System.Windows.Forms.ComboBox();
			this.txtAddress = new System.Windows.Forms.TextBox();
			this.label16 = new System.Windows.Forms.Label();
			this.label15 = new System.Windows.Forms.Label();
			this.label14 = new System.Windows.Forms.Label();
			this.btnRemoveList = new System.Windows.Forms.Button();
			this.btnAddList = new System.Windows.Forms.Button();
			this.tabOptions = new System.Windows.Forms.TabPage();
			this.label21 = new System.Windows.Forms.Label();
			this.lblSize = new System.Windows.Forms.Label();
			this.lblDate = new System.Windows.Forms.Label();
			this.lvLogs = new System.Windows.Forms.ListView();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.btnDeleteAllLogs = new System.Windows.Forms.Button();
			this.btnSaveOptions = new System.Windows.Forms.Button();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.label22 = new System.Windows.Forms.Label();
			this.txtExtBlacklist = new System.Windows.Forms.TextBox();
			this.label23 = new System.Windows.Forms.Label();
			this.txtExtSpoofed = new System.Windows.Forms.TextBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.chkAutoSubmit = new System.Windows.Forms.CheckBox();
			this.label24 = new System.Windows.Forms.Label();
			this.txtSbjBlacklist = new System.Windows.Forms.TextBox();
			this.label25 = new System.Windows.Forms.Label();
			this.txtSbjSpoofed = new System.Windows.Forms.TextBox();
			this.label26 = new System.Windows.Forms.Label();
			this.txtSbjVerified = new System.Windows.Forms.TextBox();
			this.label19 = new System.Windows.Forms.Label();
			this.chkLogging = new System.Windows.Forms.CheckBox();
			this.btnBrowseSpoofSound = new System.Windows.Forms.Button();
			this.txtSpoofSound = new System.Windows.Forms.TextBox();
			this.label20 = new System.Windows.Forms.Label();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.panTop.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.statusBarPanel1)).BeginInit();
			this.panMain.SuspendLayout();
			this.tabMain.SuspendLayout();
			this.tabAccounts.SuspendLayout();
			this.panDetails.SuspendLayout();
			this.panAccounts.SuspendLayout();
			this.tabBlacklisted.SuspendLayout();
			this.tabSpoofs.SuspendLayout();
			this.tabLists.SuspendLayout();
			this.tabOptions.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// panTop
			// 
			this.panTop.BackColor = System.Drawing.SystemColors.Control;
			this.panTop.Controls.Add(this.chkAlwaysOnTop);
			this.panTop.Controls.Add(this.picML);
			this.panTop.Dock = System.Windows.Forms.DockStyle.Top;
			this.panTop.Location = new System.Drawing.Point(0, 0);
			this.panTop.Name = "panTop";
			this.panTop.Size = new System.Drawing.Size(664, 64);
			this.panTop.TabIndex = 30;
			// 
			// chkAlwaysOnTop
			// 
			this.chkAlwaysOnTop.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.chkAlwaysOnTop.Location = new System.Drawing.Point(544, 8);
			this.chkAlwaysOnTop.Name = "chkAlwaysOnTop";
			this.chkAlwaysOnTop.Size = new System.Drawing.Size(112, 24);
			this.chkAlwaysOnTop.TabIndex = 6;
			this.chkAlwaysOnTop.Text = "Always on &Top";
			this.chkAlwaysOnTop.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.chkAlwaysOnTop.CheckedChanged += new System.EventHandler(this.chkAlwaysOnTop_CheckedChanged);
			// 
			// picML
			// 
			this.picML.Cursor = System.Windows.Forms.Cursors.Default;
			this.picML.Image = ((System.Drawing.Image)(resources.GetObject("picML.Image")));
			this.picML.Location = new System.Drawing.Point(0, 0);
			this.picML.Name = "picML";
			this.picML.Size = new System.Drawing.Size(432, 64);
			this.picML.TabIndex = 0;
			this.picML.TabStop = false;
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.Text = "notifyIcon1";
			this.notifyIcon1.Visible = true;
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem2,
																					  this.menuItem10,
																					  this.menuItem4});
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 0;
			this.menuItem2.MdiList = true;
			this.menuItem2.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem3});
			this.menuItem2.Text = "&File";
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 0;
			this.menuItem3.Text = "E&xit";
			this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
			// 
			// menuItem10
			// 
			this.menuItem10.Index = 1;
			this.menuItem10.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuItem6});
			this.menuItem10.Text = "&Updates";
			// 
			// menuItem6
			// 
			this.menuItem6.Index = 0;
			this.menuItem6.Shortcut = System.Windows.Forms.Shortcut.CtrlU;
			this.menuItem6.Text = "Check for &Updates";
			this.menuItem6.Click += new System.EventHandler(this.menuItem6_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 2;
			this.menuItem4.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem8,
																					  this.menuItem9,
																					  this.menuItem5,
																					  this.menuItem11,
																					  this.menuItem12,
																					  this.menuItem13,
																					  this.menuItem18,
																					  this.menuItem16,
																					  this.menuItem21,
																					  this.menuItem19,
																					  this.menuItem7});
			this.menuItem4.Text = "&Help";
			// 
			// menuItem8
			// 
			this.menuItem8.Index = 0;
			this.menuItem8.Shortcut = System.Windows.Forms.Shortcut.F1;
			this.menuItem8.Text = "&Contents";
			this.menuItem8.Click += new System.EventHandler(this.menuItem8_Click);
			// 
			// menuItem9
			// 
			this.menuItem9.Index = 1;
			this.menuItem9.Text = "-";
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 2;
			this.menuItem5.Text = "&Read Me";
			this.menuItem5.Click += new System.EventHandler(this.menuItem5_Click);
			// 
			// menuItem11
			// 
			this.menuItem11.Index = 3;
			this.menuItem11.Text = "&License";
			this.menuItem11.Click += new System.EventHandler(this.menuItem11_Click);
			// 
			// menuItem12
			// 
			this.menuItem12.Index = 4;
			this.menuItem12.Text = "-";
			// 
			// menuItem13
			// 
			this.menuItem13.Index = 5;
			this.menuItem13.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuItem14,
																					   this.menuItem17,
																					   this.menuItem24,
																					   this.menuItem15,
																					   this.menuItem20,
																					   this.menuItem27});
			this.menuItem13.Text = "&QuaveRo.com";
			// 
			// menuItem14
			// 
			this.menuItem14.Index = 0;
			this.menuItem14.Text = "&Homepage";
			this.menuItem14.Click += new System.EventHandler(this.menuItem14_Click);
			// 
			// menuItem17
			// 
			this.menuItem17.Index = 1;
			this.menuItem17.Text = "-";
			// 
			// menuItem24
			// 
			this.menuItem24.Index = 2;
			this.menuItem24.Text = "Online Help";
			this.menuItem24.Click += new System.EventHandler(this.menuItem24_Click);
			// 
			// menuItem15
			// 
			this.menuItem15.Index = 3;
			this.menuItem15.Text = "Online &Support";
			this.menuItem15.Click += new System.EventHandler(this.menuItem15_Click);
			// 
			// menuItem20
			// 
			this.menuItem20.Index = 4;
			this.menuItem20.Text = "Online Getting Started &Demo";
			this.menuItem20.Click += new System.EventHandler(this.menuItem20_Click_1);
			// 
			// menuItem27
			// 
			this.menuItem27.Index = 5;
			this.menuItem27.Text = "My &Account";
			this.menuItem27.Click += new System.EventHandler(this.menuItem27_Click);
			// 
			// menuItem18
			// 
			this.menuItem18.Index = 6;
			this.menuItem18.Text = "-";
			// 
			// menuItem16
			// 
			this.menuItem16.Index = 7;
			this.menuItem16.Text = "Lost QuaveRo &Key";
			this.menuItem16.Click += new System.EventHandler(this.menuItem16_Click);
			// 
			// menuItem21
			// 
			this.menuItem21.Index = 8;
			this.menuItem21.Text = "&Register another Email";
			this.menuItem21.Click += new System.EventHandler(this.menuItem21_Click);
			// 
			// menuItem19
			// 
			this.menuItem19.Index = 9;
			this.menuItem19.Text = "-";
			// 
			// menuItem7
			// 
			this.menuItem7.Index = 10;
			this.menuItem7.Text = "&About";
			this.menuItem7.Click += new System.EventHandler(this.menuItem7_Click);
			// 
			// btnOpenLog
			// 
			this.btnOpenLog.Enabled = false;
			this.btnOpenLog.Location = new System.Drawing.Point(576, 128);
			this.btnOpenLog.Name = "btnOpenLog";
			this.btnOpenLog.Size = new System.Drawing.Size(64, 23);
			this.btnOpenLog.TabIndex = 102;
			this.btnOpenLog.Text = "Open";
			// 
			// btnDeleteLog
			// 
			this.btnDeleteLog.Enabled = false;
			this.btnDeleteLog.Location = new System.Drawing.Point(576, 160);
			this.btnDeleteLog.Name = "btnDeleteLog";
			this.btnDeleteLog.Size = new System.Drawing.Size(64, 23);
			this.btnDeleteLog.TabIndex = 101;
			this.btnDeleteLog.Text = "Save";
			// 
			// status
			// 
			this.status.Location = new System.Drawing.Point(0, 393);
			this.status.Name = "status";
			this.status.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
																					  this.statusBarPanel1});
			this.status.Size = new System.Drawing.Size(664, 16);
			this.status.TabIndex = 37;
			// 
			// panMain
			// 
			this.panMain.Controls.Add(this.tabMain);
			this.panMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panMain.Location = new System.Drawing.Point(0, 64);
			this.panMain.Name = "panMain";
			this.panMain.Size = new System.Drawing.Size(664, 329);
			this.panMain.TabIndex = 38;
			// 
			// tabMain
			// 
			this.tabMain.Controls.Add(this.tabAccounts);
			this.tabMain.Controls.Add(this.tabBlacklisted);
			this.tabMain.Controls.Add(this.tabSpoofs);
			this.tabMain.Controls.Add(this.tabLists);
			this.tabMain.Controls.Add(this.tabOptions);
			this.tabMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabMain.Location = new System.Drawing.Point(0, 0);
			this.tabMain.Name = "tabMain";
			this.tabMain.SelectedIndex = 0;
			this.tabMain.ShowToolTips = true;
			this.tabMain.Size = new System.Drawing.Size(664, 329);
			this.tabMain.TabIndex = 2;
			this.tabMain.SelectedIndexChanged += new System.EventHandler(this.tabMain_SelectedIndexChanged);
			// 
			// tabAccounts
			// 
			this.tabAccounts.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.tabAccounts.Controls.Add(this.panAccounts);
			this.tabAccounts.Controls.Add(this.panDetails);
			this.tabAccounts.Location = new System.Drawing.Point(4, 22);
			this.tabAccounts.Name = "tabAccounts";
			this.tabAccounts.Size = new System.Drawing.Size(656, 303);
			this.tabAccounts.TabIndex = 3;
			this.tabAccounts.Text = "Accounts";
			// 
			// panDetails
			// 
			this.panDetails.Controls.Add(this.linkLabel1);
			this.panDetails.Controls.Add(this.button4);
			this.panDetails.Controls.Add(this.picAlert);
			this.panDetails.Controls.Add(this.lblSubscription);
			this.panDetails.Controls.Add(this.lblExpiration);
			this.panDetails.Controls.Add(this.lblSub);
			this.panDetails.Controls.Add(this.lblExp);
			this.panDetails.Controls.Add(this.cboBlacklistedAction);
			this.panDetails.Controls.Add(this.label17);
			this.panDetails.Controls.Add(this.chkSMTPSSL);
			this.panDetails.Controls.Add(this.chkPOP3SSL);
			this.panDetails.Controls.Add(this.txtSMTPPort);
			this.panDetails.Controls.Add(this.txtPOP3Port);
			this.panDetails.Controls.Add(this.btnApplyAccount);
			this.panDetails.Controls.Add(this.lblValidate);
			this.panDetails.Controls.Add(this.cboSpoofAction);
			this.panDetails.Controls.Add(this.label12);
			this.panDetails.Controls.Add(this.btnCancelAccount);
			this.panDetails.Controls.Add(this.label11);
			this.panDetails.Controls.Add(this.label10);
			this.panDetails.Controls.Add(this.label9);
			this.panDetails.Controls.Add(this.label8);
			this.panDetails.Controls.Add(this.label7);
			this.panDetails.Controls.Add(this.txtMLKey);
			this.panDetails.Controls.Add(this.label6);
			this.panDetails.Controls.Add(this.txtPOP3);
			this.panDetails.Controls.Add(this.label5);
			this.panDetails.Controls.Add(this.txtSMTP);
			this.panDetails.Controls.Add(this.label4);
			this.panDetails.Controls.Add(this.txtEmail);
			this.panDetails.Controls.Add(this.label3);
			this.panDetails.Controls.Add(this.txtPassword);
			this.panDetails.Controls.Add(this.label2);
			this.panDetails.Controls.Add(this.txtUsername);
			this.panDetails.Controls.Add(this.label1);
			this.panDetails.Controls.Add(this.txtYourName);
			this.panDetails.Location = new System.Drawing.Point(0, 0);
			this.panDetails.Name = "panDetails";
			this.panDetails.Size = new System.Drawing.Size(648, 304);
			this.panDetails.TabIndex = 45;
			this.panDetails.Visible = false;
			// 
			// button4
			// 
			this.button4.Image = ((System.Drawing.Image)(resources.GetObject("button4.Image")));
			this.button4.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.button4.Location = new System.Drawing.Point(552, 152);
			this.button4.Name = "button4";
			this.button4.Size = new System.Drawing.Size(80, 32);
			this.button4.TabIndex = 107;
			this.button4.Text = "     Register";
			this.toolTip1.SetToolTip(this.button4, "Register an email address with the QuaveRo Network");
			this.button4.Visible = false;
			this.button4.Click += new System.EventHandler(this.button4_Click);
			// 
			// picAlert
			// 
			this.picAlert.Image = ((System.Drawing.Image)(resources.GetObject("picAlert.Image")));
			this.picAlert.Location = new System.Drawing.Point(8, 192);
			this.picAlert.Name = "picAlert";
			this.picAlert.Size = new System.Drawing.Size(16, 16);
			this.picAlert.TabIndex = 106;
			this.picAlert.TabStop = false;
			this.picAlert.Visible = false;
			// 
			// lblSubscription
			// 
			this.lblSubscription.Location = new System.Drawing.Point(552, 272);
			this.lblSubscription.Name = "lblSubscription";
			this.lblSubscription.Size = new System.Drawing.Size(72, 23);
			this.lblSubscription.TabIndex = 105;
			this.lblSubscription.Visible = false;
			// 
			// lblExpiration
			// 
			this.lblExpiration.Location = new System.Drawing.Point(368, 272);
			this.lblExpiration.Name = "lblExpiration";
			this.lblExpiration.Size = new System.Drawing.Size(96, 23);
			this.lblExpiration.TabIndex = 104;
			this.lblExpiration.Visible = false;
			// 
			// lblSub
			// 
			this.lblSub.Location = new System.Drawing.Point(480, 272);
			this.lblSub.Name = "lblSub";
			this.lblSub.Size = new System.Drawing.Size(72, 16);
			this.lblSub.TabIndex = 103;
			this.lblSub.Text = "Subscription:";
			this.lblSub.Visible = false;
			// 
			// lblExp
			// 
			this.lblExp.Location = new System.Drawing.Point(296, 272);
			this.lblExp.Name = "lblExp";
			this.lblExp.Size = new System.Drawing.Size(64, 16);
			this.lblExp.TabIndex = 102;
			this.lblExp.Text = "Expiration:";
			this.lblExp.Visible = false;
			// 
			// cboBlacklistedAction
			// 
			this.cboBlacklistedAction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboBlacklistedAction.Items.AddRange(new object[] {
																	  "Attach",
																	  "Delete",
																	  "Hold",
																	  "Tag"});
			this.cboBlacklistedAction.Location = new System.Drawing.Point(560, 240);
			this.cboBlacklistedAction.Name = "cboBlacklistedAction";
			this.cboBlacklistedAction.Size = new System.Drawing.Size(80, 21);
			this.cboBlacklistedAction.TabIndex = 82;
			// 
			// label17
			// 
			this.label17.Location = new System.Drawing.Point(472, 240);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(88, 23);
			this.label17.TabIndex = 99;
			this.label17.Text = "Blacklist Action:";
			// 
			// chkSMTPSSL
			// 
			this.chkSMTPSSL.Enabled = false;
			this.chkSMTPSSL.Location = new System.Drawing.Point(512, 56);
			this.chkSMTPSSL.Name = "chkSMTPSSL";
			this.chkSMTPSSL.Size = new System.Drawing.Size(48, 24);
			this.chkSMTPSSL.TabIndex = 98;
			this.chkSMTPSSL.Text = "SSL";
			this.chkSMTPSSL.CheckedChanged += new System.EventHandler(this.chkSMTPSSL_CheckedChanged);
			// 
			// chkPOP3SSL
			// 
			this.chkPOP3SSL.Enabled = false;
			this.chkPOP3SSL.Location = new System.Drawing.Point(512, 112);
			this.chkPOP3SSL.Name = "chkPOP3SSL";
			this.chkPOP3SSL.Size = new System.Drawing.Size(48, 24);
			this.chkPOP3SSL.TabIndex = 97;
			this.chkPOP3SSL.Text = "SSL";
			this.chkPOP3SSL.CheckedChanged += new System.EventHandler(this.chkPOP3SSL_CheckedChanged);
			// 
			// txtSMTPPort
			// 
			this.txtSMTPPort.Location = new System.Drawing.Point(456, 56);
			this.txtSMTPPort.Name = "txtSMTPPort";
			this.txtSMTPPort.Size = new System.Drawing.Size(32, 20);
			this.txtSMTPPort.TabIndex = 76;
			this.txtSMTPPort.Text = "25";
			// 
			// txtPOP3Port
			// 
			this.txtPOP3Port.Location = new System.Drawing.Point(456, 112);
			this.txtPOP3Port.Name = "txtPOP3Port";
			this.txtPOP3Port.Size = new System.Drawing.Size(32, 20);
			this.txtPOP3Port.TabIndex = 78;
			this.txtPOP3Port.Text = "110";
			// 
			// btnApplyAccount
			// 
			this.btnApplyAccount.Image = ((System.Drawing.Image)(resources.GetObject("btnApplyAccount.Image")));
			this.btnApplyAccount.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnApplyAccount.Location = new System.Drawing.Point(88, 256);
			this.btnApplyAccount.Name = "btnApplyAccount";
			this.btnApplyAccount.Size = new System.Drawing.Size(75, 32);
			this.btnApplyAccount.TabIndex = 83;
			this.btnApplyAccount.Text = "    Save";
			this.toolTip1.SetToolTip(this.btnApplyAccount, "Save this Account");
			this.btnApplyAccount.Click += new System.EventHandler(this.btnApplyAccount_Click);
			// 
			// lblValidate
			// 
			this.lblValidate.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblValidate.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(128)), ((System.Byte)(0)));
			this.lblValidate.Location = new System.Drawing.Point(32, 192);
			this.lblValidate.Name = "lblValidate";
			this.lblValidate.Size = new System.Drawing.Size(248, 64);
			this.lblValidate.TabIndex = 93;
			// 
			// cboSpoofAction
			// 
			this.cboSpoofAction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboSpoofAction.Items.AddRange(new object[] {
																"Attach",
																"Delete",
																"Hold",
																"Tag"});
			this.cboSpoofAction.Location = new System.Drawing.Point(368, 240);
			this.cboSpoofAction.Name = "cboSpoofAction";
			this.cboSpoofAction.Size = new System.Drawing.Size(80, 21);
			this.cboSpoofAction.TabIndex = 80;
			// 
			// label12
			// 
			this.label12.Location = new System.Drawing.Point(296, 240);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(72, 23);
			this.label12.TabIndex = 92;
			this.label12.Text = "Spoof Action:";
			// 
			// btnCancelAccount
			// 
			this.btnCancelAccount.Image = ((System.Drawing.Image)(resources.GetObject("btnCancelAccount.Image")));
			this.btnCancelAccount.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnCancelAccount.Location = new System.Drawing.Point(8, 256);
			this.btnCancelAccount.Name = "btnCancelAccount";
			this.btnCancelAccount.Size = new System.Drawing.Size(75, 32);
			this.btnCancelAccount.TabIndex = 84;
			this.btnCancelAccount.Text = "     Accounts";
			this.toolTip1.SetToolTip(this.btnCancelAccount, "Return to Accounts");
			this.btnCancelAccount.Click += new System.EventHandler(this.btnCancelAccount_Click);
			// 
			// label11
			// 
			this.label11.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label11.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
			this.label11.Location = new System.Drawing.Point(296, 144);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(160, 23);
			this.label11.TabIndex = 89;
			this.label11.Text = "QuaveRo Information";
			// 
			// label10
			// 
			this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label10.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
			this.label10.Location = new System.Drawing.Point(8, 104);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(120, 23);
			this.label10.TabIndex = 88;
			this.label10.Text = "Logon Information";
			// 
			// label9
			// 
			this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label9.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
			this.label9.Location = new System.Drawing.Point(296, 8);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(120, 23);
			this.label9.TabIndex = 87;
			this.label9.Text = "Server Information";
			// 
			// label8
			// 
			this.label8.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label8.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
			this.label8.Location = new System.Drawing.Point(8, 8);
			this.label8.Name = "label8";
			this.label8.TabIndex = 86;
			this.label8.Text = "User Information";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(296, 168);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(112, 23);
			this.label7.TabIndex = 85;
			this.label7.Text = "QuaveRo Key:";
			// 
			// txtMLKey
			// 
			this.txtMLKey.Location = new System.Drawing.Point(296, 192);
			this.txtMLKey.Multiline = true;
			this.txtMLKey.Name = "txtMLKey";
			this.txtMLKey.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtMLKey.Size = new System.Drawing.Size(344, 40);
			this.txtMLKey.TabIndex = 79;
			this.txtMLKey.Text = "";
			this.toolTip1.SetToolTip(this.txtMLKey, "Enter your QuaveRo Key for the address");
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(296, 88);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(160, 23);
			this.label6.TabIndex = 84;
			this.label6.Text = "Incoming Mail Server (POP3):";
			// 
			// txtPOP3
			// 
			this.txtPOP3.Location = new System.Drawing.Point(456, 88);
			this.txtPOP3.Name = "txtPOP3";
			this.txtPOP3.Size = new System.Drawing.Size(168, 20);
			this.txtPOP3.TabIndex = 77;
			this.txtPOP3.Text = "";
			this.toolTip1.SetToolTip(this.txtPOP3, "Enter the POP3 server for your incoming mail");
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(296, 32);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(160, 23);
			this.label5.TabIndex = 83;
			this.label5.Text = "Outgoing Mail Server (SMTP):";
			// 
			// txtSMTP
			// 
			this.txtSMTP.Location = new System.Drawing.Point(456, 32);
			this.txtSMTP.Name = "txtSMTP";
			this.txtSMTP.Size = new System.Drawing.Size(168, 20);
			this.txtSMTP.TabIndex = 75;
			this.txtSMTP.Text = "";
			this.toolTip1.SetToolTip(this.txtSMTP, "Enter the SMTP Server for your outgoing mail server");
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 64);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(96, 23);
			this.label4.TabIndex = 82;
			this.label4.Text = "Email Address:";
			// 
			// txtEmail
			// 
			this.txtEmail.Location = new System.Drawing.Point(104, 64);
			this.txtEmail.Name = "txtEmail";
			this.txtEmail.Size = new System.Drawing.Size(168, 20);
			this.txtEmail.TabIndex = 72;
			this.txtEmail.Text = "";
			this.toolTip1.SetToolTip(this.txtEmail, "Enter your full email address");
			this.txtEmail.TextChanged += new System.EventHandler(this.txtEmail_TextChanged);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 128);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(72, 23);
			this.label3.TabIndex = 80;
			this.label3.Text = "Username:";
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(104, 160);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(168, 20);
			this.txtPassword.TabIndex = 74;
			this.txtPassword.Text = "";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 160);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(64, 23);
			this.label2.TabIndex = 76;
			this.label2.Text = "Password:";
			// 
			// txtUsername
			// 
			this.txtUsername.Location = new System.Drawing.Point(104, 128);
			this.txtUsername.Name = "txtUsername";
			this.txtUsername.Size = new System.Drawing.Size(168, 20);
			this.txtUsername.TabIndex = 73;
			this.txtUsername.Text = "";
			this.toolTip1.SetToolTip(this.txtUsername, "Enter your full email address as your username");
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 32);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(72, 23);
			this.label1.TabIndex = 74;
			this.label1.Text = "Your Name:";
			// 
			// txtYourName
			// 
			this.txtYourName.Location = new System.Drawing.Point(104, 32);
			this.txtYourName.Name = "txtYourName";
			this.txtYourName.Size = new System.Drawing.Size(168, 20);
			this.txtYourName.TabIndex = 71;
			this.txtYourName.Text = "";
			this.toolTip1.SetToolTip(this.txtYourName, "Enter your Display name for this address");
			// 
			// panAccounts
			// 
			this.panAccounts.Controls.Add(this.lblInform);
			this.panAccounts.Controls.Add(this.lnkConfig);
			this.panAccounts.Controls.Add(this.lblWelcome);
			this.panAccounts.Controls.Add(this.btnShare);
			this.panAccounts.Controls.Add(this.label28);
			this.panAccounts.Controls.Add(this.label27);
			this.panAccounts.Controls.Add(this.lvStats);
			this.panAccounts.Controls.Add(this.btnRegister);
			this.panAccounts.Controls.Add(this.btnAddAccount);
			this.panAccounts.Controls.Add(this.btnChangeAccount);
			this.panAccounts.Controls.Add(this.btnRemoveAccount);
			this.panAccounts.Controls.Add(this.lvUsers);
			this.panAccounts.Location = new System.Drawing.Point(0, 0);
			this.panAccounts.Name = "panAccounts";
			this.panAccounts.Size = new System.Drawing.Size(656, 320);
			this.panAccounts.TabIndex = 44;
			// 
			// lblInform
			// 
			this.lblInform.Location = new System.Drawing.Point(352, 232);
			this.lblInform.Name = "lblInform";
			this.lblInform.Size = new System.Drawing.Size(272, 56);
			this.lblInform.TabIndex = 104;
			this.lblInform.Text = "Click the Inform button to distribute a free plug-in to people receiving your me" +
				"ssages. This way you can secure and certify delivery of your messages to others." +
				"";
			// 
			// lnkConfig
			// 
			this.lnkConfig.Location = new System.Drawing.Point(440, 96);
			this.lnkConfig.Name = "lnkConfig";
			this.lnkConfig.Size = new System.Drawing.Size(176, 24);
			this.lnkConfig.TabIndex = 103;
			this.lnkConfig.TabStop = true;
			this.lnkConfig.Text = "Click here for Configuration Help";
			this.lnkConfig.VisitedLinkColor = System.Drawing.Color.Blue;
			this.lnkConfig.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkConfig_LinkClicked);
			// 
			// lblWelcome
			// 
			this.lblWelcome.Location = new System.Drawing.Point(440, 32);
			this.lblWelcome.Name = "lblWelcome";
			this.lblWelcome.Size = new System.Drawing.Size(208, 56);
			this.lblWelcome.TabIndex = 102;
			this.lblWelcome.Text = "Welcome to the QuaveRo Control Center.  You must register an email address" +
				" to begin.  For help configuring the Control Center visit the link below.";
			// 
			// btnShare
			// 
			this.btnShare.Image = ((System.Drawing.Image)(resources.GetObject("btnShare.Image")));
			this.btnShare.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnShare.Location = new System.Drawing.Point(352, 192);
			this.btnShare.Name = "btnShare";
			this.btnShare.Size = new System.Drawing.Size(75, 32);
			this.btnShare.TabIndex = 101;
			this.btnShare.Text = "   Inform";
			this.toolTip1.SetToolTip(this.btnShare, "Invite friends and family to authenticate your messages");
			this.btnShare.Click += new System.EventHandler(this.btnShare_Click);
			// 
			// label28
			// 
			this.label28.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label28.ForeColor = System.Drawing.Color.OrangeRed;
			this.label28.Location = new System.Drawing.Point(8, 8);
			this.label28.Name = "label28";
			this.label28.Size = new System.Drawing.Size(96, 23);
			this.label28.TabIndex = 100;
			this.label28.Text = "Addresses";
			// 
			// label27
			// 
			this.label27.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label27.ForeColor = System.Drawing.Color.OrangeRed;
			this.label27.Location = new System.Drawing.Point(8, 184);
			this.label27.Name = "label27";
			this.label27.TabIndex = 99;
			this.label27.Text = "Statistics";
			// 
			// lvStats
			// 
			this.lvStats.AutoArrange = false;
			this.lvStats.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					  this.columnHeader5,
																					  this.columnHeader6});
			this.lvStats.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lvStats.FullRowSelect = true;
			this.lvStats.GridLines = true;
			this.lvStats.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.lvStats.Location = new System.Drawing.Point(8, 208);
			this.lvStats.MultiSelect = false;
			this.lvStats.Name = "lvStats";
			this.lvStats.Size = new System.Drawing.Size(328, 80);
			this.lvStats.SmallImageList = this.images;
			this.lvStats.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.lvStats.TabIndex = 98;
			this.lvStats.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader5
			// 
			this.columnHeader5.Text = "";
			this.columnHeader5.Width = 200;
			// 
			// columnHeader6
			// 
			this.columnHeader6.Text = "";
			this.columnHeader6.Width = 100;
			// 
			// images
			// 
			this.images.ImageSize = new System.Drawing.Size(16, 16);
			this.images.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("images.ImageStream")));
			this.images.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// btnRegister
			// 
			this.btnRegister.Image = ((System.Drawing.Image)(resources.GetObject("btnRegister.Image")));
			this.btnRegister.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnRegister.Location = new System.Drawing.Point(352, 32);
			this.btnRegister.Name = "btnRegister";
			this.btnRegister.Size = new System.Drawing.Size(75, 32);
			this.btnRegister.TabIndex = 97;
			this.btnRegister.Text = "     Register";
			this.toolTip1.SetToolTip(this.btnRegister, "Register an email address with the QuaveRo Network");
			this.btnRegister.Click += new System.EventHandler(this.btnRegister_Click);
			// 
			// btnAddAccount
			// 
			this.btnAddAccount.Image = ((System.Drawing.Image)(resources.GetObject("btnAddAccount.Image")));
			this.btnAddAccount.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnAddAccount.Location = new System.Drawing.Point(352, 72);
			this.btnAddAccount.Name = "btnAddAccount";
			this.btnAddAccount.Size = new System.Drawing.Size(75, 32);
			this.btnAddAccount.TabIndex = 8;
			this.btnAddAccount.Text = "&Add";
			this.toolTip1.SetToolTip(this.btnAddAccount, "Add a new Address");
			this.btnAddAccount.Click += new System.EventHandler(this.btnAddAccount_Click);
			// 
			// btnChangeAccount
			// 
			this.btnChangeAccount.Image = ((System.Drawing.Image)(resources.GetObject("btnChangeAccount.Image")));
			this.btnChangeAccount.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnChangeAccount.Location = new System.Drawing.Point(352, 112);
			this.btnChangeAccount.Name = "btnChangeAccount";
			this.btnChangeAccount.Size = new System.Drawing.Size(75, 32);
			this.btnChangeAccount.TabIndex = 7;
			this.btnChangeAccount.Text = "&Edit";
			this.toolTip1.SetToolTip(this.btnChangeAccount, "Edit the selected account");
			this.btnChangeAccount.Click += new System.EventHandler(this.btnChangeAccount_Click);
			// 
			// btnRemoveAccount
			// 
			this.btnRemoveAccount.Image = ((System.Drawing.Image)(resources.GetObject("btnRemoveAccount.Image")));
			this.btnRemoveAccount.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnRemoveAccount.Location = new System.Drawing.Point(352, 152);
			this.btnRemoveAccount.Name = "btnRemoveAccount";
			this.btnRemoveAccount.Size = new System.Drawing.Size(75, 32);
			this.btnRemoveAccount.TabIndex = 9;
			this.btnRemoveAccount.Text = "   Delete";
			this.toolTip1.SetToolTip(this.btnRemoveAccount, "Delete the selected account");
			this.btnRemoveAccount.Click += new System.EventHandler(this.btnRemoveAccount_Click);
			// 
			// lvUsers
			// 
			this.lvUsers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					  this.chAccount});
			this.lvUsers.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lvUsers.FullRowSelect = true;
			this.lvUsers.GridLines = true;
			this.lvUsers.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.lvUsers.Location = new System.Drawing.Point(8, 32);
			this.lvUsers.MultiSelect = false;
			this.lvUsers.Name = "lvUsers";
			this.lvUsers.Size = new System.Drawing.Size(328, 136);
			this.lvUsers.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.lvUsers.TabIndex = 10;
			this.lvUsers.View = System.Windows.Forms.View.Details;
			this.lvUsers.DoubleClick += new System.EventHandler(this.lvUsers_DoubleClick);
			// 
			// chAccount
			// 
			this.chAccount.Text = "Account";
			this.chAccount.Width = 300;
			// 
			// tabBlacklisted
			// 
			this.tabBlacklisted.Controls.Add(this.btnSelectAllBlacklist);
			this.tabBlacklisted.Controls.Add(this.btnDeleteBlackListed);
			this.tabBlacklisted.Controls.Add(this.lvBlacklisted);
			this.tabBlacklisted.Location = new System.Drawing.Point(4, 22);
			this.tabBlacklisted.Name = "tabBlacklisted";
			this.tabBlacklisted.Size = new System.Drawing.Size(656, 303);
			this.tabBlacklisted.TabIndex = 8;
			this.tabBlacklisted.Text = "Blacklisted Messages";
			this.tabBlacklisted.Visible = false;
			// 
			// btnSelectAllBlacklist
			// 
			this.btnSelectAllBlacklist.Location = new System.Drawing.Point(8, 264);
			this.btnSelectAllBlacklist.Name = "btnSelectAllBlacklist";
			this.btnSelectAllBlacklist.Size = new System.Drawing.Size(75, 32);
			this.btnSelectAllBlacklist.TabIndex = 47;
			this.btnSelectAllBlacklist.Text = "Select All";
			this.btnSelectAllBlacklist.Click += new System.EventHandler(this.btnSelectAllBlacklist_Click);
			// 
			// btnDeleteBlackListed
			// 
			this.btnDeleteBlackListed.Image = ((System.Drawing.Image)(resources.GetObject("btnDeleteBlackListed.Image")));
			this.btnDeleteBlackListed.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnDeleteBlackListed.Location = new System.Drawing.Point(560, 264);
			this.btnDeleteBlackListed.Name = "btnDeleteBlackListed";
			this.btnDeleteBlackListed.Size = new System.Drawing.Size(75, 32);
			this.btnDeleteBlackListed.TabIndex = 46;
			this.btnDeleteBlackListed.Text = "    &Delete";
			this.btnDeleteBlackListed.Click += new System.EventHandler(this.btnDeleteBlackListed_Click);
			// 
			// lvBlacklisted
			// 
			this.lvBlacklisted.CheckBoxes = true;
			this.lvBlacklisted.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																							this.columnHeader1,
																							this.columnHeader2,
																							this.columnHeader3});
			this.lvBlacklisted.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lvBlacklisted.FullRowSelect = true;
			this.lvBlacklisted.GridLines = true;
			this.lvBlacklisted.Location = new System.Drawing.Point(8, 8);
			this.lvBlacklisted.MultiSelect = false;
			this.lvBlacklisted.Name = "lvBlacklisted";
			this.lvBlacklisted.Size = new System.Drawing.Size(632, 248);
			this.lvBlacklisted.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.lvBlacklisted.TabIndex = 45;
			this.lvBlacklisted.View = System.Windows.Forms.View.Details;
			this.lvBlacklisted.DoubleClick += new System.EventHandler(this.lvBlacklisted_DoubleClick);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "From";
			this.columnHeader1.Width = 175;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Date";
			this.columnHeader2.Width = 175;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Subject";
			this.columnHeader3.Width = 260;
			// 
			// tabSpoofs
			// 
			this.tabSpoofs.Controls.Add(this.button3);
			this.tabSpoofs.Controls.Add(this.btnPS);
			this.tabSpoofs.Controls.Add(this.btnDeleteSpoofed);
			this.tabSpoofs.Controls.Add(this.lvMessages);
			this.tabSpoofs.Location = new System.Drawing.Point(4, 22);
			this.tabSpoofs.Name = "tabSpoofs";
			this.tabSpoofs.Size = new System.Drawing.Size(656, 303);
			this.tabSpoofs.TabIndex = 5;
			this.tabSpoofs.Text = "Fraudulent Messages";
			this.tabSpoofs.Visible = false;
			// 
			// button3
			// 
			this.button3.Location = new System.Drawing.Point(8, 264);
			this.button3.Name = "button3";
			this.button3.Size = new System.Drawing.Size(75, 32);
			this.button3.TabIndex = 47;
			this.button3.Text = "Select All";
			this.button3.Click += new System.EventHandler(this.button3_Click);
			// 
			// btnPS
			// 
			this.btnPS.Enabled = false;
			this.btnPS.Location = new System.Drawing.Point(416, 272);
			this.btnPS.Name = "btnPS";
			this.btnPS.Size = new System.Drawing.Size(128, 24);
			this.btnPS.TabIndex = 46;
			this.btnPS.Text = "Submit to Phish Share";
			this.btnPS.Visible = false;
			// 
			// btnDeleteSpoofed
			// 
			this.btnDeleteSpoofed.Image = ((System.Drawing.Image)(resources.GetObject("btnDeleteSpoofed.Image")));
			this.btnDeleteSpoofed.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnDeleteSpoofed.Location = new System.Drawing.Point(560, 264);
			this.btnDeleteSpoofed.Name = "btnDeleteSpoofed";
			this.btnDeleteSpoofed.Size = new System.Drawing.Size(75, 32);
			this.btnDeleteSpoofed.TabIndex = 44;
			this.btnDeleteSpoofed.Text = "    &Delete";
			this.btnDeleteSpoofed.Click += new System.EventHandler(this.btnDeleteSpoofed_Click);
			// 
			// lvMessages
			// 
			this.lvMessages.CheckBoxes = true;
			this.lvMessages.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						 this.chFrom,
																						 this.chDate,
																						 this.chSubject});
			this.lvMessages.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lvMessages.FullRowSelect = true;
			this.lvMessages.GridLines = true;
			this.lvMessages.Location = new System.Drawing.Point(8, 8);
			this.lvMessages.MultiSelect = false;
			this.lvMessages.Name = "lvMessages";
			this.lvMessages.Size = new System.Drawing.Size(632, 248);
			this.lvMessages.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.lvMessages.TabIndex = 41;
			this.lvMessages.View = System.Windows.Forms.View.Details;
			this.lvMessages.DoubleClick += new System.EventHandler(this.lvMessages_DoubleClick);
			// 
			// chFrom
			// 
			this.chFrom.Text = "From";
			this.chFrom.Width = 175;
			// 
			// chDate
			// 
			this.chDate.Text = "Date";
			this.chDate.Width = 175;
			// 
			// chSubject
			// 
			this.chSubject.Text = "Subject";
			this.chSubject.Width = 260;
			// 
			// tabLists
			// 
			this.tabLists.Controls.Add(this.label18);
			this.tabLists.Controls.Add(this.label13);
			this.tabLists.Controls.Add(this.lvList);
			this.tabLists.Controls.Add(this.cboList);
			this.tabLists.Controls.Add(this.txtAddress);
			this.tabLists.Controls.Add(this.label16);
			this.tabLists.Controls.Add(this.label15);
			this.tabLists.Controls.Add(this.label14);
			this.tabLists.Controls.Add(this.btnRemoveList);
			this.tabLists.Controls.Add(this.btnAddList);
			this.tabLists.Location = new System.Drawing.Point(4, 22);
			this.tabLists.Name = "tabLists";
			this.tabLists.Size = new System.Drawing.Size(656, 303);
			this.tabLists.TabIndex = 6;
			this.tabLists.Text = "Black/White Lists";
			this.tabLists.Visible = false;
			// 
			// label18
			// 
			this.label18.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.label18.Location = new System.Drawing.Point(408, 48);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(64, 23);
			this.label18.TabIndex = 53;
			this.label18.Text = "List:";
			this.label18.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label13
			// 
			this.label13.Location = new System.Drawing.Point(408, 16);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(64, 23);
			this.label13.TabIndex = 52;
			this.label13.Text = "Address:";
			this.label13.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// lvList
			// 
			this.lvList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					 this.chAddress,
																					 this.chList});
			this.lvList.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lvList.FullRowSelect = true;
			this.lvList.GridLines = true;
			this.lvList.Location = new System.Drawing.Point(8, 8);
			this.lvList.MultiSelect = false;
			this.lvList.Name = "lvList";
			this.lvList.Size = new System.Drawing.Size(384, 288);
			this.lvList.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.lvList.TabIndex = 51;
			this.lvList.View = System.Windows.Forms.View.Details;
			// 
			// chAddress
			// 
			this.chAddress.Text = "Address";
			this.chAddress.Width = 250;
			// 
			// chList
			// 
			this.chList.Text = "List";
			this.chList.Width = 100;
			// 
			// cboList
			// 
			this.cboList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboList.Items.AddRange(new object[] {
														 "Black",
														 "White"});
			this.cboList.Location = new System.Drawing.Point(480, 48);
			this.cboList.Name = "cboList";
			this.cboList.Size = new System.Drawing.Size(121, 21);
			this.cboList.TabIndex = 46;
			// 
			// txtAddress
			// 
			this.txtAddress.Location = new System.Drawing.Point(480, 16);
			this.txtAddress.Name = "txtAddress";
			this.txtAddress.Size = new System.Drawing.Size(160, 20);
			this.txtAddress.TabIndex = 45;
			this.txtAddress.Text = "";
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(440, 136);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(200, 40);
			this.label16.TabIndex = 47;
			this.label16.Text = "White listed addresses will be allowed through without being authenticated.";
			// 
			// label15
			// 
			this.label15.Location = new System.Drawing.Point(416, 112);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(224, 16);
			this.label15.TabIndex = 46;
			this.label15.Text = "List:  Black listed addresses will be blocked.";
			// 
			// label14
			// 
			this.label14.Location = new System.Drawing.Point(392, 88);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(248, 16);
			this.label14.TabIndex = 45;
			this.label14.Text = "Address:  Enter a domain, email address or IP.";
			// 
			// btnRemoveList
			// 
			this.btnRemoveList.Image = ((System.Drawing.Image)(resources.GetObject("btnRemoveList.Image")));
			this.btnRemoveList.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnRemoveList.Location = new System.Drawing.Point(536, 184);
			this.btnRemoveList.Name = "btnRemoveList";
			this.btnRemoveList.Size = new System.Drawing.Size(75, 32);
			this.btnRemoveList.TabIndex = 44;
			this.btnRemoveList.Text = "    Delete";
			this.btnRemoveList.Click += new System.EventHandler(this.btnRemoveList_Click);
			// 
			// btnAddList
			// 
			this.btnAddList.Image = ((System.Drawing.Image)(resources.GetObject("btnAddList.Image")));
			this.btnAddList.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnAddList.Location = new System.Drawing.Point(448, 184);
			this.btnAddList.Name = "btnAddList";
			this.btnAddList.Size = new System.Drawing.Size(75, 32);
			this.btnAddList.TabIndex = 43;
			this.btnAddList.Text = "Add";
			this.btnAddList.Click += new System.EventHandler(this.btnAddList_Click);
			// 
			// tabOptions
			// 
			this.tabOptions.Controls.Add(this.label21);
			this.tabOptions.Controls.Add(this.lblSize);
			this.tabOptions.Controls.Add(this.lblDate);
			this.tabOptions.Controls.Add(this.lvLogs);
			this.tabOptions.Controls.Add(this.button1);
			this.tabOptions.Controls.Add(this.button2);
			this.tabOptions.Controls.Add(this.btnDeleteAllLogs);
			this.tabOptions.Controls.Add(this.btnSaveOptions);
			this.tabOptions.Controls.Add(this.groupBox2);
			this.tabOptions.Controls.Add(this.groupBox1);
			this.tabOptions.Controls.Add(this.label19);
			this.tabOptions.Controls.Add(this.chkLogging);
			this.tabOptions.Controls.Add(this.btnBrowseSpoofSound);
			this.tabOptions.Controls.Add(this.txtSpoofSound);
			this.tabOptions.Controls.Add(this.label20);
			this.tabOptions.Location = new System.Drawing.Point(4, 22);
			this.tabOptions.Name = "tabOptions";
			this.tabOptions.Size = new System.Drawing.Size(656, 303);
			this.tabOptions.TabIndex = 9;
			this.tabOptions.Text = "Options";
			this.tabOptions.Visible = false;
			// 
			// label21
			// 
			this.label21.Location = new System.Drawing.Point(8, 248);
			this.label21.Name = "label21";
			this.label21.Size = new System.Drawing.Size(392, 32);
			this.label21.TabIndex = 110;
			this.label21.Text = "* Message Report:  Will send fraudulent messages (Header and Body) back to the pu" +
				"rported sender. ";
			this.label21.Visible = false;
			// 
			// lblSize
			// 
			this.lblSize.Location = new System.Drawing.Point(416, 256);
			this.lblSize.Name = "lblSize";
			this.lblSize.Size = new System.Drawing.Size(64, 23);
			this.lblSize.TabIndex = 109;
			// 
			// lblDate
			// 
			this.lblDate.Location = new System.Drawing.Point(496, 256);
			this.lblDate.Name = "lblDate";
			this.lblDate.Size = new System.Drawing.Size(64, 23);
			this.lblDate.TabIndex = 108;
			// 
			// lvLogs
			// 
			this.lvLogs.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					 this.columnHeader4});
			this.lvLogs.GridLines = true;
			this.lvLogs.Location = new System.Drawing.Point(416, 112);
			this.lvLogs.Name = "lvLogs";
			this.lvLogs.Size = new System.Drawing.Size(144, 144);
			this.lvLogs.TabIndex = 107;
			this.toolTip1.SetToolTip(this.lvLogs, "Double click the log file to open it");
			this.lvLogs.View = System.Windows.Forms.View.Details;
			this.lvLogs.DoubleClick += new System.EventHandler(this.lvLogs_DoubleClick);
			this.lvLogs.SelectedIndexChanged += new System.EventHandler(this.lvLogs_SelectedIndexChanged);
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "Logs";
			this.columnHeader4.Width = 120;
			// 
			// button1
			// 
			this.button1.Image = ((System.Drawing.Image)(resources.GetObject("button1.Image")));
			this.button1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.button1.Location = new System.Drawing.Point(568, 112);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 32);
			this.button1.TabIndex = 106;
			this.button1.Text = "Open";
			this.toolTip1.SetToolTip(this.button1, "Open Install Directory");
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.Image = ((System.Drawing.Image)(resources.GetObject("button2.Image")));
			this.button2.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.button2.Location = new System.Drawing.Point(568, 152);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(75, 32);
			this.button2.TabIndex = 105;
			this.button2.Text = "    Delete";
			this.toolTip1.SetToolTip(this.button2, "Delete the selected log");
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// btnDeleteAllLogs
			// 
			this.btnDeleteAllLogs.Image = ((System.Drawing.Image)(resources.GetObject("btnDeleteAllLogs.Image")));
			this.btnDeleteAllLogs.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnDeleteAllLogs.Location = new System.Drawing.Point(568, 192);
			this.btnDeleteAllLogs.Name = "btnDeleteAllLogs";
			this.btnDeleteAllLogs.Size = new System.Drawing.Size(75, 32);
			this.btnDeleteAllLogs.TabIndex = 104;
			this.btnDeleteAllLogs.Text = "    Delete All";
			this.toolTip1.SetToolTip(this.btnDeleteAllLogs, "Delete all log files");
			this.btnDeleteAllLogs.Click += new System.EventHandler(this.btnDeleteAllLogs_Click);
			// 
			// btnSaveOptions
			// 
			this.btnSaveOptions.Enabled = false;
			this.btnSaveOptions.Image = ((System.Drawing.Image)(resources.GetObject("btnSaveOptions.Image")));
			this.btnSaveOptions.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnSaveOptions.Location = new System.Drawing.Point(568, 264);
			this.btnSaveOptions.Name = "btnSaveOptions";
			this.btnSaveOptions.Size = new System.Drawing.Size(75, 32);
			this.btnSaveOptions.TabIndex = 98;
			this.btnSaveOptions.Text = "    Save";
			this.toolTip1.SetToolTip(this.btnSaveOptions, "Save Options");
			this.btnSaveOptions.Click += new System.EventHandler(this.btnSaveOptions_Click);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.label22);
			this.groupBox2.Controls.Add(this.txtExtBlacklist);
			this.groupBox2.Controls.Add(this.label23);
			this.groupBox2.Controls.Add(this.txtExtSpoofed);
			this.groupBox2.Location = new System.Drawing.Point(8, 128);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(392, 112);
			this.groupBox2.TabIndex = 96;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Attachment Extension Types";
			// 
			// label22
			// 
			this.label22.Location = new System.Drawing.Point(24, 56);
			this.label22.Name = "label22";
			this.label22.Size = new System.Drawing.Size(112, 23);
			this.label22.TabIndex = 3;
			this.label22.Text = "Blacklist Ext:";
			this.label22.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// txtExtBlacklist
			// 
			this.txtExtBlacklist.Location = new System.Drawing.Point(144, 56);
			this.txtExtBlacklist.Name = "txtExtBlacklist";
			this.txtExtBlacklist.TabIndex = 2;
			this.txtExtBlacklist.Text = ".eml";
			this.txtExtBlacklist.TextChanged += new System.EventHandler(this.txtExtBlacklist_TextChanged);
			// 
			// label23
			// 
			this.label23.Location = new System.Drawing.Point(24, 24);
			this.label23.Name = "label23";
			this.label23.Size = new System.Drawing.Size(112, 23);
			this.label23.TabIndex = 1;
			this.label23.Text = "Fraudulent Ext:";
			this.label23.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// txtExtSpoofed
			// 
			this.txtExtSpoofed.Location = new System.Drawing.Point(144, 24);
			this.txtExtSpoofed.Name = "txtExtSpoofed";
			this.txtExtSpoofed.TabIndex = 0;
			this.txtExtSpoofed.Text = ".eml";
			this.txtExtSpoofed.TextChanged += new System.EventHandler(this.txtExtSpoofed_TextChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.chkAutoSubmit);
			this.groupBox1.Controls.Add(this.label24);
			this.groupBox1.Controls.Add(this.txtSbjBlacklist);
			this.groupBox1.Controls.Add(this.label25);
			this.groupBox1.Controls.Add(this.txtSbjSpoofed);
			this.groupBox1.Controls.Add(this.label26);
			this.groupBox1.Controls.Add(this.txtSbjVerified);
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(392, 112);
			this.groupBox1.TabIndex = 95;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Subject Tags";
			// 
			// chkAutoSubmit
			// 
			this.chkAutoSubmit.Location = new System.Drawing.Point(256, 48);
			this.chkAutoSubmit.Name = "chkAutoSubmit";
			this.chkAutoSubmit.Size = new System.Drawing.Size(120, 24);
			this.chkAutoSubmit.TabIndex = 10;
			this.chkAutoSubmit.Text = "Message Report *";
			this.chkAutoSubmit.Visible = false;
			this.chkAutoSubmit.CheckedChanged += new System.EventHandler(this.chkLogging_CheckedChanged);
			// 
			// label24
			// 
			this.label24.Location = new System.Drawing.Point(24, 80);
			this.label24.Name = "label24";
			this.label24.Size = new System.Drawing.Size(112, 23);
			this.label24.TabIndex = 9;
			this.label24.Text = "Blacklist Tag:";
			this.label24.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// txtSbjBlacklist
			// 
			this.txtSbjBlacklist.Location = new System.Drawing.Point(144, 80);
			this.txtSbjBlacklist.Name = "txtSbjBlacklist";
			this.txtSbjBlacklist.TabIndex = 8;
			this.txtSbjBlacklist.Text = "";
			this.txtSbjBlacklist.TextChanged += new System.EventHandler(this.txtSbjBlacklist_TextChanged);
			// 
			// label25
			// 
			this.label25.Location = new System.Drawing.Point(24, 48);
			this.label25.Name = "label25";
			this.label25.Size = new System.Drawing.Size(112, 23);
			this.label25.TabIndex = 7;
			this.label25.Text = "Fraudulent Tag:";
			this.label25.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// txtSbjSpoofed
			// 
			this.txtSbjSpoofed.Location = new System.Drawing.Point(144, 48);
			this.txtSbjSpoofed.Name = "txtSbjSpoofed";
			this.txtSbjSpoofed.TabIndex = 6;
			this.txtSbjSpoofed.Text = "";
			this.txtSbjSpoofed.TextChanged += new System.EventHandler(this.txtSbjSpoofed_TextChanged);
			// 
			// label26
			// 
			this.label26.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.label26.Location = new System.Drawing.Point(24, 19);
			this.label26.Name = "label26";
			this.label26.Size = new System.Drawing.Size(112, 23);
			this.label26.TabIndex = 5;
			this.label26.Text = "Authenticated Tag:";
			this.label26.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// txtSbjVerified
			// 
			this.txtSbjVerified.Location = new System.Drawing.Point(144, 24);
			this.txtSbjVerified.Name = "txtSbjVerified";
			this.txtSbjVerified.TabIndex = 4;
			this.txtSbjVerified.Text = "";
			this.txtSbjVerified.TextChanged += new System.EventHandler(this.txtSbjVerified_TextChanged);
			// 
			// label19
			// 
			this.label19.Location = new System.Drawing.Point(416, 56);
			this.label19.Name = "label19";
			this.label19.Size = new System.Drawing.Size(48, 16);
			this.label19.TabIndex = 28;
			this.label19.Text = "Logging:";
			// 
			// chkLogging
			// 
			this.chkLogging.Location = new System.Drawing.Point(416, 72);
			this.chkLogging.Name = "chkLogging";
			this.chkLogging.Size = new System.Drawing.Size(240, 32);
			this.chkLogging.TabIndex = 27;
			this.chkLogging.Text = "(will create .log files in the install directory.)";
			this.chkLogging.CheckedChanged += new System.EventHandler(this.chkLogging_CheckedChanged);
			// 
			// btnBrowseSpoofSound
			// 
			this.btnBrowseSpoofSound.Location = new System.Drawing.Point(568, 16);
			this.btnBrowseSpoofSound.Name = "btnBrowseSpoofSound";
			this.btnBrowseSpoofSound.Size = new System.Drawing.Size(75, 32);
			this.btnBrowseSpoofSound.TabIndex = 26;
			this.btnBrowseSpoofSound.Text = "Browse";
			this.toolTip1.SetToolTip(this.btnBrowseSpoofSound, "Browse to the wav file to sound for fraudulent messages");
			this.btnBrowseSpoofSound.Click += new System.EventHandler(this.btnBrowseSpoofSound_Click);
			// 
			// txtSpoofSound
			// 
			this.txtSpoofSound.Location = new System.Drawing.Point(416, 24);
			this.txtSpoofSound.Name = "txtSpoofSound";
			this.txtSpoofSound.Size = new System.Drawing.Size(144, 20);
			this.txtSpoofSound.TabIndex = 25;
			this.txtSpoofSound.Text = "";
			this.txtSpoofSound.TextChanged += new System.EventHandler(this.txtSpoofSound_TextChanged);
			// 
			// label20
			// 
			this.label20.Location = new System.Drawing.Point(416, 8);
			this.label20.Name = "label20";
			this.label20.Size = new System.Drawing.Size(136, 16);
			this.label20.TabIndex = 24;
			this.label20.Text = "Sound for Fraudulent Mail:";
			// 
			// linkLabel1
			// 
			this.linkLabel1.Location = new System.Drawing.Point(568, 168);
			this.linkLabel1.Name = "linkLabel1";
			this.linkLabel1.Size = new System.Drawing.Size(64, 23);
			this.linkLabel1.TabIndex = 108;
			this.linkLabel1.TabStop = true;
			this.linkLabel1.Text = "Get a Key";
			this.toolTip1.SetToolTip(this.linkLabel1, "Click Here to get a Message Key for your Email Address");
			this.linkLabel1.VisitedLinkColor = System.Drawing.Color.Blue;
			this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
			// 
			// frmMain
			// 
			this.AccessibleDescription = "QuaveRo Control Center";
			this.AccessibleName = "QuaveRo";
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(664, 409);
			this.Controls.Add(this.panMain);
			this.Controls.Add(this.status);
			this.Controls.Add(this.panTop);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu1;
			this.Name = "frmMain";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "QuaveRo Control Center";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.frmMain_Closing);
			this.Load += new System.EventHandler(this.frmMain_Load);
			this.panTop.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.statusBarPanel1)).EndInit();
			this.panMain.ResumeLayout(false);
			this.tabMain.ResumeLayout(false);
			this.tabAccounts.ResumeLayout(false);
			this.panDetails.ResumeLayout(false);
			this.panAccounts.ResumeLayout(false);
			this.tabBlacklisted.ResumeLayout(false);
			this.tabSpoofs.ResumeLayout(false);
			this.tabLists.ResumeLayout(false);
			this.tabOptions.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		#region Application Start/Stop
		/// <summary>
		/// WinForms, and the EMMSGMessage COM component used below, need a single-threaded
		/// apartment on the UI thread.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// When another instance is reported, this one shows a notice and returns without
			// starting a message loop.
			if (Globals.CheckIsRunning())
			{
				MessageBox.Show("QuaveRo is already running.","Running",MessageBoxButtons.OK,MessageBoxIcon.Question);
				Application.Exit();
			}
			else
			{
				// Blocks on the message loop until Application.Exit is called from ExitQuaveRo.
				Application.Run(new frmMain());
			}
		}


		#endregion
		#region Event Handlers
		/// <summary>
		/// Keeps the window above other windows while the box is checked.
		/// </summary>
		private void chkAlwaysOnTop_CheckedChanged(object sender, System.EventArgs e)
		{
			// TopMost changes take effect at once, with no need to save.
			this.TopMost = chkAlwaysOnTop.Checked;
		}
		#endregion
		#region Registry/Settings
		/// <summary>
		/// Prepares the registry key tree and working folders. When the root key is missing, it
		/// treats the run as a first start: it creates every subkey, records the executable's
		/// folder as InstallDir, and creates the temp, spoof and blacklisted folders there. When
		/// the root exists, it only recreates a missing Accounts or Global subkey and leaves any
		/// existing values alone.
		/// </summary>
		public void LoadSetup()
		{
			//Make sure the registry is setup fine.
			RegistryKey sk = Registry.LocalMachine;
			// Returns null when the root key is absent, which is what marks a first start.
			if (sk.OpenSubKey("SOFTWARE\\QuaveRo") == null)
			{
				string strPath = Path.GetDirectoryName(Application.ExecutablePath);
				sk.CreateSubKey("SOFTWARE\\QuaveRo");
				sk.CreateSubKey("SOFTWARE\\QuaveRo\\Control Center");
				sk.CreateSubKey("SOFTWARE\\QuaveRo\\Control Center\\Global");
				sk.CreateSubKey("SOFTWARE\\QuaveRo\\Control Center\\Accounts");
				// Opened with write access because OpenSubKey without the second argument returns
				// a read-only key.
				RegistryKey sk2 = sk.OpenSubKey("SOFTWARE\\QuaveRo\\Control Center\\Global", true);
				// LoadMain later copies this value into Globals.InstallDir, and every folder and
				// file path in this form is built from it.
				sk2.SetValue("InstallDir",strPath);
				if (!Directory.Exists(strPath + "\\temp")) 
				{
					Directory.CreateDirectory(strPath + "\\temp");
				}
				if (!Directory.Exists(strPath + "\\spoof")) 
				{
					Directory.CreateDirectory(strPath + "\\spoof");
				}
				if (!Directory.Exists(strPath + "\\blacklisted")) 
				{
					Directory.CreateDirectory(strPath + "\\blacklisted");
				}
				sk2.Close();
				sk2 = null;
			}
			else
			{
				if (sk.OpenSubKey("SOFTWARE\\QuaveRo\\Control Center\\Accounts") == null)
				{
					sk.CreateSubKey("SOFTWARE\\QuaveRo\\Control Center\\Accounts");
				}
				if (sk.OpenSubKey("SOFTWARE\\QuaveRo\\Control Center\\Global") == null)
				{
					sk.CreateSubKey("SOFTWARE\\QuaveRo\\Control Center\\Global");
				}
			}
			sk.Close();
		}
		/// <summary>
		/// Rebuilds the account list and the set of running listeners from the Accounts subkeys,
		/// and is called after every account change and on every tab switch. Ports are gathered
		/// into four comma-terminated strings (plain and SSL, POP3 and SMTP) with duplicates
		/// removed. They are then split into the public port arrays, and one listener is started
		/// per port on every local interface.
		/// </summary>
		public void LoadAccounts() 
		{
			// Only the listeners started below keep listening, one per port.
			StopListeners();
			RegistryKey Parent = Registry.LocalMachine;
			RegistryKey Target = Parent.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts");
			RegistryKey Target2;
			int subkeycount = Target.SubKeyCount;
			int len;
			bool HasAccounts;
			lvUsers.Items.Clear();
			string csvSSLPOP3Port = "";
			string csvSSLSMTPPort = "";
			string csvPlainPOP3Port = "";
			string csvPlainSMTPPort = "";
			// With no account subkeys, nothing is gathered and no listener is started.
			if (subkeycount != 0) 
			{
				//We have subkeys
				//Load the Accounts
				string[] subkeys = Target.GetSubKeyNames();
				foreach(string keyname in subkeys ) 
				{
					// The item text and Tag both hold the subkey name, which AccountDetails and
					// the edit button use to reopen the account.
					lvUsers.Items.Add(keyname).Tag = keyname;
					Target2 = Parent.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts\" + keyname);
					if (Target2 != null) 
					{
						if (Target2.GetValue("POP3Port") != null)
						{
							// A port already collected under either plain or SSL is skipped, so
							// each port gets one listener. Trace for accounts with POP3 ports 110
							// plain, 110 plain and 995 SSL: "," does not contain ",110," so plain
							// becomes "110,"; then ",110," contains ",110," so the second is
							// skipped; then ",110," lacks ",995," so SSL becomes "995,". The first
							// account seen decides whether a shared port is plain or SSL.
							if (("," + csvPlainPOP3Port + csvSSLPOP3Port).IndexOf("," + Target2.GetValue("POP3Port").ToString() + ",") < 0)
							{
								// AddNewAccount stores the SSL flag as the integer 1 or 0, so its
								// string form is compared with "1"; a missing flag means plain.
								if (Target2.GetValue("POP3SSL") != null && Target2.GetValue("POP3SSL").ToString() == "1") 
								{
									csvSSLPOP3Port = csvSSLPOP3Port + Target2.GetValue("POP3Port").ToString() + ",";
								}
								else
								{
									csvPlainPOP3Port = csvPlainPOP3Port + Target2.GetValue("POP3Port").ToString() + ",";
								}
							}
						}
						if (Target2.GetValue("SMTPPort") != null)
						{
							// Same duplicate check as for POP3, run on the SMTP strings.
							if (("," + csvPlainSMTPPort + csvSSLSMTPPort).IndexOf("," + Target2.GetValue("SMTPPort").ToString() + ",") < 0)
							{
								if (Target2.GetValue("SMTPSSL") != null && Target2.GetValue("SMTPSSL").ToString() == "1") 
								{
									csvSSLSMTPPort = csvSSLSMTPPort + Target2.GetValue("SMTPPort").ToString() + ",";
								}
								else
								{
									csvPlainSMTPPort = csvPlainSMTPPort + Target2.GetValue("SMTPPort").ToString() + ",";
								}
							}
						}
						Target2.Close();
					}
				}
				HasAccounts = true;
			} 
			else 
			{
				HasAccounts = false;
			}
			// Depends on LoadMain having already set Globals.InstallDir, which is why frmMain_Load
			// calls LoadMain first.
			if (!Directory.Exists(Globals.InstallDir + "\\temp")) 
			{
				Directory.CreateDirectory(Globals.InstallDir + "\\temp");
			}
			if (!Directory.Exists(Globals.InstallDir + "\\spoof")) 
			{
				Directory.CreateDirectory(Globals.InstallDir + "\\spoof");
			}
			// Listeners start only when there is at least one account and Globals reports an
			// internet connection; otherwise the status bar explains what is missing.
			if (HasAccounts && Globals.IsConnectedToInternet())
			{
				tabMain.Enabled = true;
				status.Text = "Listening for connections...";
				// The counter i is reset before each of the four splitting loops, because it
				// indexes the array being filled.
				int i;
				i = 0;
				//Pick off the ports
				//Plain Ports First
				//Start Plain POP3
				if (csvPlainPOP3Port != "") 
				{
					// Drops the trailing comma before splitting: "110,995," becomes "110,995" and
					// splits into {"110","995"}, so the array gets no empty last element.
					csvPlainPOP3Port = csvPlainPOP3Port.Substring(0,csvPlainPOP3Port.Length - 1);
					this.POPPorts = new string[csvPlainPOP3Port.Split(',').Length];
					foreach(string s in csvPlainPOP3Port.Split(',')) 
					{
						this.POPPorts[i] = s;
						i = i + 1;
					}
				}
				i = 0;
				//Start SSL POP3
				if (csvSSLPOP3Port != "") 
				{
					csvSSLPOP3Port = csvSSLPOP3Port.Substring(0,csvSSLPOP3Port.Length - 1);
					this.S_POPPorts = new string[csvSSLPOP3Port.Split(',').Length];
					foreach(string s in csvSSLPOP3Port.Split(',')) 
					{
						this.S_POPPorts[i] = s;
						i = i + 1;
					}
				}
				i = 0;
				//Start Plain SMTP
				if (csvPlainSMTPPort != "") 
				{
					csvPlainSMTPPort = csvPlainSMTPPort.Substring(0,csvPlainSMTPPort.Length - 1);
					this.SMTPPorts = new string[csvPlainSMTPPort.Split(',').Length];
					foreach(string s in csvPlainSMTPPort.Split(',')) 
					{
						this.SMTPPorts[i] = s;
						i = i + 1;
					}
				}
				i = 0;
				//Start SSL SMTP
				if (csvSSLSMTPPort != "") 
				{
					csvSSLSMTPPort = csvSSLSMTPPort.Substring(0,csvSSLSMTPPort.Length - 1);
					this.S_SMTPPorts = new string[csvSSLSMTPPort.Split(',').Length];
					foreach(string s in csvSSLSMTPPort.Split(',')) 
					{
						this.S_SMTPPorts[i] = s;
						i = i + 1;
					}
				}
				// The port arrays were set to null by StopListeners at the top of this method, so
				// only ports collected in this call start listeners.
				if (this.POPPorts != null && this.POPPorts.Length > 0) 
				{
					this.pop3 = new POP3Listener[this.POPPorts.Length];
					for(len = 0; len < this.POPPorts.Length; len++ ) 
					{
						// IPAddress.Any binds the port on every local interface. Convert.ToInt32
						// throws on text that is not a number, which is why ValidateAccount checks
						// the port fields before an account is saved.
						this.pop3[len] = new POP3Listener(System.Net.IPAddress.Any, Convert.ToInt32(this.POPPorts[len]));
						this.pop3[len].Start();
					}
				}
				if (this.S_POPPorts != null && this.S_POPPorts.Length > 0) 
				{
					this.spop3 = new S_POP3Listener[this.S_POPPorts.Length];
					for(len = 0; len < this.S_POPPorts.Length; len++ ) 
					{
						this.spop3[len] = new S_POP3Listener(System.Net.IPAddress.Any, Convert.ToInt32(this.S_POPPorts[len]));
						this.spop3[len].Start();
					}
				}
				if (this.SMTPPorts != null && this.SMTPPorts.Length > 0) 
				{
					this.smtp = new SMTPListener[this.SMTPPorts.Length];
					for(len = 0; len < this.SMTPPorts.Length; len++ ) 
					{
						this.smtp[len] = new SMTPListener( System.Net.IPAddress.Any, Convert.ToInt32(this.SMTPPorts[len]));
						this.smtp[len].Start();
					}
				}
				if (this.S_SMTPPorts != null && this.S_SMTPPorts.Length > 0) 
				{
					this.ssmtp = new S_SMTPListener[this.S_SMTPPorts.Length];
					for(len = 0; len < this.S_SMTPPorts.Length; len++ ) 
					{
						this.ssmtp[len] = new S_SMTPListener(System.Net.IPAddress.Any, Convert.ToInt32(this.S_SMTPPorts[len]));
						this.ssmtp[len].Start();
					}
				}
			}
			else if (!HasAccounts)
			{
				// Opens the Accounts tab so the user lands where the first account can be added.
				this.tabMain.SelectedTab = tabAccounts;
				tabMain.Enabled = true;
				status.Text = "Please add an account";
			} 
			else if (!Globals.IsConnectedToInternet()) 
			{
				tabMain.Enabled = true;
				status.Text = "Please check your internet connection";
			}
			Target.Close();
			Parent.Close();
			// The welcome text and configuration link show only while the list is empty; after
			// that they are replaced by the Inform text.
			if (lvUsers.Items.Count == 0) 
			{
				this.lnkConfig.Visible = true;
				this.lblWelcome.Visible = true;
				this.lblInform.Visible = false;
			} 
			else 
			{
				this.lnkConfig.Visible = false;
				this.lblWelcome.Visible = false;
				this.lblInform.Visible = true;
			}
		}


		#endregion
		/// <summary>
		/// Handles the base message first, so the form behaves as usual, then reacts to two
		/// messages. A session-end query sets isShuttingDown, so the Closing event that follows
		/// exits instead of cancelling. Destruction of the window handle calls ExitQuaveRo.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			base.WndProc(ref m);
			if (m.Msg == WM_QUERYENDSESSION)
			{
				//Message only sent when windows is shutting down				
				this.isShuttingDown = true;
				base.WndProc(ref m);
			}
			else if(m.Msg == WM_DESTROY)
			{
				// ExitQuaveRo may already have run from frmMain_Closing; a second call finds the
				// port arrays null and stops nothing again.
				this.ExitQuaveRo();
			}
		}
		//Event handler for application load
		private void frmMain_Load(object sender, EventArgs e)
		{
			LoadSetup();
			LoadMain();
			LoadAccounts();
			LoadList();
			LoadStats();
			LoadLogs();
			// Makes White the list choice preselected for new black/white list entries.
			this.cboList.Text = "White";
			this.Visible = false;
			this.notifyIcon1.Visible = true;
			this.panDetails.Visible = false;
		}
		/// <summary>
		/// Lists files with the .log extension in the install folder and shows that folder in the
		/// logging checkbox caption. Each row's Tag holds the file size as text. The extension
		/// comparison is case-sensitive, so a file ending in ".LOG" is not listed.
		/// </summary>
		private void LoadLogs()
		{
			this.chkLogging.Text = "(This will create .log files in " + Globals.InstallDir + ")";
			DirectoryInfo info= new DirectoryInfo(Globals.InstallDir);
			lvLogs.Items.Clear();
			foreach(FileInfo f in info.GetFiles())
			{
				if(f.Extension==".log")
				{
					ListViewItem lvi;
					lvi = new ListViewItem(f.Name);
					lvi.Tag = f.Length.ToString();
					lvLogs.Items.Add(lvi);
				}
			}
		}
		#region Load Methods
		/// <summary>
		/// Copies the Global registry values into Globals and the option controls, one value at a
		/// time, skipping any value that is absent. Setting a text box or checkbox here raises its
		/// TextChanged or CheckedChanged handler, so the Save button becomes enabled whenever a
		/// loaded value differs from the control's default. Any exception, such as a missing Global
		/// key, ends loading silently and leaves the remaining settings at their control defaults.
		/// </summary>
		private void LoadMain() 
		{
			try 
			{
				RegistryKey Main = Registry.LocalMachine;
				RegistryKey GlobalSettings = Main.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Global");
				if (GlobalSettings.GetValue("Logging") != null) 
				{
					// Only the exact text "on" turns logging on; "off" or any other value turns it
					// off.
					if (GlobalSettings.GetValue("Logging").ToString() == "on") 
					{
						Globals.Logging = true;
					}
					else 
					{
						Globals.Logging = false;
					}
				}
				if (GlobalSettings.GetValue("InstallDir") != null) 
				{
					Globals.InstallDir = GlobalSettings.GetValue("InstallDir").ToString();
				}
				// Globals.Version gets a fixed prefix, with the stored version appended when one
				// exists.
				if (GlobalSettings.GetValue("Version") != null) 
				{
					Globals.Version = "ML Control Center " + GlobalSettings.GetValue("Version").ToString();
				}
				else
				{
					Globals.Version = "ML Control Center";
				}
				if (GlobalSettings.GetValue("VerTag") != null) 
				{
					this.txtSbjVerified.Text = GlobalSettings.GetValue("VerTag").ToString();
				}
				if (GlobalSettings.GetValue("SpoofTag") != null) 
				{
					this.txtSbjSpoofed.Text = GlobalSettings.GetValue("SpoofTag").ToString();
				}
				if (GlobalSettings.GetValue("SpoofSound") != null) 
				{
					this.txtSpoofSound.Text = GlobalSettings.GetValue("SpoofSound").ToString();
				}
				if (GlobalSettings.GetValue("BlkTag") != null) 
				{
					this.txtSbjBlacklist.Text = GlobalSettings.GetValue("BlkTag").ToString();
				}
				if (GlobalSettings.GetValue("SpoofExt") != null) 
				{
					this.txtExtSpoofed.Text = GlobalSettings.GetValue("SpoofExt").ToString();
				}
				if (GlobalSettings.GetValue("BlkExt") != null) 
				{
					this.txtExtBlacklist.Text = GlobalSettings.GetValue("BlkExt").ToString();
				}
				if (GlobalSettings.GetValue("Logging") != null) 
				{
					if (GlobalSettings.GetValue("Logging").ToString() == "on") 
					{
						this.chkLogging.Checked = true;
					}
					else 
					{
						this.chkLogging.Checked = false;
					}
				}
				if (GlobalSettings.GetValue("AutoSubmit") != null) 
				{
					// Uses the same "on" convention that btnSaveOptions_Click writes.
					Globals.AutoSubmit = GlobalSettings.GetValue("AutoSubmit").ToString() == "on";
					this.chkAutoSubmit.Checked = Globals.AutoSubmit;
				}
				// The update window opens at startup only when the Updates value equals 1 and a
				// connection is available.
				if (Globals.IsConnectedToInternet())
				{
					if (GlobalSettings.GetValue("Updates") != null) 
					{
						if (Convert.ToInt32(GlobalSettings.GetValue("Updates")) == 1)
						{
							frmUpdates f = new frmUpdates();
							f.Show();
						}
					}
				}
				GlobalSettings.Close();
				Main.Close();
			} 
			catch { }
		}
		#endregion
		#region Close/Exit Application
		/// <summary>
		/// Turns a user's close into hiding to the tray by cancelling the event. It exits for real
		/// only when WndProc has flagged a session end. The one-time tray notice appears while Msg1
		/// is missing or "0". Any exception on this path, for example a missing Global key, exits
		/// instead of hiding.
		/// </summary>
		private void frmMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				if (isShuttingDown == true)
				{
					ExitQuaveRo();
				}
				else
				{
					// You cancel the Closing event.
					e.Cancel = true; 
					// Hide your form.
					this.Visible = false; 
					// Show the systray icon
					this.notifyIcon1.Visible = true; 
					// Opened read-only, because this path only reads Msg1.
					RegistryKey Main = Registry.LocalMachine;
					RegistryKey GlobalSettings = Main.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Global");
					if (GlobalSettings.GetValue("Msg1") == null || GlobalSettings.GetValue("Msg1").ToString() == "0") 
					{
						frmSysTrayMsg f = new frmSysTrayMsg();
						f.Show();
					}
					GlobalSettings.Close();
					Main.Close();
				}
			}
			catch
			{
				ExitQuaveRo();
			}

		}
		/// <summary>
		/// Shuts the program down. The tray icon is hidden and disposed first, so it does not stay
		/// in the notification area. The finally block makes sure Application.Exit runs even when
		/// stopping a listener throws.
		/// </summary>
		public void ExitQuaveRo()
		{
			try
			{
				notifyIcon1.Visible = false;
				notifyIcon1.Dispose ();
				StopListeners();
			}
			finally
			{
				// Application.Exit raises Closing, which would hide the window and cancel the exit.
				this.Closing -= new System.ComponentModel.CancelEventHandler(this.frmMain_Closing);
				Application.Exit();
			}
		}
		/// <summary>
		/// Stops every listener that LoadAccounts started.
		/// </summary>
		private void StopListeners()
		{
			int i;
			if (this.POPPorts != null && this.POPPorts.Length > 0)
			{
				for(i = 0; i < this.POPPorts.Length; i++) 
				{
					this.pop3[i].Stop();
				}
			}
			if (this.S_POPPorts != null && this.S_POPPorts.Length > 0)
			{
				for(i = 0; i < this.S_POPPorts.Length; i++) 
				{
					this.spop3[i].Stop();
				}
			}
			if (this.SMTPPorts != null && this.SMTPPorts.Length > 0)
			{
				for(i = 0; i < this.SMTPPorts.Length; i++) 
				{
					this.smtp[i].Stop();
				}
			}
			if (this.S_SMTPPorts != null && this.S_SMTPPorts.Length > 0)
			{
				for(i = 0; i < this.S_SMTPPorts.Length; i++) 
				{
					this.ssmtp[i].Stop();
				}
			}
			this.POPPorts = null;
			this.S_POPPorts = null;
			this.SMTPPorts = null;
			this.S_SMTPPorts = null;
		}
		#endregion
		#region Form methods
		/// <summary>
		/// Removes the account named by the focused row after a confirmation. It first reads the
		/// stored key and email, because the subkey is deleted next. The whole subkey tree is
		/// deleted, and LoadAccounts then restarts the listeners without that account's ports. A
		/// second confirmation opens the removal web page with the email and key in its query
		/// string.
		/// </summary>
		private void btnRemoveAccount_Click(object sender, System.EventArgs e)
		{
			if (lvUsers.SelectedItems.Count > 0) 
			{
				string email = lvUsers.FocusedItem.SubItems[0].Text;
				string strEmail = "";
				string strKey = "";
				if (MessageBox.Show("Are you sure you want to remove " + email + "?", "Remove User Account", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) 
				{
					RegistryKey Parent;
					RegistryKey Target;
					Parent = Registry.LocalMachine;
					Target = Parent.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts\" + email, true);
					// Every '+' in the key is replaced with '_' before the key goes into the web
					// query string.
					strKey = Target.GetValue("MLKey").ToString().Replace("+","_");
					strEmail = Target.GetValue("Email").ToString();
					Target.Close();
					Target = Parent.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts", true);
					Target.DeleteSubKeyTree(email);
					Target.Close();
					Parent.Close();
					Target = null;
					Parent = null;

					// Reloading before the second prompt takes the account off the list and out of
					// the listeners even if the web removal is declined.
					LoadAccounts();
					// Lets the list repaint before the second modal dialog appears.
					Application.DoEvents();
					if (MessageBox.Show("Would you like to remove " +  email + " from the QuaveRo Network?" +
						"\n\nIf you continue you will need to re-register this address and obtain a new key to have it protected.\n\nAre you sure you want to do this?", "Remove User Account", 
						MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
					{
						// Any failure to launch the browser is ignored; the cursor is reset either
						// way.
						Cursor.Current = Cursors.WaitCursor;
						try 
						{
							System.Diagnostics.Process.Start(@"http://www.vendor.example/register/remove.aspx?e="+ strEmail + "&k=" + strKey);
						}
						catch
						{
						}
						Cursor.Current = Cursors.Default;
					}
				}
			}
			else
			{
				MessageBox.Show("Please select an address from the list to delete", "Non Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}
		/// <summary>
		/// Fills the detail panel from the account's registry values. Only values that exist are
		/// copied, so a missing value leaves whatever the control already held. The order matters:
		/// setting txtEmail fires txtEmail_TextChanged, which overwrites the user name and both
		/// server boxes. Setting an SSL checkbox fires its handler, which overwrites the port box.
		/// The stored server, port and user name values are read afterwards, so they win.
		/// </summary>
		private void AccountDetails(string email) 
		{
			panDetails.Visible = true;
			panAccounts.Visible = false;
			RegistryKey Parent = Registry.LocalMachine;
			RegistryKey Target = Parent.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts\" + email);
			if (Target.GetValue("Email") != null) 
			{
				this.txtEmail.Text = Target.GetValue("Email").ToString();
			}
			if (Target.GetValue("SMTP") != null) 
			{
				this.txtSMTP.Text = Target.GetValue("SMTP").ToString();
			}
			if (Target.GetValue("SMTPSSL") != null) 
			{
				// The flag was stored as the integer 1 or 0, which Convert.ToBoolean turns into
				// true or false.
				this.chkSMTPSSL.Checked = Convert.ToBoolean(Target.GetValue("SMTPSSL"));
			}
			if (Target.GetValue("SMTPPort") != null) 
			{
				this.txtSMTPPort.Text = Target.GetValue("SMTPPort").ToString();
			}
			if (Target.GetValue("POP3") != null) 
			{
				this.txtPOP3.Text = Target.GetValue("POP3").ToString();
			}
			if (Target.GetValue("POP3SSL") != null) 
			{
				this.chkPOP3SSL.Checked = Convert.ToBoolean(Target.GetValue("POP3SSL"));
			}
			if (Target.GetValue("POP3Port") != null) 
			{
				this.txtPOP3Port.Text = Target.GetValue("POP3Port").ToString();
			}
			if (Target.GetValue("Password") != null) 
			{
				// The password is kept encrypted in the registry and shown decrypted through
				// Globals.DecryptPassword.
				this.txtPassword.Text = Globals.DecryptPassword(Target.GetValue("Password").ToString());
			}
			if (Target.GetValue("UserName") != null) 
			{
				this.txtUsername.Text = Target.GetValue("UserName").ToString();
			}
			if (Target.GetValue("YourName") != null) 
			{
				this.txtYourName.Text = Target.GetValue("YourName").ToString();
			}
			if (Target.GetValue("MLKey") != null) 
			{
				this.txtMLKey.Text = Target.GetValue("MLKey").ToString();
				// Checks the key and may open a key dialog while the panel is being filled.
				LoadKeyDetails(Target.GetValue("MLKey").ToString(),Target.GetValue("Email").ToString());
			}
			if (Target.GetValue("SpoofAction") != null) 
			{
				this.cboSpoofAction.Text = Target.GetValue("SpoofAction").ToString();
			}
			if (Target.GetValue("BlacklistAction") != null) 
			{
				this.cboBlacklistedAction.Text = Target.GetValue("BlacklistAction").ToString();
			}
			panDetails.Visible = true;
			panAccounts.Visible = false;
			Target.Close();
			Parent.Close();
		}
		/// <summary>
		/// Decrypts the account key with Globals.Decrypt and expects text of the form
		/// email|subscription|expiration. Exactly three parts fill the subscription and expiration
		/// labels; "Lifetime" shows "Never". Any other subscription whose expiration is before
		/// today turns the date red and opens frmKey with Key 0 for "Trial" or 1 otherwise. Empty
		/// text or a wrong part count sets err, which shows the alert icon and frmKey with Key 10.
		/// An exception only hides the labels, and err stays false.
		/// </summary>
		private void LoadKeyDetails(string key, string strEmail) 
		{
			string strData = "";
			bool err = false;
			try
			{
				strData = Globals.Decrypt(key, "KEY_PASSPHRASE_PLACEHOLDER", "KEY_SALT_PLACEHOLDER", "MD5", 2, "IV_PLACEHOLDER16", 256);
				if (strData != "") 
				{
					// For example, "x|Lifetime|y" splits into three parts and sets the expiration
					// label to "Never"; "x|Trial" has two parts and sets err.
					string[] strValues = strData.Split("|".ToCharArray());
					string email = "";
					string subscription = "";
					string expiration = "";
					if (strValues.Length == 3)
					{
						for(int i = 0; i < 3; i++) 
						{
							if (i == 0) 
							{
								email = strValues[i];
							}
							else if (i == 1) 
							{
								subscription = strValues[i];
							}
							else if (i == 2) 
							{
								expiration = strValues[i];
							}
						}
						lblExp.Visible = true;
						lblSub.Visible = true;
						lblExpiration.Visible = true;
						lblSubscription.Visible = true;
						lblSubscription.Text = subscription;
						if (subscription != "Lifetime") 
						{	
							lblExpiration.Text = expiration;
							// Today is formatted as MM/dd/yyyy and parsed back, so the time of day
							// is removed. A key that expires today is therefore not treated as
							// expired.
							if (Convert.ToDateTime(expiration) < Convert.ToDateTime(string.Format("{0:MM/dd/yyyy}",DateTime.Now))) 
							{
								lblExpiration.ForeColor = Color.FromArgb(192,64,0);
								frmKey f = new frmKey();
								f.Email = email;
								if (subscription == "Trial")
								{
									f.Key = 0;
								}
								else
								{
									f.Key = 1;
								}
								f.Show();
							}
						}
						else if (subscription == "Lifetime")
						{
							lblExpiration.Text = "Never";
						}
					}
					else
					{
						err = true;
					}
				}
				else
				{
					err = true;
				}
			}
			catch
			{
				lblExp.Visible = false;
				lblSub.Visible = false;
				lblExpiration.Visible = false;
				lblSubscription.Visible = false;
			}
			if (err)
			{
				picAlert.Visible = true;
				frmKey f = new frmKey();
				f.Email = strEmail;
				f.Key = 10;
				f.Show();
			}
			else 
			{
				picAlert.Visible = false;
			}
		}
		/// <summary>
		/// Opens the focused row using its Tag, which holds the registry subkey name.
		/// </summary>
		private void btnChangeAccount_Click(object sender, System.EventArgs e)
		{	
			if (lvUsers.SelectedItems.Count > 0) 
			{
				if (lvUsers.FocusedItem.Tag != null) 
				{
					AccountDetails(lvUsers.FocusedItem.Tag.ToString());
				}
			}
			else
			{
				MessageBox.Show("Please select an address from the list to edit", "Non Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}
		/// <summary>
		/// Clears the text fields and sets both actions to Hold for a new account. Port boxes and
		/// SSL checkboxes keep their current values.
		/// </summary>
		private void btnAddAccount_Click(object sender, System.EventArgs e)
		{
			txtSMTP.Text = "";
			txtPOP3.Text = "";
			txtUsername.Text = "";
			txtPassword.Text = "";
			txtEmail.Text = "";
			txtYourName.Text = "";
			txtMLKey.Text = "";
			cboSpoofAction.Text = "Hold";
			cboBlacklistedAction.Text = "Hold";
			panDetails.Visible = true;
			panAccounts.Visible = false;
			txtYourName.Focus();
		}
		/// <summary>
		/// Checks the detail fields in a fixed order and stops at the first failure. For each
		/// failure it writes a message to lblValidate and moves focus. The key is checked through
		/// Globals.CheckExpired, where a result above -1 means a failure: 0 reports an expired
		/// trial, 1 an expired key, and any other value an invalid key. When all checks pass, the
		/// SMTP host must resolve to an address through Globals.GetIPAddress. The alert icon
		/// follows the result.
		/// </summary>
		private bool ValidateAccount() 
		{
			bool isvalid = false;
			if (txtYourName.Text == "")
			{
				isvalid = false;
				lblValidate.Text = "Please enter a value for Your Name";
				txtYourName.Focus();
			}
			else if (txtEmail.Text == "" || txtEmail.Text.IndexOf("@") < 0)
			{
				isvalid = false;
				lblValidate.Text = "Please enter your email address";
				txtEmail.Focus();
			}
			else if (txtPOP3.Text == "")
			{
				isvalid = false;
				lblValidate.Text = "Please enter the POP3 Server for " + txtEmail.Text;
				txtPOP3.Focus();
			}
			else if (!Globals.IsNumeric(txtPOP3Port.Text.Trim()))
			{
				isvalid = false;
				lblValidate.Text = "Please enter a valid port for the POP3 Server " + txtPOP3.Text;
				txtPOP3.Focus();
			}
			else if (txtSMTP.Text == "")
			{
				isvalid = false;
				lblValidate.Text = "Please enter the SMTP Server for " + txtEmail.Text;
				txtSMTP.Focus();
			}
			else if (!Globals.IsNumeric(txtSMTPPort.Text.Trim()))
			{
				isvalid = false;
				lblValidate.Text = "Please enter a valid port for the SMTP Server " + txtSMTP.Text;
				txtSMTP.Focus();
			}
			else if (txtUsername.Text == "")
			{
				isvalid = false;
				lblValidate.Text = "Please enter the user name for " + txtEmail.Text;
				txtUsername.Focus();
			}
			else if (txtPassword.Text == "")
			{
				isvalid = false;
				lblValidate.Text = "Please enter the password for " + txtUsername.Text;
				txtPassword.Focus();
			}
			else if (txtMLKey.Text == "")
			{
				int DaysLeft = Globals.CheckExpired(txtMLKey.Text, txtEmail.Text);
				if (DaysLeft > -1) 
				{
					isvalid = false;
					if (DaysLeft == 0) 
					{
						lblValidate.Text = "Your trial has expired for " + txtEmail.Text;
					}
					else if (DaysLeft == 1) 
					{
						lblValidate.Text = "Your QuaveRo key has expired for " + txtEmail.Text;
					}
					else
					{
						lblValidate.Text = "Please enter a valid QuaveRo key for " + txtEmail.Text;
					}
					txtMLKey.Focus();
				}
			}
			else if (Globals.CheckExpired(txtMLKey.Text, txtEmail.Text) > -1)
			{
				int DaysLeft = Globals.CheckExpired(txtMLKey.Text, txtEmail.Text);
				if (DaysLeft > -1) 
				{
					isvalid = false;
					if (DaysLeft == 0) 
					{
						lblValidate.Text = "Your trial has expired for " + txtEmail.Text;
					}
					else if (DaysLeft == 1) 
					{
						lblValidate.Text = "Your QuaveRo key has expired for " + txtEmail.Text;
					}
					else
					{
						lblValidate.Text = "Please enter a valid QuaveRo key for " + txtEmail.Text;
					}
					txtMLKey.Focus();
				}
			}
			else if (!isvalid)
			{
				// Reached only after every earlier field check has passed; an empty result means
				// the host could not be resolved.
				string IPAdd = Globals.GetIPAddress(this.txtSMTP.Text.Trim());
				if (IPAdd == "") 
				{
					isvalid = false;
					lblValidate.Text = "Could not resolve the outgoing mail server " + txtSMTP.Text.Trim();
					txtSMTP.Focus();
				}
				else
				{
					isvalid = true;
					lblValidate.Text = "Account Saved Successfully";
				}
			}
			if (!isvalid)
			{
				picAlert.Visible = true;
			}
			else
			{
				picAlert.Visible = false;
			}
			return isvalid;
		}

		/// <summary>
		/// Goes back to the account list and clears any validation message.
		/// </summary>
		private void btnCancelAccount_Click(object sender, System.EventArgs e)
		{
			tabMain.SelectedTab = tabAccounts;
			lblValidate.Text = "";
			panAccounts.Visible = true;
			panDetails.Visible = false;
		}
		/// <summary>
		/// Reads the black/white list from mllist.ini in the install folder. A line is used only if
		/// it is not empty, does not start with '#', and has a tab or space after its first
		/// character. The address is the text before the first tab, or before the first space when
		/// there is no tab. The rest is lower-cased as the list name: "host\tWhite" becomes
		/// {"host","white"}. Errors are swallowed and logged only when logging is on.
		/// </summary>
		public void LoadList() 
		{	
			string addy = "";
			string lst = "";
			string strLine = null;
			try
			{
				string filename =  Globals.InstallDir + "\\mllist.ini";
				lvList.Items.Clear();
				if (File.Exists(filename))
				{
					FileStream fs = new FileStream(filename,FileMode.Open,FileAccess.Read,FileShare.Read);
					StreamReader r = new StreamReader(fs);
					while (( strLine = r.ReadLine()) != null)
					{
						if (strLine != "" && strLine.Substring(0,1) != "#" && (strLine.IndexOf("\t") > 0 || strLine.IndexOf(" ") > 0))
						{
							if (strLine.IndexOf("\t") > 0) 
							{
								addy = strLine.Substring(0, strLine.IndexOf("\t")).Trim();
								lst =  strLine.Substring(strLine.IndexOf("\t") + 1).ToLower().Trim();
							}
							else
							{
								addy = strLine.Substring(0, strLine.IndexOf(" ")).Trim();
								lst =  strLine.Substring(strLine.IndexOf(" ") + 1).ToLower().Trim();
							}
							string[] itemArray = {addy,lst};
							lvList.Items.Add(new ListViewItem(itemArray));
						}
					}
					fs.Close();
					r.Close();
				}
			}
			catch (Exception e) 
			{
				if (Globals.Logging) 
				{
					Globals.WriteLog("MLERROR: Loading List: " + e.Message);
				}
			}
		}
		/// <summary>
		/// Rewrites mllist.ini completely from the list view: a '#' header line, then one
		/// address-tab-list line per row. Each WriteLine also gets an extra "\r", so every entry
		/// ends in "\r\r\n". StreamReader.ReadLine reads that as the entry followed by an empty
		/// line, and LoadList skips empty lines. Returns false when any exception occurs.
		/// </summary>
		public bool SaveList() 
		{
			bool success = false;
			try
			{
				string filename =  Globals.InstallDir + "\\mllist.ini";
				if (File.Exists(filename)) 
				{
					// The file is deleted first, so rows removed from the view do not survive in
					// the rewritten file.
					File.Delete(filename);
				}
				FileStream fs = new FileStream(filename,FileMode.OpenOrCreate,FileAccess.Write,FileShare.Write);
				StreamWriter s = new StreamWriter(fs);
				s.AutoFlush = true;
				s.BaseStream.Seek(0,SeekOrigin.End);
				// The header starts with '#', so LoadList ignores it.
				s.WriteLine("#List File Created " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "\r");
				foreach(ListViewItem li in lvList.Items)
				{
					s.WriteLine(li.SubItems[0].Text + "\t" + li.SubItems[1].Text + "\r");
				}
				s.Close();
				fs.Close();
				success = true;
			}
			catch (Exception) 
			{
				success = false;
			}
			return success;
		}
		#endregion

		/// <summary>
		/// Saves only after ValidateAccount passes. DoEvents repaints the "Saving Account..."
		/// message before the save starts.
		/// </summary>
		private void btnApplyAccount_Click(object sender, System.EventArgs e)
		{
			if (ValidateAccount() == true)
			{
				lblValidate.Text = "Saving Account...";
				Application.DoEvents();
				AddNewAccount();
			}
		}
		/// <summary>
		/// Writes the detail fields into the account subkey named by the trimmed email, creating it
		/// when needed. Because the email is the key name, changing the email while editing creates
		/// a second account and keeps the old one. SSL flags are stored as integers, ports as
		/// strings, and the password through Globals.EncryptPassword. SpoofCount is set to "0" only
		/// when absent, so an existing count is kept. The key check and LoadAccounts then run, so
		/// new ports start listening at once.
		/// </summary>
		private void AddNewAccount() 
		{
			Globals.GetVersion(txtEmail.Text.Trim(), txtMLKey.Text.Trim());
			RegistryKey Parent = Registry.LocalMachine;
			// The second argument asks for write access; a null result means the account does not
			// exist yet.
			RegistryKey Target = Parent.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts\" + txtEmail.Text.Trim(), true);
			if (Target == null) 
			{
				Parent.CreateSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts\" + txtEmail.Text.Trim());
				Target = Parent.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts\" + txtEmail.Text.Trim(), true);
			}
			Target.SetValue("SMTP", txtSMTP.Text.Trim());
			Target.SetValue("SMTPPort", txtSMTPPort.Text.Trim());
			if (chkSMTPSSL.Checked) 
			{
				// The integer is stored as a number, which LoadAccounts reads back and compares as
				// the text "1".
				Target.SetValue("SMTPSSL", 1);
			}
			else
			{
				Target.SetValue("SMTPSSL", 0);
			}
			Target.SetValue("POP3", txtPOP3.Text.Trim());
			Target.SetValue("POP3Port", txtPOP3Port.Text.Trim());
			if (chkPOP3SSL.Checked) 
			{
				Target.SetValue("POP3SSL", 1);
			}
			else
			{
				Target.SetValue("POP3SSL", 0);
			}
			Target.SetValue("UserName", txtUsername.Text.Trim());
			Target.SetValue("Password", Globals.EncryptPassword(txtPassword.Text.Trim()));
			Target.SetValue("Email", txtEmail.Text.Trim());
			Target.SetValue("YourName", txtYourName.Text.Trim());
			Target.SetValue("MLKey", txtMLKey.Text.Trim());
			Target.SetValue("SpoofAction", cboSpoofAction.Text);
			Target.SetValue("BlacklistAction",cboBlacklistedAction.Text);
			if (Target.GetValue("SpoofCount") == null)
			{
				Target.SetValue("SpoofCount", "0");
			}
			Target.Close();
			Parent.Close();
			
			LoadKeyDetails(txtMLKey.Text.Trim(), txtEmail.Text.Trim());
			LoadAccounts();
			lblValidate.Text = "Account Saved";
		}

		/// <summary>
		/// Loads the selected tab's content. It then always calls LoadAccounts and LoadStats, so
		/// every tab switch stops and restarts all listeners and refreshes the totals.
		/// </summary>
		private void tabMain_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (tabMain.SelectedTab == tabSpoofs) 
			{
				LoadSpoofedMessages();
			}
			else if (tabMain.SelectedTab == tabBlacklisted) 
			{
				LoadBlackListedMessages();
			}
			else if (tabMain.SelectedTab == tabOptions) 
			{
				LoadLogs();
			}
			LoadAccounts();
			LoadStats();
		}

		/// <summary>
		/// Lists every file in the blacklisted folder, creating the folder when missing. One
		/// EMMSGMessage object is reused: each file is loaded, and a status of 0 adds a row with
		/// From, Date and Subject. The row's Tag holds the file name, which the view and delete
		/// handlers use to find the file. Files that fail to load are left out. _Clear resets the
		/// object before the next file.
		/// </summary>
		public void LoadBlackListedMessages() 
		{
			string tmpPath = Globals.InstallDir + "\\blacklisted";
			if (!Directory.Exists(tmpPath)) 
			{
				Directory.CreateDirectory(tmpPath);
			}
			EMMSGMessage m = new EMMSGMessageClass();
			m.LicenseKey = "EMMESSAGE_LICENSE_KEY_PLACEHOLDER";
			DirectoryInfo d = new DirectoryInfo(tmpPath);
			FileInfo[] smsg = d.GetFiles();
			lvBlacklisted.Items.Clear();
			for (int i = 0; i < smsg.Length; i++)
			{
				int pStatus = m.LoadMessage(tmpPath + "\\" + smsg[i].Name, 0, 0, 0);
				if (pStatus == 0)
				{
					ListViewItem lvi;
					lvi = new ListViewItem(m.FromAddr);
					lvi.Tag = smsg[i].Name;
					lvi.SubItems.Add(m.Date);
					lvi.SubItems.Add(m.Subject);
					lvBlacklisted.Items.Add(lvi);
				}
				m._Clear();
			}
			m = null;
		}
		/// <summary>
		/// Same as LoadBlackListedMessages, but reads the spoof folder and fills the fraudulent
		/// messages list.
		/// </summary>
		public void LoadSpoofedMessages() 
		{
			string tmpPath = Globals.InstallDir + "\\spoof";
			if (!Directory.Exists(tmpPath)) 
			{
				Directory.CreateDirectory(tmpPath);
			}
			EMMSGMessage m = new EMMSGMessageClass();
			m.LicenseKey = "EMMESSAGE_LICENSE_KEY_PLACEHOLDER";
			DirectoryInfo d = new DirectoryInfo(tmpPath);
			FileInfo[] smsg = d.GetFiles();
			lvMessages.Items.Clear();
			for (int i = 0; i < smsg.Length; i++)
			{
				int pStatus = m.LoadMessage(tmpPath + "\\" + smsg[i].Name, 0, 0, 0);
				if (pStatus == 0)
				{
					ListViewItem lvi;
					lvi = new ListViewItem(m.FromAddr);
					lvi.Tag = smsg[i].Name;
					lvi.SubItems.Add(m.Date);
					lvi.SubItems.Add(m.Subject);
					lvMessages.Items.Add(lvi);
				}
				m._Clear();
			}
			m = null;
		}

		/// <summary>
		/// Opens the focused fraudulent message in the component's viewer with DoViewDlg, passing
		/// the row's From text. Nothing happens when the file is gone or fails to load.
		/// </summary>
		private void lvMessages_DoubleClick(object sender, System.EventArgs e)
		{
			if (lvMessages.SelectedItems.Count > 0) 
			{
				string strPath = Globals.InstallDir + "\\spoof";
				EMMSGMessage m = new EMMSGMessageClass();
				m.LicenseKey = "EMMESSAGE_LICENSE_KEY_PLACEHOLDER";
				if (File.Exists(strPath + "\\" +  lvMessages.FocusedItem.Tag)) 
				{
					int pStatus = m.LoadMessage(strPath + "\\" +  lvMessages.FocusedItem.Tag, 0, 0, 0);
					if (pStatus == 0)
					{
						m.DoViewDlg(0, lvMessages.FocusedItem.Text, 0);
					}
					m._Clear();
					m = null;
				}
			}
		}
		/// <summary>
		/// Same as lvMessages_DoubleClick, but for the blacklisted folder and list.
		/// </summary>
		private void lvBlacklisted_DoubleClick(object sender, System.EventArgs e)
		{
			if (lvBlacklisted.SelectedItems.Count > 0) 
			{
				string strPath = Globals.InstallDir + "\\blacklisted";
				EMMSGMessage m = new EMMSGMessageClass();
				m.LicenseKey = "EMMESSAGE_LICENSE_KEY_PLACEHOLDER";
				if (File.Exists(strPath + "\\" +  lvBlacklisted.FocusedItem.Tag)) 
				{
					int pStatus = m.LoadMessage(strPath + "\\" +  lvBlacklisted.FocusedItem.Tag, 0, 0, 0);
					if (pStatus == 0)
					{
						m.DoViewDlg(0, lvBlacklisted.FocusedItem.Text, 0);
					}
					m._Clear();
					m = null;
				}
			}
		}

		/// <summary>
		/// Deletes the files of all checked fraudulent rows after confirming the count, and removes
		/// each row whose file was deleted. A failed delete only raises the error count reported at
		/// the end. A row whose file no longer exists stays in the list and is not counted.
		/// </summary>
		private void btnDeleteSpoofed_Click(object sender, System.EventArgs e)
		{
			if (lvMessages.CheckedItems.Count > 0) 
			{
				if (MessageBox.Show("This will permanently delete " + lvMessages.CheckedItems.Count.ToString() + " fraudulent messages from your QuaveRo Control Center." +
										"\nAre you sure you want to do this?", "Delete Messages",
					MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) 
				{
					int Errors = 0;
					string tmpPath = Globals.InstallDir + "\\spoof";
					foreach (ListViewItem lvi in lvMessages.CheckedItems)
					{
						if (lvi.Checked) 
						{
							if (File.Exists(tmpPath + "\\" + lvi.Tag)) 
							{
								try 
								{
									File.Delete(tmpPath + "\\" + lvi.Tag);
									lvMessages.Items.Remove(lvi);
								} 
								catch 
								{
									Errors = Errors + 1;
								}
							}
						}
					}
					if (Errors > 0)
					{
						MessageBox.Show("QuaveRo was unable to delete " + Errors.ToString() + " fraudulent messages due to access rights.", 
							"Failed to delete", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
				}
			}
			else
			{
				MessageBox.Show("Please select fraudulent messages to be deleted.", "Non Selected",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}
		/// <summary>
		/// Same as btnDeleteSpoofed_Click, for the blacklisted folder and list.
		/// </summary>
		private void btnDeleteBlackListed_Click(object sender, System.EventArgs e)
		{
			if (lvBlacklisted.CheckedItems.Count > 0) 
			{
				if (MessageBox.Show("This will permanently delete " + lvBlacklisted.CheckedItems.Count.ToString() + " blacklisted messages from your QuaveRo Control Center."+
										"\nAre you sure you want to do this?", "Delete Messages",
					MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) 
				{
					int Errors = 0;
					string tmpPath = Globals.InstallDir + "\\blacklisted";
					foreach (ListViewItem lvi in lvBlacklisted.CheckedItems)
					{
						if (lvi.Checked) 
						{
							if (File.Exists(tmpPath + "\\" + lvi.Tag)) 
							{
								try 
								{
									File.Delete(tmpPath + "\\" + lvi.Tag);
									lvBlacklisted.Items.Remove(lvi);
								} 
								catch 
								{
									Errors = Errors + 1;
								}
							}
						}
					}
					if (Errors > 0)
					{
						MessageBox.Show("QuaveRo was unable to delete " + Errors.ToString() + " blacklisted messages due to access rights.", 
							"Failed to delete", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
				}
			}
			else
			{
				MessageBox.Show("Please select blacklisted messages to be deleted.", "Non Selected",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		/// <summary>
		/// Adds the trimmed address with the chosen list name and rewrites the file at once. An
		/// address already listed is added again as another row.
		/// </summary>
		private void btnAddList_Click(object sender, System.EventArgs e)
		{
			if (this.txtAddress.Text.Trim() == "") 
			{
				MessageBox.Show("Enter an address to list.", "Address Missing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				this.txtAddress.Focus();
			}
			else
			{
				ListViewItem lvi = new ListViewItem(this.txtAddress.Text.Trim());
				lvi.SubItems.Add(this.cboList.Text);
				this.lvList.Items.Add(lvi);
				SaveList();
			}
		}

		/// <summary>
		/// Removes the first selected row and rewrites the file; with no selection nothing happens.
		/// </summary>
		private void btnRemoveList_Click(object sender, System.EventArgs e)
		{
			if (this.lvList.SelectedItems.Count > 0) 
			{
				this.lvList.Items.Remove(this.lvList.SelectedItems[0]);
				SaveList();
			}
		}

		/// <summary>
		/// Same as the Edit button, but triggered by double-clicking an account row.
		/// </summary>
		private void lvUsers_DoubleClick(object sender, System.EventArgs e)
		{
			if (lvUsers.SelectedItems.Count > 0) 
			{
				if (lvUsers.FocusedItem.Tag != null) 
				{
					AccountDetails(lvUsers.FocusedItem.Tag.ToString());
				}
			} 
		}

		private void menuItem7_Click(object sender, System.EventArgs e)
		{
			frmAbout a = new frmAbout();
			a.Show();
		}

		private void menuItem6_Click(object sender, System.EventArgs e)
		{
			frmUpdates f = new frmUpdates();
			f.Show();
		}

		/// <summary>
		/// Exits through ExitQuaveRo directly when the Global value Msg2 is set to something other
		/// than "0". While Msg2 is missing or "0", it shows frmSysTrayExitMsg with this form
		/// instead. The tray Exit item uses this handler too.
		/// </summary>
		private void menuItem3_Click(object sender, System.EventArgs e)
		{
			RegistryKey Main = Registry.LocalMachine;
			RegistryKey GlobalSettings = Main.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Global");
			if (GlobalSettings.GetValue("Msg2") == null || GlobalSettings.GetValue("Msg2").ToString() == "0") 
			{
				frmSysTrayExitMsg f = new frmSysTrayExitMsg(this);
				f.Show();
			}
			else
			{
				ExitQuaveRo();
			}
			GlobalSettings.Close();
			Main.Close();
		}

		/// <summary>
		/// Opens the file with its associated program, only when it exists in the install folder.
		/// </summary>
		private void menuItem5_Click(object sender, System.EventArgs e)
		{
			if(File.Exists(Globals.InstallDir + "\\README.txt"))
			{
				Process.Start(Globals.InstallDir + "\\README.txt");
			}
		}

		private void menuItem8_Click(object sender, System.EventArgs e)
		{
			if (File.Exists(Globals.InstallDir + "\\QuaveRo Help.chm"))
			{
				Process.Start(Globals.InstallDir + "\\QuaveRo Help.chm");
			}
		}

		/// <summary>
		/// Opens the web page only when Globals reports a connection; otherwise it asks the user to
		/// check the connection.
		/// </summary>
		private void menuItem16_Click(object sender, System.EventArgs e)
		{
			if (Globals.IsConnectedToInternet()) 
			{
				Process.Start(@"http://www.vendor.example/Register/lostkey.aspx");
			}
			else
			{
				MessageBox.Show("Please check your internet connection","Not Connected", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		private void menuItem21_Click(object sender, System.EventArgs e)
		{
			if (Globals.IsConnectedToInternet()) 
			{
				Process.Start(@"http://www.vendor.example/register/controlcenter2.aspx");
			}
			else
			{
				MessageBox.Show("Please check your internet connection","Not Connected", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		private void menuItem14_Click(object sender, System.EventArgs e)
		{
			if (Globals.IsConnectedToInternet()) 
			{
				Process.Start(@"http://www.vendor.example");
			}
			else
			{
				MessageBox.Show("Please check your internet connection","Not Connected", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		private void menuItem15_Click(object sender, System.EventArgs e)
		{
			if (Globals.IsConnectedToInternet()) 
			{
				Process.Start(@"http://www.vendor.example/support");
			}
			else
			{
				MessageBox.Show("Please check your internet connection","Not Connected", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		private void menuItem11_Click(object sender, System.EventArgs e)
		{
			if (File.Exists(Globals.InstallDir + "\\LICENSE.txt")) 
			{
				Process.Start(Globals.InstallDir + "\\LICENSE.txt");
			}
		}

	
		private void menuItem20_Click_1(object sender, System.EventArgs e)
		{
			if (Globals.IsConnectedToInternet()) 
			{
				Process.Start(@"http://www.vendor.example/register/acctconfiguration.cfm");
			}
			else
			{
				MessageBox.Show("Please check your internet connection","Not Connected", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}
		/// <summary>
		/// Unlike the handlers above, this one opens the page without checking the connection.
		/// </summary>
		private void menuItem24_Click(object sender, System.EventArgs e)
		{
			Process.Start(@"http://www.vendor.example/help/controlcenter/");
		}

		private void menuItem27_Click(object sender, System.EventArgs e)
		{
			Process.Start("https://www.vendor.example/accounts/");
		}

		private void lnkGetKey_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{	
			Process.Start(@"http://www.vendor.example/register/controlcenter2.aspx");
		}

		private void btnPS_Click(object sender, System.EventArgs e)
		{
			if (lvMessages.SelectedItems.Count > 0) 
			{
				string strPath = Globals.InstallDir + "\\spoof";
				if (File.Exists(strPath + "\\" + lvMessages.FocusedItem.Tag)) 
				{
					frmPhishShareSubmit f = new frmPhishShareSubmit();
					f.Email = strPath + "\\" + lvMessages.FocusedItem.Tag;
					f.Show();
				}
			}
		}

		/// <summary>
		/// Builds the tray icon and its context menu, in this order: register another email, check
		/// for updates, separator, help, separator, exit. The menuItem fields are reused for new
		/// objects, and their Click handlers are the same ones the main menu uses. The icon file is
		/// looked up by a relative path, which resolves against the current working directory, and
		/// is loaded only when present.
		/// </summary>
		private void InitTrayIcon() 
		{
			this.notifyIcon1 = new NotifyIcon(this.components);
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();

			this.contextMenu1.MenuItems.Add(0, this.menuItem4);
			this.contextMenu1.MenuItems.Add(1, this.menuItem3);
			this.contextMenu1.MenuItems.Add(2, this.menuItem6);
			this.contextMenu1.MenuItems.Add(3, this.menuItem5);
			this.contextMenu1.MenuItems.Add(4, this.menuItem2);
			this.contextMenu1.MenuItems.Add(5, this.menuItem1);

			this.menuItem1.Text = "E&xit";
			this.menuItem1.Click += new System.EventHandler(this.menuItem3_Click);

			this.menuItem2.Text = "-";
			this.menuItem5.Text = "Help";
			this.menuItem5.Click += new System.EventHandler(this.menuItem8_Click);
			this.menuItem6.Text = "-";
			this.menuItem3.Text = "Check for Updates";
			this.menuItem3.Click += new System.EventHandler(this.menuItem6_Click);
			this.menuItem4.Text = "Register another Email";
			this.menuItem4.Click += new System.EventHandler(this.menuItem21_Click);

			this.notifyIcon1.ContextMenu = this.contextMenu1;
			if (File.Exists("ml_icon.ico"))
			{
				this.notifyIcon1.Icon = new Icon("ml_icon.ico");
			}
			notifyIcon1.Visible = true;
			notifyIcon1.Text = "QuaveRo Control Center";
			this.notifyIcon1.DoubleClick += new EventHandler(notifyIcon1_DoubleClick);
		}

		/// <summary>
		/// Brings the hidden window back from the tray at normal size and gives it focus.
		/// </summary>
		private void notifyIcon1_DoubleClick(Object Sender, EventArgs e)
		{
			this.Visible = true;
			this.Activate();
			this.WindowState = FormWindowState.Normal;
		}

		/// <summary>
		/// Writes the option controls to the Global key. Both extensions must start with '.', and
		/// that check runs before any write, so a bad value saves nothing. The sound path is stored
		/// only if the file exists and ends in ".wav" (case-sensitive); otherwise the earlier
		/// stored value stays, with no message. Logging and AutoSubmit are written as "on"/"off",
		/// matching LoadMain, and copied into Globals so they apply at once.
		/// </summary>
		private void btnSaveOptions_Click(object sender, System.EventArgs e)
		{
			RegistryKey Main = Registry.LocalMachine;
			RegistryKey GlobalSettings = Main.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Global",true);
			if (!this.txtExtSpoofed.Text.StartsWith(".")) 
			{
				MessageBox.Show("Enter a valid extension type for fraudulent messages.", "Invalid Ext Type", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				this.txtExtSpoofed.Focus();
				GlobalSettings.Close();
				return;
			}
			if (!this.txtExtBlacklist.Text.StartsWith(".")) 
			{
				MessageBox.Show("Enter a valid extension type for blacklisted messages.", "Invalid Ext Type", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				this.txtExtBlacklist.Focus();
				GlobalSettings.Close();
				return;
			}
			GlobalSettings.SetValue("VerTag", this.txtSbjVerified.Text.Trim());
			GlobalSettings.SetValue("SpoofTag", this.txtSbjSpoofed.Text.Trim());
			GlobalSettings.SetValue("BlkTag", this.txtSbjBlacklist.Text.Trim());
			GlobalSettings.SetValue("SpoofExt", this.txtExtSpoofed.Text.Trim());
			GlobalSettings.SetValue("BlkExt", this.txtExtBlacklist.Text.Trim());
			if (File.Exists(this.txtSpoofSound.Text.Trim()) && this.txtSpoofSound.Text.Trim().EndsWith(".wav")) 
			{
				GlobalSettings.SetValue("SpoofSound", this.txtSpoofSound.Text.Trim());
			}
			if (this.chkLogging.Checked) 
			{
				GlobalSettings.SetValue("Logging", "on");
				Globals.Logging = true;
			}
			else
			{
				GlobalSettings.SetValue("Logging", "off");
				Globals.Logging = false;
			}
			if (this.chkAutoSubmit.Checked) 
			{
				GlobalSettings.SetValue("AutoSubmit", "on");
				Globals.AutoSubmit = true;
			}
			else
			{
				GlobalSettings.SetValue("AutoSubmit", "off");
				Globals.AutoSubmit = false;
			}
			GlobalSettings.Close();
			Main.Close();
			// Stays disabled until one of the option change handlers enables it again.
			this.btnSaveOptions.Enabled = false;
		}

		/// <summary>
		/// Adds up the Spoofed, Sent, Verified and Blacklisted counters over all account subkeys
		/// and shows the totals. The list is cleared and refilled only when at least one total is
		/// above zero; otherwise it keeps its previous rows. Because lvStats sorts ascending, the
		/// rows appear alphabetically, not in the order they are added.
		/// </summary>
		private void LoadStats() 
		{
			RegistryKey Parent = Registry.LocalMachine;
			RegistryKey Targets = Parent.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts");
			if (Targets.SubKeyCount > 0) 
			{
				RegistryKey Target;
				int spoofed = 0;
				int sent = 0;
				int verified = 0;
				int blacklisted = 0;
				string[] SubKeys = Targets.GetSubKeyNames();
				for (int i = 0; i < SubKeys.Length; i++) 
				{
					string acct = SubKeys[i];
					// The lower-cased name still opens the key, because registry key names are not
					// case-sensitive.
					Target = Parent.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts\" + acct.ToLower());
					if (Target != null) 
					{
						if (Target.GetValue("Spoofed") != null) 
						{
							spoofed += Convert.ToInt32(Target.GetValue("Spoofed"));
						}
						if (Target.GetValue("Sent") != null) 
						{
							sent += Convert.ToInt32(Target.GetValue("Sent"));
						}
						if (Target.GetValue("Verified") != null) 
						{
							verified += Convert.ToInt32(Target.GetValue("Verified"));
						}
						if (Target.GetValue("Blacklisted") != null) 
						{
							blacklisted += Convert.ToInt32(Target.GetValue("Blacklisted"));
						}
						Target.Close();
					}
				}
				Parent.Close();
				if (spoofed > 0 || sent > 0 || verified > 0 || blacklisted > 0) 
				{
					lvStats.Items.Clear();
					// The second ListViewItem argument is an index into the images list, which
					// picks each row's icon.
					lvStats.Items.Add(new ListViewItem(new string[] {"Blacklisted", Globals.CommaFormat(blacklisted)},5));
					lvStats.Items.Add(new ListViewItem(new string[] {"Fraudulent", Globals.CommaFormat(spoofed)},4));
					lvStats.Items.Add(new ListViewItem(new string[] {"Authenticated", Globals.CommaFormat(verified)},3));
					lvStats.Items.Add(new ListViewItem(new string[] {"Sent", Globals.CommaFormat(sent)},2));
				}
			}
			Targets.Close();
		}

		/// <summary>
		/// Lets the user pick a .wav file for fraudulent mail. The dialog starts in the folder of
		/// the current path when that folder exists: "C:\snd\x.wav" starts in "C:\snd". Otherwise
		/// it starts in the install folder. A chosen .wav is played once asynchronously through
		/// Globals.PlaySound as a test, with a warning if playing fails; choosing any other file
		/// type is rejected.
		/// </summary>
		private void btnBrowseSpoofSound_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog OpenFileDialog1 = new OpenFileDialog();
			OpenFileDialog1.Title = "Select your Spoof Sound";
			if (this.txtSpoofSound.Text != "" && this.txtSpoofSound.Text.Trim().LastIndexOf("\\") > 0 && Directory.Exists(this.txtSpoofSound.Text.Trim().Substring(0, this.txtSpoofSound.Text.Trim().LastIndexOf("\\")))) 
			{
				OpenFileDialog1.InitialDirectory = this.txtSpoofSound.Text.Trim().Substring(0, this.txtSpoofSound.Text.Trim().LastIndexOf("\\"));
			}
			else
			{
				OpenFileDialog1.InitialDirectory = Globals.InstallDir;
			}
			
			OpenFileDialog1.Filter = "Wav (*.wav)|*.wav|All files (*.*)|*.*";
            OpenFileDialog1.FilterIndex = 1;
            OpenFileDialog1.RestoreDirectory = true;
            if (OpenFileDialog1.ShowDialog() == DialogResult.OK) 
			{
				if (OpenFileDialog1.FileName.EndsWith(".wav")) 
				{
					this.txtSpoofSound.Text = OpenFileDialog1.FileName;
					// SND_ASYNC returns right away while the sound plays, so the dialog does not
					// wait for playback to finish.
					if (!Globals.PlaySound(this.txtSpoofSound.Text.Trim(), IntPtr.Zero, Globals.SoundFlags.SND_ASYNC))
					{
						MessageBox.Show("There was a problem playing the selected sound file.  Please try another.", "Invalid Sound", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						this.txtSpoofSound.Focus();
					}
				}
				else
				{
					MessageBox.Show("Please select a valid .wav file.", "Invalid Sound", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					this.txtSpoofSound.Focus();
				}
            }
			OpenFileDialog1.Dispose();
		}

		/// <summary>
		/// Each option change handler only enables Save; nothing is written until
		/// btnSaveOptions_Click runs.
		/// </summary>
		private void txtSbjVerified_TextChanged(object sender, System.EventArgs e)
		{
			this.btnSaveOptions.Enabled = true;
		}

		private void txtSbjSpoofed_TextChanged(object sender, System.EventArgs e)
		{
			this.btnSaveOptions.Enabled = true;
		}

		private void txtSbjBlacklist_TextChanged(object sender, System.EventArgs e)
		{
			this.btnSaveOptions.Enabled = true;
		}

		private void txtExtSpoofed_TextChanged(object sender, System.EventArgs e)
		{
			this.btnSaveOptions.Enabled = true;
		}

		private void txtExtBlacklist_TextChanged(object sender, System.EventArgs e)
		{
			this.btnSaveOptions.Enabled = true;
		}

		private void txtSpoofSound_TextChanged(object sender, System.EventArgs e)
		{
			this.btnSaveOptions.Enabled = true;
		}

		/// <summary>
		/// Also wired to chkAutoSubmit, so toggling either checkbox enables Save.
		/// </summary>
		private void chkLogging_CheckedChanged(object sender, System.EventArgs e)
		{
			this.btnSaveOptions.Enabled = true;
		}

		private void lvLogs_SelectedIndexChanged(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Opens the install folder in Windows Explorer.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
			Process.Start("explorer", Globals.InstallDir);
		}

		/// <summary>
		/// Opens the selected log with the program associated with its extension.
		/// </summary>
		private void lvLogs_DoubleClick(object sender, System.EventArgs e)
		{
			if(lvLogs.SelectedItems.Count > 0)
			{
				Process.Start(Globals.InstallDir + "\\" + lvLogs.SelectedItems[0].Text);
			}
		}

		/// <summary>
		/// Deletes the first selected log after confirmation and takes it off the list.
		/// </summary>
		private void button2_Click(object sender, System.EventArgs e)
		{
			if(lvLogs.SelectedItems.Count>0)
			{
				if(MessageBox.Show("Are you sure you want to remove the log file '"+ lvLogs.SelectedItems[0].Text +"'?","Remove Log",MessageBoxButtons.OKCancel,MessageBoxIcon.Question) == DialogResult.OK)
				{
					File.Delete(Globals.InstallDir + "\\" + lvLogs.SelectedItems[0].Text);
					lvLogs.Items.Remove(lvLogs.SelectedItems[0]);
				}
			}
		}

		/// <summary>
		/// Deletes every listed log after one confirmation, then empties the list.
		/// </summary>
		private void btnDeleteAllLogs_Click(object sender, System.EventArgs e)
		{
			if(lvLogs.Items.Count>0)
			{
				if(MessageBox.Show("Are you sure you want to remove all log files?","Remove Logs", MessageBoxButtons.OKCancel,MessageBoxIcon.Question) == DialogResult.OK)
				{
					foreach(ListViewItem lvi in lvLogs.Items)
					{
						File.Delete(Globals.InstallDir + "\\" + lvi.Text);
					}
					lvLogs.Items.Clear();
				}
			}
		}

		private void btnRegister_Click(object sender, System.EventArgs e)
		{
			Process.Start(@"http://www.vendor.example/register/controlcenter2.aspx");
		}

		/// <summary>
		/// Checks or unchecks every fraudulent row, choosing the direction from the button caption
		/// and then flipping the caption. With an empty list nothing changes.
		/// </summary>
		private void button3_Click(object sender, System.EventArgs e)
		{
			if (lvMessages.Items.Count > 0) 
			{
				if (button3.Text == "Select All") 
				{
					button3.Text = "UnSelect All";
					foreach(ListViewItem lvi in lvMessages.Items)
					{
						lvi.Checked = true;
					}
				} 
				else
				{
					button3.Text = "Select All";
					foreach(ListViewItem lvi in lvMessages.Items)
					{
						lvi.Checked = false;
					}
				}
			}
		}

		/// <summary>
		/// Same toggle as button3_Click, for the blacklisted list.
		/// </summary>
		private void btnSelectAllBlacklist_Click(object sender, System.EventArgs e)
		{
			if (lvBlacklisted.Items.Count > 0) 
			{
				if (this.btnSelectAllBlacklist.Text == "Select All") 
				{
					this.btnSelectAllBlacklist.Text = "UnSelect All";
					foreach(ListViewItem lvi in lvBlacklisted.Items)
					{
						lvi.Checked = true;
					}
				} 
				else
				{
					this.btnSelectAllBlacklist.Text = "Select All";
					foreach(ListViewItem lvi in lvBlacklisted.Items)
					{
						lvi.Checked = false;
					}
				}
			}
		}

		private void btnShare_Click(object sender, System.EventArgs e)
		{
			Process.Start(@"http://www.vendor.example/inform");
		}

		private void button4_Click(object sender, System.EventArgs e)
		{
			Process.Start(@"http://www.vendor.example/register/controlcenter2.aspx");
		}

		private void txtEmail_TextChanged(object sender, System.EventArgs e)
		{
			this.txtUsername.Text = txtEmail.Text;
			if (txtEmail.Text.IndexOf("@") > -1)
			{
				txtPOP3.Text = txtEmail.Text.Substring(txtEmail.Text.IndexOf("@") + 1);
				txtSMTP.Text = txtEmail.Text.Substring(txtEmail.Text.IndexOf("@") + 1);
			}
		}

		/// <summary>
		/// Switches the SMTP port to its usual value, 465 with SSL and 25 without. It also runs
		/// when AccountDetails sets the checkbox, before the stored port is loaded.
		/// </summary>
		private void chkSMTPSSL_CheckedChanged(object sender, System.EventArgs e)
		{
			if (chkSMTPSSL.Checked) 
			{
				txtSMTPPort.Text = "465";
			}
			else
			{
				txtSMTPPort.Text = "25";
			}
		}

		/// <summary>
		/// Switches the POP3 port to 995 with SSL and 110 without; the stored port loaded
		/// afterwards in AccountDetails overrides this.
		/// </summary>
		private void chkPOP3SSL_CheckedChanged(object sender, System.EventArgs e)
		{
			if (chkPOP3SSL.Checked) 
			{
				txtPOP3Port.Text = "995";
			}
			else
			{
				txtPOP3Port.Text = "110";
			}
		}

		private void lnkConfig_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			Process.Start(@"https://www.vendor.example/ccinstructs.aspx");
		}

		private void linkLabel1_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			Process.Start(@"http://www.vendor.example/register/controlcenter2.aspx");
		}
	}
		
}
