/*
 * Holds one mail item's header fields, account settings and filter actions as protected fields
 * behind plain get/set properties, with two reset methods that clear different subsets of them.
 * SetUserVariables fills the account side of a given MLMail from registry values keyed by that
 * mail's EmailAddress, so EmailAddress has to be set first. IsListed works out the sender domain
 * and origination IPs, then scans mllist.ini in the install directory and returns the action word
 * of the last matching entry, or an empty string. Close and Dispose only suppress finalization.
 */
using System; using Microsoft.Win32;
using System.Net; using System.Net.Sockets; using System.IO; using System.Text; using System.Xml;
using System.Collections; using System.ComponentModel; using System.Drawing;
using System.Windows.Forms;
using Org.Mentalis.Security.Ssl;
//MLMail Functions
namespace VELDEMEX
{
    /// <summary>
    /// IDisposable is implemented explicitly, so Dispose is reachable only through an IDisposable
    /// reference or a using block, and both routes end in the virtual Close.
    /// </summary>
    public class MLMail : System.IDisposable
    {
        protected string strRecips = "";
        protected string strTO = "";
        protected string strCC = "";
        protected string strBCC = "";
        protected string strFromAddress = "";
        protected string strFromDomain = "";
        protected string strFrom = "";
        protected string strSubject = "";
        protected string strDeliveryType = "";
        protected int intRecipCount = 0;
        protected int intAttachmentCount = 0;
        protected string strSMTPDate = "";
        protected string strMessageID = "";
        protected string strMailFile = "";
        protected int intBodyFormat = 0;
        protected string strBodyText = "";
        protected string strRecipsSorted = "";
        protected string strPriority = "";
        protected string strReplyTo = "";
        protected string strOriginationIP = "";
        //POP/SMTP Server Authentication Items
        protected string strEmailAddress = "";
        protected string strUserName = "";
        protected string strYourName = "";
        protected string strPassword = "";
        protected string strSMTPServer = "";
        protected int iSMTPPort = 0;
        protected bool blnSMTPSSL = false;
        protected string strPOP3Server = "";
        protected int iPOP3Port = 0;
        protected bool blnPOP3SSL = false;
        //extra header information
        protected string strMLKey = "";
        /// <summary>
        /// Starts at "0" rather than "", and both reset methods put "0" back, so a reset never
        /// leaves this key empty.
        /// </summary>
        protected string strMLDatabaseKey = "0";
        protected string strMLSMTPDate = "";
        protected string strML1 = "";
        protected string strML2 = "";
        protected string strML3 = "";
        protected string strML4 = "";
        //protocol settings
        protected string strSpoofAction = "";
        protected string strBlacklistedAction = "";
        //Misc items
        protected string strHeader = "";
        protected string strBody = "";
        protected string strInstallDir = "";
        protected string strMLSD = "";

        public virtual void Close()
        {
            GC.SuppressFinalize(this);
        }
        void IDisposable.Dispose()
        {
            Close();
        }

        public MLMail() { }
        /// <summary>
        /// Clears only the per-message fields. Server settings, credentials, From, ReplyTo,
        /// Priority, ML1, ML2, MLKey, SpoofAction, BlacklistedAction and InstallDir survive, so the
        /// same instance can take the next message for the same account.
        /// </summary>
        public void ClearPOPVariables()
        {
            strRecips = ""; strTO = ""; strCC = ""; strBCC = "";
            strFromAddress = ""; strFromDomain = "";
            strSubject = "";
            strDeliveryType = "";
            intRecipCount = 0;
            intAttachmentCount = 0;
            strSMTPDate = "";
            strMessageID = "";
            strMailFile = "";
            intBodyFormat = 0;
            strBodyText = "";
            strRecipsSorted = "";
            strMLDatabaseKey = "0";
            strMLSMTPDate = "";
            strML3 = "";
            strML4 = "";
            strOriginationIP = "";

            strHeader = "";
            strBody = "";
        }
        /// <summary>
        /// Also wipes credentials, server settings, MLKey, SpoofAction and Priority, so
        /// SetUserVariables has to run again before those are used. ML1, ML2, BlacklistedAction and
        /// InstallDir are still left as they are.
        /// </summary>
        public void ClearVariables()
        {
            strRecips = ""; strTO = ""; strCC = ""; strBCC = "";
            strFromAddress = ""; strFromDomain = "";
            strSubject = "";
            strDeliveryType = "";
            intRecipCount = 0;
            intAttachmentCount = 0;
            strSMTPDate = "";
            strMessageID = "";
            strMailFile = "";
            intBodyFormat = 0;
            strBodyText = "";
            strRecipsSorted = "";

            strReplyTo = "";
            strFrom = "";
            strOriginationIP = "";

            strML3 = "";
            strML4 = "";

            strHeader = "";
            strBody = "";

            strEmailAddress = "";
            strUserName = "";
            strYourName = "";
            strPassword = "";
            strSMTPServer = "";
            iSMTPPort = 0;
            blnSMTPSSL = false;
            strPOP3Server = "";
            iPOP3Port = 0;
            blnPOP3SSL = false;

            strMLKey = "";
            strMLDatabaseKey = "0";
            strMLSMTPDate = "";
            strSpoofAction = "";
            strPriority = "";
        }

