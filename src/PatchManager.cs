/*
 * Applies a client package patch to a live folder and can undo it. prepareIni reads the version,
 * the patch ID and the package paths from info.ini. preparePatch moves server.ini and the existing
 * packages into back_<patchId> and stages the new packages under a GUID prefix. performPatch edits
 * the staged server.ini, publishes the staged files, updates the database and registry, and
 * records the backup. cleanup deletes leftover staged files, and performRestore restores from the
 * last recorded backup. The methods share instance fields, so prepareIni runs first and
 * preparePatch runs before performPatch or cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Data.SqlClient;
using Microsoft.Win32;

namespace NorraDex
{
    class PatchManager
    {
        /// <summary>
        /// These come from info.ini. They are written as Version and Build into the server.ini
        /// sections, and joined as Version.Build for the database and registry.
        /// </summary>
        private string _newVer;
        private string _newBuild;
        /// <summary>
        /// Names the backup folder back_&lt;id&gt;. That folder's existence is treated as proof
        /// that this patch was already installed.
        /// </summary>
        private string _patchId;
        /// <summary>
        /// prepareIni fills _packagePathList with absolute package paths. preparePatch builds one
        /// PackageInfo per path into _packageList, which performPatch and cleanup then use.
        /// </summary>
        private List<string> _packagePathList;
        private List<PackageInfo> _packageList;
        /// <summary>
        /// A new GUID for each instance. It is put in front of file names to stage copies next to
        /// the live files without a name clash.
        /// </summary>
        private string _tmpPrefix;
        private double _iisVer;

        public PatchManager(double iisVer)
        {
            _tmpPrefix = Guid.NewGuid().ToString();

            // A negative iisVer means none was supplied, so the version is queried; zero or above
            // is used as given.
            if( iisVer < 0 )
                _iisVer = CTServerInfoTool.getIISVersion();
            else
                _iisVer = iisVer;
        }

        /// <summary>
        /// read patch configurations, it should be always packed in info.ini
        /// we always upgrade to the newest version
        /// </summary>
        /// <returns></returns>
        public bool prepareIni()
        {
            CTLog.Log("Read configuration ...");

            IniFile ini = new IniFile(String.Format("{0}\\info.ini", CTServerInfoTool.GetHomeDir()));

            _newVer = ini.IniReadValue("Client_Package", "Version");
            _newBuild = ini.IniReadValue("Client_Package", "Build");
            _patchId = ini.IniReadValue("Patch_Info", "ID");

            // All three values are required. If any one is missing, the method stops before it
            // looks for package files.
            if (_newVer.Equals(string.Empty)
                || _newBuild.Equals(string.Empty)
                || _patchId.Equals(string.Empty))
            {
                CTLog.Error("Corrupted ini");
                return false;
            }

            CTLog.Log("New client package version: {0}.{1}", _newVer, _newBuild);

            _packagePathList = new List<string>();
            // The loop reads the keys FilePath1 and FilePath2.
            for (int i = 1; i <= 2; i++)
            {
                string pathKey = "FilePath";
                if (i > 0)
                    pathKey += i.ToString();

                string v = ini.IniReadValue("Client_Package", pathKey);
                // An empty value skips that slot. A value naming a missing file is logged and
                // skipped, so one existing package is enough to continue.
                if (!v.Equals(string.Empty))
                {
                    // support for different building directory
                    string absPathPackage = Path.Combine(CTServerInfoTool.GetHomeDir(),
                                                            v);

                    if (File.Exists(absPathPackage))
                        _packagePathList.Add(absPathPackage);
                    else
                        CTLog.Error("Patch file is not found: {0}", absPathPackage);
                }
            }

            // The method fails here only when neither key gave an existing file.
            if (_packagePathList.Count <= 0)
            {
                CTLog.Error("Can't find valid patch files");
                return false;
            }

            return true;
        }

        /// <summary>
        /// preparePatch
        /// 1) extract package to temporary dir
        /// 2) move old packages to backup dir
        /// 3) move new packages to old dir
        /// </summary>
        /// <returns></returns>
        public bool preparePatch()
        {
            CTLog.Log("Prepare for patching ...");

            string pathOld = CTServerInfoTool.getTMSMAUPath();
            // For live folder L and patch ID 7, pathBack is L\\..\\back_7, a sibling folder of L.
            string pathBack = Path.Combine(pathOld, String.Format("..\\back_{0}",
                                                                    _patchId));
            string pathOldServerIni = Path.Combine(pathOld, CommonData.SERVER_INI);
            string pathBackServerIni = Path.Combine(pathBack, CommonData.SERVER_INI);
            // The staged server.ini copy sits in the live folder under the GUID prefix.
            // repackInstaller edits this copy, and performPatch later moves it over the live path.
            string pathTmpServerIni = Path.Combine(pathOld,
                                            _tmpPrefix + CommonData.SERVER_INI);

            // An existing backup folder for this ID means the patch already ran. This case throws
            // instead of returning false.
            if (Directory.Exists(pathBack))
            {
                CTLog.Error("This patch has been installed");
                throw new Exception("This patch has been installed");
            }

            try
            {
                Directory.CreateDirectory(String.Format("{0}\\{1}",
                    pathBack, CommonData.CLIENT_INSTALL_PATH));
                Directory.CreateDirectory(String.Format("{0}\\{1}",
                    pathBack, CommonData.CLINET_PROG_GAU_PATH));
                // The copy is made before the move: the staged copy becomes the file to edit, and
                // the original goes to the backup. The live server.ini path stays empty until
                // performPatch moves the staged copy back.
                File.Copy(pathOldServerIni, pathTmpServerIni);
                File.Move(pathOldServerIni, pathBackServerIni);

                _packageList = new List<PackageInfo>();
                foreach (string strPackage in _packagePathList)
                {
                    PackageInfo package = new PackageInfo(pathOld, pathBack, strPackage, _tmpPrefix);
                    _packageList.Add(package);

                    // Each live package present in a subfolder is moved to the backup, and the new
                    // package is staged under the prefixed name in that subfolder. If a subfolder
                    // lacks the package, nothing is moved or staged there.
                    if (File.Exists(package.oldCPackagePath))
                    {
                        File.Move(package.oldCPackagePath, package.bakCPackagePath);
                        File.Copy(package.newCPackagePath, package.tmpCPackagePath);
                    }

                    if (File.Exists(package.oldPPackagePath))
                    {
                        File.Move(package.oldPPackagePath, package.bakPPackagePath);
                        // The product-folder staged copy also comes from newCPackagePath, the
                        // single new file for this package.
                        File.Copy(package.newCPackagePath, package.tmpPPackagePath);
                    }
                }
                // The absolute backup path is stored in the registry, which is where
                // performRestore later looks for it.
                CTServerInfoTool.setRegValue(CommonData.REGISTRY_LAST_BACKUP_FOLDER,
                   Path.GetFullPath(pathBack));
            }
            catch (Exception e)
            {
                CTLog.Error("Fail to preparePatch, Exception: {0}", e.ToString());
                // Rollback of server.ini: any file at the live path is deleted first, because
                // File.Move fails when the destination exists.
                if (File.Exists(pathBackServerIni))
                {
                    if (File.Exists(pathOldServerIni))
                        File.Delete(pathOldServerIni);

                    File.Move(pathBackServerIni, pathOldServerIni);
                }

                // _packageList is null if the failure came before it was created. Otherwise each
                // moved package is returned to its live path in the same way.
                if (_packageList != null)
                {
                    foreach (PackageInfo package in _packageList)
                    {
                        if (File.Exists(package.bakCPackagePath))
                        {
                            if (File.Exists(package.oldCPackagePath))
                                File.Delete(package.oldCPackagePath);

                            File.Move(package.bakCPackagePath, package.oldCPackagePath);
                        }

                        if (File.Exists(package.bakPPackagePath))
                        {
                            if (File.Exists(package.oldPPackagePath))
                                File.Delete(package.oldPPackagePath);

                            File.Move(package.bakPPackagePath, package.oldPPackagePath);
                        }
                    }
                }
                // Removing the backup folder lets a later run pass the already-installed check
                // above.
                Directory.Delete(pathBack, true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// performPatch
        /// 1) repack installer package
        /// 2) update database:ClientVersion
        /// </summary>
        /// <returns></returns>
        public bool performPatch()
        {
            CTLog.Log("Start patching ...");

            string pathOld = CTServerInfoTool.getTMSMAUPath();
            // These paths are rebuilt from the same inputs as in preparePatch, so they match as
            // long as _patchId and _tmpPrefix are unchanged.
            string pathBack = Path.Combine(pathOld, String.Format("..\\back_{0}",
                                                                    _patchId));
            string pathOldServerIni = Path.Combine(pathOld, CommonData.SERVER_INI);
            string pathTmpServerIni = Path.Combine(pathOld,
                                                _tmpPrefix + CommonData.SERVER_INI);
            try
            {
                foreach (PackageInfo package in _packageList)
                {
                    // The live file name decides the handling. Installer names are repacked,
                    // uninstaller names are only moved into place, and any other name is logged
                    // while its staged files stay.
                    string fileName = Path.GetFileName(package.oldCPackagePath);

                    CTLog.Log("Repack {0}", fileName);

                    if (fileName.Equals(CommonData.INSTALLER_MPKG))
                    {
                        // The mpkg installer uses its own pair of section IDs and does not write
                        // to the database.
                        repackInstaller(package, pathTmpServerIni,
                            CommonData.MPKG_C_AUID, CommonData.MPKG_G_AUID);
                    }
                    else if (fileName.Equals(CommonData.INSTALLER_PKG))
                    {
                        repackInstaller(package, pathTmpServerIni,
                            CommonData.PKG_C_AUID, CommonData.PKG_G_AUID);

                        CTLog.Log("Update database");
                        // Only the plain zip installer records the version. For example, Version
                        // 3.1 and Build 1200 give 3.1.1200. A result of 0 stops the patch with
                        // false before the registry is written.
                        int ret = CTServerInfoTool.writeClientVersionToDB(
                            string.Format("{0}.{1}", _newVer, _newBuild));

                        if (ret == 0)
                        {
                            CTLog.Log("Update DB failed");
                            return false;
                        }
                        else
                        {
                            CTLog.Log("Update registry");
                            CTServerInfoTool.setRegValue(CommonData.REGISTRY_CLIENT_VERSION,
                                string.Format("{0}.{1}", _newVer, _newBuild));
                        }
                    }
                    else if (fileName.Equals(CommonData.UNINSTALLER_MPKG)
                         || fileName.Equals(CommonData.UNINSTALLER_PKG))
                    {
                        repackUninstaller(package);
                    }
                    else
                    {
                        CTLog.Error("Unrecognized package: {0}", fileName);
                    }
                }
                // This move works only because preparePatch moved the original server.ini away. It
                // publishes every section edit made to the staged copy.
                File.Move(pathTmpServerIni, pathOldServerIni);

                // The absolute backup path is added to a registry list separated by semicolons.
                // For example, a list holding A becomes A;B, and an empty list becomes just B.
                pathBack = Path.GetFullPath(pathBack);
                string pathPatchList = CTServerInfoTool.getRegValue(
                    CommonData.REGISTRY_BACKUP, "") as string;
                if (pathPatchList != "")
                    pathPatchList = pathPatchList + ";" + pathBack;
                else
                    pathPatchList = pathBack;
                CTServerInfoTool.setRegValue(CommonData.REGISTRY_BACKUP,
                    pathPatchList);
            }
            catch (Exception e)
            {
                // A failure is logged and reported as false. Files already moved in this method
                // stay where they are.
                CTLog.Error("Fail to performPatch, Exception: {0}", e.ToString());
                return false;
            }

            CTLog.Log("Update client package has completed");
            return true;
        }

        /// <summary>
        /// Deletes any staged files still present. After a full performPatch the moves leave none,
        /// so this matters mainly after an early return or a failure. If preparePatch never built
        /// _packageList, the loop throws inside the try and the method returns false.
        /// </summary>
        public bool cleanup()
        {
            CTLog.Log("Cleanup ...");

            string pathOld = CTServerInfoTool.getTMSMAUPath();
            string pathTmpServerIni = Path.Combine(pathOld,
                                                _tmpPrefix + CommonData.SERVER_INI);

            try
            {
                if (File.Exists(pathTmpServerIni))
                    File.Delete(pathTmpServerIni);

                foreach (PackageInfo package in _packageList)
                {
                    if (File.Exists(package.tmpCPackagePath))
                        File.Delete(package.tmpCPackagePath);

                    if (File.Exists(package.tmpPPackagePath))
                        File.Delete(package.tmpPPackagePath);
                }
            }
            catch (Exception e)
            {
                CTLog.Error("Fail to cleanup, Exception: {0}", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// concurrency issue
        /// patch can be queued before update client
        /// </summary>
        /// <returns></returns>
        public bool performRestore()
        {
            CTLog.Log("Start restore ...");

            bool result = false;

            // The folder comes from the registry value set by preparePatch, not from _patchId, so
            // the last recorded backup is the one restored. An empty value or a missing folder
            // stops the restore.
            string patchBackUpFolder = CTServerInfoTool.getRegValue(CommonData.REGISTRY_LAST_BACKUP_FOLDER,"") as string;
            if (string.IsNullOrEmpty(patchBackUpFolder) || !Directory.Exists(patchBackUpFolder))
            {
                CTLog.Error("Can't find last backup path.");
                return false;
            }
            string pathOld = CTServerInfoTool.getTMSMAUPath();
            string pathOldServerIni = Path.Combine(pathOld, CommonData.SERVER_INI);
            string pathBackServerIni = Path.Combine(patchBackUpFolder,CommonData.SERVER_INI);
            
            try
            {
                // This loop uses _packagePathList, so prepareIni must run first. Paths are rebuilt
                // against the recorded backup folder with the same PackageInfo mapping.
                foreach (string strPackage in _packagePathList)
                {
                    PackageInfo package = new PackageInfo(pathOld,
                        patchBackUpFolder, strPackage, _tmpPrefix);
                    // Backups are copied with overwrite, not moved, so they replace the live files
                    // and stay in the backup until that folder is deleted below.
                    if (File.Exists(package.bakCPackagePath))
                        File.Copy(package.bakCPackagePath, package.oldCPackagePath,true);

                    if (File.Exists(package.bakPPackagePath))
                        File.Copy(package.bakPPackagePath, package.oldPPackagePath,true);

                    // write ProdSec back
                    string fileName = Path.GetFileName(package.oldCPackagePath);

                    // Only the two installer names have server.ini sections to restore; other
                    // packages only get their files back.
                    if (fileName.Equals(CommonData.INSTALLER_MPKG))
                    {
                        // Each section is read from the backup server.ini and written to the live
                        // one under its own ID.
                        ProdSec g_prod = new ProdSec(pathBackServerIni,
                            CommonData.MPKG_G_AUID, CommonData.LANG, CommonData.PLATFORM);
                        ProdSec c_prod = new ProdSec(pathBackServerIni,
                            CommonData.MPKG_C_AUID, CommonData.LANG, CommonData.PLATFORM);

                        c_prod.WriteToIni(pathOldServerIni);
                        g_prod.WriteToIni(pathOldServerIni);
                    }
                    else if (fileName.Equals(CommonData.INSTALLER_PKG))
                    {
                        ProdSec g_prod = new ProdSec(pathBackServerIni,
                            CommonData.PKG_G_AUID, CommonData.LANG, CommonData.PLATFORM);
                        ProdSec c_prod = new ProdSec(pathBackServerIni,
                            CommonData.PKG_C_AUID, CommonData.LANG, CommonData.PLATFORM);

                        c_prod.WriteToIni(pathOldServerIni);
                        g_prod.WriteToIni(pathOldServerIni);
                        CTLog.Log("Update database");
                        // The restored version is read from the backup server.ini rather than from
                        // info.ini. A database failure throws, which leaves the registry values
                        // and the backup folder untouched.
                        string version = CTServerInfoTool.getClientVersion(pathBackServerIni, CommonData.PKG_G_AUID);
                        int ret = CTServerInfoTool.writeClientVersionToDB(version);

                        if (ret == 0)
                        {
                            throw new Exception("update database fail");
                        }

                    }
                }
                
                // remove last patch backup
                string pathPatchList = CTServerInfoTool.getRegValue(
                   CommonData.REGISTRY_BACKUP, "") as string;
                // Drops the last entry of the list; for example, A;B becomes A. A list with no
                // semicolon, or one only at position 0, is cleared.
                int index = pathPatchList.LastIndexOf(";");
                if (index > 0)
                {
                    pathPatchList = pathPatchList.Substring(0, index);
                }
                else
                    pathPatchList = "";
                CTServerInfoTool.setRegValue(CommonData.REGISTRY_BACKUP,
                    pathPatchList);
                // Clearing this value means a second restore finds no folder and returns false.
                CTServerInfoTool.setRegValue(CommonData.REGISTRY_LAST_BACKUP_FOLDER,
                    string.Empty);
                
                // remove lastBackup
                DirectoryInfo delDir = new DirectoryInfo(patchBackUpFolder);
                // The backup folder is deleted only after the registry updates, so any earlier
                // failure leaves it in place.
                delDir.Delete(true);

                result = true;
            }
            catch (Exception e)
            {
                CTLog.Error("Exception: {0}", e.ToString());
                result = false;
            }

            CTLog.Log("Update client package has completed");
            return result;
        }

        /// <summary>
        /// repack installer zip
        /// </summary>
        /// <param name="package"></param>
        /// <param name="iniFile"></param>
        private void repackInstaller( PackageInfo package, string iniFile,
                                    uint c_auid, uint g_auid)
        {
            // The backed-up package is the source and the staged package is the target.
            CTServerInfoTool.copyOldConfig(package.bakCPackagePath,
                                           package.tmpCPackagePath);
            // The permission change is skipped when Program.IsSaasMode returns true.
            if (!Program.IsSaasMode())
                CTServerInfoTool.makeUserGuestReadable(package.tmpCPackagePath, _iisVer);
          
            ProdSec ClProd = new ProdSec(iniFile, c_auid,
                            CommonData.LANG, CommonData.PLATFORM);
            FileInfo ClInstallInfo = new FileInfo(package.tmpCPackagePath);

            // Path is split on commas, and its second field is replaced with the staged file's
            // length in bytes. For example, x.zip,1000 with a 2048-byte file becomes x.zip,2048.
            // Fields after the second are dropped, and a Path with no comma makes the index
            // assignment throw, which performPatch catches.
            string[] ClInstallMeta= ClProd.Path.Split(',');

            ClInstallMeta[1] = ClInstallInfo.Length.ToString();
            ClProd.Path = string.Format("{0},{1}", ClInstallMeta[0], ClInstallMeta[1]);
            ClProd.Version = _newVer;
            ClProd.Build = _newBuild;

            ProdSec GauProd = new ProdSec(iniFile, g_auid, CommonData.LANG, CommonData.PLATFORM);
            // The product section gets the same treatment using the staged product-folder file. A
            // missing staged file makes Length throw.
            FileInfo GauInstallInfo = new FileInfo(package.tmpPPackagePath);

            string[] GauInstallMeta= GauProd.Path.Split(',');

            GauInstallMeta[1] = GauInstallInfo.Length.ToString();
            GauProd.Path = string.Format("{0},{1}", GauInstallMeta[0], GauInstallMeta[1]);
            GauProd.Version = _newVer;
            GauProd.Build = _newBuild;

            // Both sections are written to the ini file passed in, which performPatch supplies as
            // the staged copy, not the live one.
            GauProd.WriteToIni(iniFile);
            ClProd.WriteToIni(iniFile);

            // The staged files take the live names. File.Move needs a free destination, which
            // preparePatch provided by moving the originals to the backup.
            File.Move(package.tmpCPackagePath, package.oldCPackagePath);
            File.Move(package.tmpPPackagePath, package.oldPPackagePath);
        }

        private void repackUninstaller(PackageInfo package)
        {
            // Only the ClientInstall copy is published. This permission change runs whatever
            // Program.IsSaasMode returns.
            CTServerInfoTool.makeUserGuestReadable(package.tmpCPackagePath, _iisVer);
            File.Move(package.tmpCPackagePath, package.oldCPackagePath);
        }
    }


    /// <summary>
    /// Maps one package file name to seven paths: the new file, plus a live, a backup and a staged
    /// path in each of the two subfolders. For example, with prefix G, tmsminstall.zip gives
    /// live\\ClientInstall\\tmsminstall.zip, back\\ClientInstall\\tmsminstall.zip and
    /// live\\ClientInstall\\Gtmsminstall.zip, and the same for product.
    /// </summary>
    class PackageInfo
    {
        public string oldCPackagePath;
        public string oldPPackagePath;
        public string bakCPackagePath;
        public string bakPPackagePath;
        public string newCPackagePath;
        public string tmpCPackagePath;
        public string tmpPPackagePath;

        public PackageInfo(string pathOld, string pathBack, 
            string pathPackage, string tmpPrefix)
        {
            // Only the file name is kept, so any subdirectories in the patch do not carry over to
            // the live layout.
            string fileName = Path.GetFileName(pathPackage);

            this.newCPackagePath = pathPackage;
            this.oldCPackagePath = Path.Combine(pathOld, Path.Combine(CommonData.CLIENT_INSTALL_PATH,
                                                fileName));
            this.bakCPackagePath = Path.Combine(pathBack, Path.Combine(CommonData.CLIENT_INSTALL_PATH,
                                                fileName));
            this.tmpCPackagePath = Path.Combine(pathOld, Path.Combine(CommonData.CLIENT_INSTALL_PATH,
                                                tmpPrefix + fileName));
            this.oldPPackagePath = Path.Combine(pathOld, Path.Combine(CommonData.CLINET_PROG_GAU_PATH,
                                                fileName));
            this.bakPPackagePath = Path.Combine(pathBack, Path.Combine(CommonData.CLINET_PROG_GAU_PATH,
                                                fileName));
            this.tmpPPackagePath = Path.Combine(pathOld, Path.Combine(CommonData.CLINET_PROG_GAU_PATH,
                                                tmpPrefix + fileName));
        }
    }

    /// <summary>
    /// Adapts a stream to SharpZipLib's IStaticDataSource. GetSource copies the remaining bytes of
    /// the wrapped stream into a new MemoryStream.
    /// </summary>
    class MemoryStreamDataSource : IStaticDataSource
    {
        Stream _stm;

        public MemoryStreamDataSource(Stream stm)
        {
            _stm = stm;
        }

        Stream IStaticDataSource.GetSource()
        {
            byte[] buffer;
            using (MemoryStream ms = new MemoryStream())
            {
                // Disposing the BinaryReader also disposes _stm, so a second GetSource call reads
                // from a closed stream.
                using (BinaryReader br = new BinaryReader(_stm))
                    using (BinaryWriter bw = new BinaryWriter(ms))
                    {
                        // Reads one byte at a time until Read returns 0 at the end of the stream.
                        int size = 1;
                        bool done = false;
                        while (!done)
                        {
                            byte[] buf = new byte[1];
                            size = br.Read(buf, 0, buf.Length);

                            if (size > 0)
                                bw.Write(buf);
                            else
                                done = true;
                        }

                        buffer = ms.ToArray();
                    }
            }

            // The new MemoryStream starts at position 0 and is independent of the disposed ms.
            return new MemoryStream(buffer);
        }
    }
}
