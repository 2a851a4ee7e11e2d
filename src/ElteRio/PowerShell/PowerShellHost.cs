/*
 * Runs PowerShell scripts through one pipeline bound to its own runspace, returning the output
 * objects and the error stream joined into text. Each run first clears the queued commands and all
 * streams, so commands and errors from an earlier call do not carry over. ExecutePSScript and
 * ExecutePSCommand lock on the pipeline; the Run and RunScalar overloads do not. A lazily built
 * shared Instance sets the process execution policy when it is created, and Dispose releases the
 * runspace and the pipeline.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.IO;

namespace ElteRio.PowerShell
{
    public class PowerShellHost : IDisposable
    {
        public System.Management.Automation.PowerShell Powershell { get; }
        public Runspace RunSpace { get; private set; }
        public InitialSessionState SessionState { get; }

        private bool bDisposed;

        static PowerShellHost _instance;
        public static PowerShellHost Instance
        {
            get
            {
                try
                {
                    // _instance is assigned before the policy call, so if the policy call only
                    // reports an error the host is still kept and returned. If Create returned
                    // null, the call on it throws, the catch logs it and null is returned, and the
                    // next read tries again.
                    if (_instance != null) return _instance;
                    _instance = PowerShellHost.Create();
                    // Process scope changes the policy for this process only; the result is only
                    // logged.
                    bool retval = _instance.ExecutePSCommand("set-executionpolicy -scope process unrestricted");
                    Obrotro.LogSourceModule.Log.TraceMsg($" set-executionpolicy unrestricted: {retval}");
                    return _instance;
                }
                catch (Exception ex)
                {
                    Obrotro.LogSourceModule.Log.TraceException(ex);
                }
                return _instance;
            }
        }

        public static bool IsInstalled
        {
            get
            {
                bool isInstalled = false;
                try
                {
                    // Only the presence of the key is checked; an absent key opens as null, which
                    // gives false.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell"))
                        isInstalled = key != null;
                }
                catch (NullReferenceException ex)
                {
                    Console.WriteLine(ex);
                    isInstalled = false;
                }
                return isInstalled;
            }
        }

        public static string Version
        {
            get
            {
                string error;
                // Gives null when no shared host could be built; otherwise the trimmed text that
                // RunScalar produces for the host version.
                return Instance?.RunScalar("(Get-Host).Version", null, out error);
            }
        }


        public PowerShellHost()
        {
            // The runspace is opened before it is attached, so the pipeline can Invoke as soon as
            // construction returns.
            this.SessionState = InitialSessionState.CreateDefault();
            this.RunSpace = RunspaceFactory.CreateRunspace(this.SessionState);
            this.RunSpace.Open();

            this.Powershell = System.Management.Automation.PowerShell.Create();
            this.Powershell.Runspace = this.RunSpace;
        }

        /// <summary>
        /// Any constructor exception is written to the console and null is returned, so callers
        /// must check for null.
        /// </summary>
        public static PowerShellHost Create()
        {
            PowerShellHost pws = null;
            try
            {
                pws = new PowerShellHost();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            return pws;
        }

        /// <summary>
        /// Each name gets its own Add-PSSnapin call. A failure is written to the console and the
        /// loop moves on, so callers are not told which snapins failed to load.
        /// </summary>
        public virtual void LoadSnapins(string[] psSnapins)
        {
            if (psSnapins == null)
                throw new ArgumentNullException("psSnapins");

            foreach (string snapin in psSnapins)
            {
                string loadSnapinCommand = "Add-PSSnapin " + snapin;
                bool retval = ExecutePSCommand(loadSnapinCommand);
                if (!retval)
                {
                    Console.WriteLine("Snapin " + snapin + " failed to load");
                }
            }
        }

        /// <summary>
        /// Joins the string form of every record in the error stream with no separator; an empty
        /// string means the last run reported no errors.
        /// </summary>
        private string GetLastError()
        {
            StringBuilder strBuilder = new StringBuilder();
            if (Powershell.Streams.Error.Count > 0)
            {
                foreach (ErrorRecord err in Powershell.Streams.Error)
                {
                    strBuilder.Append(err);
                }
            }
            return strBuilder.ToString();
        }

        /// <summary>
        /// reqCsv adds ConvertTo-Csv -NoTypeInformation after the script, and cleanOutput then adds
        /// Out-String, so with both set the objects come back as CSV text. errorMsg holds only the
        /// records in the error stream; a terminating error thrown by Invoke reaches the caller.
        /// </summary>
        public virtual System.Collections.ObjectModel.Collection<PSObject> ExecutePSScript(string script, out string errorMsg, bool cleanOutput = false, bool reqCsv = false)
        {
            lock (this.Powershell)
            {
                this.Powershell.Commands.Clear();
                this.Powershell.Streams.ClearStreams();

                this.Powershell.Commands.AddScript(script);
                if (reqCsv)
                {
                    this.Powershell.AddCommand("ConvertTo-Csv");
                    this.Powershell.AddParameter("NoTypeInformation");
                }
                if(cleanOutput)
                    this.Powershell.AddCommand("Out-String");

                Collection<PSObject> result = this.Powershell.Invoke();
                errorMsg = GetLastError();
                return result;
            }
        }
        /// <summary>
        /// The output is discarded. The result is false when the error stream has any record or an
        /// exception is thrown; the exception is written to the console and not rethrown.
        /// </summary>
        public virtual bool ExecutePSCommand(string script)
        {
            bool success = true;
            try
            {
                lock (this.Powershell)
                {
                    this.Powershell.Commands.Clear();
                    this.Powershell.Streams.ClearStreams();

                    this.Powershell.Commands.AddScript(script);

                    this.Powershell.Invoke();
                    var errorMsg = GetLastError();
                    if (!string.IsNullOrEmpty(errorMsg))
                    {
                        Console.WriteLine("PowerShell error: " + errorMsg);
                        success = false;
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error executing PS Script: {0}\n{1}", script, ex);
                success = false;
            }

            return success;

        }

        /// <summary>
        /// Each entry is added by AddParameter with no value, so it becomes a switch-style
        /// parameter on the script command. A null list adds none. A non-empty errorMsg is also
        /// echoed to the console.
        /// </summary>
        public Collection<PSObject> Run(string command, List<string> parameters, out string errorMsg)
        {
            errorMsg = string.Empty;
            this.Powershell.Commands.Clear();
            this.Powershell.Streams.ClearStreams();
            this.Powershell.AddScript(command);

            if (parameters != null)
            {
                foreach (string parameter in parameters)
                {
                    this.Powershell.AddParameter(parameter);
                }
            }
            Collection<PSObject> outputData = this.Powershell.Invoke();

            errorMsg = GetLastError();
            if (!string.IsNullOrEmpty(errorMsg))
            {
                Console.WriteLine("PowerShell error: " + errorMsg);
            }

            return outputData;
        }

        public Collection<PSObject> Run(Action<System.Management.Automation.PowerShell> scriptBuilderAction, out string errorMsg)
        {
            errorMsg = string.Empty;
            this.Powershell.Commands.Clear();
            this.Powershell.Streams.ClearStreams();

            // The delegate builds the whole pipeline on the cleared instance, and Invoke needs at
            // least one command.
            scriptBuilderAction(this.Powershell);

            Collection<PSObject> outputData = this.Powershell.Invoke();

            errorMsg = GetLastError();
            if (!string.IsNullOrEmpty(errorMsg))
            {
                Console.WriteLine("PowerShell error: " + errorMsg);
            }

            return outputData;
        }

        /// <summary>
        /// Puts "Out-String" first unless the caller already lists it in any letter case: null
        /// gives ["Out-String"], ["Verbose"] gives ["Out-String","Verbose"], ["out-string"] stays
        /// as it is. Non-null results are joined one per line and trimmed, so a single object
        /// yields its text with no trailing newline.
        /// </summary>
        public string RunScalar(string command, string[] parameters, out string errorMsg)
        {
            string outputData = string.Empty;

            List<string> newParameters = new List<string>();
            if (parameters == null || !parameters.Contains("Out-String", StringComparer.OrdinalIgnoreCase))
                newParameters.Add("Out-String");

            if (parameters != null)
                newParameters.AddRange(parameters);

            var result = Run(command, newParameters, out errorMsg);
            if (result != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var obj in result)
                {
                    if (obj == null)
                        continue;
                    sb.AppendLine(obj.ToString());
                }

                outputData = sb.ToString().Trim();
            }
            return outputData;
        }

        /// <summary>
        /// Joins and trims the output like the other overload, but runs the delegate's pipeline as
        /// built, with no Out-String added.
        /// </summary>
        public string RunScalar(Action<System.Management.Automation.PowerShell> scriptBuilderAction, out string errorMsg)
        {
            string outputData = string.Empty;

            var result = Run(scriptBuilderAction, out errorMsg);
            if (result != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var obj in result)
                {
                    if (obj == null)
                        continue;
                    sb.AppendLine(obj.ToString());
                }

                outputData = sb.ToString().Trim();
            }
            return outputData;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// bDisposed makes repeat calls do nothing. The bDisposing argument is not consulted, so
        /// every first call disposes the runspace and then the pipeline.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (!this.bDisposed)
            {
                if (this.RunSpace != null)
                    this.RunSpace.Dispose();

                if (this.Powershell != null)
                    this.Powershell.Dispose();

                this.bDisposed = true;
            }
        }
    }
}