        /// <summary>
        /// Neither reset method touches this value, so it keeps the last action loaded by
        /// SetUserVariables.
        /// </summary>
        public string BlacklistedAction { set { strBlacklistedAction = value; } get { return strBlacklistedAction; } }
        public string Header { set { strHeader = value; } get { return strHeader; } }
        public string Body { set { strBody = value; } get { return strBody; } }

        public string SpoofAction { set { strSpoofAction = value; } get { return strSpoofAction; } }

        public string MLSMTPDate { set { strMLSMTPDate = value; } get { return strMLSMTPDate; } }
        public string ML1 { set { strML1 = value; } get { return strML1; } }
        public string ML2 { set { strML2 = value; } get { return strML2; } }
        public string ML3 { set { strML3 = value; } get { return strML3; } }
        public string ML4 { set { strML4 = value; } get { return strML4; } }
        public string MLDatabaseKey { set { strMLDatabaseKey = value; } get { return strMLDatabaseKey; } }
        public string MLKey { set { strMLKey = value; } get { return strMLKey; } }
        public string FromDomain { set { strFromDomain = value; } get { return strFromDomain; } }
        public string POP3Server { set { strPOP3Server = value; } get { return strPOP3Server; } }
        public int POP3Port { set { iPOP3Port = value; } get { return iPOP3Port; } }
        public bool POP3SSL { set { blnPOP3SSL = value; } get { return blnPOP3SSL; } }
        public string YourName { set { strYourName = value; } get { return strYourName; } }
        public string EmailAddress { set { strEmailAddress = value; } get { return strEmailAddress; } }
        public string FromAddress { set { strFromAddress = value; } get { return strFromAddress; } }
        public string From { set { strFrom = value; } get { return strFrom; } }
        public string Password { set { strPassword = value; } get { return strPassword; } }
        public string UserName { set { strUserName = value; } get { return strUserName; } }
        public string SMTPServer { set { strSMTPServer = value; } get { return strSMTPServer; } }
        public int SMTPPort { set { iSMTPPort = value; } get { return iSMTPPort; } }
        public bool SMTPSSL { set { blnSMTPSSL = value; } get { return blnSMTPSSL; } }

