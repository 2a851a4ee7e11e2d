/*
 * Runs system-state backup, restore and delete through wbadmin, and lists existing backups with
 * Get-WBBackupSet, all in one PowerShell host that the instance owns. The constructor prepares
 * that host once, setting a process-scope execution policy and loading the servermanager module.
 * Each wbadmin method first sets the AllowSSBToAnyVolume registry value, checks its interpolated
 * arguments against a character whitelist, and treats any non-empty error text as failure.
 * GetVersion and GetBackUpTime run the same sorted query and keep the last line, so both describe
 * the newest backup on the system drive.
 */
using Obrotro.LogSourceModule;
using Obrotro.Services.Deployment.Model.Logging;
using ElteRio.PowerShell;
using System;
using System.Management.Automation;
using System.Text.RegularExpressions;


namespace ElteRio.ServerOS
{
    // This is a wrapper class around the Server OS PowerShell Backup cmdlets
    public class BackupRestore
    {
        /// <summary>
        /// Created in the constructor and reused for every command, so the settings applied there
        /// stay in effect for later scripts.
        /// </summary>
        private PowerShellHost _posh;
        public BackupRestore()
        {
            _posh = PowerShellHost.Create();
            // Both setup results are only logged; a failed setup command does not stop
            // construction.
            bool ret = _posh.ExecutePSCommand("set-executionpolicy -scope process unrestricted");
            Log.TraceMsg($"set-executionpolicy unrestricted: {ret}");
            ret = _posh.ExecutePSCommand("Import-Module servermanager");
            Log.TraceMsg($"Import-Module servermanager: {ret}");
        }

        /// <summary>
        /// Accepts only a non-empty string made of letters, digits, colon, slash, backslash, hyphen
        /// and dot. C: passes; a value containing a space, quote or semicolon fails and never
        /// reaches the command line.
        /// </summary>
        private static bool IsSafeArgument(string value)
        {
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, @"^[A-Za-z0-9:/\\\-\.]+$");
        }

        public uint Backup()
        {
            // Runs before the argument check, so the registry value is set even when the command
            // is then refused.
            RegistryEditor.EnableAllVolumeBackup();
            string sysDrive = System.Environment.ExpandEnvironmentVariables(@"%SystemDrive%");
            if (!IsSafeArgument(sysDrive))
            {
                Log.TraceErr($"invalid system drive: [{sysDrive}]");
                return (uint)DeploymentWmiResult.Error;
            }
            // The returned objects are ignored; only the error text decides the result.
            _posh.ExecutePSScript($@"wbadmin start systemstatebackup -backupTarget:{sysDrive} -quiet", out string error, cleanOutput: false, false);
            if (!string.IsNullOrEmpty(error))
            {
                Log.TraceErr($"wbadmin start systemstatebackup -backupTarget:{sysDrive} -quiet: {error}");
                return (uint)DeploymentWmiResult.Error;
            }

            return (uint)ExitCode.Success;
        }
        /// <summary>
        /// The version normally comes from GetVersion, which gives the newest backup.
        /// </summary>
        public uint Restore(string version)
        {
            RegistryEditor.EnableAllVolumeBackup();
            if (!IsSafeArgument(version))
            {
                Log.TraceErr($"invalid backup version: [{version}]");
                return (uint)DeploymentWmiResult.Error;
            }
            string restoreCommand = $"wbadmin start systemstaterecovery -version:{version} -quiet";
            _posh.ExecutePSScript(restoreCommand, out string error, cleanOutput: false, false);
            if (!string.IsNullOrEmpty(error))
            {
                Log.TraceErr($"error on:{restoreCommand}\n " + error);
                return (uint)DeploymentWmiResult.Error;
            }
            return (uint)ExitCode.Success;
        }

        public uint Delete(string version)
        {
            RegistryEditor.EnableAllVolumeBackup();
            string sysDrive = Environment.ExpandEnvironmentVariables(@"%SystemDrive%");
            // Both the version and the drive are interpolated into the command, so both must pass
            // the check.
            if (!IsSafeArgument(version) || !IsSafeArgument(sysDrive))
            {
                Log.TraceErr($"invalid backup version or system drive: [{version}] [{sysDrive}]");
                return (uint)DeploymentWmiResult.Error;
            }
            var deleteCommand = $"wbadmin delete systemstatebackup -version:{version} -backupTarget:{sysDrive} -quiet";
            _posh.ExecutePSScript(deleteCommand, out string error, cleanOutput: false, false);
            

            if (!string.IsNullOrEmpty(error))
            {
                Log.TraceErr($"error on: {deleteCommand}");
                Log.TraceErr($"{error}");
                return (uint)DeploymentWmiResult.Error;
            }

            return (uint)ExitCode.Success;
        }

        public string GetVersion() // gets the version of the latest system backup in %SystemDrive%
        {
            string version = null;
            // Single quotes are doubled so the drive fits inside the single-quoted PowerShell
            // string. PowerShell's -eq compares strings case-insensitively.
            var sysDrive = Environment.ExpandEnvironmentVariables(@"%SystemDrive%").Replace("'", "''");
            var cmd = $@"
            $backups = Get-WBBackupSet | Sort-Object -Property BackupTime
            foreach($backup in $backups)
            {{
                if($backup.BackupTarget.WBVolume.MountPath -eq '{sysDrive}')
                {{
                    $backup.VersionId
                }}
            }}
            ";
            var objs = _posh.ExecutePSScript(cmd, out string errmsg, cleanOutput: false, false);

            // An error is logged but does not stop processing; any objects returned are still
            // used.
            if (!string.IsNullOrEmpty(errmsg))
            {
                Log.TraceErr($"error on:{cmd}\n " + errmsg);
            }
            if (objs == null)
            {
                return null;
            }

            // The script emits IDs in ascending BackupTime order, so the last non-null one is the
            // newest. With no matching backup, version stays null.
            foreach (PSObject pso in objs)
            {
                if (pso != null)
                {
                    version = pso.ToString();
                }
            }

            return version;
        }

        /// <summary>
        /// The script prints the times of the sets on the system drive, oldest first, so this
        /// returns the newest backup time, or null when there is none.
        /// </summary>
        public DateTime? GetBackUpTime()
        {
            DateTime? time = null;
            string existingdate = null;
            
            // Quotes are doubled for the single-quoted PowerShell literal, as in GetVersion.
            var sysDrive = Environment.ExpandEnvironmentVariables(@"%SystemDrive%").Replace("'", "''");
            var cmd = $@"
            $backups = Get-WBBackupSet | Sort-Object -Property BackupTime
            foreach($backup in $backups)
            {{
                if($backup.BackupTarget.WBVolume.MountPath -eq '{sysDrive}')
                {{
                    $backup.BackupTime.ToString('yyyy-MM-dd HH:mm:ss')
                }}
            }}
            ";
            var objs = _posh.ExecutePSScript(cmd, out string errmsg, cleanOutput: false, false);

            if (!string.IsNullOrEmpty(errmsg))
            {
                Log.TraceErr($"error on:{cmd}\n " + errmsg);
            }
            if (objs == null)
            {
                return null;
            }

            foreach (PSObject pso in objs)
            {
                if (pso != null)
                {
                    existingdate = pso.ToString();
                }
            }
            if (!string.IsNullOrEmpty(existingdate))
            {
                // The script prints times as yyyy-MM-dd HH:mm:ss so Parse can read them back. The
                // result carries no time zone and is compared with DateTime.Now in BackupCheck.
                time = DateTime.Parse(existingdate);
            }

           return time;
        }
    }
}
