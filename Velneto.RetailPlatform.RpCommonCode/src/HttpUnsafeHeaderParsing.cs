using System;
using System.Reflection;
using System.Configuration;
using Velneto.RetailPlatform.Logging;

namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// Enables unsafe parsing of headers so that we can continue to support clients and servers that are erroneously sending
    /// headers that should be different.
    /// </summary>
    public class HttpUnsafeHeaderParsing
    {
        #region Members

        /// <summary>
        /// Used for logging.
        /// </summary>
        private ILoggingHelper _log =
                        new LoggingHelper("RpCommonCode.HttpUnsafeHeaderParsing");

        /// <summary>
        /// Used when initializing this class.
        /// </summary>
        private static bool _isAllowed;

        /// <summary>
        /// Used for thread syncrhonization.
        /// </summary>
        private object _lockSync = new object();
        #endregion Members
        #region Properties

        /// <summary>
        /// Used to determine whether or not the mechanism is in place to allow unsafe HTTP header parsing (i.e.,
        /// to avoid being disconnected by the server on the server side, or during web service comm on the client-side
        /// when the server erroneously issues headers in the wrong format.
        /// </summary>
        public static bool IsAllowed
        {
            get
            {
                return _isAllowed;
            }
        }
        #endregion Properties
        #region Public Methods

        /// <summary>
        /// Allows unsafe HTTP header parsing for this process.  This enables the process to continue to work with processes that send 
        /// invalid HTTP headers for connection-related purposes (i.e., the server should disconnect based on the invalid headers, but
        /// since that doesn't make sense after prolonged passage of time, allowing the transports to be unsafe allows continued
        /// connections and data transfer without error).
        /// </summary>
        /// <remarks>
        /// Based on the algorithm found in this forum:
        /// https://stackoverflow.com/questions/3604513/
        /// </remarks>
        public void Allow()
        {
            lock (_lockSync)
            {
                // Once set, the flag stays true for the life of the process, so later calls return
                // here without repeating the reflection.
                if (_isAllowed)
                {
                    return;
                }

                // Find the assembly that contains the implementation of System.Net.Configuration.SettingsSectionInternal...
                Assembly netConfigurationAssembly = null;

                // Each step runs only if the one before produced a value. A failure is logged and
                // leaves _isAllowed false instead of being thrown to the caller.
                try
                {
                    netConfigurationAssembly =
                        Assembly.GetAssembly(typeof(System.Net.Configuration.SettingsSection));
                }

                catch (Exception ex)
                {
                    _log.LogErr(@"Allow - failed to get the assembly that contains the network configuration settings." +
                                    @" Unsafe HTTP header parsing will not be allowed.{0}{1}",
                                    Environment.NewLine, ex);
                }

                // Get the private type SettingsSectionInternal...
                Type settingsSectionInternalType = null;

                if (netConfigurationAssembly != null)
                {
                    try
                    {
                        // A type that cannot be found gives null rather than an exception, so the
                        // later steps are skipped without any log entry.
                        settingsSectionInternalType =
                            netConfigurationAssembly.GetType(@"System.Net.Configuration.SettingsSectionInternal");
                    }

                    catch (Exception ex)
                    {
                        _log.LogErr(@"Allow - failed to get the type that contains the internal network configuration settings." +
                            @" Unsafe HTTP header parsing will not be allowed.{0}{1}", Environment.NewLine, ex);

                    }
                }

                // Get the "Section" static property, so it's initialized...
                object section = null;

                if (settingsSectionInternalType != null)
                {
                    try
                    {
                        // useUnsafeHeaderParsing is an instance field, so the object returned here
                        // is the target that SetValue writes to.
                        section = settingsSectionInternalType.InvokeMember(
                                                    @"Section",
                                                    BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic,
                                                    null, null, new object[] { });

                    }

                    catch (Exception ex)
                    {
                        _log.LogErr(@"Allow - failed to invoke the Section member to cause the static properties to be" +
                                    @" initialized. Unsafe HTTP header parsing will not be allowed.{0}{1}",
                                    Environment.NewLine, ex);
                    }
                }

                // Get the configuration setting...
                FieldInfo useUnsafeHeaderParsingField = null;

                if (section != null)
                {
                    try
                    {
                        // GetField also returns null when the field is absent, which skips the
                        // final step without logging.
                        useUnsafeHeaderParsingField =
                                            settingsSectionInternalType.GetField(@"useUnsafeHeaderParsing", 
                                                BindingFlags.NonPublic | BindingFlags.Instance);

                    }

                    catch (Exception ex)
                    {
                        _log.LogErr(@"Allow - failed to get the useUnsafeHeaderParsing field. Unsafe HTTP header" + 
                                    @" parsing will not be allowed.{0}{1}", Environment.NewLine, ex);
                    }
                }

                // Set the configuration setting...
                if (useUnsafeHeaderParsingField != null)
                {
                    try
                    {
                        // _isAllowed becomes true only after SetValue succeeds, so IsAllowed
                        // reports true only when the field was actually written.
                        useUnsafeHeaderParsingField.SetValue(section, true);
                        _isAllowed = true;

                        return;
                    }

                    catch (Exception ex)
                    {
                        _log.LogErr(@"Allow - failed to set the useUnsafeHeaderParsing value to true." +
                                    @" Unsafe HTTP header parsing will not be allowed.{0}{1}", 
                                    Environment.NewLine, ex);
                    }
                }
            }
        }
        #endregion Public Methods

    }
}
