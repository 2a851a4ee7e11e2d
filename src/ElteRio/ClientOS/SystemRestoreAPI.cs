/*
 * Drives System Restore and Volume Shadow Copy on the system drive through one PowerShell host
 * that the constructor creates, plus one native call for deleting restore points. Restore points
 * are identified by their Description text: findLatestSequenceNumber picks the newest point whose
 * description equals the given reason, and the check, delete and restore methods all build on that
 * lookup. CreateTempRestorePoint runs Checkpoint-Computer and then confirms the point through
 * CheckForValidRestorePoint. CheckWriters parses vssadmin writer output into a caller-supplied map
 * of failing writers and their services. Public uint results use 0 for success and
 * DeploymentWmiResult.Error for failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Obrotro.LogSourceModule;
using Obrotro.Services.Deployment.Model.Logging;
using ElteRio.PowerShell;

namespace ElteRio.ClientOS
{
    class SystemRestoreAPI
    {
        /// <summary>
        /// The single host that every PowerShell command in this class runs through; it is assigned
        /// once, in the constructor.
        /// </summary>
        private PowerShellHost _posh;

        /// <summary>
        /// Native restore-point removal that takes a sequence number as an int;
        /// DeleteSystemRestorePoint treats any non-zero return as failure.
        /// </summary>
        [DllImport("srclient.dll", EntryPoint = "SRRemoveRestorePoint")]
        public static extern int SRRemoveRestorePoint(int dwRPNum);

        public SystemRestoreAPI()
        {
            // The host must exist before any other member runs, because most methods call _posh
            // without a null check.
            _posh = PowerShellHost.Create();
            // Sets the policy for this process only, so scripts run through the host are not
            // blocked; the result is only logged and construction continues either way.
            bool ret = _posh.ExecutePSCommand("set-executionpolicy -scope process unrestricted");
            Log.TraceMsg(string.Format("set-executionpolicy unrestricted: {0}", ret));
        }

        /// <summary>
        /// Resize Shadow Storage size with max 40% of the System Drive.
        /// </summary>
        private void ResizeShadowStorage()
        {
            try
            {
                // %SystemDrive% expands to a value such as "C:", giving "vssadmin Resize
                // ShadowStorage /For=C: /On=C: /MaxSize=40%".
                var systemDrive = Environment.ExpandEnvironmentVariables("%SystemDrive%");
                var strVssCommand = "vssadmin Resize ShadowStorage /For=" + systemDrive +
                                    " /On=" + systemDrive + " /MaxSize=40%";
                // A null host counts as failure, so false is logged through TraceErr rather than
                // TraceMsg.
                var psReturn = _posh?.ExecutePSCommand(strVssCommand) ?? false;
                string message = string.Format("resize Shadow Storage ps return: {0}", psReturn);
                if (psReturn)
                    Log.TraceMsg(message);
                else
                    Log.TraceErr(message);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the caller gets no signal because the method
                // returns nothing.
                Log.TraceException(ex);
            }
        }

        public bool EnableSystemRestore()
        {
            try
            {
                var systemDrive = Environment.ExpandEnvironmentVariables("%SystemDrive%");
                var strEnableSR = "Enable-ComputerRestore " + systemDrive;
                // Returns the host's success flag; a null host gives false, and so does an
                // exception, through the return after the catch.
                return _posh?.ExecutePSCommand(strEnableSR)??false;
            }
            catch (Exception ex)
            {
                Log.TraceException(ex);
            }

            return false;
        }

        /// <summary>
        /// Builds one diagnostic line: the last lastNRestorePoint restore points as "yyyy-MM-dd
        /// HH:mm:ss description sequence", then ", ShadowStorage:" and the size and percent figures
        /// found in vssadmin output.
        /// </summary>
        private string GetRestorePointsAndShadowStorage(int descriptionMaxLength, int lastNRestorePoint=3)
        {
            List<string> list = new List<string>();
            try
            {
                foreach (var checkPoint in getRestorePoints().ToList())
                {
                    var checkPointTime = ManagementDateTimeConverter.ToDateTime(checkPoint.Properties["CreationTime"].Value.ToString());
                    var description = checkPoint.Properties["Description"].Value.ToString();
                    // Descriptions are cut to descriptionMaxLength characters; with a limit of 10,
                    // "Install app v2" becomes "Install ap".
                    description = description.Length >= descriptionMaxLength
                        ? description.Substring(0, descriptionMaxLength)
                        : description;
                    list.Add($"{checkPointTime.ToString("yyyy-MM-dd HH:mm:ss")} {description} {checkPoint.Properties["SequenceNumber"].Value}");
                }
                // Keeps only the tail of the list in the order Get-ComputerRestorePoint returned
                // it; with 5 entries and N = 3 it keeps entries 2 to 4, and with fewer than N it
                // keeps them all.
                list = list.Count >= lastNRestorePoint ? list.GetRange(list.Count - lastNRestorePoint, lastNRestorePoint) : list;

                list.Add(", ShadowStorage:");
                var shadowStorage = getShadowStorage();
                // Matches figures such as "1.5 GB (10%)": a number with optional decimals, a unit
                // ending in B, and a whole percentage in parentheses, ignoring case.
                var rx = new Regex(@"(\d+(\.\d+)?)\s*([A-Z]B)\s*\((\d+)%\)", RegexOptions.IgnoreCase);
                foreach (PSObject @object in shadowStorage)
                {
                    // Each PowerShell object is one output line, and every match on that line is
                    // appended.
                    list.AddRange(rx.Matches(@object.BaseObject.ToString()).OfType<Match>().Select(m => m.Value));
                }
            }
            catch (Exception ex)
            {
                // Failures are only traced; whatever the list held so far is still joined and
                // returned.
                Log.TraceMsg(string.Format("GetRestorePointsAndShadowStorage error: {0}", ex));
            }
            return string.Join(" ", list);
        }

        public uint CreateTempRestorePoint(string restoreReason)
        {
            // Passing the reason's length truncates every description to that length, so the
            // snapshot stays short but still shows which entries carry the reason.
            var oldCheckPointsShadowStorage=GetRestorePointsAndShadowStorage(restoreReason.Length);
            // Inside a PowerShell single-quoted string a quote is escaped by doubling it, and
            // PowerShell also treats the typographic single quotes as quotes; "$0$0" writes each
            // matched character twice, so "app's setup" becomes "app''s setup".
            var strCheckpointComputer = "Checkpoint-Computer -Description '" + Regex.Replace(restoreReason, "['\u2018\u2019\u201A\u201B]", "$0$0") + "' -RestorePointType APPLICATION_INSTALL";
            // The command's output is ignored; only a non-empty error message is treated as
            // failure.
            _posh.ExecutePSScript(strCheckpointComputer, out string errorMessage, false, false);
            if (!string.IsNullOrEmpty(errorMessage))
            {
                Log.TraceErr("run powershell: "+ strCheckpointComputer + ", error: " + errorMessage);
                return (uint)DeploymentWmiResult.Error;
            }

            // The point is confirmed by looking it up again by description and age; true makes a
            // miss log as an error.
            uint res=CheckForValidRestorePoint(restoreReason, true);
            
            // On failure, both the before and after snapshots are logged, so the log shows whether
            // any restore point or shadow storage changed.
            if (res != 0u)
            {
                Log.TraceErr("before creating: " + oldCheckPointsShadowStorage
                    + ", after: " + GetRestorePointsAndShadowStorage(restoreReason.Length));
            }

            return res;
        }

        /// <summary>
        /// Returns 0 only when the newest restore point with exactly this description is at most 24
        /// * 60 = 1440 minutes old; a missing or older point gives DeploymentWmiResult.Error.
        /// </summary>
        public uint CheckForValidRestorePoint(string restoreReason, bool traceErrorIfNotFound=false)
        {
            Log.TraceMsg("Checking for valid system restore point...");

            PSObject restorePoint;
            findLatestSequenceNumber(restoreReason, out restorePoint);

            if (restorePoint != null)
            {
                DateTime checkPointTime = ManagementDateTimeConverter.ToDateTime(
                    restorePoint.Properties["CreationTime"].Value.ToString());
                // The cast drops the fractional part, so a point 1440.9 minutes old counts as 1440
                // and passes, while one 1441 minutes old fails.
                int timeDiffInMinutes = (int) (DateTime.Now.Subtract(checkPointTime).TotalMinutes);
                Log.TraceMsg($"Found {timeDiffInMinutes} minutes old system restore point. for sequence {restorePoint.Properties["SequenceNumber"].Value}");
                if (timeDiffInMinutes<=24*60) // 24 hours
                {
                    Log.TraceMsg("Found a good restore point.");
                    return 0u;
                }
                else
                {
                    Log.TraceMsg($"Found a restore point: {restoreReason}, too old to use ({timeDiffInMinutes} minutes ago).");
                }
            }

            var msg= "Not found a good restore point：" + restoreReason + ".";
            // The flag only chooses the log level; the return value is the same either way.
            if (traceErrorIfNotFound)
            {
                Log.TraceErr(msg);
            }
            else
            {
                Log.TraceMsg(msg);
            }
            return (uint)DeploymentWmiResult.Error;
        }

        public uint DeleteSystemRestorePoint(string restoreReason)
        {
            string sequenceNumber = findLatestSequenceNumber(restoreReason, out _);
            // Having no matching point counts as success, because there is nothing to delete.
            if (string.IsNullOrEmpty(sequenceNumber))
            {
                Log.TraceMsg("Not found a restore point：" + restoreReason);
                return 0u;
            }

            Log.TraceMsg("DeleteSystemRestorePoint Description: " + restoreReason + ", SequenceNumber: " + sequenceNumber);

            // If the sequence number does not parse as an int, nothing is removed and 0 is still
            // returned.
            if (Int32.TryParse(sequenceNumber, out int seqNum))
            {
                // Only the newest point with this description is removed; older points with the
                // same description stay.
                int res = SRRemoveRestorePoint(seqNum);
                if (res != 0)
                {
                    Log.TraceErr($"DeleteSystemRestorePoint: {restoreReason}, SequenceNumber: {sequenceNumber} error, return: {res}");
                    return (uint)DeploymentWmiResult.Error;
                }
            }

            return 0u;
        }

        /* NOTES:

        > vssadmin list writers
        Writer name: 'ASR Writer'
           Writer Id: {d61d61c8-d73a-4eee-8cdd-f6f9786b7124}
           Writer Instance Id: {2dd40de2-db0d-4402-846a-09d0b213d2a6}
           State: [1] Stable
           Last error: No error

        > vssadmin list writers
        Writer name: 'ASR Writer'
           Writer Id: {d61d61c8-d73a-4eee-8cdd-f6f9786b7124}
           Writer Instance Id: {5b6a6502-d49c-41c6-a96e-816d2fdcfb6d}
           State: [1] Stable
           Last error: No error
        */
       private readonly Dictionary<string, string> vssWriterServiceMappingDictionary = new Dictionary<string, string>()
       {
           {"ASR Writer"                                     , "VSS"},  // System State maybe?
           {"BITS Writer"                                    , "BITS"},
           {"Certificate Authority"                          , "CertSvc"},
           {"COM+ REGDB Writer"                              , "VSS"},  // System State maybe?
           {"Dedup Writer"                                   , "ddpvssvc"},
           {"DFS Replication service writer"                 , "DFSR"},
           {"DHCP Jet Writer"                                , "DHCPServer"},
           {"FRS Writer"                                     , "NtFrs"},
           {"FSRM writer"                                    , "srmsvc"},
           {"IIS Config Writer"                              , "AppHostSvc"},
           {"IIS Metabase Writer"                            , "IISADMIN"},
           {"Microsoft Exchange Replica Writer"              , "MSExchangeRepl"},
           {"Microsoft Exchange Writer"                      , "MSExchangeIS"},
           {"Microsoft Hyper-V VSS Writer"                   , "vmms"},
           {"MSMQ Writer (MSMQ)"                             , "MSMQ"},
           {"MSSearch Service Writer"                        , "WSearch"},
           {"NPS VSS Writer"                                 , "EventSystem"},
           {"NTDS"                                           , "NTDS"},
           {"ADAM (<instance_name>) Writer"                  , "ADAM_<instance_name>"},
           {"OSearch VSS Writer"                             , "OSearch"},
           {"OSearch14 VSS Writer"                           , "OSearch14"},
           {"Registry Writer"                                , "VSS"},  // System State maybe?
           {"Shadow Copy Optimization Writer"                , "VSS"}, // File Server? Hyper-V Server?
           {"SharePoint Services Writer"                     , "SPWriter"},
           {"SMS Writer"                                     , "SMS_SITE_VSS_WRITER"},
           {"SPSearch VSS Writer"                            , "SPSearch"},
           {"SPSearch4 VSS Writer"                           , "SPSearch4"},
           {"SqlServerWriter"                                , "SQLWriter"},
           {"Sync Share Service Writer"                      , "FileSyncSvc"},
           {"System Writer"                                  , "CryptSvc"},
           {"TermServLicensing"                              , "TermServLicensing"},
           {"WDS VSS Writer"                                 , "WDSServer"},
           {"WIDW Writer"                                    , "WIDWriter"},  // 不明确 "WIDWriter"? "IISADMIN"?
           {"WIDWriter"                                      , "WIDWriter"},
           {"WINS Jet Writer"                                , "WINS"},
           {"WMI Writer"                                     , "Winmgmt"}
       };
        /// <summary>
        /// Normal
        /// Writer name: 'MSSearch Service Writer'
        ///    Writer Id: {2707761b-2324-473d-88eb-eb007a359533}
        ///    Writer Instance Id: {018a7e39-a92f-44e9-a796-913142fe2670}
        ///    State: [1] Stable
        ///    Last error: No error
        /// </summary>
        /// <param name="listOfBadVssWriters"></param>
        /// <returns></returns>
        public bool CheckWriters(Dictionary<string, string> listOfBadVssWriters)
        {
            ///c:\windows\system32\vssadmin.exe list writers
            var strCommand = "vssadmin list writers";
            // Runs "vssadmin list writers" and reads its output line by line: a "Writer name:"
            // line sets the current writer, and its "State:" and "Last error:" lines decide
            // whether that writer is bad. Bad writers that have a mapped service are added to the
            // caller's map, and the result is false whenever the map is non-empty at the end,
            // including entries it already held.
            var psReturn = _posh.ExecutePSScript(strCommand, out string errorMessage, false, false);

            if (!string.IsNullOrEmpty(errorMessage))
            {
                Log.TraceErr("error on: " + strCommand);
                Log.TraceErr(errorMessage ?? "");
                return false;
            }

            string currentWriter = null;

            // Each PowerShell object is one output line, and currentWriter carries over from line
            // to line until the next "Writer name:" line.
            foreach (var psWriter in psReturn)
            {
                if (psWriter.ToString().Contains("Writer name:"))
                {
                    // Takes the text between the first pair of single quotes, so "Writer name:
                    // 'System Writer'" gives "System Writer".
                    currentWriter = psWriter.ToString().Split(new char[] { '\'' })[1].Trim();
                }

                string serviceName = null;
                if (psWriter.ToString().Contains("State:"))
                {
                    // Example:  State: [8] Failed
                    var curWriterState = psWriter.ToString().Split(new char[] { ']' })[1].Trim();
                    // "Unstable" contains "Stable", so both tests are needed; "State: [1] Stable"
                    // passes, while "[8] Failed" and "[x] Unstable" are flagged.
                    if ((!curWriterState.Contains("Stable")) ||
                        (curWriterState.Contains("Unstable")))
                    {
                        if (!string.IsNullOrEmpty(currentWriter))
                        {
                            Log.TraceMsg("SystemRestore CheckWriters writer:'" + currentWriter + "' is NOT Stable '" + curWriterState + "'.");
                            // Writers missing from the mapping are only logged, so they never make
                            // the result false.
                            if (vssWriterServiceMappingDictionary.TryGetValue(currentWriter, out serviceName))
                            {
                                try
                                {
                                    // A writer that is both unstable and has an error is added
                                    // twice; the second Add throws ArgumentException, whose
                                    // HResult is 0x80070057, and that exception is deliberately
                                    // not logged.
                                    listOfBadVssWriters.Add(currentWriter, serviceName);
                                }
                                catch (Exception ex)
                                {
                                    if (ex.HResult != unchecked((int)0x80070057))
                                    {
                                        Log.TraceException(ex);
                                    }
                                }
                            }
                            else
                            {
                                Log.TraceMsg("SystemRestore CheckWriters writer:'" + currentWriter + "' could not find the Service in list.");
                            }
                        }
                    }
                }

                if (psWriter.ToString().Contains("Last error:"))
                {
                    // Takes the text between the first and second colon, so "Last error: No error"
                    // gives "No error".
                    var curStatus = psWriter.ToString().Split(new char[] { ':' })[1].Trim();
                    if ((!curStatus.Contains("No error"))
                        && (!string.IsNullOrEmpty(currentWriter)))
                    {
                        Log.TraceMsg("SystemRestore CheckWriters writer:'" + currentWriter + "' has an Error '" + curStatus + "'.");
                        if (vssWriterServiceMappingDictionary.TryGetValue(currentWriter, out serviceName))
                        {
                            try
                            {
                                listOfBadVssWriters.Add(currentWriter, serviceName);
                            }
                            catch (Exception ex)
                            {
                                if (ex.HResult != unchecked((int)0x80070057))
                                {
                                    Log.TraceException(ex);
                                }
                            }
                        }
                        else
                        {
                            Log.TraceMsg("SystemRestore CheckWriters writer:'" + currentWriter + "' could not find the Service in list.");
                        }
                    }
                }
            }
            // The count includes anything the caller had already put into the map.
            if (listOfBadVssWriters.Count > 0)
            {
                return false;
            }
            return true;
        }

        public uint RestoreSystem(string restoreReason)
        {

            var sequenceNumber = findLatestSequenceNumber(restoreReason, out _);
            // 2 is returned when no point carries this description, which keeps that case apart
            // from a failed restore (DeploymentWmiResult.Error).
            if (sequenceNumber == null)
                return 2u;
            var strRestoreComputer = "Restore-Computer -RestorePoint " + sequenceNumber;
            // Restores the newest point with this description; success is judged only by an empty
            // error message.
            _posh.ExecutePSScript(strRestoreComputer, out string errorMessage, false, false);
            if (!string.IsNullOrEmpty(errorMessage))
            {
                Log.TraceErr("error on: " + strRestoreComputer);
                Log.TraceErr(errorMessage ?? "");
                return (uint)DeploymentWmiResult.Error;
            }

            return 0u; //Sucessful
        }


        private ICollection<PSObject> getPSObjects(string query)
        {
            // Errors are logged, but the collection is still returned, so callers receive whatever
            // output came back.
            ICollection<PSObject> psObjects = _posh.ExecutePSScript(query, out string errorMessage, false, false);
            if (!string.IsNullOrEmpty(errorMessage))
            {
                Log.TraceErr("error on: " + query);
                Log.TraceErr(errorMessage ?? "");
            }
            return psObjects;
        }

        public ICollection<PSObject> getRestorePoints()
        {
            return getPSObjects("Get-ComputerRestorePoint");
        }
        private ICollection<PSObject> getShadowStorage()
        {
            var systemDrive = Environment.ExpandEnvironmentVariables("%SystemDrive%");

            // Lists shadow storage for the system drive only, such as "/For=C:".
            return getPSObjects("vssadmin List ShadowStorage /For=" + systemDrive);
        }

        /// <summary>
        /// Scans every restore point for an exact, case-sensitive Description match and keeps the
        /// one with the latest CreationTime. It returns that point's sequence number as a string,
        /// or null when none matches, and hands back the point itself through checkpoint.
        /// </summary>
        public string findLatestSequenceNumber(string restoreReason, out PSObject checkpoint)
        {
            var checkPointRestorePoints = getRestorePoints().ToList(); //Get-ComputerRestorePoint - Lists All restore points

            checkpoint = null;
            DateTime maxCheckPointTime = DateTime.MinValue;
            foreach (var checkPoint in checkPointRestorePoints)
            {
                var props = checkPoint.Properties;
                if (props["Description"].Value.ToString() == restoreReason) //restoreReason = Description
                {
                    System.DateTime checkPointTime = ManagementDateTimeConverter.ToDateTime(
                        props["CreationTime"].Value.ToString());
                    // Because of <=, when two matches share a creation time, the later one in the
                    // list wins.
                    if (checkpoint == null || maxCheckPointTime <= checkPointTime)
                    {
                        maxCheckPointTime = checkPointTime;
                        checkpoint = checkPoint;
                    }
                }
            }

            return checkpoint?.Properties["SequenceNumber"].Value.ToString();
        }

        public void displayProperties(ICollection<PSObject> checkPoints)
        {
            foreach (PSObject checkPoint in checkPoints)
            {
                // Logs every property of each restore point, one "  Name: Value" line per
                // property.
                logCheckPoint(checkPoint);
            }
        }

        public void logCheckPoint(PSObject psObject)
        {
            foreach (var p in psObject.Properties)
            {
                Log.TraceMsg($"  {p.Name}: {p.Value}");
            }

        }
    }
}