        public string InstallDir { set { strInstallDir = value; } get { return strInstallDir; } }
        public int AttachmentCount { set { intAttachmentCount = value; } get { return intAttachmentCount; } }
        public int BodyFormat { set { intBodyFormat = value; } get { return intBodyFormat; } }
        public string BodyText { set { strBodyText = value; } get { return strBodyText; } }
        public string MessageID { set { strMessageID = value; } get { return strMessageID; } }
        public string Priority { set { strPriority = value; } get { return strPriority; } }
        public string DeliveryType { set { strDeliveryType = value; } get { return strDeliveryType; } }
        public int RecipCount { set { intRecipCount = value; } get { return intRecipCount; } }
        public string SMTPDate { set { strSMTPDate = value; } get { return strSMTPDate; } }
        public string MailFile { set { strMailFile = value; } get { return strMailFile; } }
        public string Recips { set { strRecips = value; } get { return strRecips; } }
        public string RecipsSorted { set { strRecipsSorted = value; } get { return strRecipsSorted; } }
        public string TO { set { strTO = value; } get { return strTO; } }
        public string CC { set { strCC = value; } get { return strCC; } }
        public string BCC { set { strBCC = value; } get { return strBCC; } }
        public string Subject { set { strSubject = value; } get { return strSubject; } }
        public string OriginationIP { set { strOriginationIP = value; } get { return strOriginationIP; } }
        public string ReplyTo { set { strReplyTo = value; } get { return strReplyTo; } }
        /// <summary>
        /// Writes into the mail argument, not into this instance, and returns true only when the
        /// account subkey exists and every required value was read. The Global key and its
        /// InstallDir value must exist, because neither is checked for null before use.
        /// </summary>
        public bool SetUserVariables(MLMail mail)
        {
            bool blnAccount = false;
            RegistryKey rk = Registry.LocalMachine;
            RegistryKey rkSub = rk.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Global");
            // Set before the account lookup, so InstallDir is filled even when the method returns
            // false.
            mail.InstallDir = rkSub.GetValue("InstallDir").ToString();
            rkSub.Close();
            // The subkey name is the mail's EmailAddress, so that property must already hold the
            // account's address.
            rkSub = rk.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Accounts\" + mail.EmailAddress);
            if (rkSub != null)
            {
                mail.UserName = rkSub.GetValue("UserName").ToString();
                mail.YourName = rkSub.GetValue("YourName").ToString();
                mail.Password = Globals.DecryptPassword(rkSub.GetValue("Password").ToString());
                mail.SMTPServer = rkSub.GetValue("SMTP").ToString();
                // Convert.ToInt32 and Convert.ToBoolean turn a missing value (null) into 0 and
                // false. A missing string value such as UserName or SMTP instead throws on
                // ToString.
                mail.SMTPPort = Convert.ToInt32(rkSub.GetValue("SMTPPort"));
                mail.SMTPSSL = Convert.ToBoolean(rkSub.GetValue("SMTPSSL"));
                mail.POP3Server = rkSub.GetValue("POP3").ToString();
                mail.POP3Port = Convert.ToInt32(rkSub.GetValue("POP3Port"));
                mail.POP3SSL = Convert.ToBoolean(rkSub.GetValue("POP3SSL"));

                // MLKey is required in the same way as the server values; it has no fallback.
                mail.MLKey = rkSub.GetValue("MLKey").ToString();

                //SPOOF and BLACKLIST ACTION
                if (rkSub.GetValue("SpoofAction") != null)
                {
                    // Unlike the values above, SpoofAction is optional; when it is absent the
                    // action falls back to "Hold".
                    mail.SpoofAction = rkSub.GetValue("SpoofAction").ToString();
                }
                else
                {
                    mail.SpoofAction = "Hold";
                }

                // The registry value is named BlacklistAction, not BlacklistedAction like the
                // property, and it too defaults to "Hold".
                if (rkSub.GetValue("BlacklistAction") != null)
                {
                    mail.BlacklistedAction = rkSub.GetValue("BlacklistAction").ToString();
                }
                else
                {
                    mail.BlacklistedAction = "Hold";
                }
                // Reached only after every read above has succeeded, so true means the mail now
                // carries a complete account configuration.
                blnAccount = true;
                rkSub.Close();
            }
            rk.Close();
            return blnAccount;
        }

