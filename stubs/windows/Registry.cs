// Stand-in for the Windows host: the registry's HKEY_LOCAL_MACHINE, kept in the folder registry/ of
// the stand-in machine. A key is a folder and a value a file, holding "dword:0000000a" for a DWORD
// and the text itself for a string.
using System;
using System.IO;
using System.Linq;
using WindowsHost;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE", true);

        /// <summary>
        /// Null when the key does not exist, the default when the value does not.
        /// </summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            string[] parts = keyName.Split('\\', 2);
            // Only HKEY_LOCAL_MACHINE is kept here; any other root, such as HKEY_CURRENT_USER,
            // throws ArgumentException, where Windows's Registry.GetValue reads it.
            if (!parts[0].Equals(LocalMachine.Name, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Only HKEY_LOCAL_MACHINE is kept on this machine: " + keyName);
            using (var key = parts.Length > 1 ? LocalMachine.OpenSubKey(parts[1]) : LocalMachine)
            {
                return key?.GetValue(valueName, defaultValue);
            }
        }
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly bool _writable;

        internal RegistryKey(string name, bool writable)
        {
            Name = name;
            _writable = writable;
        }

        public string Name { get; }

        private string PathOf(string name = null) =>
            Machine.PathOf(new[] { "registry" }.Concat((Name + "\\" + name).Split('\\', StringSplitOptions.RemoveEmptyEntries)).ToArray());

        public RegistryKey OpenSubKey(string name) => OpenSubKey(name, false);

        public RegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck) =>
            OpenSubKey(name, permissionCheck == RegistryKeyPermissionCheck.ReadWriteSubTree);

        public RegistryKey OpenSubKey(string name, bool writable) =>
            Directory.Exists(PathOf(name)) ? new RegistryKey(Name + "\\" + name, writable) : null;

        public RegistryKey CreateSubKey(string subkey)
        {
            CheckWritable();
            Directory.CreateDirectory(PathOf(subkey));
            return new RegistryKey(Name + "\\" + subkey, true);
        }

        public object GetValue(string name) => GetValue(name, null);

        public object GetValue(string name, object defaultValue)
        {
            string file = PathOf(name);
            if (!File.Exists(file))
                return defaultValue;
            string data = File.ReadAllText(file).TrimEnd('\r', '\n');
            return data.StartsWith("dword:", StringComparison.Ordinal) ? Convert.ToInt32(data.Substring(6), 16) : data;
        }

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            CheckWritable();
            // Every kind but DWord is stored as text and read back as a string, where Windows
            // keeps the kind and returns, for example, a long for QWord.
            File.WriteAllText(PathOf(name), valueKind == RegistryValueKind.DWord ? $"dword:{Convert.ToInt32(value):x8}" : value.ToString());
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            CheckWritable();
            string file = PathOf(name);
            if (File.Exists(file))
                File.Delete(file);
            else if (throwOnMissingValue)
                throw new ArgumentException("No value exists with that name: " + name);
        }

        private void CheckWritable()
        {
            if (!_writable)
                throw new UnauthorizedAccessException("Cannot write to the registry key " + Name);
        }

        public void Dispose()
        {
        }
    }
}
