/*
 * Entry point of the patch tool. It refuses to run below the minimum supported product version,
 * then picks patch, IIS 7 patch or restore from the arguments and drives a PatchManager through a
 * fixed sequence. In Azure mode it first waits for a storage sync flag in the registry to clear,
 * and after success it sets that flag to request a new sync. Any failure is raised as an
 * exception, logged in full and shown briefly on the console; in the patch modes it is followed by
 * pm.cleanup().
 */
using System;
using System.Linq;

namespace NorraDex
{
    class Program
    {
        /// <summary>
        /// These values match the server-type number stored in the registry and read by IsSaasMode.
        /// </summary>
        public enum enm_Server_Type
        {
            Normal = 1,
            Azure = 2,
        };

        /// <summary>
        /// These are the values of the registry flag that IsAvailableReGen polls and
        /// TriggerStorageSync sets.
        /// </summary>
        public enum enm_StorageSyncStatus
        {
            Waiting = 0,    // Default state
            NeedToSync = 1,     // The ELREDOR UI has triggered a sync request after activating product.
            Updating = 2    // The TSMSPatch process is running.
        };

        static void Main(string[] args)
        {
            // Check ELREDOR version. 
            double elredorVer = CTServerInfoTool.getELREDORVersion();
            // A missing version value reads as 0, so a server without one also stops here.
            if (elredorVer < CommonData.MIN_SUPPORTED_VERSION) 
            {
                System.Console.WriteLine("This patch only supports ELREDOR {0} or later.", CommonData.MIN_SUPPORTED_VERSION);
                return;
            }

            // Start patching ...
            if (args.Length == 1 && args[0] == "-u" || args.Length == 0)
            {
                // The condition above groups as (one argument "-u") or (no arguments), because &&
                // binds tighter than ||.
                System.Console.WriteLine("Start patching ...");
                PatchManager pm = new PatchManager(-1);
                try
                {
                    IsAvailableReGen(); // FOr saas mode: can't re-gen during storage sync. time
                    // Steps run in order and each false result becomes an exception, so all later
                    // steps are skipped after the first failure.
                    if (!pm.prepareIni())
                    {
                        throw new System.Exception("Corrupted patch files");
                    }

                    if (!pm.preparePatch())
                    {
                        throw new System.Exception("Fail to prepare patch environment");
                    }

                    if (!pm.performPatch())
                    {
                        throw new System.Exception("Fail to patch, please perform restore");
                    }

                    TriggerStorageSync(); // For Azure
                    System.Console.WriteLine("Patch Task Completed");
                }
                catch (System.Exception ex)
                {
                    CTLog.Error("Error: {0}", ex.ToString());
                    System.Console.WriteLine("Error: {0}", ex.Message);
                    // In the patch modes, cleanup runs only on failure; the restore branch below
                    // has no cleanup call.
                    pm.cleanup();
                }
            }
            else if (args.Length == 2 && args[0] == "-u" && args[1] == "-iis7")
            {
                System.Console.WriteLine("Start patching ...");
                // This runs the same sequence as the plain patch branch; only the PatchManager
                // argument differs.
                PatchManager pm = new PatchManager(7);
                try
                {
                    IsAvailableReGen(); // FOr saas mode: can't re-gen during storage sync. time
                    if (!pm.prepareIni())
                    {
                        throw new System.Exception("Corrupted patch files");
                    }

                    if (!pm.preparePatch())
                    {
                        throw new System.Exception("Fail to prepare patch environment");
                    }

                    if (!pm.performPatch())
                    {
                        throw new System.Exception("Fail to patch, please perform restore");
                    }

                    TriggerStorageSync(); // For Azure
                    System.Console.WriteLine("Patch Task Completed");
                }
                catch (System.Exception ex)
                {
                    CTLog.Error("Error: {0}", ex.ToString());
                    System.Console.WriteLine("Error: {0}", ex.Message);
                    pm.cleanup();
                }
            }
            else if (args.Length == 1 && args[0] == "-r")
            {
                // Restore
                PatchManager pm = new PatchManager(-1);
                System.Console.WriteLine("Rollbacking ...");
                try
                {
                    IsAvailableReGen(); // FOr saas mode: can't re-gen during storage sync. time
                    if (!pm.prepareIni())
                    {
                        throw new System.Exception("Corrupted patch files");
                    }
                    // Restore skips preparePatch and goes straight from prepareIni to
                    // performRestore.
                    if (!pm.performRestore())
                    {
                        throw new System.Exception("Fail to restore");
                    }

                    TriggerStorageSync(); // For Azure
                    System.Console.WriteLine("Restore Completed");
                }
                catch (System.Exception ex)
                {
                    CTLog.Error("Error: {0}", ex.ToString());
                    System.Console.WriteLine("Error: {0}", ex.Message);
                }
            }
            else
            {
                System.Console.WriteLine(""); 
                System.Console.WriteLine("Usage:\n");
                System.Console.WriteLine("To update client package:\nNorraDex [-u]\n");
                System.Console.WriteLine("To update client package to IIS 7 based ELREDOR Server:\nNorraDex -u -iis7\n");
                System.Console.WriteLine("To restore client package from backup:\nNorraDex -r\n");
                System.Console.WriteLine();
            }
        }

