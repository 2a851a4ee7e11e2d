/*
 * Drives Windows Server Backup through one shared WSBInstall and one shared BackupRestore. Both
 * are created when the class is first used, so the BackupRestore PowerShell setup runs once per
 * process. Methods return uint codes: 2 marks an unrecognized feature state or no backup version
 * found, and other codes are passed through from the installer, the service handler, the backup
 * commands or the Defender check. Backup chains its steps in order: Defender version check,
 * feature enablement, service start, then the backup itself.
 */
using Obrotro.LogSourceModule;
using Obrotro.Services.Deployment.Model.Logging;
using System;

using System.Threading;


namespace ElteRio.ServerOS
{
    public static class BackupManager
    {
        static WSBInstall install = new WSBInstall();
        static BackupRestore backupRestore = new BackupRestore();

        /// <summary>
        /// Returns the feature state string reported by WSBInstall, or "" when none is available.
        /// RunManager treats anything other than Installed as missing.
        /// </summary>
        public static string WSBFeatureStatus 
        { get
            {
                var WSB_state = install.GetWSBStatus();
                if(string.IsNullOrEmpty(WSB_state))
                {
                    Log.TraceErr("Cannot get Windows-Server-Backup state!");
                    return "";
                }
                return WSB_state;
                
            }
        }

        /// <summary>
        /// Installs the feature when its state is unknown or exactly Available, returns 0 when it
        /// is exactly Installed, and returns 2 for any other state. These comparisons are
        /// case-sensitive, unlike the check in RunManager.
        /// </summary>
        public static uint EnableWSBFeature()
        {
            var WSB_state = install.GetWSBStatus();
            if(string.IsNullOrEmpty(WSB_state))
            {
                Log.TraceErr("Cannot get Windows-Server-Backup state!, attempting to install...");
                return install.InstallWSB();
            }
            if (WSB_state.Equals("Available"))
            {
                Log.TraceMsg("Installing Windows-Server-Backup ...");
                return install.InstallWSB();
            }
            if (WSB_state.Equals("Installed"))
            {
                Log.TraceMsg("Windows-Server-Backup ... already installed.");
                return 0;
            }
       
            Log.TraceMsg("Windows-Server-Backup state=" + WSB_state);
            return 2;
        }

        /// <summary>
        /// Returns 0 only when a backup version exists and the newest backup on the system drive
        /// was taken within the last 24 hours and not in the future. Example: at 10:00, a backup
        /// from 11:00 the previous day passes, while one from 09:00 the previous day is 25 hours
        /// old and fails.
        /// </summary>
        public static uint BackupCheck() //return 0 on backup exists on the system
        {
            var version = backupRestore.GetVersion();
            var existingdate = backupRestore.GetBackUpTime();
            DateTime currentdate = DateTime.Now;
            DateTime oldDate = currentdate.AddHours(-24);//yestrday.

            
            // A null time makes the lifted DateTime comparisons false, so a missing backup falls
            // through to Error.
            if (existingdate != null && version != null && existingdate >= oldDate && existingdate <= currentdate)
           {
                Log.TraceMsg($"BackupCheck: Valid backUp found with version:[{version}] done at [{existingdate}]");
                return 0;
            }

            Log.TraceMsg("BackupCheck: no valid backups found...");
            return (uint)DeploymentWmiResult.Error;
        }

        /// <summary>
        /// Fails only when a readable Defender version is lower than 4.18.2105.5. System.Version
        /// compares numerically field by field, so 4.18.2104.14 fails and 4.18.2105.10 passes. An
        /// empty version passes. A string that Version cannot parse is logged as a warning and also
        /// passes, returning 0. Each read of AmComputerVersion reruns the PowerShell query.
        /// </summary>
        public static uint CheckWindowsDefenderVersion()
        {
            string requiredAntimalwareVersion = "4.18.2105.5"; // https://support.microsoft.com/en-us/topic/kb5007651-update-for-microsoft-defender-antivirus-antimalware-platform-november-16-2021-97e4fd56-8b90-4a53-b486-485845713598
            try
            {
                if (!string.IsNullOrEmpty(LocalHost.AmComputerVersion) && (new Version(LocalHost.AmComputerVersion) < new Version(requiredAntimalwareVersion)))
                {
                    Log.TraceErr("error: required MS-Defender version is [" + requiredAntimalwareVersion + "] - current version:" + LocalHost.AmComputerVersion + ".");
                    return (uint)WindowsServerBackupErrorCode.WindowsDefenderAntivirusVersionError;
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("warning: compare '" + LocalHost.AmComputerVersion + "' to " + requiredAntimalwareVersion + " failed, " + e.Message + ".");
                return 0;
            }
            return (uint)ExitCode.Success;
        }
        /// <summary>
        /// Stops at the first failing gate: a failing Defender check, or a feature code other than
        /// Success, is returned as is. A failure to start the services is only logged; the backup
        /// still runs and its result is returned.
        /// </summary>
        public static uint Backup()
        {
            var code = CheckWindowsDefenderVersion();
            if (code != (uint)ExitCode.Success)
            {
                return code;
            }
            code = EnableWSBFeature();
            if (code == (uint)ExitCode.Success)
            {
                code = ServiceHandler.StartServices("vss,swprv");
                if (code != (uint)ExitCode.Success)
                {
                    Log.TraceMsg($"[warning:{code}] could not start all dependent services.");
                }

                Log.TraceMsg("> backing up >>>");

                code = backupRestore.Backup();
            }
            else
            {
                Log.TraceErr($"[error:{code}] could not enable System Backup/Restore feature, backup aborted.");
            }
            return code;
        }

        /// <summary>
        /// Restores the newest system-state backup on the system drive after a fixed 10-second
        /// pause that blocks the calling thread. Returns 2 when no version is found.
        /// </summary>
        public static uint Restore()
        {
            var version = backupRestore.GetVersion();
            if (version != null)
            {
                Log.TraceMsg("> restoring to version:[" + version + "] will begin in 10s...");
                Thread.Sleep(10000);
                return backupRestore.Restore(version);
            }
            Log.TraceErr("restore: no restore points found...");
            return 2;
        }

        /// <summary>
        /// Deletes the newest backup version, or returns 2 when there is none.
        /// </summary>
        public static uint Delete()
        {
            var version = backupRestore.GetVersion();
            if (version != null)
            {
                Log.TraceMsg("> deleting version:[" + version + "]");
                return backupRestore.Delete(version);
            }
            Log.TraceMsg("delete: no restore points found...");
            return 2;
        }

        /// <summary>
        /// Returns 0 without any action unless IsInstalled is true.
        /// </summary>
        public static uint Uninstall()
        {
            if(install.IsInstalled == true)
            {
                var result = install.UninstallWSB();
                Log.TraceMsg($"Unistalling server backup feature: {result}");
                return result;
            }
            return 0;
        }
    }
}