        /// <summary>
        /// Returns the action word of the last matching list line, lowercased and trimmed, because
        /// each match overwrites the previous one. boolStop is never set, so the whole file is
        /// always read. It returns "" when nothing matches or the file is missing. The registry
        /// read of InstallDir happens before the try, so a missing Global key throws to the caller.
        /// </summary>
        public string IsListed(string fromaddress, string originationIP)
        {
            RegistryKey rk = Registry.LocalMachine;
            RegistryKey rkSub = rk.OpenSubKey(@"SOFTWARE\QuaveRo\Control Center\Global");
            bool boolStop = false;
            string strListedAction = "";
            string strInstallDir = rkSub.GetValue("InstallDir").ToString();
            string strListAddress = "";
            string strFromDomain = "";
            string strListedWord = "";
            string strLine = null;
            string strOIP = "";
            string strLocalIP = "";
            if (fromaddress.IndexOf("@") > 0)
            {
                strFromDomain = fromaddress.Substring(fromaddress.IndexOf("@") + 1).ToLower().Trim();
            }
            // The comma-separated IPs are walked in order. Each local one overwrites strLocalIP,
            // and the first non-local one becomes strOIP and ends the loop. For "A, B, C" with A
            // local and B not, strLocalIP is A, strOIP is B and C is never looked at.
            if (originationIP.IndexOf(",") > -1)
            {
                string[] allOIP = originationIP.Split(',');
                foreach (string oip in allOIP)
                {
                    if (Globals.IsLocalIP(oip))
                    {
                        strLocalIP = oip.Trim();
                    }
                    else if (!Globals.IsLocalIP(oip))
                    {
                        strOIP = oip.Trim();
                        break;
                    }
                }
            }
            else
            {
                // With a single address and no comma, the value goes to strOIP even if it is
                // local, and strLocalIP stays empty.
                strOIP = originationIP.Trim();
            }
            try
            {
                // The list lives beside the installation. If the file is absent, the method
                // returns "" without an error.
                string strListFile = strInstallDir + @"\mllist.ini";
                if (File.Exists(strListFile))
                {
                    // FileShare.Read lets other readers open the list while this scan holds it.
                    FileStream fs = new FileStream(strListFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    StreamReader sr = new StreamReader(fs);
                    // Each line is "entry<TAB>action" or "entry action". Empty lines, lines
                    // starting with "#" and lines with neither separator are skipped.
                    while ((strLine = sr.ReadLine()) != null && !boolStop)
                    {
                        // The empty-string test comes first so Substring(0, 1) never runs on an
                        // empty line. A separator at position 0 does not count, so leading
                        // whitespace does not by itself make a line valid.
                        if (strLine != "" && (strLine.Substring(0, 1) != "#") && (strLine.IndexOf("\t") > 0 || strLine.IndexOf(" ") > 0))
                        {
                            //Tabs rule
                            if (strLine.IndexOf("\t") > 0)
                            {
                                strListAddress = strLine.Substring(0, strLine.IndexOf("\t")).ToLower().Trim();
                                strListedWord = strLine.Substring(strLine.IndexOf("\t") + 1).ToLower().Trim();
                            }
                            else
                            //Spaces rule
                            {
                                // Splits at the first space and trims the rest. For example,
                                // "example.com   white" gives entry "example.com" and word
                                // "white".
                                strListAddress = strLine.Substring(0, strLine.IndexOf(" ")).ToLower().Trim();
                                strListedWord = strLine.Substring(strLine.IndexOf(" ") + 1).ToLower().Trim();
                            }
                            //User Email Listed?
                            if (strListAddress.IndexOf("@") > 0)
                            {
                                // Any entry containing "@" is compared only with the full sender
                                // address. It never reaches the domain or IP branches, even when
                                // it does not match.
                                if (strListAddress == fromaddress.ToLower().Trim())
                                {
                                    Globals.WriteLog(strListedWord + "listed User " + strListAddress);
                                    strListedAction = strListedWord;
                                }
                            }
                            //Domain Listed?
                            else if (strFromDomain != "" && strFromDomain == strListAddress)
                            {
                                // Domain matching is exact. A sender at "mail.example.com" does
                                // not match an "example.com" entry.
                                Globals.WriteLog(strListedWord + "listed Domain " + strFromDomain);
                                strListedAction = strListedWord;
                            }
                            //Originating Listed (strict IP)?
                            else if (strOIP != "" && Globals.IsIpAddress(strListAddress) && !Globals.IsLocalIP(strListAddress))
                            {
                                // Non-local IP entries are compared only with the first non-local
                                // origination IP. This is a plain string comparison, so the entry
                                // must be written exactly as the IP appears in originationIP.
                                if (strListAddress == strOIP)
                                {
                                    strListedAction = strListedWord;
                                    Globals.WriteLog(strListedWord + "listed IP " + strListAddress);
                                }
                            }
                            //Local Originating Listed (strict IP)?
                            else if (strLocalIP != "" && Globals.IsIpAddress(strListAddress) && Globals.IsLocalIP(strListAddress))
                            {
                                // Local IP entries are compared only with the last local IP seen
                                // before the first non-local one, or with none when originationIP
                                // had no comma.
                                if (strListAddress == strLocalIP)
                                {
                                    strListedAction = strListedWord;
                                    Globals.WriteLog(strListedWord + "listed Local IP " + strListAddress);
                                }
                            }
                        }
                    }
                    sr.Close();
                    fs.Close();
                }
                rkSub.Close();
                rk.Close();
            }
            catch (Exception ex)
            {
                // Errors are only logged, and only when Globals.Logging is set. The method then
                // returns whatever action had matched before the failure.
                if (Globals.Logging) { Globals.WriteLog("MLERROR: Checking blacklist/whitelist: " + ex.Message); }
            }
            // "" means no list entry applied. Any other value is the word taken from the matching
            // line.
            return strListedAction;
        }

    }
}
