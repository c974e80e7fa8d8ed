/*
 * Thin wrapper over the Win32 private-profile functions for one ini file whose path is set at
 * construction. Writes throw when the API returns 0. The two-argument read throws when the last
 * Win32 error is nonzero. The three-argument read skips error checks and substitutes a default for
 * an empty result.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;   //DllImport

namespace NorraDex
{
    class IniFile
    {
        /// <summary>
        /// This field is public and mutable, so changing it redirects later reads and writes on the
        /// same instance.
        /// </summary>
        public string path;

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString", SetLastError = true)]
        private static extern int WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString", SetLastError = true)]
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="INIPath">ini 檔案路徑</param>
        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// 把Section,Key寫入到ini檔案中
        /// </summary>
        /// <param name="Section">段名</param>
        /// <param name="Key">鍵名</param>
        public void IniWriteValue(string Section, string Key, string Value)
        {
            // The API returns 0 on failure. The error code is read right after the call so that no
            // other API call can overwrite it.
            int ret = WritePrivateProfileString(Section, Key, Value, this.path);
            
            // Throw on any errors
            int errorcode = Marshal.GetLastWin32Error();
            if(0 == ret)
            {
                throw new System.Exception(string.Format("Can't write ini: ret = {0}, Section = {1}, Key = {2}, Value = {3}", errorcode, Section, Key, Value));
            }
        }

        /// <summary>
        /// 讀取 INI的一個段中的值
        /// </summary>
        /// <param name="Section">段名</param>
        /// <param name="Key">鍵名</param>
        public string IniReadValue(string Section, string Key)
        {
            // The buffer holds 255 characters and the same size is passed to the API, so longer
            // values come back truncated.
            System.Text.StringBuilder temp = new System.Text.StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, this.path);

            // Throw on any errors
            int errorcode = Marshal.GetLastWin32Error();
            if (0 != errorcode)
            {
                throw new System.Exception(string.Format("Can't get ini: ret = {0}, Section = {1}, Key = {2}", errorcode, Section, Key));
            }

            return temp.ToString();
        }

        /// <summary>
        /// 讀取 INI的一個段中的值
        /// </summary>
        /// <param name="sSection">段名</param>
        /// <param name="sKey">鍵名</param>
        /// <param name="sDef">無值時的預設值</param>
        public string IniReadValue(string sSection, string sKey, string sDef)
        {
            System.Text.StringBuilder temp = new System.Text.StringBuilder(255);
            // There is no error check here, so a missing key, a missing file and an empty value
            // all return sDef.
            GetPrivateProfileString(sSection, sKey, "", temp, 255, this.path);
            string value = temp.ToString();
            if (value == string.Empty)
            {
                value = sDef;
            }

            return value;
        }
    }
}
