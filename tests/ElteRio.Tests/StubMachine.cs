/*
 * Builds a temporary folder per test by copying every file under stubs/machine into it, then runs
 * the stubs/elterio script with bash, pointing it at that folder through the STUB_MACHINE
 * variable. It captures what the script prints and returns its exit code. Tests shape the machine
 * before a run with Write, RestorePoint and BackupSets, check it afterwards with Read, and Dispose
 * removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ElteRio.Tests
{
    /// <summary>
    /// A fresh copy of stubs/machine for one case, set up by writing its files, and runs of the
    /// built program on it through stubs/elterio, as a user runs it.
    /// </summary>
    internal sealed class StubMachine : IDisposable
    {
        internal const string Label = "Obrotro Deployment Restore";
        internal const string SystemRestoreKey = "registry/HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Windows NT/CurrentVersion/SystemRestore";
        internal const string PolicyKey = "registry/HKEY_LOCAL_MACHINE/SOFTWARE/Policies/Microsoft/Windows NT/SystemRestore";
        internal const string On = "dword:00000001";

        internal static readonly string Stubs = FindStubs();

        internal string Folder { get; } = Path.Combine(Path.GetTempPath(), "elterio-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// What the last run printed: its log lines go to the console as well.
        /// </summary>
        internal string Output { get; private set; }

        internal StubMachine(bool server = false)
        {
            foreach (string file in Directory.GetFiles(Path.Combine(Stubs, "machine"), "*", SearchOption.AllDirectories))
                Write(Path.GetRelativePath(Path.Combine(Stubs, "machine"), file), File.ReadAllText(file).TrimEnd('\n'));
            if (server)
                Write("registry/HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Windows NT/CurrentVersion/ProductName", "Windows Server 2022 Standard");
        }

        private static string FindStubs()
        {
            string folder = AppContext.BaseDirectory;
            // Walks up from the test binary folder; if no ancestor holds stubs/elterio,
            // GetDirectoryName finally returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(folder, "stubs", "elterio")))
                folder = Path.GetDirectoryName(folder);
            return Path.Combine(folder, "stubs");
        }

        internal int Run(params string[] args)
        {
            var start = new ProcessStartInfo("bash") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(Stubs, "elterio"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["STUB_MACHINE"] = Folder;
            using (Process process = Process.Start(start))
            {
                // Standard error is drained asynchronously while standard output is read, so
                // neither pipe can fill and stall the child; Output holds all of stdout followed
                // by all of stderr, not interleaved.
                var error = process.StandardError.ReadToEndAsync();
                Output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        internal void Write(string path, string text)
        {
            string file = Path.Combine(Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text + "\n");
        }

        internal string Read(string path)
        {
            string file = Path.Combine(Folder, path);
            // A missing file gives null rather than throwing, and Trim strips the newline Write
            // appended, so written text reads back unchanged.
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }

        internal void Delete(string path)
        {
            string entry = Path.Combine(Folder, path);
            // File.Delete does nothing for a missing path, so deleting an absent entry is
            // harmless.
            if (Directory.Exists(entry))
                Directory.Delete(entry, true);
            else
                File.Delete(entry);
        }

        internal void RestorePoint(int sequence, DateTime created, string description = Label) =>
            Write("restorepoints/" + sequence, FormattableString.Invariant($"{description}\n{created.ToUniversalTime():yyyyMMddHHmmss.ffffff}+000\nAPPLICATION_INSTALL"));

        internal void BackupSets(params DateTime[] times) =>
            Write("wsb/backups", string.Join("\n", times.Select(time => FormattableString.Invariant($"{Version(time)}|{time:yyyy-MM-dd HH:mm:ss}|C:"))));

        /// <summary>
        /// Minutes are the finest unit, so two times within the same minute give the same version.
        /// </summary>
        internal static string Version(DateTime time) => FormattableString.Invariant($"{time:MM/dd/yyyy-HH:mm}");

        public void Dispose() => Directory.Delete(Folder, true);
    }
}
