using System;
using System.Runtime.InteropServices;
using EPXCONFIGLib;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.Logging;

namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// Temporary workaround to provide path to be used by processmenthost and ufx while fulfillment module 
    /// is not being used for fulfillment tasks and receipt printing.
    /// </summary>
    public class FulfillmentTemp
    {
        // For logging.
        private const string ModuleNameForLogging = "RpCommonCode";

        /// <summary>
        /// Name of the registry key, a subkey of ExpressCart, in which is stored the path under
        /// which temporary directories created by the DVD fulfillment module are stored.  The
        /// fulfillment module produces output in directory &lt;DVDFulfillmentRoot&gt;&lt;OrderID&gt;\&lt;ProductID&gt;
        /// as stated in the "Velneto Picture DVD" requirements document.  The &lt;DVDFulfillmentRoot&gt;
        /// reflects the value of the kDVDFulfillmentRootRegKey subkey of
        /// HKLM\Software\Velneto\ExpressCart.
        /// </summary>
        private static string mDVDFulfillmentRoot;
        /// <summary>
        /// Both roots are read once and cached for the life of the process; configuration changes
        /// after the first call are not seen.
        /// </summary>
        private static string mUSBFulfillmentRoot;
        public static string DVD(int nOrderID, int nProductID)
        {
            // The following link lookup logic for createSeperateDirectoryForFtp and 
            // add-SkuItem-createSeperateDirectory-099 in Velneto Picture DVD Requirements spreadsheet.
            if (mDVDFulfillmentRoot == null)
            {
                mDVDFulfillmentRoot = GetPathFromEpxConfig("\\PRODUCTS\\DVD\\ExportDirectoryRoot", @"C:\temp\dvdauthor\");
            }
            // The root always ends in a backslash, so order 12 and product 3 give "<root>12\3"
            // with no trailing separator.
            return (mDVDFulfillmentRoot + nOrderID.ToString() + @"\" + nProductID.ToString());
        }
        public static string USB(int nOrderID, int nProductID)
        {
            // The following link lookup logic for createSeperateDirectoryForFtp and 
            // add-SkuItem-createSeperateDirectory-099 in Velneto Picture DVD Requirements spreadsheet.
            if (mUSBFulfillmentRoot == null)
            {
                mUSBFulfillmentRoot = GetPathFromEpxConfig("\\PRODUCTS\\USB\\ExportDirectoryRoot", @"C:\temp\ExportDirectory\");
            }
            return (mUSBFulfillmentRoot + nOrderID.ToString() + @"\" + nProductID.ToString());
        }

        /// <summary>
        /// Return the fulfillment directory root path from given ExpressCart registry item
        ///  ID (e.g. "\PRODUCTS\DVD\ExportDirectoryRoot").
        /// </summary>
        /// <param name="itemID">Registry key ID to lookup fulfillment directory root.</param>
        /// <param name="defaultValue">Default value is registery item not found.</param>
        /// <returns>Path to the iteim.  No file qualification is done on the path.</returns>
        private static string GetPathFromEpxConfig(string itemID, string defaultValue)
        {
            IEpxConfig epxConfig = null;
            try
            {
                epxConfig = new EpxConfigClass();
            }
            catch (Exception e)
            {
                LoggingHelper log = new LoggingHelper(ModuleNameForLogging);
                log.LogErr("Exception caught in FulfillmentTemp.GetPathFromEpxConfig when creating EpxConfigClass: {0}", e.ToString());
                // Any failure to reach the configuration falls back to the default root, still
                // qualified so callers get a trailing backslash.
                return QualifyPath(defaultValue);
            }

            string itemPath = null;
            try
            {
                itemPath = (string)epxConfig.GetValue(itemID);
            }
            catch (Exception e)
            {
                LoggingHelper log = new LoggingHelper(ModuleNameForLogging);
                log.LogErr("Exception caught in FulfillmentTemp.GetPathFromEpxConfig when calling IEpxConfig::GetValue(\"{0}\"): {1}", itemID, e.ToString());
                // Returning inside the try still runs the finally, so the COM object is released
                // on this path as well.
                return QualifyPath(defaultValue);  // finally will still get executed
            }
            finally
            {
                // Only a COM object is released; ReleaseComObject throws for any other object.
                if (epxConfig != null && Marshal.IsComObject(epxConfig))
                {
                    // Same as obsoleted ManagedCartClass::Dispose.
                    while (Marshal.ReleaseComObject(epxConfig) > 0) ;
                }
            }

            // An empty configured value is treated like a missing one.
            if (itemPath == null || itemPath.Length == 0)
                itemPath = defaultValue;

            itemPath = QualifyPath(itemPath);

            return itemPath;
        }
        /// <summary>
        /// Return a string that is a qualified full name of the given path, with final directory
        /// delimiter if path is to a directory.
        /// In comparison with Velneto.RetailPlatform.Config.PathAccessor.Qualify (which was used by
        /// InkInterrogation from version 1.0.52, to version 1.1.0) this method:
        /// (a) does not throw any exceptions, not even empty-string-not-allowed.
        /// (b) allways includes a trailing '\'.
        /// </summary>
        /// <param name="path">Path string to qualify.</param>
        /// <returns>Qualified full name of the given path.</returns>
        private static string QualifyPath(string path)
        {
            // Null and empty cases.
            if (path == null)
            {
                LoggingHelper log = new LoggingHelper(ModuleNameForLogging);
                log.LogErr("Null string passed to RpCommonCode.FulfillmentTemp.QualifyPath");
                return @"C:\";
            }
            if (path.Length == 0)
            {
                LoggingHelper log = new LoggingHelper(ModuleNameForLogging);
                log.LogErr("Empty string passed to RpCommonCode.FulfillmentTemp.QualifyPath");
                return @"C:\";
            }

            // Qualify path.
            string qualifiedPath = Velneto.RetailPlatform.Config.PathAccessor.Qualify(path);

            // Check for null and empty.
            if (qualifiedPath == null)
            {
                LoggingHelper log = new LoggingHelper(ModuleNameForLogging);
                log.LogErr("While in RpCommonCode.FulfillmentTemp.QualifyPath, PathAccessor.Qualify(\"{0}\") returned null", path);
                return @"C:\";
            }
            if (qualifiedPath.Length == 0)
            {
                LoggingHelper log = new LoggingHelper(ModuleNameForLogging);
                log.LogErr("While in RpCommonCode.FulfillmentTemp.QualifyPath, PathAccessor.Qualify(\"{0}\") returned an empty string", path);
                return @"C:\";
            }

            // Trailing directory separator character.
            if (qualifiedPath[qualifiedPath.Length - 1] != '\\')
                qualifiedPath += '\\';

            // Return.
            return qualifiedPath;
        }
    }
}
