/*
 * Queries, installs and removes the Windows-Server-Backup feature through ServerManager cmdlets
 * run in a private PowerShellHost. The constructor sets the process execution policy and imports
 * the servermanager module before any method runs a cmdlet. Each method runs one cmdlet through
 * ExecutePSScript, treats any error-stream text as failure and reads only the first output object.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Collections.ObjectModel;
using System.Reflection;
using System.ServiceProcess;
using System.Management;
using Obrotro.Services.Deployment.Model.Logging;

using ElteRio.ServerOS;
using ElteRio.PowerShell;
using Obrotro.LogSourceModule;

namespace ElteRio.ServerOS
{
    public class WSBInstall
    {
        PowerShellHost _posh;
        public WSBInstall()
        {
            // The two setup results are only logged, so a failed policy change or module import
            // does not stop construction.
            _posh = PowerShellHost.Create();

            bool retval = _posh.ExecutePSCommand("set-executionpolicy -scope process unrestricted");
            Log.TraceMsg($"SetExecutionPolicyInstall: {retval}");

            retval = _posh.ExecutePSCommand("Import-Module servermanager");
            Log.TraceMsg($"Import-Module servermanager: {retval}");
        }

        /// <summary>
        /// Returns the text of the first result's InstallState property, or null when the cmdlet
        /// wrote any error.
        /// </summary>
        public string GetWSBStatus()
        {
            string retval = null;

            // https://technet.microsoft.com/en-us/library/hh531757.aspx
            Collection<PSObject> retValues = _posh.ExecutePSScript("Get-WindowsFeature Windows-Server-Backup", out string errormsg);
            if (!string.IsNullOrEmpty(errormsg))
            {
                Log.TraceErr("Get-WindowsFeature Windows-Server-Backup: " + errormsg);
                return null;
            }

            var result = retValues?.FirstOrDefault();
            if (result != null)
            {
                retval = (result.Properties.Where(x => x.Name == "InstallState").Select(x => x.Value))?.FirstOrDefault().ToString();
            }
            return retval;
        }

        /// <summary>
        /// Gives one of three values: null when the cmdlet reported an error or returned no object,
        /// true only when the Installed property's text equals "True" in any letter case, and false
        /// for any other value, including a missing property.
        /// </summary>
        public bool? IsInstalled
        {
            get
            {
                Collection<PSObject> retValues = _posh.ExecutePSScript("Get-WindowsFeature Windows-Server-Backup", out string errormsg);
                if (!string.IsNullOrEmpty(errormsg))
                {
                    Log.TraceErr("Get-WindowsFeature Windows-Server-Backup: " + errormsg);
                    return null;
                }
                var result = retValues?.FirstOrDefault();
                if (result != null)
                {
                    string isInstalled = result.GetEnumValue("Installed");
                    Log.TraceMsg("Windows-Server-Backup:[" + isInstalled + "]");

                    if (!string.IsNullOrEmpty(isInstalled) &&
                          isInstalled.Equals("True", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    return false;
                }
                return null;
            }

        }

        /// <summary>
        /// Returns Success whenever the cmdlet wrote no error, whatever its output; the first
        /// result's properties are only logged.
        /// </summary>
        public uint InstallWSB()
        {
            Collection<PSObject> retValues = _posh.ExecutePSScript("Install-WindowsFeature -Name Windows-Server-Backup", out string errormsg);
            if (!string.IsNullOrEmpty(errormsg))
            {
                Log.TraceErr("Install-WindowsFeature -Name Windows-Server-Backup: " + errormsg);
                return (uint)DeploymentWmiResult.Error;
            }

            var result = retValues?.FirstOrDefault();
            if (result != null)
            {
                foreach (var psitem in result.Properties)
                {
                    Log.TraceMsg($"  {psitem.Name}: {psitem.Value}");
                }
            }

            // Reading IsInstalled runs Get-WindowsFeature again only to log the state after
            // installing; it does not change the return value.
            Log.TraceMsg($"Windows-Server-Backup: IsInstalled=[{IsInstalled}]");
            return (uint)DeploymentWmiResult.Success;
        }

        /// <summary>
        /// Works like InstallWSB: Error on any error text, otherwise Success, with the first
        /// result's properties logged.
        /// </summary>
        public uint UninstallWSB()
        {
            Collection<PSObject> retValues = _posh.ExecutePSScript("Uninstall-WindowsFeature -Name Windows-Server-Backup", out string errormsg);
            if (!string.IsNullOrEmpty(errormsg))
            {
                Log.TraceErr("Uninstall-WindowsFeature -Name Windows-Server-Backup: " + errormsg);
                return (uint)DeploymentWmiResult.Error;
            }

            var result = retValues?.FirstOrDefault();
            if (result != null)
            {
                foreach (var psitem in result.Properties)
                {
                    Log.TraceMsg($"  {psitem.Name}: {psitem.Value}");
                }
            }

            return (uint)DeploymentWmiResult.Success;
        }
    }

}
