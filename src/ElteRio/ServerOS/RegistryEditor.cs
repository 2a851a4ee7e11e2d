using Microsoft.Win32;

namespace ElteRio.ServerOS
{
    public static class RegistryEditor
    {
        /// <summary>
        /// Sets AllowSSBToAnyVolume=1, creating the SystemStateBackup key if needed. Needs write
        /// access to HKLM. If the wbengine key is absent, wbengine is null and this throws.
        /// </summary>
        public static void EnableAllVolumeBackup()
        {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\wbengine\SystemStateBackup", true);
            if (key == null)
            {
                using RegistryKey wbengine = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\wbengine", true);
                using RegistryKey subKey = wbengine.CreateSubKey("SystemStateBackup");
                subKey.SetValue("AllowSSBToAnyVolume", 1, RegistryValueKind.DWord);
                return;
            }

            key.SetValue("AllowSSBToAnyVolume", 1, RegistryValueKind.DWord);
        }
    }
}
