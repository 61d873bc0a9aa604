// Stand-in for Velneto.RetailPlatform.Config, the platform's settings library: values are read
// through Microsoft.Win32.Registry under HKEY_LOCAL_MACHINE\SOFTWARE\Velneto\RetailPlatform.
using System;
using System.IO;
using Microsoft.Win32;

namespace Velneto.RetailPlatform.Config
{
    /// <summary>
    /// Reads the platform's settings.
    /// </summary>
    public static class Cfg
    {
        private const string Root = @"SOFTWARE\Velneto\RetailPlatform\";

        /// <summary>
        /// Returns the value; throws when the key or the value is missing.
        /// </summary>
        public static string GetString(string key, string name)
        {
            string value = GetString(key, name, null);
            if (value == null)
            {
                throw new ArgumentException(string.Format("No setting {0} under {1}", name, key));
            }
            return value;
        }

        /// <summary>
        /// Returns the value, or the default when the key or the value is missing.
        /// </summary>
        public static string GetString(string key, string name, string defaultValue)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(Root + key))
            {
                object value = regKey == null ? null : regKey.GetValue(name);
                return value == null ? defaultValue : value.ToString();
            }
        }

        /// <summary>
        /// Returns the names of the key's subkeys; throws when the key is missing.
        /// </summary>
        public static string[] GetSubKeyNames(string key)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(Root + key))
            {
                if (regKey == null)
                {
                    throw new ArgumentException("No settings key " + key);
                }
                return regKey.GetSubKeyNames();
            }
        }
    }

    /// <summary>
    /// Resolves the paths the settings hold.
    /// </summary>
    public static class PathAccessor
    {
        /// <summary>
        /// Returns the full path; a relative one is taken against the current directory.
        /// </summary>
        public static string Qualify(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("An empty path can't be qualified", "path");
            }
            return Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, path));
        }
    }
}
