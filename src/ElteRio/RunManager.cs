/*
 * Checks and prepares the machine for system-state backup, and runs external processes.
 * GetSystemBackupStatus starts from Ready and ORs in one flag per problem found: low system-drive
 * free space, a missing backup or restore feature for the OS type, and the VSS or swprv service
 * being disabled or stopped. EnableSystemBackupRestore takes that flag set by reference, computes
 * it first if it is still Unknown, enables the feature when flagged, and then enables or starts
 * both services. RunProcessSync is independent of these and runs one executable to completion
 * while tracing its output.
 */
using System;
using System.Diagnostics;
using Obrotro.LogSourceModule;
using Obrotro.Services.Deployment.Model.Logging;
using ElteRio.ClientOS;
using ElteRio.ServerOS;

namespace ElteRio
{
    public static class RunManager {

        internal static SystemRestoreFlags GetSystemBackupStatus()
        {
            Log.TraceEntryExit($"> system backup status for: {LocalHost.OSType} OS...");
            // Reading AmComputerVersion runs a PowerShell query each time; here the value is only
            // logged.
            Log.TraceMsg("  system-defender version: " + LocalHost.AmComputerVersion);

            SystemRestoreFlags result = SystemRestoreFlags.Ready;
            // %SystemDrive% expands to a drive such as C:. If GetFreeSpace fails it returns 0.0,
            // which the check below also counts as low space.
            string drv = System.Environment.ExpandEnvironmentVariables("%SystemDrive%");
            LocalHost.sysDriveFreePercent = LocalHost.GetFreeSpace(drv);
            Log.TraceMsg($"  system-drive free space: {drv} {LocalHost.sysDriveFreePercent:N1}%");
            // Less than 60% free adds LowFreeSpace: 45.3% sets the flag, while 60.0% does not.
            if (LocalHost.sysDriveFreePercent < 60)
            {
                result |= SystemRestoreFlags.LowFreeSpace;
            }
            
            // Logs every ready drive and records it in LocalHost.Drives.
            LocalHost.GetDrivesInfo();

            if (LocalHost.OSType.Equals("Server"))
            {
                string WSB_state = ServerOS.BackupManager.WSBFeatureStatus;
                // Any state other than Installed (case ignored) marks the feature as missing. This
                // includes the "" returned when the state cannot be read.
                if (!WSB_state.Equals("Installed", StringComparison.OrdinalIgnoreCase))
                {
                    result |= SystemRestoreFlags.SRNotIstalled;
                    Log.TraceMsg("Server SystemRestore: [" + WSB_state + "]");
                }
                else
                {
                    Log.TraceMsg("Server SystemRestore: [Installed]");
                }
                
            }
            else if (LocalHost.OSType.Equals("Desktop"))
            {
                // On desktops only the System Restore state counts; the server backup feature is
                // not checked.
                if (RestoreManager.SystemRestoreEnabled)
                {
                    Log.TraceMsg("Desktop SystemRestore: [Enabled]");
                }
                else
                {
                    Log.TraceMsg("Desktop SystemRestore: [Disabled]");
                    result |= SystemRestoreFlags.SRNotIstalled;
                }
            }
            Log.TraceMsg("backup services:[StartMode]:[ State ]");
            // Each property is fetched by its own call, so the logged values and the values tested
            // below come from separate queries.
            Log.TraceMsg("  Service   VSS:[{0,-9}]:[{1,-7}]",
                ServerOS.ServiceHandler.GetServiceProperty("VSS", "StartMode"),
                ServerOS.ServiceHandler.GetServiceProperty("VSS", "State")
                );

            if (ServerOS.ServiceHandler.GetServiceProperty("VSS", "StartMode").Equals("Disabled", StringComparison.OrdinalIgnoreCase))
            {
                result |= SystemRestoreFlags.VSSDisabled;
            }

            // Started is read as a bool through the generic overload. A false value adds
            // VSSStopped independently of the StartMode check, so a service that is both disabled
            // and stopped sets both flags.
            if (!ServerOS.ServiceHandler.GetServiceProperty<bool>("VSS", "Started"))
            {
                result |= SystemRestoreFlags.VSSStopped;
            }

            Log.TraceMsg("  Service swprv:[{0,-9}]:[{1,-7}]",
                ServerOS.ServiceHandler.GetServiceProperty("swprv", "StartMode"),
                ServerOS.ServiceHandler.GetServiceProperty("swprv", "State")
                );

            if (ServerOS.ServiceHandler.GetServiceProperty("swprv", "StartMode").Equals("Disabled", StringComparison.OrdinalIgnoreCase))
            {
                result |= SystemRestoreFlags.swprvDisabled;
            }

            if (!ServerOS.ServiceHandler.GetServiceProperty<bool>("swprv", "Started"))
            {
                result |= SystemRestoreFlags.swprvStopped;
            }

            return result;
        }

