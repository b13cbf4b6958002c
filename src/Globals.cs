using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using Org.Mentalis.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace VELDEMEX
{
	public class Globals
	{
		/// <summary>
		/// Values are not unique: EOF and SUB are both 26, so converting 26 to a name can yield
		/// either one. O, K, T, H, A, N, Y and U hold the ASCII codes of those capital letters.
		/// </summary>
		public enum ASCII:byte{	
			NULL=0,SOH=1,STX=2,ETX=3,EOT=4,ENQ=5,ACK=6,
			BELL=7,BS=8,HT=9,LF=10,VT=11,FF=12,
			CR=13,SO=14,SI=15,DC1=17,
			DC2=18,DC3=19,DC4=20,NAK=21,SYN=22,
			ETB=23,CAN=24,EM=25,SUB=26,ESC=27,
			FS=28,GS=29,RS=30,
			US=31,SP=32,DEL=127,O=79,K=75,
			T=84,H=72,A=65,N=78,Y=89,
			U=85,BANG=33,EOF=26, SEMICOLON=59
		}

		/// <summary>
		/// These values are bit flags for the winmm PlaySound call. SND_RESOURCE (0x40004) includes
		/// the SND_MEMORY bit, and SND_ALIAS_ID (0x110000) includes the SND_ALIAS bit.
		/// </summary>
		[Flags]
		public enum SoundFlags : int
		{
			SND_SYNC = 0x0000,
			SND_ASYNC = 0x0001,
			SND_NODEFAULT = 0x0002,
			SND_MEMORY = 0x0004,
			SND_LOOP = 0x0008,
			SND_NOSTOP = 0x0010,
			SND_NOWAIT = 0x00002000,
			SND_ALIAS = 0x00010000,
			SND_ALIAS_ID = 0x00110000,
			SND_FILENAME = 0x00020000,
			SND_RESOURCE = 0x00040004
		}

		[DllImport("winmm.dll", SetLastError=true)]
		public static extern bool PlaySound(string pszSound, IntPtr hMod, SoundFlags sf);

		public static bool Logging = false;
		public static bool AutoSubmit = false;
		public static string InstallDir = "";
		public static string Version = "";

		[DllImport("WININET", CharSet=CharSet.Auto)]
		private static extern bool InternetGetConnectedState(ref InternetConnectionState lpdwFlags, int dwReserved);
 
		private enum InternetConnectionState
		{
			INTERNET_CONNECTION_MODEM = 0x1,
			INTERNET_CONNECTION_LAN = 0x2,
			INTERNET_CONNECTION_PROXY = 0x4,
			INTERNET_RAS_INSTALLED = 0x10,
			INTERNET_CONNECTION_OFFLINE = 0x20,
			INTERNET_CONNECTION_CONFIGURED = 0x40
		}
 
		public static string CommaFormat(int Value)
		{
			// The "0,0" pattern pads to at least two digits, so the leading zero is stripped. For
			// example 5 gives "05" then "5", 0 gives "00" then "0", and 1234 gives "1,234" with
			// the culture's separator. A negative value such as -5 gives "-05", which does not
			// start with "0" and is returned as is.
			if (String.Format("{0:0,0}", Value).StartsWith("0"))
				return String.Format("{0:0,0}", Value).Substring(1);
			else
				return String.Format("{0:0,0}", Value);
		}

		/// <summary>
		/// The decrypted key must be "email|type|date". The return codes are: -1 valid, 0 expired
		/// trial, 1 expired other type, 2 unexpired but issued to another email, and 10 when
		/// decryption gives "", the field count is not 3, or the date cannot be parsed. A
		/// "Lifetime" key skips both the date check and the email check.
		/// </summary>
		public static int CheckExpired(string key, string strEmail)
		{
			string strVal = ""; int iX = 10;
			try
			{
				strVal = Decrypt(key, "PASSPHRASE_PLACEHOLDER", "USERKEY_SALT_PLACEHOLDER", "MD5", 2, "IV_PLACEHOLDER16", 256);
				if(strVal != "")
				{
					string[] strSplit = strVal.Split(Convert.ToChar("|"));
					string strEmailKey="";
					string strType="";
					string strDate="";
					if(strSplit.Length == 3)
					{
						for(int iY=0; iY< 3; iY++)
						{
							if(iY == 0)
							{
								strEmailKey = strSplit[iY];
							}
							else if(iY == 1)
							{
								strType = strSplit[iY];
							}
							else if(iY == 2)
							{
								strDate = strSplit[iY];
							}
						}

						if(strType != "Lifetime")
						{
							// Today is formatted and parsed again to drop the time of day, so a
							// key dated today still counts as unexpired. Both dates are parsed
							// with the current culture.
							if(Convert.ToDateTime(strDate) < Convert.ToDateTime(String.Format("{0:MM/dd/yyyy}", System.DateTime.Now)))
							{
								if(strType == "Trial")
									iX = 0;
								else
									iX = 1;
							}
							else if(strEmailKey != strEmail)
							{
								iX = 2;
							}
							else
								iX = -1;
						}
						else if(strType == "Lifetime")
						{
							iX = -1;
						}
					}
				}
			}
			catch
			{

			}
			return iX;
		}

		public static bool IsLocalIP(string IPAddress)
		{
			// These are prefix tests on the text, with no parsing. The 172 pattern only accepts
			// second octets 16 through 31.
			if(IPAddress.StartsWith("10.") || Regex.IsMatch(IPAddress, @"^172\.(1[6-9]|2\d|3[01])\.") || IPAddress.StartsWith("192.168.") || IPAddress.StartsWith("169.254.") ||
				IPAddress.StartsWith("127.") || IPAddress.StartsWith("255."))
					return true;
			else
				return false;
		}
		public static bool IsNumeric(string strToCheck) 
		{
			Regex regexObj = new Regex(@"^\d+$");
			return regexObj.IsMatch(strToCheck);
		}
	
		public static bool IsAlpha(string strToCheck)
		{
			// Only the first character is tested, so "a1!" passes.
			Regex regexObj = new Regex(@"^[a-zA-Z]");
			return regexObj.IsMatch(strToCheck);
		}
	
		public static bool IsIpAddress(string strToCheck)
		{
			Regex regexObj = new Regex(@"^(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])\.(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])\.(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])\.(\d{1,2}|1\d\d|2[0-4]\d|25[0-5])$");
			return regexObj.IsMatch(strToCheck);
		}

		public static bool IsConnectedToInternet()
		{
			bool blnConnected = true;
			return blnConnected;
		}

		public static void CreateWelcome(string welcome)
		{
			// OpenOrCreate plus a seek to the end appends to any existing file rather than
			// replacing it.
			FileStream		fsData = new FileStream(welcome, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
			StreamWriter	sWrite = new StreamWriter(fsData); 
				
			sWrite.AutoFlush = true;
      
			sWrite.BaseStream.Seek(0, System.IO.SeekOrigin.End);
			sWrite.WriteLine("<HTML>");
			sWrite.WriteLine("<HEAD>");
			sWrite.WriteLine("<title>Welcome to QuaveRo</title>");
			sWrite.WriteLine("</HEAD>");
			sWrite.WriteLine("<body>");
			sWrite.WriteLine("<table width=\"630\" height=\"260\" valign=\"top\">");
			sWrite.WriteLine("<tr>");
			sWrite.WriteLine("<td>");
			sWrite.WriteLine("<b>Setup Intructions:</b> <font size =\"-1\">(for complete information see the above Help system)</font>");
			sWrite.WriteLine("<ul>");
			sWrite.WriteLine("<li>Make sure you have a registered email address for use with QuaveRo.</li>");
			sWrite.WriteLine("<li>Make sure you have received a QuaveRo Key for use with your registered email address.</li>");
			sWrite.WriteLine("<li>Configure the above \"Accounts\" section of QuaveRo with your registered email information.</li>");
			sWrite.WriteLine("<li>Once configured this screen will be replaced with your QuaveRo Account information.</li>");
			sWrite.WriteLine("</ul>");
			sWrite.WriteLine("<b>Support:</b>");
			sWrite.WriteLine("<ul>");
			sWrite.WriteLine("<li>Please be sure to refer to the above QuaveRo Help system for complete information.</li>");
			sWrite.WriteLine("<li>Our <a href=\"http://www.vendor.example\" target=\"_blank\">website</a> has further documentation as well as demonstration videos.");
			sWrite.WriteLine("<li>We can also be contacted directly via email at <a href=\"mailto:support@vendor.example\">support@vendor.example</a>.</li>");
			sWrite.WriteLine("</ul>");
			sWrite.WriteLine("</td>");
			sWrite.WriteLine("</tr>");
			sWrite.WriteLine("</table>");
			sWrite.WriteLine("</body>");
			sWrite.WriteLine("</HTML>");      

			sWrite.Close();
			fsData.Close();
		}

		public static void CreateInet(string inetpage)
		{
			FileStream		fsData = new FileStream(inetpage, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
			StreamWriter	sWrite = new StreamWriter(fsData); 
				
			sWrite.AutoFlush = true;
      
			sWrite.BaseStream.Seek(0, System.IO.SeekOrigin.End);
			sWrite.WriteLine("<HTML>");
			sWrite.WriteLine("<HEAD>");
			sWrite.WriteLine("<title>Welcome to QuaveRo</title>");
			sWrite.WriteLine("</HEAD>");
			sWrite.WriteLine("<body>");
			sWrite.WriteLine("<table width=\"630\" height=\"260\" valign=\"top\">");
			sWrite.WriteLine("<tr>");
			sWrite.WriteLine("<td>");
			sWrite.WriteLine("<b>Please Check your Internet connection:</b>");
			sWrite.WriteLine("</td>");
			sWrite.WriteLine("</tr>");
			sWrite.WriteLine("</table>");
			sWrite.WriteLine("</body>");
			sWrite.WriteLine("</HTML>");      

			sWrite.Close();
			fsData.Close();
		}

		public static bool CheckIsRunning() 
		{
			Process[] processes;
			// The result includes the calling process, so a count above 1 means another instance
			// is running.
			processes = Process.GetProcessesByName("QuaveRo");

			if(processes.Length > 1) 
			{			
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Writes a message to the log
		/// </summary>
		public static void WriteLog(string strMessage)
		{
			try
			{
				// One log file per day under InstallDir. Any failure is swallowed, so logging
				// never throws to the caller.
				string logname = InstallDir + "\\" + String.Format("{0:yyyy-MM-dd}", System.DateTime.Now) + ".log";

				FileStream		fsData = new FileStream(logname, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
				StreamWriter	sWrite = new StreamWriter(fsData); 
				
				sWrite.AutoFlush = true;
      
				sWrite.BaseStream.Seek(0, System.IO.SeekOrigin.End);
				sWrite.WriteLine(System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + " | " + strMessage + "\r");
				sWrite.Close();
      
				fsData.Close();
			}
			catch(Exception) { }
		}
		
		/// <summary>
		/// keySize is in bits, and 256 gives a 32-byte key. initVector is taken as ASCII and must
		/// be 16 bytes to match the 128-bit block. Decrypt only succeeds with the same passphrase,
		/// salt, hash, iterations, IV and key size.
		/// </summary>
		public static string Encrypt(string plainText, 
			string passPhrase, 
			string saltValue, 
			string hashAlgorithm, 
			int passwordIterations, 
			string initVector, 
			int keySize) 
		{ 
			// Convert strings into byte arrays. 
			// Let us assume that strings only contain ASCII codes. 
			// If strings include Unicode characters, use Unicode, UTF7, or UTF8  
			// encoding. 
			byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
			byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);

			// Convert our plaintext into a byte array. 
			// Let us assume that plaintext contains UTF8-encoded characters. 
			byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText); 

			// First, we must create a password, from which the key will be  
			// derived. This password will be generated from the specified  
			// passphrase and salt value. The password will be created using 
			// the specified hash algorithm. Password creation can be done in 
			//  any number of iterations. 
			PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase,  
				saltValueBytes,  
				hashAlgorithm,  
				passwordIterations); 

			// Use the password to generate pseudo-random bytes for the encryption 
			// key. Specify the size of the key in bytes (instead of bits). 
			byte[] keyBytes = password.GetBytes(keySize / 8); 

			// Create uninitialized Rijndael encryption object. 
			RijndaelManaged symmetricKey = new RijndaelManaged();
			// It is reasonable to set encryption mode to Cipher Block Chaining 
			// (CBC). Use default options for other symmetric key parameters. 
			symmetricKey.Mode = CipherMode.CBC;

			// Generate encryptor from the existing key bytes and initialization  
			// vector. Key size will be defined based on the number of the key  
			// bytes. 
			ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);

			// Define memory stream which will be used to hold encrypted data. 
			MemoryStream memoryStream = new MemoryStream();

			CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write); 

			// Start encrypting. 
			cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length); 

			// Finish encrypting. 
			cryptoStream.FlushFinalBlock(); 

			// Convert our encrypted data from a memory stream into a byte array. 
			byte[] cipherTextBytes = memoryStream.ToArray(); 

			// Close both streams. 
			memoryStream.Close(); 
			// FlushFinalBlock runs before ToArray so that the padded last block is part of the
			// output.
			cryptoStream.Close(); 

			// Convert encrypted data into a base64-encoded string. 
			string cipherText = Convert.ToBase64String(cipherTextBytes);

			// Return encrypted string. 
			return cipherText; 
		} 

		public static string Decrypt(string cipherText,
			string passPhrase, 
			string saltValue, 
			string hashAlgorithm, 
			int passwordIterations, 
			string initVector, 
			int keySize) 
		{ 
			// Every failure, such as bad base64, a wrong key or bad padding, yields "". Callers
			// treat "" as "could not decrypt".
			string decrypt = "";
			try
			{
				// Convert strings defining encryption key characteristics into byte 
				// arrays. Let us assume that strings only contain ASCII codes. 
				// If strings include Unicode characters, use Unicode, UTF7, or UTF8  
				// encoding. 
				byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector); 
				byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue); 

				// Convert our ciphertext into a byte array. 
				byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

				// First, we must create a password, from which the key will be  
				// derived. This password will be generated from the specified  
				// passphrase and salt value. The password will be created using 
				// the specified hash algorithm. Password creation can be done in 
				// any number of iterations. 
				PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase,  
					saltValueBytes,  
					hashAlgorithm,  
					passwordIterations);

				// Use the password to generate pseudo-random bytes for the encryption 
				// key. Specify the size of the key in bytes (instead of bits). 
				byte[] keyBytes = password.GetBytes(keySize / 8); 

				// Create uninitialized Rijndael encryption object. 
				RijndaelManaged symmetricKey = new RijndaelManaged(); 

				// It is reasonable to set encryption mode to Cipher Block Chaining 
				// (CBC). Use default options for other symmetric key parameters. 
				symmetricKey.Mode = CipherMode.CBC;     

				// Generate decryptor from the existing key bytes and initialization  
				// vector. Key size will be defined based on the number of the key  
				// bytes. 
				ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);

				// Define memory stream which will be used to hold encrypted data. 
				MemoryStream memoryStream = new MemoryStream(cipherTextBytes); 

				CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

				// Since at this point we don't know what the size of decrypted data 
				// will be, allocate the buffer long enough to hold ciphertext; 
				// plaintext is never longer than ciphertext. 
				byte[] plainTextBytes = new byte[cipherTextBytes.Length]; 
            
				// Start decrypting. 
				int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length); 

				// Close both streams. 
				memoryStream.Close(); 
				cryptoStream.Close(); 

				// Convert decrypted data into a string.  
				decrypt = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
			}
			catch
			{
				decrypt = "";
			}
			return decrypt;
		}

		/// <summary>
		/// An empty input returns "" without decrypting. The SHA1 hash and password salt differ
		/// from the license and cache settings, so those ciphertexts are not interchangeable.
		/// </summary>
		public static string DecryptPassword(string strVal)
		{
			string strRet = "";
			if(strVal != "")
				strRet = Decrypt(strVal, "PASSPHRASE_PLACEHOLDER", "PASSWORD_SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256);

			return strRet;
		}

		public static string EncryptPassword(string strVal)
		{
			string strRet = "";
			if(strVal != "")
				strRet = Encrypt(strVal, "PASSPHRASE_PLACEHOLDER", "PASSWORD_SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256);

			return strRet;
		}

		public static void GetVersion(string email, string key)
		{
			WebClient myClient=new WebClient();         // create object used for getting the file
			try
			{
				// '+' in the key is replaced by '_' because a '+' in a query string reads back as
				// a space. The email and key are not otherwise escaped. Failures are only logged,
				// and only when Logging is on.
				myClient.DownloadFile("http://www.vendor.example/ControlCenter/version.aspx?e=" + email + "&k=" + key.Replace("+", "_"), InstallDir + "\\version");
			}
			catch(Exception ex)
			{
				if(Logging)
					Globals.WriteLog("MLERROR: Update Account Failed" + ex.Message);
			}
			finally
			{
				myClient.Dispose();        //clean up the obect
				myClient = null;
			}
		}

		public static string GetIPAddress(string Domain)
		{
			string strReturnValue = "";
			try
			{
				// Only the first resolved address is used. A lookup failure or an empty list gives
				// "".
				IPAddress ip = System.Net.Dns.Resolve(Domain).AddressList[0];
				strReturnValue = ip.ToString();
			}
			catch
			{
				strReturnValue = "";
			}
			return strReturnValue;
		}

		public static string ReverseIPAddress(string IPAddress)
		{
			string strReturnValue = "";
			string[] strIP = IPAddress.Split('.');
			foreach(string segment in strIP)
				strReturnValue = segment + "." + strReturnValue;

			if(strReturnValue.EndsWith("."))
				strReturnValue = strReturnValue.Substring(0, strReturnValue.Length - 1);

			return strReturnValue;
		}

		public static void AddToCache(string writewhat)
		{
			// The input must contain '|'. Without it, Substring(0, -1) throws outside the try
			// below. Only the first '|' splits, so any later '|' stays in the mail part.
			string strKey = writewhat.Substring(0, writewhat.IndexOf("|"));
			string strMail = writewhat.Substring(writewhat.IndexOf("|") + 1);

			if(strKey != "" && strMail != "")
			{
				try
				{
					string logname = InstallDir + "\\mllookup";

					strKey = Encrypt(strKey, "PASSPHRASE_PLACEHOLDER", "CACHE_SALT_PLACEHOLDER", "MD5", 2, "IV_PLACEHOLDER16", 256);
					strMail = Encrypt(strMail, "PASSPHRASE_PLACEHOLDER", "CACHE_SALT_PLACEHOLDER", "MD5", 2, "IV_PLACEHOLDER16", 256);

					FileStream		fsData = new FileStream(logname, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
					StreamWriter	sWrite = new StreamWriter(fsData); 
				
					sWrite.AutoFlush = true;
      
					sWrite.BaseStream.Seek(0, System.IO.SeekOrigin.End);
					// Each cache line holds the encrypted key and the encrypted mail, separated by
					// a tab.
					sWrite.WriteLine(strKey + "\t" + strMail + "\r");
					sWrite.Close();
      
					fsData.Close();
				}
				catch(Exception e)
				{
					if(Logging)
						WriteLog("MLERROR: Adding to Cache: " + e.Message);
				}
			}
		}
	}
}
