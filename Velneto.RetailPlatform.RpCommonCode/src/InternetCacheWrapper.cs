using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.IO;
using Velneto.RetailPlatform.Logging;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security;

namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// Provides static methods that enable management of an Internet cache by wrapping the relatively primitive cache management
    /// mechanisms provided by wininet.dll.
    /// </summary>
    public class InternetCacheWrapper
    {
        #region Imported API

        [DllImport("wininet", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr FindFirstUrlCacheEntry(
            [MarshalAs(UnmanagedType.LPTStr)]string searchPattern,
            IntPtr cacheEntryInfo, ref int cacheEntryInfoSize);
        /* QUOTE FROM MSDN: href="http://msdn.microsoft.com/en-us/library/aa384987%28VS.85%29.aspx":
        * FindFirstUrlCacheEntry
        * ----------------------
        * The FindFirstUrlCacheEntry function starts the enumeration of the Internet cache.
        * lpszUrlSearchPattern (in)
        *  Pointer to a string containing the search pattern for cache entries. The following search patterns are supported: cookie:, visited:, and *.
        * 	Important:  Specifying NULL for this sets the search pattern to *.
        * lpFirstCacheEntryInfo (in/out)
        * 	Pointer to a buffer that receives the first structure describing a cached resource. If the first cache entry is too large to fit in the buffer, the function returns ERROR_INSUFFICIENT_BUFFER, and lpdwFirstCacheEntryInfoBufferSize is updated to specify the required size. If this parameter is NULL, the function is equivalent to calling FindFirstUrlCacheEntryEx with all reserved parameters set to NULL. By passing NULL for this parameter, the caller can discover the required size of the buffer.
        * lpdwFirstCacheEntryInfoBufferSize (in/out)
        * 	Pointer to an unsigned long integer that, on input, contains the size, in bytes, of the buffer pointed to by lpFirstCacheEntryInfo. On output, the variable receives the required size, in bytes of the entry information structure, including the source URL name, local file name, and any header information.
        * Return values 
        *  If the function succeeds, the return value is a handle to the enumeration that can be used in a subsequent call to the FindNextUrlCacheEntry or FindNextUrlCacheEntryEx function or the FindCloseUrlCache function. lpFirstCacheEntryInfo contains a pointer to the first INTERNET_CACHE_ENTRY_INFO structure.
        *  If the function fails, the return value is NULL. To get extended error information, call GetLastError.
        *  ERROR_FILE_NOT_FOUND if no matching entries are found.
        *  ERROR_INSUFFICIENT_BUFFER if the buffer is too small to contain the cache entry information. If this error is returned, lpdwCacheEntryInfoBufferSize points to the required buffer size in bytes.
         */

        [DllImport(@"wininet", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool FindNextUrlCacheEntry(
            IntPtr hFind, IntPtr ptrCacheEntryInfo, ref int cacheEntryInfoSize);
        /* QUOTE FROM MSDN: href="http://msdn.microsoft.com/en-us/library/aa384008%28VS.85%29.aspx":
        * FindNextUrlCacheEntry
        * ---------------------
        * The FindNextUrlCacheEntry function retrieves the next entry in the Internet cache.
        * Return Value
        * If the function succeeds, the return value is true.
        * If the function fails, the return value is false. To get extended error information, call GetLastError.
        * ERROR_NO_MORE_ITEMS if no more cache entries can be retrieved.
        * ERROR_INSUFFICIENT_BUFFER if the buffer is too small to contain the cache entry information. If this error is returned, lpdwCacheEntryInfoBufferSize points to the required buffer size, in bytes.
        */

        [DllImport(@"wininet", SetLastError = true, CallingConvention=CallingConvention.StdCall)]
        private static extern bool FindCloseUrlCache(IntPtr ptrCacheEntryInfo);
        /* QUOTE FROM MSDN: href="http://msdn.microsoft.com/en-us/library/aa383781%28VS.85%29.aspx":
        * FindCloseUrlCache
        * -----------------
        * The FindCloseUrlCache function closes the specified enumeration handle.
        * Remarks
        * This function can be used to close enumeration handles returned by the FindFirstUrlCacheEntry, FindFirstUrlCacheEntryEx, 
	    * FindFirstUrlCacheGroup, FindNextUrlCacheEntry, FindNextUrlCacheEntryEx, and FindNextUrlCacheGroup functions.
        */

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern bool DeleteUrlCacheEntry(IntPtr lpszUrlName);

        #endregion Imported API

        #region Members
        /// <summary>
        /// Used to log error output.
        /// </summary>
        private static ILoggingHelper _log = new LoggingHelper("InternetCacheWrapper");

        /// <summary>
        /// Applies to structs returned using the "cookie:" search key in their lpszSourceUrlName field.
        /// </summary>
        private const uint COOKIE_CACHE_ENTRY = 0x00100000;

        /// <summary>
        /// Applies to structs returned using the "visited:" search key in their lpszSourceUrlName field.
        /// </summary>
        private const uint NORMAL_CACHE_ENTRY = 0x00000001;

        /// <summary>
        /// Returned by GetLastWin32Error() when a function needs additional memory within its buffer argument to
        /// receive its results.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// Returned by thwe FindFirstUrlCacheEntry function w/GetLastWin32Error() when it can't find any matches.
        /// </summary>
        private const int ERROR_NO_MORE_ITEMS = 259;

        /// <summary>
        /// Defines the pattern used by the FindFirstUrlCacheEntry function to search cookie entries in the IE
        /// browser's cache.
        /// </summary>
        private const string _COOKIE_SEARCH_PATTERN = @"cookie:";

        #endregion Members

        #region Private Methods

        /// <summary>
        /// Gets the next cached cookie entry that matches the search pattern that was specified when DeleteCacheCookies was called.
        /// </summary>
        /// <param name="ptrCacheHandle">Used to get and set a handle to the cache.</param>
        /// <param name="ptrCacheEntryInfo">Used to get and set a handle to the cache entry info.</param>
        /// <param name="cacheEntryInfo">Will be populated with a cache entry, if found.</param>
        /// <returns>True if a matching entry was found in the cache, false if not.</returns>
        private static bool GetCacheCookieEntryInfo(ref IntPtr ptrCacheHandle, ref IntPtr ptrCacheEntryInfo,
            ref INTERNET_CACHE_ENTRY_INFOA cacheEntryInfo)
        {
            bool found = false;
            do
            {
                ptrCacheEntryInfo = IntPtr.Zero;

                int nextEntrySize = 0;

                if (IntPtr.Zero == ptrCacheHandle)
                {
                    // When the 1st arg is NULL, search all entries; otherwise, continue to find all cookie entries from the
                    // most recent invocation...
                    FindFirstUrlCacheEntry(_COOKIE_SEARCH_PATTERN, ptrCacheEntryInfo, ref nextEntrySize);
                }
                else
                {
                    FindNextUrlCacheEntry(ptrCacheHandle, ptrCacheEntryInfo, ref nextEntrySize);
                }

                int lastError = Marshal.GetLastWin32Error();
                if (ERROR_NO_MORE_ITEMS == lastError)
                {
                    _log.LogDebug("GetCacheCookieEntryInfo - no more entries, exit.");
                    return false;
                }

                if (nextEntrySize >= 1)
                {
                    if (ERROR_INSUFFICIENT_BUFFER == lastError)
                    {
                        ptrCacheEntryInfo = Marshal.AllocHGlobal(nextEntrySize);

                        if (IntPtr.Zero == ptrCacheHandle)
                        {
                            // When the 1st arg is NULL, search all entries; otherwise, continue to find all cookie entries from the
                            // most recent invocation...
                            ptrCacheHandle =
                                FindFirstUrlCacheEntry(_COOKIE_SEARCH_PATTERN, ptrCacheEntryInfo, ref nextEntrySize);
                        }
                        else
                        {
                            FindNextUrlCacheEntry(ptrCacheHandle, ptrCacheEntryInfo, ref nextEntrySize);
                        }

                        cacheEntryInfo = (INTERNET_CACHE_ENTRY_INFOA)Marshal.PtrToStructure(ptrCacheEntryInfo, typeof(INTERNET_CACHE_ENTRY_INFOA));

                        found = ( COOKIE_CACHE_ENTRY == ( cacheEntryInfo.CacheEntryType & COOKIE_CACHE_ENTRY ) );
                        _log.LogDebug("GetCacheCookieEntryInfo - entry type: " + cacheEntryInfo.CacheEntryType.ToString("X") +
                            ", url: " + Marshal.PtrToStringAuto(cacheEntryInfo.lpszSourceUrlName));

                        if (!found)
                        {
                            Marshal.FreeHGlobal(ptrCacheEntryInfo);
                        }
                    }
                    else
                    {
                        _log.LogWarn(@"GetCacheCookieEntryInfo - error '{0}' occurred while invoking "+
                                    @"""FindFirstUrlCacheEntry"" or ""FindNextUrlCacheEntry"".", lastError);
                        return false;
                    }
                }
                else
                {
                    // Without a size to allocate, the same call would only fail again.
                    _log.LogWarn(@"GetCacheCookieEntryInfo - error '{0}' occurred while invoking "+
                                @"""FindFirstUrlCacheEntry"" or ""FindNextUrlCacheEntry"".", lastError);
                    return false;
                }
            }
            while (!found);

            return found;
        }
        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Deletes all cached cookies from the internet cache whose URLs match the specified regular expression format, or all cookies
        /// if cacheUri is null.
        /// </summary>
        /// <param name="cacheUri">When non-null, the URL to find within the cookie's URL.</param> 
        /// <remarks>Purpose: Permits the deletion of the internet cache to be able to deal with multiple cookie containers within the same process.</remarks>
        [HandleProcessCorruptedStateExceptions]
        public static void DeleteCacheCookies(Uri cacheUri, bool ignoreCase, Regex matchInCookieData)
        {
            _log.LogDebug(@"DeleteCacheCookies - enter.");

            IntPtr ptrCacheHandle = IntPtr.Zero;
            INTERNET_CACHE_ENTRY_INFOA cacheEntryInfo = new INTERNET_CACHE_ENTRY_INFOA();

            IntPtr cacheEntryInfoIntPtr = IntPtr.Zero;
            bool found = false;

            List<string> entryList = new List<string>();

            do
            {
                try
                {
                    found = GetCacheCookieEntryInfo(ref ptrCacheHandle, ref cacheEntryInfoIntPtr, ref cacheEntryInfo);
                }
                catch (AccessViolationException ex)
                {
                    found = false;
                    _log.LogErr("DeleteCacheCookies - ACCESS VIOLATION invoking GetCacheCookieEntryInfo.{0}{1}",
                        Environment.NewLine, ex);
                    break;
                }
                catch (Exception ex)
                {
                    found = false;
                    _log.LogErr("DeleteCacheCookies - exception invoking GetCacheCookieEntryInfo.{0}{1}",
                        Environment.NewLine, ex );
                }

                if (found)
                {
                    try
                    {
                        bool shouldDelete = false;

                        string sourceUrl = Marshal.PtrToStringAuto( cacheEntryInfo.lpszSourceUrlName );

                        if (cacheUri != null)
                        {
                            _log.LogDebug(@"DeleteCacheCookies - got a cookie entry for '{0}'. Does it contain '{1}'?", sourceUrl, cacheUri.Host );

                            if ( ignoreCase )
                            {
                                shouldDelete = ( sourceUrl.ToLower().Contains( cacheUri.Host.ToLower() ) );
                            }
                            else
                            {
                                shouldDelete = sourceUrl.Contains( cacheUri.Host );
                            }
                        }
                        else
                        {
                            shouldDelete = true;
                        }

                        if ( shouldDelete && matchInCookieData != null )
                        {
                            string sourceFile = Marshal.PtrToStringAuto( cacheEntryInfo.lpszLocalFileName );

                            if ( File.Exists( sourceFile ) )
                            {
                                string cookieData = File.ReadAllText( sourceFile );
                                _log.LogDebug(@"DeleteCacheCookies - need to find a match in the cookie data '{0}'.", cookieData );
                                shouldDelete = matchInCookieData.IsMatch( cookieData );
                            }
                            else
                            {
                                shouldDelete = false;
                            }
                        }

                        _log.LogDebug("DeleteCacheCookies - entry " + ( shouldDelete ? "was" : "was not" ) +
                            " found. URL: " + sourceUrl);

                        if (shouldDelete)
                        {
                            entryList.Add(sourceUrl);
                        }
                    }
                    
                    catch ( Exception ex )
                    {
                        _log.LogErr( @"DeleteCacheCookies - exception working with a cookie entry.{0}{1}",
                            Environment.NewLine, ex );
                    }

                    finally
                    {
                        if (IntPtr.Zero != cacheEntryInfoIntPtr)
                        {
                            Marshal.FreeHGlobal(cacheEntryInfoIntPtr);
                        }
                    }
                }
            } while (found);

            foreach (string entryUrl in entryList)
            {
                IntPtr entryUrlPtr = IntPtr.Zero;
                try
                {
                    entryUrlPtr = Marshal.StringToHGlobalAuto( entryUrl );
                    if ( !DeleteUrlCacheEntry( entryUrlPtr ) )
                    {
                        // ERROR_ACCESS_DENIED
                        Thread.CurrentThread.Join( 250 );

                        if ( !DeleteUrlCacheEntry( entryUrlPtr ) )
                        {
                            int lastError = Marshal.GetLastWin32Error();
                            _log.LogWarn( "DeleteCacheCookies - error {0} occurred deleting cache entry '{1}' for host '{2}'.",
                                lastError, entryUrl, cacheUri != null ? cacheUri.Host : "<any>" );
                        }

                        else
                        {
                            _log.LogWarn( @"DeleteCacheCookies - deleted cache entry for " + entryUrl );
                        }
                    }
                    else
                    {
                        _log.LogWarn( @"DeleteCacheCookies - deleted cache entry for " + entryUrl );
                    }
                }
                
                catch (Exception ex)
                {
                    _log.LogErr("DeleteCacheCookies - while deleting cache entry {0} exception: {1}", entryUrl, ex);
                }
                finally
                {
                    Marshal.FreeHGlobal( entryUrlPtr );
                }
            }

            if (IntPtr.Zero != ptrCacheHandle)
            {
                try
                {
                    FindCloseUrlCache(ptrCacheHandle);
                }
                catch (Exception ex)
                {
                    _log.LogErr("DeleteCacheCookies - exception closing the cache.{0}{1}", Environment.NewLine, ex);
                }
            }

            _log.LogDebug(@"DeleteCacheCookies - exit.");
        }

        /// <summary>
        /// Convenience function for deleting all cached cookies in the internet cache.
        /// </summary>
        public static void DeleteAllCacheCookies()
        {
            DeleteCacheCookies(null, true, null);
        }
        #endregion Public Methods

    }
}
