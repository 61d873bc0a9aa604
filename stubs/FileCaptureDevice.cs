// Stand-in for Velneto.RetailPlatform.FileCaptureDevice, the kiosk device manager's base for devices
// that capture media files. The device manager calls InitDevice and hears the device-information
// lines and the media found through events. StartWirelessMonitor and StopWirelessMonitor stand in
// for the vendor's receiving program (a device program): they only keep the name it broadcasts and
// the folder it receives into, where the device manager can read them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.Device;
using Velneto.RetailPlatform.Logging;

namespace Velneto.RetailPlatform.FileCaptureDevice
{
    public delegate void DeviceInitDataHandler(string deviceName, string data);
    public delegate void MediaFoundHandler(string deviceName, string[] files);

    public abstract class FileCaptureDevice
    {
        /// <summary>
        /// The device's settings, under the platform's Devices key, named after its class.
        /// </summary>
        protected readonly string _configurationKey;

        protected LoggingHelper _eventLogger;
        protected List<string> _deviceInfo = new List<string>();
        protected List<string> _fileFilters = new List<string>();
        protected DeviceStatusCode _errorCode = DeviceStatusCode.NotFound;
        protected bool _deviceHealthy;

        /// <summary>
        /// Whether the device manager validates the media before they are used.
        /// </summary>
        protected bool _validate = true;

        protected FileCaptureDevice()
        {
            _configurationKey = @"Devices\" + GetType().Name;
            DeviceName = GetType().Name;
            _eventLogger = new LoggingHelper(DeviceName);
        }

        /// <summary>
        /// One line of the device's information, such as its adapter's model.
        /// </summary>
        public event DeviceInitDataHandler InitData;

        /// <summary>
        /// The media files checkMediaForSources found in the device's input folders.
        /// </summary>
        public event MediaFoundHandler MediaFound;

        public string DeviceName { get; protected set; }
        public string PrivateConfigurationKey { get; protected set; }
        public string ValueConfigurationKey { get; protected set; }

        /// <summary>
        /// Where the device's media are: its drive, and the folder names on it (separated by ';').
        /// </summary>
        public string InputDrives { get; protected set; }
        public string FileFolders { get; protected set; }

        public DeviceStatusCode ErrorCode { get { return _errorCode; } }
        public bool DeviceHealthy { get { return _deviceHealthy; } }

        public string WirelessMonitorName { get; private set; }
        public string WirelessMonitorFolder { get; private set; }
        public bool WirelessMonitorRunning { get; private set; }

        /// <summary>
        /// Called by the device manager once, after it creates the device.
        /// </summary>
        public bool InitDevice()
        {
            return DoInitDevice();
        }

        protected virtual bool DoInitDevice()
        {
            return DoInitObject();
        }

        /// <summary>
        /// Reads the device's name, its configuration keys, its file filters and the lines that
        /// describe it (DeviceInfo, separated by ';') from the settings.
        /// </summary>
        protected bool DoInitObject()
        {
            try
            {
                DeviceName = Cfg.GetString(_configurationKey, "DeviceName", DeviceName);
                PrivateConfigurationKey = Cfg.GetString(_configurationKey, "PrivateConfigurationKey");
                ValueConfigurationKey = Cfg.GetString(_configurationKey, "ValueConfigurationKey");
                _fileFilters = Cfg.GetString(_configurationKey, "FileFilters")
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                _deviceInfo.AddRange(Cfg.GetString(_configurationKey, "DeviceInfo", string.Empty)
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                return true;
            }
            catch (Exception e)
            {
                _eventLogger.LogErr("Could not read the settings of device {0}: {1}", DeviceName, e.Message);
                return false;
            }
        }

        protected void SendInitDataEvent(string data)
        {
            if (InitData != null)
            {
                InitData(DeviceName, data);
            }
        }

        protected virtual void GetDeviceDrives()
        {
        }

        public virtual string GetMediaType()
        {
            return null;
        }

        protected virtual string GetMediaFormat(char driveLetter)
        {
            return null;
        }

        public virtual void ResetDevice()
        {
            _eventLogger.LogInfo("Resetting device {0}", DeviceName);
        }

        protected bool FilesExistInPath(string path, string pattern)
        {
            return Directory.EnumerateFiles(path, pattern).Any();
        }

        /// <summary>
        /// Reports the files in the device's input folders that match its file filters.
        /// </summary>
        protected void checkMediaForSources()
        {
            List<string> files = new List<string>();
            foreach (string folder in (FileFolders ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string path = InputDrives + ":\\" + folder;
                if (Directory.Exists(path))
                {
                    foreach (string filter in _fileFilters)
                    {
                        // Matched without regard to case, as the device manager's own lookup does.
                        Regex match = new Regex("^" + Regex.Escape(filter).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
                        files.AddRange(Directory.GetFiles(path).Where(f => match.IsMatch(Path.GetFileName(f)) && !files.Contains(f)));
                    }
                }
            }
            if (MediaFound != null)
            {
                MediaFound(DeviceName, files.ToArray());
            }
        }

        protected void StartWirelessMonitor(string name, string folder)
        {
            WirelessMonitorName = name;
            WirelessMonitorFolder = folder;
            WirelessMonitorRunning = true;
        }

        protected void StopWirelessMonitor()
        {
            WirelessMonitorRunning = false;
        }
    }
}
