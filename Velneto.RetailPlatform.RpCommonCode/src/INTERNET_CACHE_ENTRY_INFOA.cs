using System;
using System.Runtime.InteropServices;

namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// The start of WinINet's INTERNET_CACHE_ENTRY_INFOA, through the fields InternetCacheWrapper
    /// reads; the fields after CacheEntryType are left out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INTERNET_CACHE_ENTRY_INFOA
    {
        public uint dwStructSize;
        public IntPtr lpszSourceUrlName;
        public IntPtr lpszLocalFileName;
        public uint CacheEntryType;
    }
}
