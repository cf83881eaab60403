/*
 * Reads a value under the local machine hive, falling back to a default, and writes values there,
 * creating the key, or an optional subkey of it, when needed.
 */
using Microsoft.Win32;

namespace Tulpep.Zallario.Utils
{
    /// <summary>
    /// Settings of the agent under HKLM\SOFTWARE\Zallario.
    /// </summary>
    public static class RegKeys
    {
        private const string ZallarioKey = @"SOFTWARE\Zallario";

        public static object GetZallarioRegistrySetting(string name, object defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ZallarioKey))
            {
                // A missing key gives a null key and a missing value gives null; either way
                // defaultValue is returned.
                return key?.GetValue(name) ?? defaultValue;
            }
        }

        public static void SetZallarioRegistrySetting(string name, object value, string subKey = "")
        {
            string path = string.IsNullOrEmpty(subKey) ? ZallarioKey : ZallarioKey + @"\" + subKey;
            // CreateSubKey opens the key or creates it with any missing parents, so the first
            // write needs no setup.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }
    }
}
