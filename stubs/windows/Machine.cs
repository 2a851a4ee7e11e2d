// Stand-in for the Windows host: the folder, named by the environment variable STUB_MACHINE, that
// holds the stand-in machine's state. Every stand-in reads and writes only there.
using System;
using System.IO;
using System.Linq;

namespace WindowsHost
{
    internal static class Machine
    {
        internal static string Root =>
            Environment.GetEnvironmentVariable("STUB_MACHINE") ?? throw new InvalidOperationException("STUB_MACHINE is not set");

        /// <summary>
        /// A path below the machine folder. Each name matches an existing entry without regard to
        /// case, as on Windows; a name that matches none is kept as it is given.
        /// </summary>
        internal static string PathOf(params string[] names)
        {
            string path = Root;
            foreach (var name in names)
            {
                string found = Directory.Exists(path)
                    ? Directory.EnumerateFileSystemEntries(path).FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase))
                    : null;
                path = found ?? Path.Combine(path, name);
            }
            return path;
        }

        /// <summary>
        /// The start mode and the state of a service, as services/&lt;Name&gt; holds them ("Auto Running"),
        /// or null when the machine has no such service.
        /// </summary>
        internal static string[] ReadService(string name)
        {
            string file = PathOf("services", name);
            return File.Exists(file) ? File.ReadAllText(file).Split((char[])null, StringSplitOptions.RemoveEmptyEntries) : null;
        }

        internal static void WriteService(string name, string startMode, string state)
        {
            File.WriteAllText(PathOf("services", name), startMode + " " + state + "\n");
        }
    }
}