        /// <summary>
        /// Enables whatever the flag set reports missing, then handles the vss and swprv services.
        /// srFlags is passed by reference, so the caller sees the status computed here when it was
        /// Unknown. On desktops the caller also sees whether SRNotIstalled was cleared or kept
        /// after the enabling attempt. The return value comes only from the service step, not from
        /// enabling the feature.
        /// </summary>
        internal static uint EnableSystemBackupRestore(ref SystemRestoreFlags srFlags, bool startServices = false)
        {
            Log.TraceEntryExit($"> enabling system backup/restore feature and services for: {LocalHost.OSType} OS...");
            // Error is only a placeholder; both service branches below overwrite it.
            uint result = (uint)DeploymentWmiResult.Error;
            if (srFlags == SystemRestoreFlags.Unknown)
            {
                srFlags = GetSystemBackupStatus();
            }
            // Logs the flags in base 2, so each set bit is visible; for example, a value of 5
            // prints as 101.
            Log.TraceMsg("SystemRestoreFlags:" + Convert.ToString((int)srFlags, 2) );
            if (srFlags.HasFlag(SystemRestoreFlags.SRNotIstalled))
            {
                if (LocalHost.OSType.Equals("Server"))
                {
                    // On servers the flags are left as they were; only the desktop branch updates
                    // them.
                    ServerOS.BackupManager.EnableWSBFeature();
                }
                else
                {
                    // Evaluates the EnableSystemRestore property and discards its value. Success
                    // is judged only by re-reading SystemRestoreEnabled.
                    _ = RestoreManager.EnableSystemRestore;
                    if (RestoreManager.SystemRestoreEnabled)
                    {
                        Log.TraceMsg("Desktop SystemRestore: *Enabled");
                        srFlags &= ~SystemRestoreFlags.SRNotIstalled;
                    }
                    else
                    {
                        Log.TraceErr("Desktop SystemRestore is disabled after enabling system protection");
                        srFlags |= SystemRestoreFlags.SRNotIstalled;
                    }
                }
            }
     
            // When startServices is false both services are only enabled; when true they are
            // started. Both calls take the same comma-separated list.
            if (startServices)
            {
                result = ServerOS.ServiceHandler.StartServices("vss,swprv");
            }
            else
            {
                result = ServerOS.ServiceHandler.EnableServices("vss,swprv");
                Log.TraceMsg($"EnableServices: result={result}");
            }
            return result;
        }

        /// <summary>
        /// Runs exe with args to completion and returns its exit code. When log is true, standard
        /// output is redirected and traced line by line until it closes. This happens before
        /// WaitForExit, so a full output pipe cannot stall the child. Standard error is always
        /// redirected and read asynchronously. Any exception while starting or waiting is logged
        /// and returns the fixed code 4317.
        /// </summary>
        internal static uint RunProcessSync(string exe, string args, bool log = true, ProcessWindowStyle procWindowStyle = ProcessWindowStyle.Normal)
        {
            Process proc = null;
            try
            {
                proc = new Process();
                proc.StartInfo.WindowStyle = procWindowStyle;
                proc.StartInfo.FileName = exe;
                // A null args value becomes an empty string for the start info; the trace line
                // still shows the value as passed.
                proc.StartInfo.Arguments = args ?? string.Empty;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = log;
                proc.StartInfo.RedirectStandardError = true;
                Log.TraceMsg("starting process '{0}' with args '{1}'", exe, args);
                proc.Start();
                proc.BeginErrorReadLine();
                if (log)
                {
                    Log.TraceMsg("Process output:");
                    string line;
                    while (null != (line = proc.StandardOutput.ReadLine()))
                    {
                        Log.TraceMsg(line);
                    }
                }
                proc.WaitForExit();
                Log.TraceMsg("process completed with code 0x{0:X8}", proc.ExitCode);
                // The exit code is reinterpreted as uint, so -1 comes back as 0xFFFFFFFF
                // (4294967295).
                return (uint)proc.ExitCode;
            }
            catch (Exception e)
            {
                Log.TraceErr("failed to execute: {0}", e.ToString());
                Log.TraceException(e);
                return 4317;
            }
            finally
            {
                // proc is null only when the Process constructor itself failed. Close releases the
                // process handle and the redirected streams.
                if (proc != null)
                {
                    proc.Close();
                }
            }
        }
    }
}
