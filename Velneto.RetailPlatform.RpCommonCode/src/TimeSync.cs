using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.Logging;


namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// This TimeSync class is designed to allow for immediate time sync of a machine against another machine.
    /// In the RetailPlatform context this is meant to be used by a Slave machine, when doing time sync against a Master machine.
    /// The API depends on the hyper-DOS command of "NET TIME \\machine", where "machine" is the hostname of the target machine
    ///	to sync against. 
    /// </summary>
    public class TimeSync
    {
        /// <summary>
        /// Created on first access to Instance.
        /// </summary>
        static TimeSync _instance = null;
        Logging.LoggingHelper _log;

        public TimeSync()
        {
            _log = new LoggingHelper("TimeSync");
        }



        /// <summary>
        /// Access to the singleton instance of the TimeSync.
        /// </summary>
        public static TimeSync Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new TimeSync();
                return _instance;
            }
        }

        /// <summary>
        /// Perform time sync with default target machine name (read from configuration).
        /// </summary>
        /// <returns></returns>
        public bool Sync()
        {
            // An empty setting makes Sync return true without running anything.
            String targetMachine = Cfg.GetString(@"TimeSyncSettings\Machines", "Master", String.Empty);
            return Sync(targetMachine);
        }
        /// <summary>
        /// Perform time sync with specified target machine name.
        /// This method is blocking.
        /// </summary>
        /// <param name="computerName"></param>
        /// <returns>true for success, otherwise false.</returns>
        public bool Sync(String computerName)
        {
            return Sync(computerName, String.Empty);
        }

        /// <summary>
        /// Perform time sync with specified target machine name, with default workgroup.
        /// This method performs a callback later.
        /// </summary>
        /// <param name="computerName"></param>
        /// <param name="workgroup"></param>
        /// <returns></returns>
        public bool SyncBackground(String computerName, String workgroup)
        {
            // Queue Time Sync to later model.
            ThreadPool.QueueUserWorkItem(new WaitCallback(SyncLater), new String[] { computerName, workgroup });

            // Returns as soon as the work is queued. The outcome of the sync is only logged.
            return true;
        }

        /// <summary>
        /// Same as sync but executes in idle time.
        /// </summary>
        /// <param name="computerName"></param>
        /// <returns></returns>
        public bool SyncBackground(String computerName)
        {
            return SyncBackground(computerName, String.Empty);
        }


        public bool SyncBackground()
        {
            String targetMachine = Cfg.GetString(@"TimeSyncSettings\Machines", "Master", String.Empty);
            return SyncBackground(targetMachine);
        }

        private void SyncLater(object args)
        {
            // The array order comes from SyncBackground: [0] is the computer name and [1] is the
            // workgroup.
            String[] computername_workgroup = (String[])args;
            Sync(computername_workgroup[0], computername_workgroup[1]);
        }

        /// <summary>
        /// Checks that a name holds no characters the command shell would interpret.
        /// </summary>
        private static bool IsSafeName(String name)
        {
            // A null name passes. The rejected characters are those cmd treats as operators,
            // quoting, variables or line ends. This matters because the names are typed into cmd's
            // input.
            return name == null || name.IndexOfAny("&|<>^\"%()!\r\n".ToCharArray()) < 0;
        }

        /// <summary>
        /// Perform time sync with specified target machine name, with specified workgroup name.
        /// This method is blocking.
        /// </summary>
        /// <param name="computerName">The target computer name to sync against.</param>
        /// <param name="workgroup">The target workgroup name to use, typically an empty string.</param>
        /// <returns>true for success, otherwise false.</returns>
        public bool Sync(String computerName, String workgroup)
        {
            bool retval = true;
            // Computer name is required, but workgroup is optional
            if (computerName == null || computerName == String.Empty)
            {
                // No configured machine counts as success, not failure.
                return true; // not an error for timesync if no machine to sync to.
            }

            // Both names are checked before the command is built, because they are written
            // straight into the cmd line.
            if (!IsSafeName(computerName) || !IsSafeName(workgroup))
            {
                _log.LogErr("Error synchronizing time to {0}.  Invalid machine or workgroup name.", computerName);
                return false;
            }

            System.IO.StreamWriter os = null;
            System.IO.StreamReader stdOutReader = null;
            System.IO.StreamReader stdErrReader = null;
            System.Diagnostics.Process cmd = null;
            try
            {
                // Create a startup info object for cmd
                System.Diagnostics.ProcessStartInfo cmdStartInfo = new System.Diagnostics.ProcessStartInfo("cmd");
                // Redirecting the standard streams requires UseShellExecute to be false.
                cmdStartInfo.UseShellExecute = false;
                cmdStartInfo.RedirectStandardInput = true;
                cmdStartInfo.RedirectStandardOutput = true;
                cmdStartInfo.RedirectStandardError = true;
                cmdStartInfo.CreateNoWindow = true;

                cmd = new System.Diagnostics.Process();
                cmd.StartInfo = cmdStartInfo;
                cmd.Start();

                // Redirect all input, output and error streams     
                os = cmd.StandardInput;
                stdOutReader = cmd.StandardOutput;
                stdErrReader = cmd.StandardError;

                // Writes cmd eminators to the input stream 
                os.AutoFlush = true;

                // Build our time sync command, strip the "\\" if it's there, and add it back. Cheap and effective.
                System.Text.StringBuilder sb = new System.Text.StringBuilder("NET TIME");
                // "\\POS1", "\POS1" and "POS1" all produce "NET TIME \\POS1".
                if (computerName.StartsWith(@"\\"))
                {
                    computerName = computerName.Remove(0, 2); // remove up to first 2 chars
                }
                else if (computerName.StartsWith(@"\"))
                {
                    computerName = computerName.Remove(0, 1);
                }
                // "\\\\" in this C# literal yields the two backslashes of a UNC name.
                sb.Append(" \\\\" + computerName);
                if (workgroup != null && workgroup != String.Empty)
                {
                    sb.Append(" /WORKGROUP:" + workgroup);
                }
                // /YES answers cmd's confirmation prompt, so the command never waits for input.
                sb.Append(" /SET /YES");
                os.WriteLine(sb.ToString());
                // Closing stdin ends cmd after this one command, so the ReadToEnd calls below can
                // return.
                os.Close();
                os = null;

                // Read the output from stdOut
                String cmdStdOut = stdOutReader.ReadToEnd();
                String cmdStdErr = stdErrReader.ReadToEnd();
                // Any text on stderr counts as failure, whatever stdout holds.
                if (cmdStdErr != String.Empty)
                {
                    retval = false;
                    _log.LogErr("Error synchronizing time to {0}.  Output: '{1}'.\nError: '{2}'", 
                        computerName, cmdStdOut, cmdStdErr);
                }
                else
                {
                    _log.LogInfo("Time successfully synchronized with {0}.  '{1}'.", computerName, cmdStdOut);
                }
                // Each stream is set to null after closing so the finally block does not close it
                // again.
                stdOutReader.Close();
                stdOutReader = null;
                stdErrReader.Close();
                stdErrReader = null;
            }
            catch (Exception ex)
            {
                retval = false;
                _log.LogErr("Error synchronizing time to {0}.  Exception: '{1}'", computerName, ex.ToString());
            }
            finally
            {
                if (os != null) { os.Close(); os = null; }
                if (stdOutReader != null) { stdOutReader.Close(); stdOutReader = null; }
                if (stdErrReader != null) { stdErrReader.Close(); stdErrReader = null; }
                if (cmd != null) { cmd.Dispose(); cmd = null; }
            }

            return retval;
        }
    }
}
