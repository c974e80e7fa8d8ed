/*
 * Holds one product's package record from an ini file: the [All_Product] entry keyed by product
 * id, and an Info_* section with Version, Build, Path, Max and Min. The reading constructor parses
 * the [All_Product] entry first, because the version it yields both names the Info_* section and
 * supplies defaults for missing keys. ChangeAuid rekeys the record for another id. WriteToIni
 * writes it back, raising MaxProductID when needed and adding the [All_Product] entry only if it
 * is absent.
 */
using System;
using System.Linq;

namespace NorraDex
{
    /// <summary>
    /// 用來讀寫產品安裝包的資訊
    /// </summary>
    class ProdSec
    {
        const string sec_All_Prod = "All_Product";
        const string key_Max_ProdID = "MaxProductID";

        uint _AUID;
        string _Section;    //  * [Info_%d_%.5d_%d_%d],auid + language + platform + version
        string _All_Prod_Key;   // * [All_Product] Product.%d = %s, ..., ex:3531=ELREDOR product|Mobile_Security_for_Communication_Servers,1.0,2.5
        /// <summary>
        /// Holds the first comma field of the [All_Product] entry, or the id as text when the entry
        /// is missing. It is written back as the entry's first field.
        /// </summary>
        string _All_Prod_Desc;

        public string Version;
        public string Build;
        public string Path;
        public string Max;
        public string Min;

        /// <summary>
        /// For reading ProdSec structure from the ini file
        /// </summary>
        public ProdSec(string strIniPath, uint inAUID, uint inLanguage, uint inPlatform)
        {
            IniFile ini = new IniFile(strIniPath);
            // These fallbacks apply when the [All_Product] entry has fewer than three fields. With
            // three fields, an unparsable or non-positive value also falls back to them, because a
            // failed TryParse sets its output to 0.
            double ver = 1;
            double max = 3.9;

            _AUID = inAUID;
            _All_Prod_Key = string.Format("Product.{0}", inAUID);

            //
            // All_Product
            //
            string str = ini.IniReadValue(sec_All_Prod, _All_Prod_Key, "");
            if (str == "")
            {
                _All_Prod_Desc = _AUID.ToString();
            }
            else 
            {
                // The expected form is "desc, ver, max". With one or two fields, only the
                // description is taken.
                string[] verlist = str.Split(new char[] { ',' });
                if (verlist.Length > 0)
                {
                    _All_Prod_Desc = verlist[0];
                    if(verlist.Length > 2)
                    {
                        double.TryParse(verlist[1].Trim(), System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowExponent,
                        System.Globalization.CultureInfo.InvariantCulture, out ver);
                        double.TryParse(verlist[2].Trim(), System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowExponent,
                        System.Globalization.CultureInfo.InvariantCulture, out max);
                        ver = ver <= 0 ? 1.0 : ver;
                        max = max <= 0 ? 3.9 : max;
                    }
                }
            }

            //
            // Info
            //

            _Section = string.Format("Info_{0}_{3:#00000}_{1}_{2}", inAUID, inLanguage, inPlatform, ver * 10000);
            // _Section puts ver × 10000 in the second slot with at least five digits, so id 3531,
            // ver 2.5, language 1 and platform 2 give "Info_3531_25000_1_2". Missing keys default
            // to ver or max with one decimal, for example 1 becomes "1.0".
            Version = ini.IniReadValue(_Section, "Version", string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:#0.0}", ver));
            Build = ini.IniReadValue(_Section, "Build", "");
            Path = ini.IniReadValue(_Section, "Path", "");
            Max = ini.IniReadValue(_Section, "Max", string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:#0.0}", max));
            Min = ini.IniReadValue(_Section, "Min", string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:#0.0}", ver));
        }

        /// <summary>
        /// Copies every field, including the private keys, so the copy writes to the same section
        /// and entry as the source until ChangeAuid is called on it.
        /// </summary>
        public ProdSec(ProdSec ps)
        {
            _AUID = ps._AUID;
            _Section = ps._Section;
            _All_Prod_Desc = ps._All_Prod_Desc;
            _All_Prod_Key = ps._All_Prod_Key;

            Version = ps.Version;
            Build = ps.Build;
            Path = ps.Path;
            Max = ps.Max;
            Min = ps.Min;
        }

        public uint Auid
        {
            get { return _AUID; }
        }

        /// <summary>
        /// Assign new auid for the upgrade from the old auid to the new one
        /// </summary>
        /// <param name="inAuid">the new auid</param>
        /// <param name="strProdDesc">the product description</param>
        public void ChangeAuid(uint inAuid, string strProdDesc)
        {
            // Replaces only the Info_<id> prefix and keeps the version, language and platform
            // parts, so "Info_3531_25000_1_2" with new id 4000 becomes "Info_4000_25000_1_2".
            // Version, Build, Path, Max and Min are unchanged.
            _Section = _Section.Replace(string.Format("Info_{0}", _AUID), string.Format("Info_{0}", inAuid));
            _All_Prod_Key = string.Format("Product.{0}", inAuid);
            _All_Prod_Desc = strProdDesc;
            _AUID = inAuid;
        }

        /// <summary>
        /// Write setting into the System.ini
        /// </summary>
        /// <param name="strIniPath">the ini file path</param>
        public void WriteToIni(string strIniPath)
        {
            // Each IniWriteValue throws on failure, so a failure part way through leaves the
            // earlier keys already written.
            IniFile ini = new IniFile(strIniPath);

            // [Info_%d_%.5d_%d_%d]
            ini.IniWriteValue(_Section, "Version", Version);
            ini.IniWriteValue(_Section, "Build", Build);
            ini.IniWriteValue(_Section, "Path", Path);
            ini.IniWriteValue(_Section, "Max", Max);
            ini.IniWriteValue(_Section, "Min", Min);

            // [All_Product]
            // Product.%d = %s,
            int id = int.Parse(ini.IniReadValue(sec_All_Prod, key_Max_ProdID, "0"));
            // MaxProductID only grows: it is rewritten when the stored value is below this id. A
            // missing key reads as "0", and non-numeric text makes int.Parse above throw.
            if ((uint)id < _AUID)
            {
                ini.IniWriteValue(sec_All_Prod, key_Max_ProdID, _AUID.ToString());
            }

            // An existing entry is not rewritten; the Max and Min version are not updated by agent
            string exist = ini.IniReadValue(sec_All_Prod, _All_Prod_Key, "");
            // The new entry lists Min before Max, which matches the constructor reading the second
            // field as the version and the third as max, for example "desc, 2.5, 3.9".
            if (exist == "")
            {
                ini.IniWriteValue(sec_All_Prod, _All_Prod_Key, string.Format("{0}, {1}, {2}", _All_Prod_Desc, Min, Max));
            }
        }
    }
}
