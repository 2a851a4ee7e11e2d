// Stand-in for the Windows host: its drives, one line each in the file drives of the stand-in
// machine: letter, type, total bytes, free bytes ("C: Fixed 256060514304 180000000000").
using System.Linq;
using WindowsHost;

namespace System.IO
{
    public sealed class DriveInfo
    {
        private readonly string _letter;

        public DriveInfo(string driveName)
        {
            _letter = driveName.Substring(0, 1).ToUpperInvariant();
        }

        public static DriveInfo[] GetDrives() =>
            Lines().Select(fields => new DriveInfo(fields[0])).ToArray();

        private static string[][] Lines() =>
            File.ReadAllLines(Machine.PathOf("drives"))
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length == 4).ToArray();

        private string[] Find() =>
            Lines().FirstOrDefault(fields => fields[0].Equals(_letter + ":", StringComparison.OrdinalIgnoreCase));

        private string[] Fields => Find() ?? throw new DriveNotFoundException($"Could not find the drive '{Name}'.");

        public string Name => _letter + ":\\";

        public DriveType DriveType => Enum.Parse<DriveType>(Fields[1]);

        public long TotalSize => long.Parse(Fields[2]);

        public long TotalFreeSpace => long.Parse(Fields[3]);

        public long AvailableFreeSpace => TotalFreeSpace;

        /// <summary>
        /// A drive with no size, such as an empty optical drive, is not ready.
        /// </summary>
        public bool IsReady => Find() is string[] fields && long.Parse(fields[2]) > 0;
    }
}
