/*
 * Helpers for the patch tool that tie together the registry, the SQL database, zip packages and
 * file permissions. Registry reads and writes go through getRegValue and setRegValue, which pick
 * the root key by process bitness. getConnString builds the SQL login from those values and
 * decrypts the stored password. writeClientVersionToDB opens its connection through
 * SqlOpenWithRetry before updating the version row. getClientVersion reads the package version
 * from an ini file through ProdSec, copyOldConfig carries config entries from an old zip package
 * into a new one, and makeUserGuestReadable resets the installer file's explicit permissions.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Text;
using System.Net.NetworkInformation;

using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;		// Window Data Protection
using Microsoft.Win32;
using System.Threading;

using ICSharpCode.SharpZipLib.Zip;

namespace NorraDex
{
    class CTServerInfoTool
    {		
		/// <summary>
		/// SqlOpenWithRetry sleeps this long between failed opens. With 30 retries that is 30 × 10
		/// s = 300 s of waiting, plus the 15-second connect timeout of each attempt.
		/// </summary>
		private const int SQLOPEN_RETRY_SLEEP_IN_MS = 1000 * 10; 		// 10 seconds
		/// <summary>
		/// This counts retries after the first failed open, so up to 31 Open calls are made before
		/// the last exception is rethrown.
		/// </summary>
		private const int SQLOPEN_MAX_RETRY_COUNT = 30; 				// about 5 minutes
		
        /// <summary>
        /// Copy configuration from old package to the new package.
        /// </summary>
        /// <param name="oldZipPath"> old package path </param>
        /// <param name="newZipPath"> new package path </param>
        public static void copyOldConfig(string oldZipPath, string newZipPath)
        {
            // Each row lists two alternative entry paths for the same file in two package layouts.
            // Only the first path found in the old zip is copied.
            string[][] fileList = { 
                new string[]{ "tmsminstall.mpkg/Contents/Resources/conf/ServerInfo.plist", "tmsminstall/Resources/conf/ServerInfo.plist" },
                new string[]{ "tmsminstall.mpkg/Contents/Resources/conf/broker.pem", "tmsminstall/Resources/conf/broker.pem" }
            };
			
            using (ZipFile oldZipFile = new ZipFile(oldZipPath) )
            {
                using (ZipFile newZipFile = new ZipFile(newZipPath))
                {
                    // Every Add is staged between BeginUpdate and CommitUpdate, so the new zip is
                    // rewritten once after both pairs are processed. A pair with no path present
                    // in the old zip adds nothing.
                    newZipFile.BeginUpdate();
                    foreach (string[] aFilePair in fileList)
                    {
                        foreach (string aFile in aFilePair)
                        {
                            // FindEntry with ignoreCase true matches the name regardless of case,
                            // and a negative index means the entry is absent.
                            if (oldZipFile.FindEntry(aFile, true) >= 0)
                            {
                                // Copy data from the old zip
                                ZipEntry entry = oldZipFile.GetEntry(aFile);
                                System.IO.Stream stream = oldZipFile.GetInputStream(entry);
                                MemoryStreamDataSource memDS = new MemoryStreamDataSource(stream);

                                // The entry keeps the same name inside the new package that it had
                                // in the old one.
                                newZipFile.Add(memDS, aFile);

                                // To new zip
                                break;
                            }
                        }
                    }
                    newZipFile.CommitUpdate();
                }
            }
        }

        /// <summary>
        /// Write client package version in the database
        /// </summary>
        public static int writeClientVersionToDB(string strVersion)
        {
            // Returns the number of rows the UPDATE changed, which is 0 when no row matches the
            // fixed CompType/CompID pair.
            int result = 0;
            string conn_str = getConnString();
            using (SqlCommand cmd = new SqlCommand())
            {
                using (SqlConnection conn = new SqlConnection(conn_str))
                {
                    // Opening goes through SqlOpenWithRetry, so this call can block for several
                    // minutes and throws only after all retries fail.
                    SqlOpenWithRetry(conn);
                    cmd.Connection = conn;
                    cmd.CommandText = "UPDATE dbo.[tb_ServerComponentInfo] SET CompVersion=@ver, UpdateDate=@dt, CompVersionNum=@vernum WHERE CompType=1 AND CompID=620 ";
                    string[] numbers = strVersion.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    string numStr = "";
                    double number = 0; //Save version number to improve the performance while search by order by desc
                    // Joins the dotted parts into one decimal, keeping a point only after the
                    // first part. "5.2.1234" gives "5.21234", "3" gives "3.", and an empty string
                    // gives "", which leaves number at 0.
                    for (int i = 0; i < numbers.Length; ++i)
                    {
                        numStr += (i == 0 ? numbers[i] + "." : numbers[i]);
                    }

                    // The invariant culture keeps '.' as the separator on any locale. When parsing
                    // fails, TryParse sets number to 0, and that 0 is what gets stored.
                    double.TryParse(numStr, System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowExponent, 
                        System.Globalization.CultureInfo.InvariantCulture, out number);

                    cmd.Parameters.Clear();
                    // The full text goes in @ver, while the joined numeric form goes in @vernum.
                    cmd.Parameters.Add("@ver", SqlDbType.VarChar, 19).Value = strVersion;
                    // DateTime.Now is local server time, not UTC.
                    cmd.Parameters.Add("@dt", SqlDbType.DateTime).Value = System.DateTime.Now;
                    cmd.Parameters.Add("@vernum", SqlDbType.Decimal).Value = number;
                    result = cmd.ExecuteNonQuery();
                }
            }
            return result;
        }
		
		/// <summary>
		/// Calls Open until it succeeds. Each failure is logged and followed by a 10-second sleep,
		/// except the failure that pushes retry_cnt past SQLOPEN_MAX_RETRY_COUNT, which is rethrown
		/// without logging. The caller keeps ownership of conn and disposes it.
		/// </summary>
		public static void SqlOpenWithRetry(SqlConnection conn)
		{
			int retry_cnt = 0;

			while( retry_cnt <= SQLOPEN_MAX_RETRY_COUNT )
			{
				try
				{
					conn.Open();               
				}
				catch( Exception ex )
				{
					retry_cnt++;
					
					if( retry_cnt > SQLOPEN_MAX_RETRY_COUNT ) // Check it
					{
						throw ex;
					}
					
					CTLog.Error(ex.ToString());
					CTLog.Log("SqlConnection open failed so wait {0} seconds to retry. Retry count={1}", SQLOPEN_RETRY_SLEEP_IN_MS/1000, retry_cnt);
					
					// Sleep and then retry
					Thread.Sleep( SQLOPEN_RETRY_SLEEP_IN_MS );
					
					continue;
				}				
				// Reached only after Open returns without throwing.
				break;
			}
		}

        /// <summary>
        /// Get database connection string
        /// </summary>
        public static string getConnString()
        {
            // Get sql server and password from registry
            
            // DBServer
            string server = getRegValue("DBServer", "") as string;
            
            // DBPassword
            string password = string.Empty;
            // The password must be stored as binary data. Any other type makes the as-cast null,
            // which leaves password empty and triggers the exception below.
            byte[] byPassword = getRegValue("DBPassword", "") as byte[];
            if (byPassword != null)
            {
                // Decryption uses the current Windows user's DPAPI key, so the tool must run under
                // the account that encrypted the value; otherwise Unprotect throws a
                // CryptographicException.
                byte[] pass = ProtectedData.Unprotect( byPassword, null, DataProtectionScope.CurrentUser);     // 使用當前 User credential
                password = Encoding.UTF8.GetString(pass);
            }

			// The server is checked before the password, and an empty decrypted password is
			// treated the same as a missing one.
			if( string.IsNullOrEmpty(server) == true )
			{
                throw new System.Exception("No ELREDOR DB server is written in system registry");				
			}
			
            if (string.IsNullOrEmpty(password) == true)
			{
				throw new System.Exception("No ELREDOR DB password is written in system registry");
			}
			
			
            // Database name and user fall back to the CommonData defaults when the values are
            // absent. The ?? below covers the null returned when the registry key itself is
            // missing or the value is not a string.
            string dbname = getRegValue("DBName", CommonData.DB_NAME) as string;

            // DBUsername
            string username = getRegValue("DBUsername", CommonData.DB_USER) as string;

            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = server;
            builder.InitialCatalog = dbname ?? string.Empty;
            builder.UserID = username ?? string.Empty;
            builder.Password = password;
            // ConnectTimeout is in seconds and applies to each Open attempt in SqlOpenWithRetry.
            builder.AsynchronousProcessing = true;
            builder.ConnectTimeout = 15;
            return builder.ConnectionString;
        }

        // Permission of client installer
        public static void makeUserGuestReadable(string clientInstaller, double iisVer)
        {
            // All changes are made on this in-memory security descriptor and take effect only at
            // SetAccessControl at the end. SetAccessRuleProtection(false, ...) leaves the file
            // open to inheritance, so its second argument has no effect.
            FileSecurity fs = File.GetAccessControl(clientInstaller);

            // Protected means we don't want to transfer the parent's permissions into the new object
            fs.SetAccessRuleProtection(false, true);
            // Clear all rule
            foreach (FileSystemAccessRule rule in fs.GetAccessRules(true, false, typeof(NTAccount)))
            {
                // Only explicit rules were listed (includeExplicit true, includeInherited false),
                // so rules inherited from the parent folder stay in place.
                fs.RemoveAccessRule(rule);
            }

            // windows8 上會記般 iis_iusrs 成 S-1-5-17
            if (iisVer >= 7)
            {
                // Versions 7 and above grant read/execute to this single SID. Lower values,
                // including 0 for an unknown version, grant it to the two built-in groups below.
                SecurityIdentifier iis_iusrs = new SecurityIdentifier("S-1-5-17");
                fs.SetAccessRule(new System.Security.AccessControl.FileSystemAccessRule(iis_iusrs, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
            }
            else
            {
                SecurityIdentifier iusr = new SecurityIdentifier("S-1-5-32-546"); // S-1-5-32-546 = BUILTIN\\Guests
                SecurityIdentifier user = new SecurityIdentifier("S-1-5-32-545");  // S-1-5-32-545 = BUILTIN\\Users

                // 回復原先的權限
                fs.SetAccessRule(new System.Security.AccessControl.FileSystemAccessRule(iusr, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
                // SetAccessRule replaces any existing allow rule for the same identity instead of
                // adding a second one.
                fs.SetAccessRule(new System.Security.AccessControl.FileSystemAccessRule(user, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
            }

            // We failed if we apply new ACL by only quoting data
            File.SetAccessControl(clientInstaller, fs);
        }
        /// <summary>
        /// 找出目前的工作目錄
        /// </summary>
        /// <returns> 目前的工作目錄 </returns>
        public static string GetHomeDir()
        {
            // This is relative to the process's current directory, so the result depends on where
            // the tool was launched from, not where the executable lives.
            return System.IO.Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// Get ELREDOR active update path from the registry
        /// </summary>
        public static string getTMSMAUPath()
        {
            string regPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\AlmeZo\\OfficeScan\\service\\Information";
            string key = "Local_Path";
            // GetValue returns the "" default when the value is missing and null when the key is
            // missing. Either way, the path built below then starts with a relative "..\".
            string auPath = Microsoft.Win32.Registry.GetValue(regPath, key, "") as string;

            string elredorAUPath = getRegValue(CommonData.REGISTRY_ACTIVE_UPDATE, "ComponentStore", "") as string;
            // The ".." step climbs from Local_Path to its parent, which only works when Local_Path
            // ends with a separator. The component store name from the product's ActiveUpdate key
            // becomes the last path segment.
            return string.Format(@"{0}..\Addon\ELREDOR\{1}", auPath, elredorAUPath);
        }

        /// <summary>
        /// Get ELREDOR client version from am ini file
        /// </summary>
        public static string getClientVersion(string strIniPath, uint auid)
        {
            //1. Get the version info from _ELREDOR_ELREDOR.ini which is generated by TMSAS
            ProdSec prodsec = new ProdSec(strIniPath, auid, CommonData.LANG, CommonData.PLATFORM);
            // ProdSec substitutes a non-empty default for a missing Version, so only a missing
            // Build can make the check below true.
            string build = prodsec.Build;
            string version = prodsec.Version;
            if (build == "" || version == "")
            {
                throw new System.Exception("No ELREDOR Client Package information is written in AU system file");
            }

            // For example, Version "1.0" and Build "1234" give "1.0.1234", the dotted form that
            // writeClientVersionToDB splits.
            return string.Format("{0}.{1}", version, build);
        }

        /// <summary>
        /// 找出webserver環境 (IIS5 or IIS7)
        /// </summary>
        /// <returns> 執行環境的 webserver 版本 </returns>
        public static double getIISVersion()
        {
            double WebServerVersion = 0;
            // The "0" default covers a missing value, and the null check covers a missing key.
            // TryParse here uses the current culture and leaves 0 when parsing fails.
            object version = Microsoft.Win32.Registry.GetValue(CommonData.REGISTRY_IIS_ROOT, CommonData.REGISTRY_IIS_VERSION, "0");
            if (version != null)
            {
                double.TryParse(version.ToString(), out WebServerVersion);
            }

            return WebServerVersion;
        }

        /// <summary>
        /// Get the ELREDOR version from the registry
        /// </summary>
        public static double getELREDORVersion()
        {
            string version = getRegValue(CommonData.REGISTRY_VERSION, "") as string; //"2.0"
            if (!string.IsNullOrEmpty(version))
            {
                // Parsing uses the invariant culture, so "2.0" reads as 2 on any locale. A
                // non-numeric value throws FormatException here.
                return double.Parse(version, System.Globalization.CultureInfo.InvariantCulture);
            }
            return 0;
        }

        /// <summary>
        /// IntPtr.Size is 8 only in a 64-bit process, which then reads under REGISTRY_ROOT_WOW64; a
        /// 32-bit process uses REGISTRY_ROOT. Returns defaultValue when the value is absent and
        /// null when the root key is absent.
        /// </summary>
        public static object getRegValue(string name, object defaultValue)
        {
            if (IntPtr.Size == 8)
            {
                return Microsoft.Win32.Registry.GetValue(CommonData.REGISTRY_ROOT_WOW64, name, defaultValue);
            }
            //32 bit
            return Microsoft.Win32.Registry.GetValue(CommonData.REGISTRY_ROOT, name, defaultValue);
        }

        /// <summary>
        /// Uses the same root choice as above, with key appended as a subkey. An empty key reads
        /// the root itself, so getRegValue("", n, d) matches getRegValue(n, d).
        /// </summary>
        public static object getRegValue(string key, string name, object defaultValue)
        {
            string section = IntPtr.Size == 8 ? CommonData.REGISTRY_ROOT_WOW64 : CommonData.REGISTRY_ROOT;
            if (key != string.Empty)
                section = section + "\\" + key;
            return Microsoft.Win32.Registry.GetValue(section, name, defaultValue);
        }

        /// <summary>
        /// Writes under the same bitness-dependent root that getRegValue reads, so both see one
        /// location within a process. Registry.SetValue creates the key if it does not exist.
        /// </summary>
        public static void setRegValue(string name, object value)
        {
            if (IntPtr.Size == 8)
            {
                Microsoft.Win32.Registry.SetValue(CommonData.REGISTRY_ROOT_WOW64, name, value);
                return;
            }
            //32 bit
            Microsoft.Win32.Registry.SetValue(CommonData.REGISTRY_ROOT, name, value);
        }

        /// <summary>
        /// This is the subkey variant; the argument named defaultValue is the value actually
        /// written.
        /// </summary>
        public static void setRegValue(string key, string name, object defaultValue)
        {
            string section = IntPtr.Size == 8 ? CommonData.REGISTRY_ROOT_WOW64 : CommonData.REGISTRY_ROOT;
            if (key != string.Empty)
                section = section + "\\" + key;
            Microsoft.Win32.Registry.SetValue(section, name, defaultValue);
        }
	}
}
