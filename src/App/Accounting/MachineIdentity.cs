using System;
using System.IO;
using Microsoft.Win32;

namespace App.Accounting
{
    /// <summary>
    /// This machine's identity, from which SecureSettings derives its key: the Windows machine GUID
    /// (or the system's machine-id file elsewhere), and the machine name as the fallback that still
    /// opens values written when the first was not readable.
    /// </summary>
    public static class MachineIdentity
    {
        public static string GetMachineId()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                    return guid.Trim();
            }
            foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path))
                {
                    string id = File.ReadAllText(path).Trim();
                    if (id.Length > 0) return id;
                }
            }
            return GetFallbackMachineId();
        }

        public static string GetFallbackMachineId() => Environment.MachineName;
    }
}
