// Stand-in for the Windows host: WMI, for the classes ElteRio asks for. Win32_Service reads and
// writes services/ of the stand-in machine; Win32_ComputerSystem and Win32_Processor answer from
// this machine's own figures, as Linux gives them.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using WindowsHost;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        protected readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public virtual object GetPropertyValue(string propertyName) =>
            Properties.TryGetValue(propertyName, out object value) ? value : throw new ManagementException("Not found");

        public object this[string propertyName]
        {
            get => GetPropertyValue(propertyName);
            set => Properties[propertyName] = value;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Bound on first use and kept from then on, as WMI does: an instance that does not exist
    /// throws ManagementException when a property is read or a method invoked.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        private readonly string _className;
        private readonly string _key;

        public ManagementObject(string path)
        {
            // "ROOT\CIMV2:Win32_Service.Name='VSS'" or "Win32_Processor.DeviceID='CPU0'"
            Match match = Regex.Match(path, @"(\w+)\.\w+='([^']*)'$");
            _className = match.Groups[1].Value;
            _key = match.Groups[2].Value;
        }

        public ManagementObject(string scopeString, string pathString, object options) : this(pathString)
        {
        }

        public override object GetPropertyValue(string propertyName)
        {
            if (Properties.Count == 0)
                Bind();
            return base.GetPropertyValue(propertyName);
        }

        private void Bind()
        {
            switch (_className)
            {
                case "Win32_Service":
                    string[] service = Machine.ReadService(_key) ?? throw new ManagementException("Not found");
                    Properties["Name"] = _key;
                    Properties["StartMode"] = service[0];
                    Properties["State"] = service[1];
                    Properties["Started"] = service[1] == "Running";
                    break;
                case "Win32_ComputerSystem" when _key.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase):
                    Properties["Caption"] = Environment.MachineName;
                    Properties["Model"] = ReadFirstLine("/sys/class/dmi/id/product_name");
                    Properties["TotalPhysicalMemory"] = ulong.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s*(\d+)").Groups[1].Value) * 1024;
                    Properties["NumberOfProcessors"] = (uint)Math.Max(1, CpuInfo("physical id").Distinct().Count());
                    Properties["NumberOfLogicalProcessors"] = (uint)Environment.ProcessorCount;
                    Properties["HypervisorPresent"] = CpuInfo("flags").Any(flags => flags.Split(' ').Contains("hypervisor"));
                    break;
                case "Win32_Processor" when _key == "CPU0":
                    string maxKHz = ReadFirstLine("/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq");
                    string mhz = CpuInfo("cpu MHz").FirstOrDefault();
                    Properties["MaxClockSpeed"] = maxKHz != null ? uint.Parse(maxKHz) / 1000 : mhz != null ? (uint)double.Parse(mhz, Globalization.CultureInfo.InvariantCulture) : 0u;
                    Properties["Name"] = CpuInfo("model name").FirstOrDefault();
                    Properties["Caption"] = Properties["Description"] = RuntimeInformation.ProcessArchitecture + " processor";
                    break;
                default:
                    throw new ManagementException("Not found");
            }
        }

        private static string ReadFirstLine(string file) => File.Exists(file) ? File.ReadLines(file).FirstOrDefault()?.Trim() : null;

        private static IEnumerable<string> CpuInfo(string field) =>
            File.ReadLines("/proc/cpuinfo").Select(line => line.Split(':', 2))
                .Where(pair => pair.Length == 2 && pair[0].Trim() == field).Select(pair => pair[1].Trim());

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            if (_className != "Win32_Service" || methodName != "ChangeStartMode")
                throw new ManagementException("Invalid method");
            var inParams = new ManagementBaseObject();
            inParams["StartMode"] = null;
            return inParams;
        }

        /// <summary>
        /// Win32_Service.ChangeStartMode; "Automatic" is kept as Auto, as WMI reports it. An unknown
        /// mode returns 21, Invalid Parameter.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            GetMethodParameters(methodName); // throws for a method that is not stood in for
            string state = (string)GetPropertyValue("State"); // throws for a missing service
            string startMode = (string)inParameters["StartMode"];
            if (startMode == "Automatic")
                startMode = "Auto";
            bool valid = new[] { "Boot", "System", "Auto", "Manual", "Disabled" }.Contains(startMode);
            if (valid)
                Machine.WriteService(_key, startMode, state);
            var outParams = new ManagementBaseObject();
            outParams["ReturnValue"] = valid ? 0u : 21u;
            return outParams;
        }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// A DMTF time, "yyyyMMddHHmmss.ffffff" and its offset from UTC in minutes ("+060"), as local
        /// time.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", Globalization.CultureInfo.InvariantCulture);
            return new DateTimeOffset(time, TimeSpan.FromMinutes(int.Parse(dmtfDate.Substring(21)))).LocalDateTime;
        }
    }

    /// <summary>
    /// Named only by an unused method of LocalHost; WMI queries are not stood in for.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
        }

        public ManagementObjectCollection Get() => throw new NotSupportedException("WMI queries are not stood in for");

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }
}
