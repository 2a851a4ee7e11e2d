using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using System.Diagnostics;

using Obrotro.Services.Deployment.Model.Logging;
using Obrotro.LogSourceModule;

using ElteRio.ServerOS;
using System.Linq;

namespace ElteRio.ClientOS
{
    /// <summary>
    /// Creates, checks, restores and removes the single system restore point identified by
    /// RestorePointLabel.
    /// </summary>
    public static class RestoreManager
    {
        /// <summary>
        /// Every operation finds its restore point by this label, so changing it orphans points
        /// that were created earlier.
        /// </summary>
        private const string RestorePointLabel = "Obrotro Deployment Restore";

        private static SystemRestoreAPI srAPI;

        static RestoreManager()
        {
            srAPI = new SystemRestoreAPI();
        }

        public static bool EnableSystemRestore
        {
            get
            {
                return srAPI.EnableSystemRestore();
            }
        }

        /// <summary>
        /// system restore is controlled via a combination of two (2) registry keys
        /// 1. HKLM\Software\Policies\Microsoft\Windows NT\SystemRestore\DisableSR with a flag value, if 1 - system restore is disabled
        /// 2. HKLM\Software\Microsoft\Windows NT\CurrentVersion\SystemRestore\RPSessionInterval with a flag value, if 1 - system restore is enabled.  
        /// If #2 exists #1 overrides it and disables the service
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa376558(v=vs.85).aspx
        /// </summary>
        public static bool SystemRestoreEnabled
        {
            // The policy value takes precedence: any value above 0 disables restore whatever
            // RPSessionInterval holds.
            get
            {
                if (LocalHost.SystemRestoreGPODisabled > 0)
                    return false;
                if (LocalHost.SystemRestoreRPSessionInterval == 1)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Vss writers must be in stable state during System Backup (restore point creation)
        /// https://social.technet.microsoft.com/Forums/windows/en-US/96d9bdd2-062e-4a37-8144-e6d814948257/vssadmin-list-writers-returns-several-failures?forum=winservergen
        /// </summary>
        public static bool PrecheckVssWriters()
        {
            Log.TraceEntryExit("PrecheckVssWriters: verify Vss Writers are in a good state to support restore point creation. ");
            Dictionary<string, string> listOfFailedVssWriters = new Dictionary<string, string>();
            // CheckWriters fills the dictionary with failed writers; the restart and second check
            // happen only when the first check fails.
            if (srAPI.CheckWriters(listOfFailedVssWriters))
                return true;

            try
            {
                if (!ServiceHandler.RestartVssWriterServices(listOfFailedVssWriters))
                {
                    Log.TraceErr("Unable to recover failed VSS Writers so requesting a reboot.");
                    return false;
                }
                // Cleared so that the second check reports only writers that are still failing.
                listOfFailedVssWriters.Clear();

                if (srAPI.CheckWriters(listOfFailedVssWriters))
                    return true;

                Log.TraceErr("Unable to recover failed VSS Writers so requesting a reboot.");
                return false;
            }
            catch (Exception ex)
            {
                Log.TraceException(ex);
            }
            return false;
        }

        /// <summary>
        /// creates a restore point on the local machine
        /// </summary>
        public static uint CreateRestorePoint()
        {
            uint retval = (uint)DeploymentWmiResult.Error;
            // Writers that cannot be recovered map to RebootRequired rather than Error.
            if (!PrecheckVssWriters())
                return (uint)DeploymentWmiResult.RebootRequired;

            try
            {
                //
                // we will check if we have an existing restore point, from a previous
                // restore failure scenario
                //
                if (srAPI.CheckForValidRestorePoint(RestorePointLabel, false) == 0)
                {
                    Log.TraceMsg("Found a valid restore point, we must use it...");
                    return 0;
                }

                Log.TraceMsg("Creating system restore point...");
                retval = srAPI.CreateTempRestorePoint(RestorePointLabel);
            }
            catch (Exception ex)
            {
                Log.TraceException(ex);
            }

            if (retval != 0)
            {
                Log.TraceErr(string.Format("Could not create a restore point, return code: {0}", retval));
            }
            else
            {
                srAPI.displayProperties(srAPI.getRestorePoints());
            }

            return retval;
        }

        /// <summary>
        /// Restore the 'Obrotro Deployment Restore' point that was created by this same deployment session
        /// </summary>
        public static uint Restore()
        {
            uint retval = (uint)DeploymentWmiResult.Error;
            try
            {
                Log.TraceMsg("System restore will begin in 10sec...");
                Thread.Sleep(10000);
                retval = srAPI.RestoreSystem(RestorePointLabel);
            }
            catch (Exception ex)
            {
                Log.TraceException(ex);
                Log.TraceErr(ex.StackTrace);
            }
            return retval;
        }


        /// <summary>
        /// retval will pass the last system API called because this function is active during 
        /// system restore
        /// </summary>
        public static uint CleanupSystemRestorePoint()
        {
            uint retval = (uint)DeploymentWmiResult.Error;
            try
            {
                Log.TraceMsg("Cleanup system restore point...");
                retval = srAPI.DeleteSystemRestorePoint(RestorePointLabel);
            }
            catch (Exception ex)
            {
                Log.TraceException(ex);
            }
            return retval;
        }

        public static uint RestorePointCheck()
        {
            uint retval = (uint)DeploymentWmiResult.Error;

            try
            {
                retval = srAPI.CheckForValidRestorePoint(RestorePointLabel, false);
            }
            catch (Exception ex)
            {
                Log.TraceException(ex);
            }
            return retval;
        }
    }
}
