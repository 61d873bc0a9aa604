// Stand-in for EPXCONFIGLib, the COM configuration store of the order system: items are read
// through Microsoft.Win32.Registry under HKEY_LOCAL_MACHINE\SOFTWARE\Velneto\ExpressCart.
using System;
using Microsoft.Win32;

namespace EPXCONFIGLib
{
    public interface IEpxConfig
    {
        /// <summary>
        /// Returns an item: "\PRODUCTS\DVD\ExportDirectoryRoot" is value ExportDirectoryRoot of key
        /// PRODUCTS\DVD; a path without a leading backslash is read under Root. A missing item
        /// throws.
        /// </summary>
        object GetValue(string itemPath);

        string Root { get; set; }
    }

    public class EpxConfigClass : IEpxConfig
    {
        private const string StoreKey = @"SOFTWARE\Velneto\ExpressCart";

        public string Root { get; set; } = @"\";

        public object GetValue(string itemPath)
        {
            string path = itemPath.StartsWith(@"\") ? itemPath : Root.TrimEnd('\\') + @"\" + itemPath;
            int split = path.LastIndexOf('\\');
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StoreKey + path.Substring(0, split)))
            {
                object value = key == null ? null : key.GetValue(path.Substring(split + 1));
                if (value == null)
                {
                    throw new ArgumentException("No config item " + path);
                }
                return value;
            }
        }
    }
}
