/*
 * Drives the program's -u, -u -iis7 and -r jobs through Run.Main. Each xUnit test gets a new
 * instance, so the constructor rebuilds everything first: info.ini and two new packages in the
 * patch folder, a server.ini listing four products at 2.0 build 1000, old packages in the store's
 * ClientInstall and product folders, the registry values the program reads, and a SqlServer on a
 * free loopback port. Afterwards the tests read the zip entries, server.ini, the registry and the
 * SQLite file behind that server to see what the job changed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Mono.Data.Sqlite;
using NorraDex.Stubs;
using Xunit;

namespace NorraDex.Tests
{
    /// <summary>
    /// The patch, IIS 7 patch and restore jobs on a server laid out in a fresh ROOT: the patch
    /// folder ROOT/PCCSRV, the AU store ROOT/Addon/ELREDOR/ClientAU and the SQL Server stand-in.
    /// </summary>
    public class JobTests
    {
        const string Conf = "tmsminstall/Resources/conf/";
        static readonly string[] Packages = { "tmsminstall.zip", "tmsminstall.mpkg.zip" };
        /// <summary>
        /// By the id &gt; 600 choice used below, 620 and 621 point at tmsminstall.zip, while 465
        /// and 469 point at tmsminstall.mpkg.zip.
        /// </summary>
        static readonly uint[] Ids = { 620, 621, 465, 469 };

        readonly string _store, _back, _database, _serverIni;

        public JobTests()
        {
            string root = Run.Fresh();
            _store = Path.Combine(root, "Addon/ELREDOR/ClientAU");
            // The folder is back_7 because info.ini sets Patch_Info ID=7.
            _back = Path.Combine(root, "Addon/ELREDOR/back_7");
            File.WriteAllText("info.ini", "[Client_Package]\nVersion=2.5\nBuild=1234\nFilePath1=tmsminstall.zip\nFilePath2=tmsminstall.mpkg.zip\n[Patch_Info]\nID=7\n");
            StringBuilder serverIni = new StringBuilder("[All_Product]\nMaxProductID=621\n");
            foreach (uint id in Ids)
                serverIni.AppendFormat("Product.{0}=Client, 2.0, 3.9\n", id);
            foreach (uint id in Ids)
                serverIni.AppendFormat("[Info_{0}_20000_1_4865]\nVersion=2.0\nBuild=1000\nPath={1},100\n", id, Packages[id > 600 ? 0 : 1]);
            Directory.CreateDirectory(Path.Combine(_store, "ClientInstall"));
            Directory.CreateDirectory(Path.Combine(_store, "product"));
            _serverIni = serverIni.ToString();
            File.WriteAllText(Path.Combine(_store, "server.ini"), _serverIni);
            foreach (string package in Packages)
            {
                Zip(package, "new", "tmsminstall/app");
                // Store copies also hold ServerInfo.plist and broker.pem. The patch test expects
                // those two to stay "old" in ClientInstall while tmsminstall/app becomes "new".
                Zip(Path.Combine(_store, "ClientInstall", package), "old", "tmsminstall/app", Conf + "ServerInfo.plist", Conf + "broker.pem");
                Zip(Path.Combine(_store, "product", package), "old", "tmsminstall/app", Conf + "ServerInfo.plist", Conf + "broker.pem");
            }

            // Port 0 lets the system pick a free port. It is read and released so the SqlServer
            // can listen on it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            SqlServer server = new SqlServer(port, Path.Combine(root, "data"), "sa", "Secret1", "db_ELREDOR");
            // Serve loops forever, so it runs on a background thread that does not keep the test
            // process alive.
            new Thread(server.Serve) { IsBackground = true }.Start();
            _database = "Data Source=" + Path.Combine(root, "data/db_ELREDOR.db");

            Run.Set("Version", "2.0");
            Run.Set("ServerType", 2);
            Registry("ComponentStore", "ClientAU");
            Registry("StorageSync", 0);
            Run.Set("DBServer", "127.0.0.1," + port);
            // The password is stored as bytes protected for the current user; they must decode to
            // the Secret1 the server checks at login.
            Run.Set("DBPassword", ProtectedData.Protect(Encoding.UTF8.GetBytes("Secret1"), null, DataProtectionScope.CurrentUser));
            Run.Set("DBName", "db_ELREDOR");
            Run.Set("DBUsername", "sa");
        }

        [Fact]
        public void PatchReplacesPackagesAndRecordsTheNewVersion()
        {
            Assert.EndsWith("Patch Task Completed\n", Run.Main("-u"));

            IniFile ini = new IniFile(Path.Combine(_store, "server.ini"));
            foreach (uint id in Ids)
            {
                string package = Packages[id > 600 ? 0 : 1];
                // The expected size for 621 and 465 comes from the ClientInstall copy, and for 620
                // and 469 from the product copy.
                string folder = id == 621 || id == 465 ? "ClientInstall" : "product";
                string section = string.Format("Info_{0}_20000_1_4865", id);
                Assert.Equal("2.5", ini.IniReadValue(section, "Version"));
                Assert.Equal("1234", ini.IniReadValue(section, "Build"));
                Assert.Equal(package + "," + new FileInfo(Path.Combine(_store, folder, package)).Length, ini.IniReadValue(section, "Path"));
            }
            foreach (string package in Packages)
            {
                string installer = Path.Combine(_store, "ClientInstall", package);
                Assert.Equal("new", Entry(installer, "tmsminstall/app"));
                Assert.Equal("old", Entry(installer, Conf + "ServerInfo.plist"));
                Assert.Equal("old", Entry(installer, Conf + "broker.pem"));
                Assert.Equal("new", Entry(Path.Combine(_store, "product", package), "tmsminstall/app"));
                Assert.Equal("old", Entry(Path.Combine(_back, "ClientInstall", package), "tmsminstall/app"));
                Assert.Equal("old", Entry(Path.Combine(_back, "product", package), "tmsminstall/app"));
            }
            Assert.Equal(_serverIni, File.ReadAllText(Path.Combine(_back, "server.ini")));

            Assert.Equal("2.5.1234", Run.Get("ClientVersion"));
            // The registry value may use backslashes, so it is turned into slashes before both
            // paths are compared in full.
            Assert.Equal(Path.GetFullPath(_back), Path.GetFullPath(((string)Run.Get("ClPkgPatchBackup")).Replace('\\', '/')));
            Assert.Equal(Run.Get("ClPkgPatchBackup"), Run.Get("ClPkgPatchLastBackupFolder"));
            Assert.Equal(1, Registry("StorageSync"));
            // Version 2.5 build 1234 is stored as the text "2.5.1234" and as the number 2.51234.
            // Likewise, 2.0 build 1000 gives 2.01 after a restore.
            Assert.Equal(new object[] { "2.5.1234", 2.51234 }, Row());
        }

        [Fact]
        public void RestorePutsTheLastBackupBack()
        {
            Run.Main("-u");
            // The patch sets StorageSync to 1, as the patch test checks. It is put back to 0, the
            // setup's value, before the restore.
            Registry("StorageSync", 0);

            Assert.EndsWith("Restore Completed\n", Run.Main("-r"));

            IniFile ini = new IniFile(Path.Combine(_store, "server.ini"));
            foreach (uint id in Ids)
            {
                string section = string.Format("Info_{0}_20000_1_4865", id);
                Assert.Equal("2.0", ini.IniReadValue(section, "Version"));
                Assert.Equal("1000", ini.IniReadValue(section, "Build"));
                Assert.Equal(Packages[id > 600 ? 0 : 1] + ",100", ini.IniReadValue(section, "Path"));
            }
            foreach (string package in Packages)
            {
                Assert.Equal("old", Entry(Path.Combine(_store, "ClientInstall", package), "tmsminstall/app"));
                Assert.Equal("old", Entry(Path.Combine(_store, "product", package), "tmsminstall/app"));
            }
            Assert.Equal(new object[] { "2.0.1000", 2.01 }, Row());
            Assert.False(Directory.Exists(_back));
            Assert.Equal("", Run.Get("ClPkgPatchBackup"));
            Assert.Equal("", Run.Get("ClPkgPatchLastBackupFolder"));
        }

        [Fact]
        public void PatchStopsWhenItWasInstalledOrThePatchFilesAreMissing()
        {
            // An existing back_7 folder alone makes the patch report it was installed, and the
            // store package stays "old".
            Directory.CreateDirectory(_back);
            Assert.EndsWith("Error: This patch has been installed\n", Run.Main("-u", "-iis7"));
            Assert.Equal("old", Entry(Path.Combine(_store, "ClientInstall", Packages[0]), "tmsminstall/app"));

            // With the new packages gone from the patch folder, the patch reports corrupted files.
            foreach (string package in Packages)
                File.Delete(package);
            Assert.EndsWith("Error: Corrupted patch files\n", Run.Main("-u"));
        }

        [Fact]
        public void PatchWithoutTheDatabaseRowAsksForRestore()
        {
            using (SqliteConnection db = new SqliteConnection(_database))
            using (SqliteCommand delete = new SqliteCommand("DELETE FROM tb_ServerComponentInfo", db))
            {
                db.Open();
                delete.ExecuteNonQuery();
            }

            Assert.EndsWith("Error: Fail to patch, please perform restore\n", Run.Main("-u"));
        }

        [Fact]
        public void RestoreWaitsForTheStorageSyncAndFailsWithoutABackup()
        {
            Registry("StorageSync", 2);
            string output;
            // The timer fires once, after 1000 ms, and sets StorageSync back to 0. Until then the
            // restore prints its waiting message; it then fails because no patch made a backup.
            using (new Timer(_ => Registry("StorageSync", 0), null, 1000, Timeout.Infinite))
                output = Run.Main("-r");

            Assert.Contains("The ActiveUpdate is busy, waiting for sync done...\n", output);
            Assert.EndsWith("Error: Fail to restore\n", output);
        }

        static void Zip(string path, string content, params string[] names)
        {
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                foreach (string name in names)
                {
                    zip.PutNextEntry(new ZipEntry(name));
                    // content.Length serves as the byte count; this matches because "new" and
                    // "old" are ASCII.
                    zip.Write(Encoding.UTF8.GetBytes(content), 0, content.Length);
                }
            }
        }

        static string Entry(string path, string name)
        {
            using (ZipFile zip = new ZipFile(path))
            using (StreamReader reader = new StreamReader(zip.GetInputStream(zip.GetEntry(name))))
                return reader.ReadToEnd();
        }

        static object Registry(string name)
        {
            // The value is read under the ActiveUpdate subkey, giving null when it is absent.
            return Microsoft.Win32.Registry.GetValue(Run.Key + "\\ActiveUpdate", name, null);
        }

        static void Registry(string name, object value)
        {
            Microsoft.Win32.Registry.SetValue(Run.Key + "\\ActiveUpdate", name, value);
        }

        object[] Row()
        {
            using (SqliteConnection db = new SqliteConnection(_database))
            using (SqliteCommand select = new SqliteCommand("SELECT CompVersion, CompVersionNum FROM tb_ServerComponentInfo WHERE CompType=1 AND CompID=620", db))
            {
                db.Open();
                using (SqliteDataReader row = select.ExecuteReader())
                {
                    row.Read();
                    return new object[] { row.GetString(0), row.GetDouble(1) };
                }
            }
        }
    }
}
