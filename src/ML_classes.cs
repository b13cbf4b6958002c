/*
 * Finds the IP address of a central service and opens a TCP connection to it on port 6575. Connect
 * first reads two encrypted addresses from a per-account key under the local machine registry
 * hive, through GetArchivusIPFromRegistry, or else resolves a fixed host name through Globals.
 * When a connection fails, Connect clears the address it tried and calls itself again: first with
 * the second address, then with the DNS result if the addresses came from the registry. After a
 * success with a DNS address, or when WriteToCache is set, it encrypts the connected address back
 * into the registry. Address must be set before Connect, because it names the registry subkey;
 * Sophis inherits this whole path.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
namespace VELDEMEX
{
	/// 
	/// SYNOPSIS:			Communication class used to connect the client to the Archivus.
	/// 
	/// DESCRIPTION:		This class finds the Archivus address in the registry or through DNS
	/// and opens a TCP connection to it.
	/// 
    public class Archivus : IDisposable
    {

        public virtual void Close()
        {
            System.GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Dispose only forwards here, so both end the same way and only finalization is
        /// suppressed.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }
        /// <summary>
        /// Address.Trim() is appended to this path, so each account reads and writes its own
        /// subkey.
        /// </summary>
        private const string REG_ACCOUNTS = "SOFTWARE\\QuaveRo\\Control Center\\Accounts\\";
        private const string REG_IP1 = "A100";
        private const string REG_IP2 = "A101";
        private const string CENTRAL_HOST = "central.quavero.example";
        /// <summary>
        /// Globals.Encrypt in Connect and Globals.Decrypt in GetArchivusIPFromRegistry take these
        /// in the same order, so a cached value reads back only while both calls keep the same
        /// arguments.
        /// </summary>
        private const string PASSPHRASE = "PASSPHRASE_PLACEHOLDER";
        private const string SALT = "SALT_PLACEHOLDER";
        private const string HASH_ALGORITHM = "SHA1";
        private const int PASSWORD_ITERATIONS = 2;
        private const string INITVECTOR = "IV_PLACEHOLDER16";
        private const int KEY_SIZE = 256;

        protected string strArchivusIP1 = "";
        protected string strArchivusIP2 = "";
        protected string strAddress = "";
        protected string strDomain = "";
        /// <summary>
        /// Holds "", "Registry" or "DNS". An empty value tells Connect to read the registry, and
        /// "Registry" tells a failed attempt that it may still fall back to DNS.
        /// </summary>
        protected string strArchivusFoundIn = "";
        /// <summary>
        /// Set true only after TcpClient.Connect returns; the catch block reads it to tell a failed
        /// connect from a failed cache write.
        /// </summary>
        protected bool blnConnected = false;
        protected bool blnWriteToCache = false;
        /// <summary>
        /// One client is shared by Connect and all of its recursive retries, and it is what every
        /// call returns.
        /// </summary>
        TcpClient MLArchivus = new TcpClient();

        public bool Connected
        {
            get { return blnConnected; }
            set { blnConnected = value; }
        }

        public bool WriteToCache
        {
            get { return blnWriteToCache; }
            set { blnWriteToCache = value; }
        }

        public string Address
        {
            get { return strAddress; }
            set { strAddress = value; }
        }

        public string Domain
        {
            get { return strDomain; }
            set { strDomain = value; }
        }

        public string ArchivusIP1
        {
            get { return strArchivusIP1; }
            set { strArchivusIP1 = value; }
        }

        public string ArchivusIP2
        {
            get { return strArchivusIP2; }
            set { strArchivusIP2 = value; }
        }

        public string ArchivusFoundIn
        {
            get { return strArchivusFoundIn; }
            set { strArchivusFoundIn = value; }
        }

        /// 
        /// DETERMINES IF A STRING CONTAINS ONLY LETTERS
        /// 
        public bool IsAlpha(string strToCheck)
        {
            // The pattern matches any character outside a–z and A–Z, so the negated result is true
            // when there is none; an empty string gives true.
            System.Text.RegularExpressions.Regex objAlphaPattern = new System.Text.RegularExpressions.Regex("[^a-zA-Z]");
            return !objAlphaPattern.IsMatch(strToCheck);
        }

        /// 
        /// CONNECTS TO THE IP ADDRESS PARSED FROM THE REGISTRY
        /// 
        public TcpClient Connect(int i)
        {
            // Only the first call reads the registry: the fallbacks below dial what it set.
            if (ArchivusFoundIn == "")
                GetArchivusIPFromRegistry();
            // Stays null when no address parses; nothing is then dialled, and the unconnected
            // client is returned.
            IPAddress ipAddress = null;
            if (this.ArchivusIP1 != "" || this.ArchivusIP2 != "")
            {
                int port = 6575;

                if (Globals.IsIpAddress(ArchivusIP1))
                {
                    ipAddress = IPAddress.Parse(this.ArchivusIP1);
                }
                // With i == 1 and a valid second address, it overrides the first; with i == 0 only
                // the first address is used.
                if (i == 1 && ArchivusIP2 != "" && Globals.IsIpAddress(ArchivusIP2))
                {
                    ipAddress = IPAddress.Parse(this.ArchivusIP2);
                }
                if (ipAddress != null)
                {
                    try
                    {
                        IPEndPoint ep = new IPEndPoint(ipAddress, port);
                        MLArchivus.Connect(ep);
                        Connected = true;
                        if (Globals.Logging)
                        {
                            Globals.WriteLog("Connected to Archivus: " + ep.ToString());
                        }
                        // The write always goes to REG_IP1, whichever address was dialled, and is
                        // skipped if the subkey does not exist.
                        if (this.WriteToCache || this.ArchivusFoundIn == "DNS")
                        {
                            Microsoft.Win32.RegistryKey oRegKey = Microsoft.Win32.Registry.LocalMachine;
                            Microsoft.Win32.RegistryKey oSubRegKey = oRegKey.OpenSubKey(REG_ACCOUNTS + this.Address.Trim(), true);
                            if (oSubRegKey != null)
                            {
                                string strEncryptedArchivusIP1 = Globals.Encrypt(ipAddress.ToString(), PASSPHRASE, SALT, HASH_ALGORITHM, PASSWORD_ITERATIONS, INITVECTOR, KEY_SIZE);
                                oSubRegKey.SetValue(REG_IP1, strEncryptedArchivusIP1);
                                oSubRegKey.Close();
                            }
                        }
                    }
                    catch
                    {
                        // A failure after the connection, in writing the cache, leaves it connected.
                        if (Connected)
                            return MLArchivus;
                        // i says which address just failed; clearing that address keeps later
                        // attempts from dialling it again.
                        if (i == 0)
                        {
                            if (Globals.Logging)
                            {
                                Globals.WriteLog("Failed to connect to Archivus: " + this.ArchivusIP1);
                            }
                            ArchivusIP1 = "";
                        }
                        else if (i == 1)
                        {
                            ArchivusIP2 = "";
                        }

                        // Trace: two registry addresses both fail. Connect(0) clears IP1 and calls
                        // Connect(1), which clears IP2, resolves the host into IP1, sets "DNS" and
                        // calls Connect(0). If that fails too, the chain ends.
                        if (!Connected && i == 0 && ArchivusIP2 != "")
                        {
                            Connect(i + 1);
                        }
                        else if (ArchivusFoundIn == "Registry")
                        {
                            // The nested result is not used; the shared client returned below
                            // carries whatever state the nested call left.
                            ArchivusIP1 = Globals.GetIPAddress(CENTRAL_HOST);
                            ArchivusFoundIn = "DNS";
                            if (ArchivusIP1 != "" || ArchivusIP2 != "")
                            {
                                Connect(0);
                            }
                        }
                    }
                }
            }
            return MLArchivus;
        }

        /// 
        /// METHOD USED TO PARSE IP FROM REGISTRY, AND USE TO CONNECT TO ARCHIVUS
        /// 
        private void GetArchivusIPFromRegistry()
        {
            Microsoft.Win32.RegistryKey oRegKey = Microsoft.Win32.Registry.LocalMachine;
            // Opened read-only here; only Connect opens the subkey for writing.
            Microsoft.Win32.RegistryKey oSubRegKey = oRegKey.OpenSubKey(REG_ACCOUNTS + this.Address.Trim());
            if (oSubRegKey != null)
            {
                if (oSubRegKey.GetValue(REG_IP1) != null)
                    ArchivusIP1 = oSubRegKey.GetValue(REG_IP1).ToString();

                if (oSubRegKey.GetValue(REG_IP2) != null)
                    ArchivusIP2 = oSubRegKey.GetValue(REG_IP2).ToString();
                oSubRegKey.Close();
            }
            oRegKey.Close();
            // Only non-empty values are decrypted, so a missing value stays "" and counts toward
            // the DNS case below.
            if (this.ArchivusIP1 != "")
            {
                ArchivusIP1 = Globals.Decrypt(this.ArchivusIP1, PASSPHRASE, SALT, HASH_ALGORITHM, PASSWORD_ITERATIONS, INITVECTOR, KEY_SIZE);
            }
            if (ArchivusIP2 != "")
            {
                ArchivusIP2 = Globals.Decrypt(this.ArchivusIP2, PASSPHRASE, SALT, HASH_ALGORITHM, PASSWORD_ITERATIONS, INITVECTOR, KEY_SIZE);
            }
            // DNS fills only the first address, so a DNS-found connection has no second address to
            // fall back to.
            if (ArchivusIP1 == "" && ArchivusIP2 == "")
            {
                ArchivusIP1 = Globals.GetIPAddress(CENTRAL_HOST);
                ArchivusFoundIn = "DNS";
            }
            else
            {
                ArchivusFoundIn = "Registry";
            }
        }
    }

    /// 
    /// SYNOPSIS:			Communication class used to connect the client to the Sophis.
    /// 
    /// DESCRIPTION:		The Sophis checks incoming mail on the same central service as the
    /// Archivus, found and dialled the same way.
    /// 
    public class Sophis : Archivus
    {
        /// <summary>
        /// Both lists are only stored and returned here; no code shown reads them.
        /// </summary>
        protected string strBlackListed = "";
        protected string strWhitelisted = "";

        /// <summary>
        /// Aliases the inherited ArchivusIP1, so setting it changes the first address that Connect
        /// dials.
        /// </summary>
        public string SophisIP1
        {
            get { return ArchivusIP1; }
            set { ArchivusIP1 = value; }
        }

        public string BlackListed
        {
            get { return strBlackListed; }
            set { strBlackListed = value; }
        }

        public string Whitelisted
        {
            get { return strWhitelisted; }
            set { strWhitelisted = value; }
        }
    }

    /// <summary>
    /// Declares no members and is not referenced by the classes above.
    /// </summary>
    public class BodyFilter
    {

    }
}
