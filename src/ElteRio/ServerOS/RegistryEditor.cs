using Microsoft.Win32;

namespace ElteRio.ServerOS
{
    public static class RegistryEditor
    {
        /// <summary>
        /// Sets AllowSSBToAnyVolume=1, creating the SystemStateBackup key if needed. Needs write
        /// access to HKLM. If the wbengine key is absent, subKey is null and this throws.
        /// </summary>
        public static void EnableAllVolmeBackup()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\wbengine\SystemStateBackup", true);
            if (key == null)
            {
                RegistryKey subKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\wbengine", true);
                subKey = subKey.CreateSubKey("SystemStateBackup");
                subKey.SetValue("AllowSSBToAnyVolume", 1, RegistryValueKind.DWord);
                return;
            }

            key.SetValue("AllowSSBToAnyVolume", 1, RegistryValueKind.DWord);
        }
    }
}