        public static bool IsSaasMode()
        {
            // The unboxing cast expects a DWORD value. When the value is missing, the default 1
            // (Normal) is used, so only a stored 2 means Azure.
            int type = (int)CTServerInfoTool.getRegValue(CommonData.REGISTRY_SERVER_TYPE, (int)enm_Server_Type.Normal);
            return (type == (int)enm_Server_Type.Azure);
        }

        /// <summary>
        /// Outside Azure mode this returns true at once. Otherwise it polls the sync flag every
        /// SLEEP_5_SEC_IN_MS until it reads Waiting (0) and returns true, or returns false after
        /// WAIT_TIME_MAX polls. Main calls it only for the wait and continues whatever it returns.
        /// </summary>
        private static bool IsAvailableReGen()
        {
            // Only AWS/Azure mode is be considered
            if (IsSaasMode())
            {
                // Wait until storage sync. time ends
                // Each time wait 5 sec, at most wait 1 hour.
                int count = 0;
                for (int status = (int)CTServerInfoTool.getRegValue(CommonData.REGISTRY_ACTIVE_UPDATE, CommonData.REGISTRY_STORAGE_SYNC, (int)enm_StorageSyncStatus.Waiting); // Re-check to get the latest status value
                    status != (int)enm_StorageSyncStatus.Waiting; // Don't check anymore when status is 0
                    status = (int)CTServerInfoTool.getRegValue(CommonData.REGISTRY_ACTIVE_UPDATE, CommonData.REGISTRY_STORAGE_SYNC, (int)enm_StorageSyncStatus.Waiting) )
                {
                    if (count >= CommonData.WAIT_TIME_MAX)
                    {
                        System.Console.WriteLine("The sync. time is too long, over write it and re-sync again.");
                        return false;
                    }
                    System.Console.WriteLine("The ActiveUpdate is busy, waiting for sync done...");
                    count++;
                    System.Threading.Thread.Sleep(CommonData.SLEEP_5_SEC_IN_MS); // Sleep 5 secs
                }
            }
            return true;
        }

        /// <summary>
        /// Request TSMAS to start storage sync. only saas mode will be the case
        /// </summary>
        private static void TriggerStorageSync()
        {
            // OnlyAWS/Azure mode is be considered
            if (IsSaasMode())
            {
                // Setting NeedToSync (1) makes a later IsAvailableReGen in this tool wait until
                // the flag is reset to Waiting.
                CTServerInfoTool.setRegValue(CommonData.REGISTRY_ACTIVE_UPDATE, CommonData.REGISTRY_STORAGE_SYNC, (int)enm_StorageSyncStatus.NeedToSync);
            }            
        }
    }
}
