/*
 * Checks the patch's INI handling: PatchManager.prepareIni reading info.ini, ProdSec taking its
 * fields from a server.ini product listing and section, and ProdSec.WriteToIni writing them back,
 * read again through IniFile. Each test calls Run.Fresh first, so the relative file names land in
 * a new, empty current folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace NorraDex.Tests
{
    public class IniTests
    {
        [Fact]
        public void PrepareIniNeedsTheVersionAndAnExistingPackage()
        {
            Run.Fresh();
            File.WriteAllText("tmsminstall.zip", "new");
            const string ini = "[Client_Package]\nVersion = 2.5\nBuild=1234\nFilePath1=tmsminstall.zip\nFilePath2={0}\n[patch_info]\nID=7\n";

            // FilePath2 names a package that does not exist and prepareIni still returns true. The
            // next case, with FilePath1 missing, returns false.
            File.WriteAllText("info.ini", string.Format(ini, "missing.mpkg.zip"));
            Assert.True(new PatchManager(7).prepareIni());

            File.WriteAllText("info.ini", string.Format(ini, "missing.mpkg.zip").Replace("tmsminstall.zip", "missing.zip"));
            Assert.False(new PatchManager(7).prepareIni());

            // With no Version line, prepareIni throws exactly Exception rather than returning
            // false.
            File.WriteAllText("info.ini", string.Format(ini, "").Replace("Version = 2.5", ""));
            Assert.Throws<Exception>(() => new PatchManager(7).prepareIni());
        }

        [Fact]
        public void ProdSecSectionFollowsTheAllProductVersion()
        {
            Run.Fresh();
            File.WriteAllText("server.ini", "[All_Product]\nProduct.620=desc, 2.5, 3.9\n[Info_620_25000_1_4865]\nBuild=1234\nPath=a.zip,10\n"
                + "[Info_621_10000_1_4865]\nBuild=99\n");

            // 620 is listed as "desc, 2.5, 3.9", so Version and Min read 2.5 and Max reads 3.9,
            // and Build and Path come from the section named with 25000.
            ProdSec listed = new ProdSec("server.ini", 620, 1, 4865);
            Assert.Equal(new[] { "2.5", "1234", "a.zip,10", "3.9", "2.5" }, new[] { listed.Version, listed.Build, listed.Path, listed.Max, listed.Min });

            // 621 has no listing: Version and Min fall back to 1.0, the section named with 10000
            // gives Build 99, and Max still reads 3.9.
            ProdSec unlisted = new ProdSec("server.ini", 621, 1, 4865);
            Assert.Equal(new[] { "1.0", "99", "3.9", "1.0" }, new[] { unlisted.Version, unlisted.Build, unlisted.Max, unlisted.Min });
        }

        [Fact]
        public void WriteToIniRaisesMaxProductIdAndAddsOnlyMissingEntries()
        {
            Run.Fresh();
            File.WriteAllText("server.ini", "[All_Product]\nMaxProductID=700\nProduct.620=keep, 1.0, 3.9\n");
            IniFile ini = new IniFile("server.ini");

            // 620 is listed with 1.0, so the build goes to Info_620_10000_1_4865. MaxProductID
            // stays 700 because 620 is below it, and the listing is kept as written.
            ProdSec known = new ProdSec("server.ini", 620, 1, 4865);
            known.Build = "1234";
            known.WriteToIni("server.ini");
            Assert.Equal("700", ini.IniReadValue("All_Product", "MaxProductID"));
            Assert.Equal("keep, 1.0, 3.9", ini.IniReadValue("All_Product", "Product.620"));
            Assert.Equal("1234", ini.IniReadValue("Info_620_10000_1_4865", "Build"));

            // The read of the missing entry leaves last error 2 behind the writes that succeed, and
            // a culture with a decimal comma writes the versions as the invariant culture does.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // 800 is above 700, so the write raises MaxProductID to 800 and adds a Product.800
                // listing with the 1.0 and 3.9 defaults.
                new ProdSec("server.ini", 800, 1, 4865).WriteToIni("server.ini");
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Equal("800", ini.IniReadValue("All_Product", "MaxProductID"));
            Assert.Equal("800, 1.0, 3.9", ini.IniReadValue("All_Product", "Product.800"));
            Assert.Equal("1.0", ini.IniReadValue("Info_800_10000_1_4865", "Min"));

            Assert.Throws<Exception>(() => new IniFile("missing/server.ini").IniWriteValue("All_Product", "MaxProductID", "1"));
        }
    }
}
