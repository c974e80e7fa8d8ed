/*
 * Holds the shared constants the patch code reads. They cover registry locations and value names,
 * including a WOW6432Node root beside the plain one, and the two backup subfolder names. They also
 * give the package file names that decide how each package is handled, and the numeric IDs,
 * language and platform that pick sections of server.ini. The class keeps no state, and its
 * constructor does nothing.
 */
using System;

namespace NorraDex
{
    class CommonData
    {
        public CommonData()
        {
        }

        public const string REGISTRY_ROOT = "HKEY_LOCAL_MACHINE\\SOFTWARE\\AlmeZo\\ELREDOR";
        /// <summary>
        /// This is the same location under the WOW6432Node branch, where a 32-bit view of the
        /// 64-bit registry is kept.
        /// </summary>
        public const string REGISTRY_ROOT_WOW64 = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\AlmeZo\\ELREDOR";

        public const string REGISTRY_BACKUP = "ClPkgPatchBackup";
        public const string REGISTRY_LAST_BACKUP_FOLDER = "ClPkgPatchLastBackupFolder";
        public const string REGISTRY_PATCH_STATUS = "PatchAgentStatus";
        public const string REGISTRY_VERSION = "Version";
        public const string REGISTRY_IIS_ROOT = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\W3SVC\\Parameters";
        public const string REGISTRY_IIS_VERSION = "MajorVersion";
        public const string REGISTRY_ACTIVE_UPDATE = "ActiveUpdate";
        public const string REGISTRY_STORAGE_SYNC = "StorageSync";
        public const string REGISTRY_SERVER_TYPE = "ServerType";
        public const string REGISTRY_CLIENT_VERSION = "ClientVersion";

        /// <summary>
        /// These two folder names appear under both the live folder and each backup folder, so a
        /// package keeps the same relative place in both.
        /// </summary>
        public const string CLIENT_INSTALL_PATH = "ClientInstall";
        public const string CLINET_PROG_GAU_PATH = "product";

        public const string SERVER_INI = "server.ini";

        public const string INSTALLER_MPKG = "tmsminstall.mpkg.zip";
        public const string INSTALLER_PKG = "tmsminstall.zip";
        public const string UNINSTALLER_MPKG = "tmsmuninstall.mpkg.zip";
        public const string UNINSTALLER_PKG = "tmsmuninstall.zip";

        public const string DB_NAME = "db_ELREDOR";
        public const string DB_USER = "sa";

        /// <summary>
        /// Each package format has a pair of IDs. PatchManager passes the C ID for the
        /// ClientInstall file's section and the G ID for the product file's section.
        /// </summary>
        public const uint MPKG_G_AUID = 469;
        public const uint MPKG_C_AUID = 465;
        public const uint PKG_G_AUID = 620;
        public const uint PKG_C_AUID = 621;
        public const uint LANG = 1;
        public const uint PLATFORM = 4865;

        public const int SLEEP_5_SEC_IN_MS = 5000;
        public const uint WAIT_TIME_MAX = 720;
        public const double MIN_SUPPORTED_VERSION = 2.0;
    }
}
