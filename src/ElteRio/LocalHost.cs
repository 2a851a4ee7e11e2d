/*
 * Gathers facts about the local Windows machine from WMI, the registry, drive enumeration and a
 * PowerShell query, and writes most of them to the trace log. Results are kept in static fields:
 * LogSystemInfo fills the RAM and CPU fields, GetDrivesInfo fills the Drives map, and
 * GetSystemBackupStatus stores the system-drive free percentage. The property getters do no
 * caching, so each read of OSType, FriendlyName or AmComputerVersion repeats its registry reads or
 * PowerShell call.
 */
using Obrotro.LogSourceModule;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace ElteRio
{
    internal static class LocalHost
    {
        /// <summary>
        /// sysRam, cpuName and cpuSpeed are set only by LogSystemInfo and keep their defaults (0 or
        /// null) until that call gets past their assignment.
        /// </summary>
        internal static ulong sysRam;
        internal static string cpuName;
        internal static uint cpuSpeed;
        /// <summary>
        /// Written by RunManager.GetSystemBackupStatus from GetFreeSpace, as a percentage from 0 to
        /// 100.
        /// </summary>
        internal static double sysDriveFreePercent;

        /// <summary>
        /// This is a case-sensitive match on the registry product name. An empty name, returned
        /// when the registry key cannot be read, yields Desktop.
        /// </summary>
        public static string OSType => FriendlyName.Contains("Server") ? "Server" : "Desktop";   

        /// <summary>
        /// Returns free space as a percentage of the volume's total size. It returns 0.0 for a null
        /// or empty drive and for any failure, such as a missing or not-ready drive, so callers
        /// cannot tell a failure from a full disk.
        /// </summary>
        public static double GetFreeSpace(string drive = "C:")
        {
            if (string.IsNullOrEmpty(drive))
            {
                return 0.0;
            }

            try
            {
                DriveInfo driveInfo = new DriveInfo(drive);
                // The 100f factor makes the division floating point rather than integer, so 50 GB
                // free of 200 GB gives 25.0 instead of 0. TotalFreeSpace ignores per-user quotas,
                // unlike the AvailableFreeSpace used in GetDrivesInfo.
                return 100f * driveInfo.TotalFreeSpace / driveInfo.TotalSize;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Runs a WMI query, optionally against a given scope, and returns the first non-null value
        /// of the named property across the results, or null when no object has it. Each visited
        /// object is disposed after it is read, and the searcher and collection are disposed on
        /// return.
        /// </summary>
        private static object GetManagementObjectbyQuery(string query, string param, string scope = null)
        {
            object result = null;
            using ManagementObjectSearcher objSearch = string.IsNullOrEmpty(scope) ? new ManagementObjectSearcher(query) : new ManagementObjectSearcher(scope, query);
            using ManagementObjectCollection objCollection = objSearch.Get();

            foreach (ManagementObject queryObj in objCollection)
            {
                try
                {
                    // Reading a property the class lacks throws. The exception is swallowed so the
                    // scan moves on to the next object.
                    result = queryObj[param];
                }
                catch { }
                finally
                {
                    queryObj.Dispose();
                }

                if (result != null)
                {
                    break;
                }
            }

            return result;
        }
        /// <summary>
        /// Reads this computer's Win32_ComputerSystem instance, found by machine name, and the
        /// processor with DeviceID CPU0, then logs a summary. Any failure, such as a missing
        /// property or a type that does not match its cast, stops the method silently. Fields
        /// assigned before the failure keep their new values; later ones keep their old values.
        /// </summary>
        internal static void LogSystemInfo()
        {
            try
            {
                ManagementObject moSystemInfo = new ManagementObject("ROOT\\CIMV2:Win32_ComputerSystem.Name='" + Environment.MachineName + "'");
                sysRam = (ulong)moSystemInfo.GetPropertyValue("TotalPhysicalMemory");
                var numProcessors = (uint)moSystemInfo.GetPropertyValue("NumberOfProcessors");
                var numLogicalProcessors = (uint)moSystemInfo.GetPropertyValue("NumberOfLogicalProcessors");
                var hyperVisorPresent = (Boolean)moSystemInfo.GetPropertyValue("HypervisorPresent");
                var sysCaption = (string)moSystemInfo.GetPropertyValue("Caption");
                var sysModel = (string)moSystemInfo.GetPropertyValue("Model");

                ManagementObject moProcessorInfo = new ManagementObject("Win32_Processor.DeviceID='CPU0'");
                cpuSpeed = (uint)moProcessorInfo["MaxClockSpeed"];
                cpuName = (string)moProcessorInfo.GetPropertyValue("Name");
                var caption = (string)moProcessorInfo.GetPropertyValue("Caption");
                var description = (string)moProcessorInfo.GetPropertyValue("Description");

                // The RAM figure is divided down from bytes to GiB with integer division before N1
                // formatting, so the fraction always shows .0: 17,179,869,184 bytes prints 16.0,
                // and a 15.9 GiB total prints 15.0. MaxClockSpeed is in MHz, so 3600 prints
                // @3.60GHz.
                Log.TraceMsg($"  System:`{sysCaption}` [{sysModel}] RAM:{sysRam / 1024 / 1024 / 1024:N1}(Gb) #CPUs:{numProcessors} @{cpuSpeed / 1000d:N2}GHz");
                Log.TraceMsg($" {numLogicalProcessors,2} CPUs:({cpuName}) [{caption}]");
                // Both registry properties read here report -1 when their reads fail.
                Log.TraceMsg($" SystemRestore GPO:  SR-Disabled:{SystemRestoreGPODisabled}");
                Log.TraceMsg($" SystemRestore RPSessionInterval:{SystemRestoreRPSessionInterval}");
            }
            catch { }
        }
        /// <summary>
        /// Keyed by the first character of the drive's root name, for example 'C' for C:\. Only
        /// ready drives are added.
        /// </summary>
        internal static Dictionary<char, DriveInfo> Drives = new Dictionary<char, DriveInfo>();
        internal static void GetDrivesInfo()
        {
            Log.TraceMsg($" Drive:  size(Gb) free(Gb)(%free) :type");
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    // Size properties throw on a drive that is not ready, such as an empty optical
                    // drive. Such drives are skipped and are neither logged nor stored.
                    if (!drive.IsReady)
                    {
                        continue;
                    }

                    Drives.Add(drive.Name[0], drive);
                    // The percentage uses AvailableFreeSpace, which honours the user's quota,
                    // while the printed free column uses TotalFreeSpace, so the two figures can
                    // disagree. Sizes are integer-divided into whole GiB before N1 formatting.
                    var freeSpace = 100.0 * drive.AvailableFreeSpace / drive.TotalSize;
                    Log.TraceMsg($" {drive.Name.Substring(0, 2),6}" +
                    $" {drive.TotalSize / (1024 * 1024 * 1024),8:N1}" +
                    $" {drive.TotalFreeSpace / (1024 * 1024 * 1024),8:N1}" +
                    $" ({freeSpace,4:N1}%) :{drive.DriveType,-10}"
                    );
                }
                catch (Exception e)
                {
                    // A failure on one drive is logged, and the loop continues with the next
                    // drive.
                    Log.TraceException(e);
                }
            }
        }

        /// <summary>
        /// Returns the named string value under HKLM. It returns "" when the key cannot be opened
        /// or the read throws, including a non-string value that fails the cast. It returns null
        /// when the key exists but the value does not.
        /// </summary>
        internal static string HKLM_GetString(string path, string key)
        {
            try
            {
                using Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
                if (rk == null)
                    return "";
                return (string)rk.GetValue(key);
            }
            catch
            {
                return "";
            }
        }
        internal static string FriendlyName
        {
            get
            {
                string ProductName = HKLM_GetString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName");
                string CSDVersion = HKLM_GetString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CSDVersion");
                if (ProductName != "")
                {
                    // Adds a Microsoft prefix unless one is already present, and appends any
                    // service-pack text. For example, ProductName Windows Server Datacenter with
                    // CSDVersion Service Pack 1 gives Microsoft Windows Server Datacenter Service
                    // Pack 1.
                    return (ProductName.StartsWith("Microsoft") ? "" : "Microsoft ") + ProductName + (!string.IsNullOrEmpty(CSDVersion) ? " " + CSDVersion : "");
                }
                return "";
            }
        }

        public static int SystemRestoreGPODisabled
        {
            get
            {
                try
                {
                    // Registry.GetValue returns the default 0 when the key exists but DisableSR
                    // does not, and returns null when the policy key itself is absent. Casting
                    // null to int throws, and the catch turns that into -1, so -1 covers both a
                    // missing policy key and a failed read.
                    return (int)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore", "DisableSR", 0);
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }
        public static int SystemRestoreRPSessionInterval
        {
            get
            {
                try
                {
                    // The default -1 stands for an absent value. A missing key or a non-integer
                    // value also ends in -1 through the catch.
                    return (int)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "RPSessionInterval", -1);
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        internal static string AmComputerVersion
        {
            get
            {
                try
                {
                    string error = null;
                    // Runs Get-MpComputerStatus through the shared PowerShell host on every read,
                    // and yields null when no host instance exists. An error reported by
                    // PowerShell is logged, but whatever result came back is still returned. "" is
                    // returned only when an exception is thrown.
                    string result = PowerShell.PowerShellHost.Instance?.RunScalar( "(Get-MpComputerStatus).AMProductVersion", null, out error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        Log.TraceErr("Get-MpComputerStatus:" + error);
                    }
                    return result;
                }
                catch (Exception e)
                {
                    Log.TraceException(e);
                }
                return "";
            }
        }

        /// <summary>
        /// Starts as Unknown, the value EnableSystemBackupRestore treats as "status not yet
        /// gathered".
        /// </summary>
        internal static SystemRestoreFlags srFlags = SystemRestoreFlags.Unknown;
    }
}
