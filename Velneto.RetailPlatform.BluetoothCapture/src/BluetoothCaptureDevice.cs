/*
 * Receives pictures pushed over Bluetooth through two adapter-library callback families, the SS1
 * Object* methods and the SS2 File* methods, and passes them to listeners of the Wireless* events.
 * Initialization probes the adapter through the COM library, collects manufacturer and
 * adapter-model strings from WMI and configuration, and reads the drive and folder settings that
 * fix privateFolder, where files land, and publicFolder, where completed files are moved. Each
 * transfer runs request, then progress, then completion: requests are accepted or rejected by file
 * extension, progress records the size, and completion moves the file, counts it and raises
 * completion once per transfer, held to once by a guard flag for each family. Disconnects and
 * rejected files raise error events and delete leftovers from privateFolder, and session alerts
 * are written through a helper found by reflection.
 */
using Velneto.RetailPlatform.Device;
using Velneto.RetailPlatform.Config;
using Velneto.RetailPlatform.FileCaptureDevice;
using Velneto.RetailPlatform.Logging;
using Velneto.RetailPlatform.LoggingHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Management;
using SS1BLUETOOTHCOMMONAPILib;

namespace Velneto.RetailPlatform.BluetoothCapture
{
    public partial class BluetoothCaptureDevice : FileCaptureDevice.FileCaptureDevice, Device.IWirelessEvents, IBluetoothCaptureDevice, IBluetoothMonitorEvents
    {
        /// <summary>
        /// Codes compared against the results of Initialize and SecurityMode3, and returned by
        /// SetSecurityMode when no adapter object exists; inquiry and name discovery results are
        /// instead tested against 1.
        /// </summary>
        public enum BtStatus
        {
            SUCCESS = 0,
            FAILED = 1,
            PENDING = 2
        }

        /// <summary>
        /// Value names read from configuration: the broadcast name sits under
        /// ValueConfigurationKey, the folder names under PrivateConfigurationKey.
        /// </summary>
        const string BLUETOOTH_BROADCAST_NAME = "BluetoothBroadcastName"; //from ConfigUtil
        const string FOLDER_NAMES = "FileFolderNames"; //from ConfigUtil

        /// <summary>
        /// True only after GetDeviceDrives has read every setting without throwing;
        /// CleanUpDirectory does nothing while it is false, so a failed config read never leads to
        /// deleting from an unset publicFolder.
        /// </summary>
        private bool _configLoaded = false;

        /// <summary>
        /// Adapter library object. CheckForUSBBluetoothDongle creates it and, after a successful
        /// Initialize, releases it and sets it back to null; every adapter call below checks for
        /// null first and then does nothing or reports failure.
        /// </summary>
        private SS1BLUETOOTHCOMMONAPILib.SS1BluetoothCOMAPIClass _ssCommon;

        /// <summary>
        /// Handle returned by ShareFolder; 0 means no share is recorded, so
        /// SetKioskBluetoothImageFolder skips RemoveShare on its first call.
        /// </summary>
        private int m_shareHandle = 0;

        // StoneStreet Bluetooth DLL only saves its files in here
        private string privateFolder = null;
        /// <summary>
        /// Broadcast name, passed to StartWirelessMonitor and used as the share name;
        /// GetDeviceDrives overwrites it from configuration.
        /// </summary>
        private string m_KioskFriendlyName = "";
        /// <summary>
        /// Folder inspected by CheckForWirelessInputMedia; it stays empty until
        /// SetKioskBluetoothImageFolder is called, and Directory.Exists on an empty string is
        /// false.
        /// </summary>
        private string m_HotFolder = "";
        /// <summary>
        /// Total length from the latest progress callback of either family, reused to report a
        /// transfer as fully received when a completion arrives without a name.
        /// </summary>
        private int _currentFileSize;

        /// <summary>
        /// Once-per-transfer guards for the SS1 and SS2 completion callbacks: set true when a
        /// completion is handled, reset to false by the next request or progress callback, so a
        /// repeated completion for the same transfer is only logged.
        /// </summary>
        private bool _pushTransferComplete = false;
        private bool _fileTransferComplete = false;
        /// <summary>
        /// Name from the last accepted request of either family; it stands in when a completion has
        /// no name and locates the partial file to delete on disconnect.
        /// </summary>
        private string _currentFile;
        /// <summary>
        /// Counts handled completions, including ones reported without a name; RaiseSessionEndAlert
        /// subtracts disconnects from it. Nothing in this class resets it.
        /// </summary>
        private int m_sessionPictureCounter = 0;
        /// <summary>
        /// When true, files land in privateFolder and are moved to publicFolder on completion;
        /// GetDeviceDrives sets it false if privateFolder cannot be created, pointing privateFolder
        /// at publicFolder instead.
        /// </summary>
        private bool moveFiles = true;
        /// <summary>
        /// Manufacturer string read through WMI, sent as the "model" entry of every alert.
        /// </summary>
        string m_adapterModel = "";

        /// <summary>
        /// Set by each constructor call, so Instance returns the most recently constructed device.
        /// </summary>
        private static BluetoothCaptureDevice instance;

        /// <summary>
        /// Resolved by reflection in the constructor, so this assembly needs no compile-time
        /// reference to the helper; they stay null if the lookup fails, and each alert then throws
        /// inside its own try and only logs.
        /// </summary>
        Type RBMHelper_type;
        System.Reflection.MethodInfo WriteComponentAlertMsgFile_method;
        System.Reflection.PropertyInfo Enabled_property;

        /// <summary>
        /// Subfolder name used for privateFolder on the configured drive.
        /// </summary>
        const string scratch_SS1 = "scratch_SS1";
        /// <summary>
        /// Destination of completed files and target of CleanUpDirectory; like privateFolder it is
        /// built only while still null, so the first loaded path is kept.
        /// </summary>
        string publicFolder = null;

        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        private static extern int FindWindow(string _ClassName, string _WindowName);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(int _WindowHandler, int _WM_USER, int _data, int _id);

        /// <summary>
        /// Turns off _validate, publishes the instance, then looks up the helper's static Enabled
        /// property and the four-argument WriteComponentAlertMsgFile overload. If the helper type
        /// cannot be found, Type.GetType returns null or throws, the lookup fails, and the error is
        /// logged; construction still succeeds.
        /// </summary>
        public BluetoothCaptureDevice()
            : base()
        {
            _validate = false;
            try
            {
                // Assigned before the reflection lookups so Instance is available even when they
                // fail.
                instance = this;
                RBMHelper_type = Type.GetType("Velneto.RetailPlatform.RBMSupport.RBMHelper, Velneto.RetailPlatform.RBMSupport");
                Enabled_property = RBMHelper_type.GetProperty("Enabled");
                WriteComponentAlertMsgFile_method = RBMHelper_type.GetMethod("WriteComponentAlertMsgFile", new Type[] { typeof(string), typeof(string), typeof(List<string>), typeof(List<string>) });
            }
            catch (Exception e)
            {
                _eventLogger.LogErr("There were problems initializing bluetooth RBM reporting. Reporting will be turned off for now. Exception:{0}{0}{1}", System.Environment.NewLine, e.ToString());
            }
        }

        public static BluetoothCaptureDevice Instance { get { return instance; } }

        /// <summary>
        /// Order: base object setup, adapter probe, WMI manufacturer lookup plus hardware-ID
        /// mapping, one init-data event per collected entry, then folder config. Returns false only
        /// when base setup fails; a missing adapter is reported through _errorCode and
        /// _deviceHealthy, not through the return value.
        /// </summary>
        protected override bool DoInitDevice()
        {
            if (!base.DoInitObject())
                return false;
            // Sets _errorCode and _deviceHealthy before any WMI or config work, so later failures
            // here do not change the reported adapter status.
            CheckForUSBBluetoothDongle();
            try
            {
                // Queries the Manufacturer of each plug-and-play entity bound to the SS1BTUSB
                // service; with several matches the last value read wins, and with none
                // m_adapterModel stays empty and an empty string is still added to _deviceInfo.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select Manufacturer from Win32_PNPEntity where Service='SS1BTUSB'");
                foreach (ManagementObject moDevice in searcher.Get()) {
                    PropertyDataCollection pdcProperties = moDevice.Properties;
                    foreach (PropertyData p in pdcProperties) {
                        m_adapterModel = (string)p.Value;
                    }
                }
                // If the query throws, neither this add nor the hardware-ID lookup runs, but
                // initialization continues after the warning.
                _deviceInfo.Add(m_adapterModel);
                GetAdapterDataFromHardwareID();
            }
            catch (Exception e)
            {
                _eventLogger.LogWarn("Unable to determine Bluetooth manufacturer, continuing without it. Exception:{0}{0}{1}", System.Environment.NewLine, e.ToString());
            }
            // Raised after both lookups for every entry collected in _deviceInfo, so the
            // manufacturer entry comes before the adapter entry.
            foreach (string device in _deviceInfo)
                SendInitDataEvent(device);
            // Loads drive and folders last; a failure there is logged and leaves _configLoaded
            // false but does not fail initialization.
            GetDeviceDrives();
            return true;
        }

        /// <summary>
        /// Health probe: creates the adapter object and, if Initialize returns SUCCESS, runs
        /// SecurityMode3(0, 0), whose result alone sets _deviceHealthy and _errorCode. _errorCode
        /// is preset to NotFound, so a throw or a failed Initialize leaves it there.
        /// </summary>
        private void CheckForUSBBluetoothDongle()
        {
            _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - about to execute: _errorCode = DeviceStatusCode.NotFound; ");
            _errorCode = DeviceStatusCode.NotFound;
            _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - successfully executed: _errorCode = DeviceStatusCode.NotFound; ");

            try
            {
                _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - about to execute: _ssCommon = new SS1BluetoothCOMAPIClass(); ");
                _ssCommon = new SS1BluetoothCOMAPIClass();
                _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - successfully executed: _ssCommon = new SS1BluetoothCOMAPIClass(); ");

                // Only SUCCESS (0) leads to the security check; any other result leaves _errorCode
                // as NotFound, _deviceHealthy unchanged, and the object still stored in _ssCommon.
                if (_ssCommon.Initialize() == (int)BtStatus.SUCCESS)
                {
                    _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - about to execute: int lStatus = _ssCommon.SecurityMode3(0,0); ");
                    int lStatus = _ssCommon.SecurityMode3(0, 0);
                    _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - successfully executed: int lStatus = _ssCommon.SecurityMode3(0,0); lStatus=" + lStatus);
                    _deviceHealthy = lStatus == (int)BtStatus.SUCCESS;
                    if (_deviceHealthy)
                        _errorCode = DeviceStatusCode.NoError;
                    else
                        _errorCode = DeviceStatusCode.NotFound;
                    _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - about to execute: _ssCommon = null; ");
                    // ReleaseComObject is repeated until it reports a reference count of zero,
                    // dropping every reference the runtime wrapper holds; any exception is ignored
                    // because the field is cleared next either way.
                    try
                    {
                        while (Marshal.ReleaseComObject(_ssCommon) > 0) ;
                    }
                    catch { }
                    _ssCommon = null;
                    _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "CheckForUSBBluetoothDongle() - successfully executed: _ssCommon = null; ");
                }
            }
            catch (Exception ex)
            {
                string strText = "Error creating SS1BluetoothCOMAPIClass, exception = ";
                strText += ex.ToString();
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, strText);
            }
        }

        /// <summary>
        /// Reads drive, folder names and broadcast name. Example: Drive "E" and FileFolderNames
        /// "Photos" give privateFolder "E:\scratch_SS1" and publicFolder "E:\Photos". Both folders
        /// are assigned only while null, so later calls, including the one StartServer makes each
        /// time, keep the first paths even if config changes.
        /// </summary>
        protected override void GetDeviceDrives()
        {
            // Cleared first so that any throw below leaves it false.
            _configLoaded = false;

            try
            {
                // InputDrives is used as a bare drive letter, since ":\" is appended to it when
                // the paths are built.
                string drive = Cfg.GetString(this.PrivateConfigurationKey, "Drive");
                this.InputDrives = drive;

                this.FileFolders = Cfg.GetString(this.PrivateConfigurationKey, FOLDER_NAMES);

                if (privateFolder == null)
                    privateFolder = InputDrives + ":\\" + scratch_SS1;
                if (publicFolder == null)
                    publicFolder = InputDrives + ":\\" + FileFolders;
                
                // Only the private folder is created here; publicFolder is not, and a move into a
                // missing one throws and is logged by the completion handlers.
                if (moveFiles && !Directory.Exists(privateFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(privateFolder);
                    }
                    catch (System.Exception e)
                    {
                        _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::GetDeviceDrives - exception creating private StoneStreet folder {0}: {1}", privateFolder, e.Message);
                        // Fallback: receive straight into the public folder and disable moving, so
                        // completed files stay where they land and StopServer does not delete
                        // them.
                        privateFolder = publicFolder;
                        moveFiles = false;
                    }
                }

                // Read from ValueConfigurationKey, unlike the drive and folder settings.
                string sFriendlyName = Cfg.GetString(this.ValueConfigurationKey, BLUETOOTH_BROADCAST_NAME);
                this.m_KioskFriendlyName = sFriendlyName;

                _configLoaded = true;

            }
            catch (Exception ex)
            {
                // Logged at Debug only; the folders keep whatever values were set before the
                // throw.
                string strText = "Could not load device drives/folders from config: " + ex.ToString();
                _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, strText);
            }
        }

        /// <summary>
        /// Reads the media type from configuration on every call, without caching.
        /// </summary>
        public override string GetMediaType()
        {
            const string INPUT_MEDIA_TYPE = "MediaTypeKey"; //from ConfigUtil
            string media = Cfg.GetString(this.PrivateConfigurationKey, INPUT_MEDIA_TYPE);
            return media;
        }

        /// <summary>
        /// No media format is reported for any drive letter.
        /// </summary>
        protected override string GetMediaFormat(char driveLetter)
        {
            return null;
        }

        const int COD_MINOR_COMP_DESKTOP = 0x0004;
        const int COD_MAJOR_COMPUTER = 0x0100;

        const int COD_OBJECT_TRANSFER = 0x100000;

        /// <summary>
        /// All five BTFX flags below are ORed together in SetKioskBluetoothImageFolder, granting
        /// every listed right on the share.
        /// </summary>
        const int BTFX_FILEREAD_PROPERTY = 0x00000001; // Client can read files from FTP server
        const int BTFX_FILEWRITE_PROPERTY = 0x00000002; // Client can write files to FTP server
        const int BTFX_FILEDELETE_PROPERTY = 0x00000004; // Client can delete files on FTP server
        const int BTFX_AUTHORIZE_PROPERTY = 0x00800000; // Client is Authorized
        const int BTFX_HIDDENREAD_PROPERTY = 0x0000100; // Hidden directories are viewable

        /// <summary>
        /// Disconnect status that OnDisconnect ignores; any other status ends the current transfer.
        /// </summary>
        const int BT_STATUS_PENDING = 19;

        /// <summary>
        /// Reads, on each use, the value named by DeviceName under the "DeviceManagerValues\RBM
        /// Name" key.
        /// </summary>
        string RBMName { get { return Cfg.GetString(@"DeviceManagerValues\RBM Name", DeviceName); } }

        /// <summary>
        /// Responsible for raising sessionStartAlert to RBM managed with property FileIO. m_adapterModel is used as BTDeviceManufacturerModel
        /// </summary>
        private void RaiseSessionStartAlert()
        {
            // messageID and message are parallel lists: entry i of one labels entry i of the
            // other, so items must be added in pairs and in the same order.
            List<string> messageID = new List<string>();
            List<string> message = new List<string>();

            messageID.Add("display_text");
            message.Add("Session Start");

            messageID.Add("message_text");
            message.Add("Session Start");

            messageID.Add("model");
            message.Add(m_adapterModel);      // m_adapterModel is assigned BT manufacturer name

            try
            {
                // Enabled is read as a static property (null target) and the alert method is
                // invoked as static; if either lookup failed in the constructor, the null
                // reference throws here and is logged, and no alert is sent.
                if ((bool)Enabled_property.GetValue(null, null))
                {
                    // The arguments match the (string, string, List<string>, List<string>)
                    // signature resolved in the constructor.
                    WriteComponentAlertMsgFile_method.Invoke(null, new object[] { RBMName, "SESSION_START", messageID, message });
                }
            }
            catch (Exception e)
            {
                _eventLogger.LogErr("Failed to call RBM alert method. RBM alert will not be sent. Exception:{0}{0}{1}", System.Environment.NewLine, e.ToString());
            }
        }

        /// <summary>
        /// Responsible for raising sessionDisconnectAlert to RBM managed with property File. m_adapterModel is used as BTDeviceManufacturerModel
        /// </summary>
        private void RaiseSessionDisconnectAlert(int disconnects)
        {
            // Update Transfer success to RBM and pass disconnects.

            List<string> messageID = new List<string>();
            // Same three pairs as the start alert plus the disconnect count.
            List<string> message = new List<string>();

            messageID.Add("display_text");
            message.Add("Session Disconnected");

            messageID.Add("message_text");
            message.Add("Session Disconnected");

            messageID.Add("model");
            message.Add(m_adapterModel);

            messageID.Add("bluetooth.disconnect.count");
            // The count travels as a decimal string, e.g. 2 becomes "2".
            message.Add(disconnects.ToString());

            try
            {
                if ((bool)Enabled_property.GetValue(null, null))
                {
                    WriteComponentAlertMsgFile_method.Invoke(null, new object[] { RBMName, "SESSION_DISCONNECTED", messageID, message });
                }
            }
            catch (Exception e)
            {
                _eventLogger.LogErr("Failed to call RBM alert method. RBM alert will not be sent. Exception:{0}{0}{1}", System.Environment.NewLine, e.ToString());
            }
        }

        /// <summary>
        /// Responsible for raising sessionEndAlert to RBM managed with property File, passing no of disconnects during session. m_adapterModel is used as BTDeviceManufacturerModel
        ///     if(disconnects > 0)
        ///        invoke RaiseSessionDisconnectAlert, where it updates to RBM with property. 
        /// </summary>
        /// <param name="disconnects"></param>
        private void RaiseSessionEndAlert(int disconnects)
        {
            // Builds the end alert first, but writes the disconnect alert before it.
            List<string> messageID = new List<string>();
            List<string> message = new List<string>();

            messageID.Add("display_text");
            message.Add("Session End");

            messageID.Add("message_text");
            message.Add("Session End");

            messageID.Add("model");
            message.Add(m_adapterModel);

            messageID.Add("bluetooth.transfer.count");
            // Example: 5 handled completions and 2 disconnects give a transfer count of "3".
            message.Add((m_sessionPictureCounter - disconnects).ToString());

            _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "RaiseSessionEndAlert - m_sessionPictureCounter={0}, disconnects={1}", m_sessionPictureCounter, disconnects);

            // Written only for a positive count, and always before the end alert.
            if (disconnects > 0) { RaiseSessionDisconnectAlert(disconnects); }

            try
            {
                if ((bool)Enabled_property.GetValue(null, null))
                {
                    WriteComponentAlertMsgFile_method.Invoke(null, new object[] { RBMName, "SESSION_END", messageID, message });
                }
            }
            catch (Exception e)
            {
                _eventLogger.LogErr("Failed to call RBM alert method. RBM alert will not be sent. Exception:{0}{0}{1}", System.Environment.NewLine, e.ToString());
            }
        }

        /// <summary>
        /// Raised for both callback families; each raise sits inside a try, so a listener exception
        /// is logged and does not reach the adapter library.
        /// </summary>
        public event WirelessObjectReceiveRequestHandler WirelessObjectReceiveRequest;
        public event WirelessObjectReceiveProgressUpdateHandler WirelessObjectReceiveProgressUpdate;
        public event WirelessObjectReceiveCompleteHandler WirelessObjectReceiveComplete;
        public event WirelessObjectErrorHandler WirelessObjectError;
        
        /// <summary>
        /// Tells the SS1 library whether to take the pending push: 1 accepts, any other value is
        /// logged as a rejection. Does nothing without an adapter object.
        /// </summary>
        void GetObject(int x)
        {
            if (_ssCommon != null)
            {
                _ssCommon.GetObject(x);
                if (1 == x)
                {
                    _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "BluetoothCaptureDevice::GetObject - transfer accepted.");
                }
                else if (1 != x)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::GetObject - transfer not accepted.");
                }
            }
        }

        /// <summary>
        /// SS2 counterpart of GetObject, answering a file transfer request with the same 1-accepts
        /// rule.
        /// </summary>
        void ApproveTransfer(int x)
        {
            if (_ssCommon != null)
            {
                _ssCommon.ApproveTransfer(x);
                if (1 == x)
                {
                    _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ApproveTransfer - transfer accepted.");
                }
                else if (1 != x)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ApproveTransfer - transfer not accepted.");
                }
            }
        }

        /// <summary>
        /// Lets the catch below also receive corrupted-state exceptions, such as access violations
        /// from native code, on runtimes that honour this attribute, so they are logged instead of
        /// escaping.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public override void ResetDevice()
        {
            try
            {
                base.ResetDevice();

                // Runs only if the base reset returns normally; it then empties publicFolder.
                CleanUpDirectory();
            }
            catch (Exception ex)
            {
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "Exception caght reseting device" + ex.ToString());
            }
        }

        /// <summary>
        /// The name is stored even without an adapter object, but a later GetDeviceDrives, which
        /// StartServer runs, replaces it with the configured one.
        /// </summary>
        public void SetKioskBluetoothName(string name)
        {
            m_KioskFriendlyName = name;
            if (_ssCommon != null)
            {
                _ssCommon.Name = m_KioskFriendlyName;
            }
        }

        /// <summary>
        /// Replaces the folder share: any recorded share is removed first, then path is shared
        /// under the broadcast name with all five BTFX rights, and the new handle comes back
        /// through m_shareHandle. A failed removal is logged and sharing is still attempted;
        /// m_HotFolder is updated even with no adapter object.
        /// </summary>
        public void SetKioskBluetoothImageFolder(string path)
        {
            m_HotFolder = path;
            if (_ssCommon != null)
            {
                try
                {
                    if (m_shareHandle != 0)
                        _ssCommon.RemoveShare(m_shareHandle);
                }
                catch (System.Exception e)
                {
                    string strText = "Error removing shared folder, exception = ";
                    strText += e.Message;
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, strText);
                }

                try
                {
                    _ssCommon.ShareFolder(path, this.m_KioskFriendlyName, BTFX_FILEREAD_PROPERTY | BTFX_FILEWRITE_PROPERTY | BTFX_FILEDELETE_PROPERTY | BTFX_AUTHORIZE_PROPERTY | BTFX_HIDDENREAD_PROPERTY, out this.m_shareHandle);
                }
                catch (System.Exception e)
                {
                    string strText = "Error setting shared folder, exception = ";
                    strText += e.Message;
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, strText);
                }
            }
        }

        /// <summary>
        /// Success here means a status of exactly 1, not BtStatus.SUCCESS; the result is also false
        /// when there is no adapter object.
        /// </summary>
        public bool PerformGeneralInquiry()
        {
            bool retVal = false;
            if (_ssCommon != null)
            {
                int status = _ssCommon.GeneralInquiry();
                retVal = (status == 1);
            }
            return retVal;
        }

        /// <summary>
        /// Does nothing when no adapter object exists; any outcome arrives through
        /// OnInquiryCancelled.
        /// </summary>
        public void CancelInquiry()
        {
            if (_ssCommon != null)
            {
                _ssCommon.CancelInquiry();
            }
        }

        /// <summary>
        /// Returns the raw SecurityMode3 result, or FAILED (1) when no adapter object exists.
        /// </summary>
        public int SetSecurityMode()
        {
            if (_ssCommon != null)
            {
                return _ssCommon.SecurityMode3(0, 0);
            }
            else
            {
                return (int)BtStatus.FAILED;
            }
        }

        /// <summary>
        /// Outputs default to handle -1 and a new DeviceClass; only deviceHandle is filled from the
        /// library, and classOfDevice is never read from devInfo. Returns true only when the
        /// adapter object exists and GetDeviceInfo does not throw.
        /// </summary>
        public bool GetBTDeviceInfo(int index, out DeviceClass classOfDevice, out int deviceHandle)
        {
            bool retVal = false;
            deviceHandle = -1;
            classOfDevice = new DeviceClass();
            try
            {
                BTDeviceInfo devInfo = new BTDeviceInfo();
                if (_ssCommon != null)
                {
                    _ssCommon.GetDeviceInfo(index, out devInfo);
                    
                    retVal = true;
                    deviceHandle = devInfo.lDeviceHandle;
                }
            }
            catch (Exception ex)
            {
                _eventLogger.LogErr("GetBTDeviceInfo: exception during processing. Exception = {0}", ex);
            }
            return retVal;
        }

        /// <summary>
        /// initiates Name Discovery to the dongle. Name Discovery is the process of finding the real name of a discovered device. 
        /// Name discovery can be performed on any device handle reported by a PerformGeneralInquiry()
        /// </summary>
        /// <returns>returns boolean value, based on the status as success or failure</returns>
        public bool NameDiscovery()
        {
            // As with PerformGeneralInquiry, a status of 1 counts as success; null is passed as
            // the argument.
            bool retVal = false;
            if (_ssCommon != null)
            {
                int status = _ssCommon.NameDiscovery(null);
                retVal = (status == 1);
            }
            return retVal;
        }

        public event GeneralInquiryCompleteHandler GeneralInquiryComplete;

        /// <summary>
        /// This is to Copy connected devices after Inquiry to Array is sa and invoke event passing sa.
        /// and name discovery to get OnNameDiscoveryCompleteString event
        /// </summary>
        /// <param name="numDevices">Number of devices discovered via General Inquiry</param>
        /// <param name="sa">Device handle for the remote device</param>
        /// <param name="status">returns boolean value, based on the status as success or failure</param>
        protected void OnGeneralInquiryComplete(int numDevices, ref Array sa, byte status)
        {
            // Copies the COM array into an int[] so listeners get a typed array; a null array
            // becomes an empty one, so subscribers never receive null. The event is raised only
            // when someone has subscribed.
            int[] arr = null;
            if (sa != null)
            {
                arr = new int[sa.Length];
                if (sa.Length > 0)
                {
                    sa.CopyTo(arr, 0);
                }
            }
            else
            {
                arr = new int[0];
            }

            if (GeneralInquiryComplete != null)
                GeneralInquiryComplete(numDevices, arr, status);
        }

        public event NameDiscoveryCompleteStringHandler NameDiscoveryCompleteString;

        /// <summary>
        /// Get the Real Name and Device Handle of the remote device and invoke event passing parameters
        /// </summary>
        /// <param name="devName">Real name of the remote device identified by the name discovery command.</param>
        /// <param name="handle">Device handle for the remote device.</param>
        /// <param name="status">Returns Bluetooth device status.</param>
        protected void OnNameDiscoveryCompleteString(String devName, int handle, int status)
        {
            // Forwards the library's result unchanged, and only when a listener is attached.
            if (NameDiscoveryCompleteString != null)
                NameDiscoveryCompleteString(devName, handle, status);
        }

        public event InquiryCancelledHandler InquiryCancelled;

        /// <summary>
        /// Sets the status of cancelling general inquiry
        /// </summary>
        /// <param name="lStatus"></param>
        protected void OnInquiryCancelled(int lStatus)
        {
            // Forwards the cancel status unchanged, and only when a listener is attached.
            if (InquiryCancelled != null)
                InquiryCancelled(lStatus);
        }

        /// <summary>
        /// Any status other than BT_STATUS_PENDING (19) ends the transfer: listeners are told it
        /// was cancelled and complete for _currentFile, then the partly written file is removed
        /// from privateFolder.
        /// </summary>
        public void OnDisconnect(int hDevice, int lStatus)
        {
            if (lStatus != BT_STATUS_PENDING)
            {
                _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "BluetoothCaptureDevice::OnDisconnect called");

                // raise error so screen change happens on failure
                if (WirelessObjectError != null)
                {
                    try
                    {
                        // Both raises share one try, so if the error listener throws, or no
                        // completion listener is attached, the completion raise is skipped and
                        // only logged.
                        WirelessObjectError(WirelessDeviceType.BlueTooth, ErrorType.TransferCancelledByConnection, "");
                        WirelessObjectReceiveComplete(WirelessDeviceType.BlueTooth, _currentFile);
                    }
                    catch (Exception ex)
                    {
                        _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::OnDisconnect - WirelessObjectError, or WirelessObjectReceiveComplete call to client threw an exception: {0}", ex.Message);
                    }
                }

                // get rid of incomplete file that may be sitting in private folder
                try
                {
                    // WithoutFolder keeps the delete inside privateFolder whatever path the sender
                    // supplied; any failure is ignored.
                    if (_currentFile != null && File.Exists(privateFolder + "\\" + WithoutFolder(_currentFile)))
                    {
                        File.Delete(privateFolder + "\\" + WithoutFolder(_currentFile));
                    }
                }
                catch (System.Exception) { } // we tried
            }
        }

        // This one is from SS1
        public void ObjectReceiveRequest(string ObjectName)
        {
            // Re-arms ObjectTransferComplete for this transfer. Three outcomes follow: no request
            // listener means reject; an accepted extension means remember the name, accept and
            // notify; otherwise reject, raise request, InvalidPicture error and completion in that
            // order so listeners see a whole cycle, and delete any copy already stored.
            _pushTransferComplete = false; //cleanup

            if (WirelessObjectReceiveRequest == null)
            {
                try
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectReceiveRequest - WirelessObjectReceiveRequest is null.");

                    // Rejected without notifying anyone, since there is no request listener.
                    GetObject(0); //reject transfer
                }
                catch (Exception ex)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectReceiveRequest - GetObject(0) call to SS1 threw an exception: {0}", ex.Message);
                }
            }
            else
            if (IsValidFileType(ObjectName))
            {
                // Stored only for accepted files, so a rejected request leaves the previous name
                // in place.
                _currentFile = ObjectName;
                _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectReceiveRequest - IsValidFileType returned True, ObjectName is {0}", ObjectName);

                try
                {
                    // Acceptance reaches the library before listeners hear of the request; if the
                    // acceptance throws, the listener is not notified.
                    GetObject(1); //accept transfer 

                    WirelessObjectReceiveRequest(WirelessDeviceType.BlueTooth, ObjectName); //informs the device manager service about an incoming file request
                }
                catch (Exception ex)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectReceiveRequest - GetObject(1), or WirelessObjectReceiveRequest call to client threw an exception: {0}", ex.Message);
                }
            }
            else
            {
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectReceiveRequest - IsValidFileType returned False, ObjectName is {0}", ObjectName == null ? string.Empty : ObjectName);
                try
                {
                    GetObject(0); //reject transfer

                    WirelessObjectReceiveRequest(WirelessDeviceType.BlueTooth, ObjectName); //informs the device manager service about an incoming file request

                    // An error or completion listener that is missing makes its raise throw, which
                    // ends the sequence in the catch; the file deletion below still runs.
                    WirelessObjectError(WirelessDeviceType.BlueTooth, ErrorType.InvalidPicture, ObjectName);

                    WirelessObjectReceiveComplete(WirelessDeviceType.BlueTooth, ObjectName);
                }
                catch (Exception ex)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectReceiveRequest - WirelessObjectReceiveRequest,WirelessObjectError,WirelessObjectReceiveComplete or GetObject(0) call to client threw an exception: {0}", ex.Message);
                }
                // SS1 will have already stored the erroneous file.  Delete it - get it out of here.
                string badFile = privateFolder + "\\" + WithoutFolder(ObjectName);
                // The path is built from the bare name, e.g. "sub/pic.bmp" becomes "pic.bmp" under
                // privateFolder.
                try
                {
                    if (File.Exists(badFile))
                        File.Delete(badFile);
                }
                catch (Exception ex)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectReceiveRequest - exception deleting {0}: {1}", badFile, ex.Message);
                }
            }
        }

        // This one is from SS1
        public void ObjectTransferProgressUpdate(string ObjectName, int BytesComplete, int ObjectLen)
        {
            // Progress also re-arms the completion guard, and records the total length for the
            // nameless-completion path.
            _pushTransferComplete = false; //cleanup

            _currentFileSize = ObjectLen;

            if (WirelessObjectReceiveProgressUpdate != null)
            {
                try
                {
                    // The library's counts are passed on unchanged, e.g. 51200 of 204800 bytes.
                    WirelessObjectReceiveProgressUpdate(WirelessDeviceType.BlueTooth, ObjectName, BytesComplete, ObjectLen);
                }
                catch (Exception ex)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferProgressUpdate - WirelessObjectReceiveProgressUpdate call to client threw an exception: {0}", ex.Message);
                }
            }
            else
            {
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferProgressUpdate - WirelessObjectReceiveProgressUpdate is null.");
            }
        }

        // This one is from SS1
        public void ObjectTransferComplete(string ObjectName)
        {
            // Handles a completion once: the guard blocks repeats until the next request or
            // progress callback, and without a completion listener only a log line results. A
            // valid name moves the file and raises completion; a missing name reports the current
            // file as cancelled; a named file with a rejected extension is only deleted.
            if (WirelessObjectReceiveComplete != null && !_pushTransferComplete)
            {
                bool nArgsOK = true;

                if (String.IsNullOrEmpty(ObjectName)) //the BM does not pass an ObjectName on an error, so use _currentFile
                    nArgsOK = false;

                // The extension check runs only for a non-empty name.
                if (nArgsOK && IsValidFileType(ObjectName))
                {
                    if (moveFiles)
                    {
                        string from = privateFolder + "\\" + WithoutFolder(ObjectName);
                        string to = publicFolder + "\\" + WithoutFolder(ObjectName);
                        _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferComplete - moving {0} to {1}", from, to);

                        if (File.Exists(from))
                        {
                            try
                            {
                                // File.Move throws when the target exists, so an earlier file of
                                // the same name in publicFolder is deleted first; a failed delete
                                // is ignored and the move then fails and is logged. Example:
                                // "IMG_1.jpg" moves from "E:\scratch_SS1\IMG_1.jpg" to
                                // "E:\Photos\IMG_1.jpg".
                                if (File.Exists(to))
                                {
                                    try
                                    {
                                        File.Delete(to);
                                    }
                                    catch { }
                                }
                                File.Move(from, to);
                            }
                            catch (Exception ex)
                            {
                                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferComplete - move of {0} to {1} threw: {2}", from, to, ex.Message);
                            }
                        }
                        else
                        {
                            _eventLogger.LogEvent(EventSeverity.Warning, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferComplete - {0} does not exist", from);
                        }
                    }
                    else
                    {
                        // With moving off, privateFolder equals publicFolder, so the file is
                        // already in place.
                        _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferComplete - have {0}", privateFolder + "\\" + ObjectName);
                    }
                    // The guard and counter are updated and completion is raised even when the
                    // move failed or the source file was missing.
                    _pushTransferComplete = true;
                    m_sessionPictureCounter += 1;


                    try
                    {
                        WirelessObjectReceiveComplete(WirelessDeviceType.BlueTooth, ObjectName);
                    }
                    catch (Exception ex)
                    {
                        _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferComplete - WirelessObjectReceiveComplete call to client threw an exception: {0}", ex.Message);
                    }
                }
                else
                {
                    _eventLogger.LogEvent(EventSeverity.Warning, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferComplete - invalid file type for {0}, _currentFile is {1}", ObjectName == null ? string.Empty : ObjectName, _currentFile);
                    // Nameless completion: the last accepted name stands in, or empty if there was
                    // none; progress is reported at full size, e.g. 204800 of 204800 bytes, then a
                    // TransferCancelledByConnection error and completion. The counter still rises,
                    // so this is counted like a received file.
                    if (!nArgsOK) //the BM does not pass an ObjectName on an error, so use _currentFile - ugh
                    {
                        ObjectName = _currentFile == null ? string.Empty : _currentFile;
                        _pushTransferComplete = true;
                        m_sessionPictureCounter += 1;

                        try
                        {
                            WirelessObjectReceiveProgressUpdate(WirelessDeviceType.BlueTooth, ObjectName, _currentFileSize, _currentFileSize); // fake this since SSBT DLL does not update this file

                            WirelessObjectError(WirelessDeviceType.BlueTooth, ErrorType.TransferCancelledByConnection, "");

                            WirelessObjectReceiveComplete(WirelessDeviceType.BlueTooth, ObjectName);
                        }
                        catch (Exception ex)
                        {
                            _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferComplete - WirelessObjectReceiveProgressUpdate/WirelessObjectError/WirelessObjectReceiveComplete call to client threw an exception: {0}", ex.Message);
                        }
                    }

                    // For a named file with a rejected extension only this delete runs: no
                    // listener call, no counter change, and the guard stays false.
                    string badFile = privateFolder + "\\" + WithoutFolder(ObjectName);
                    try
                    {
                        if (File.Exists(badFile))
                            File.Delete(badFile);
                    }
                    catch (Exception ex)
                    {
                        _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferComplete - exception deleting {0}: {1}", badFile, ex.Message);
                    }
                }
            }
            else
            {
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferComplete - WirelessObjectReceiveComplete is null, or _pushTransferComplete is true.");
            }
        }

        // this one is from the SS2 
        public void FileTransferRequest(String fileName, int txType)
        {
            // SS2 counterpart of ObjectReceiveRequest with the same three outcomes, answered
            // through ApproveTransfer instead of GetObject; it re-arms the separate
            // _fileTransferComplete guard, so the two families' completions do not block each
            // other.
            _fileTransferComplete = false; //cleanup

            if (WirelessObjectReceiveRequest == null)
            {
                try
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferRequest - WirelessObjectReceiveRequest is null.");

                    ApproveTransfer(0); //reject transfer
                }
                catch (Exception ex)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferRequest - ApproveTransfer(0) call to SS1 threw an exception: {0}", ex.Message);
                }
            }
            else
            if (IsValidFileType(fileName))
            {
                _currentFile = fileName;
                _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferRequest - IsValidFileType returned True, fileName is {0}.", fileName);

                try
                {
                    // Acceptance reaches the library before the listener; a throw here skips the
                    // notification.
                    ApproveTransfer(1); //accept transfer 

                    WirelessObjectReceiveRequest(WirelessDeviceType.BlueTooth, fileName); //informs the device manager service about an incoming file request
                }
                catch (Exception ex)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferRequest - ApproveTransfer(1), or WirelessObjectReceiveRequest call to client threw an exception: {0}", ex.Message);
                }
            }
            else
            {
                _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferRequest - IsValidFileType returned False, fileName is {0}", fileName == null ? string.Empty : fileName);

                try
                {
                    // The rejection is sent before listeners are told, and the same request,
                    // error, completion order as the SS1 path follows.
                    ApproveTransfer(0); //reject transfer

                    WirelessObjectReceiveRequest(WirelessDeviceType.BlueTooth, fileName); //informs the device manager service about an incoming file request

                    WirelessObjectError(WirelessDeviceType.BlueTooth, ErrorType.InvalidPicture, fileName);

                    WirelessObjectReceiveComplete(WirelessDeviceType.BlueTooth, fileName);
                }
                catch (Exception ex)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferRequest - ApproveTransfer(0),WirelessObjectReceiveRequest,WirelessObjectError, or WirelessObjectReceiveComplete call to client threw an exception: {0}", ex.Message);
                }
                // SS2 will have already stored the erroneous file.  Delete it - get it out of here.
                string badFile = privateFolder + "\\" + WithoutFolder(fileName);
                // Deletes the stored copy using only the bare file name, whether or not the
                // listener calls above threw.
                try
                {
                    if (File.Exists(badFile))
                        File.Delete(badFile);
                }
                catch (Exception ex)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferRequest - exception deleting {0}: {1}", badFile, ex.Message);
                }
            }
        }

        // This one is from SS2
        public void FileTransferProgressUpdate(string fileName, int txType, int bytesComplete, int objectLen)
        {
            // Same bookkeeping as ObjectTransferProgressUpdate but re-arms the SS2 guard; both
            // families share _currentFileSize.
            _fileTransferComplete = false; //cleanup

            _currentFileSize = objectLen;

            if (WirelessObjectReceiveProgressUpdate != null)
            {
                try
                {
                    WirelessObjectReceiveProgressUpdate(WirelessDeviceType.BlueTooth, fileName, bytesComplete, objectLen);
                }
                catch (Exception ex)
                {
                    _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferProgressUpdate - WirelessObjectReceiveProgressUpdate call to client threw an exception: {0}", ex.Message);
                }
            }
            else
            {
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferProgressUpdate - WirelessObjectReceiveProgressUpdate is null.");
            }
        }

        // this one is from SS2
        public void FileTransferComplete(String fileName, int txType)
        {
            // Mirrors ObjectTransferComplete step for step, guarded by _fileTransferComplete; the
            // two families share _currentFile, m_sessionPictureCounter and the folders.
            if (WirelessObjectReceiveComplete != null && !_fileTransferComplete)
            {
                bool nArgsOK = true;

                if (String.IsNullOrEmpty(fileName)) //the SSBT DLL does not pass a filename on an error, so use _currentFile
                    nArgsOK = false;

                if (nArgsOK && IsValidFileType(fileName))
                {
                    // SSBT DLL stores all files in the private scratch_SS1 folder;
                    // move each file from there to the real hot folder location called publicFolder
                    if (moveFiles)
                    {
                        string from = privateFolder + "\\" + WithoutFolder(fileName);
                        string to = publicFolder + "\\" + WithoutFolder(fileName);
                        _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferComplete - moving {0} to {1}", from, to);

                        if (File.Exists(from))
                        {
                            try
                            {
                                if (File.Exists(to))
                                {
                                    try
                                    {
                                        File.Delete(to);
                                    }
                                    catch { }
                                }
                                // Same move rules as the SS1 path: an existing target is deleted
                                // first, and any failure is only logged.
                                File.Move(from, to);
                            }
                            catch (Exception ex)
                            {
                                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferComplete - move of {0} to {1} threw: {2}", from, to, ex.Message);
                            }
                        }
                        else
                        {
                            _eventLogger.LogEvent(EventSeverity.Warning, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferComplete - {0} does not exist", from);
                        }
                    }
                    else
                    {
                        _eventLogger.LogEvent(EventSeverity.Debug, EventCategory.DeviceStatus, "BluetoothCaptureDevice::ObjectTransferComplete - have {0}", privateFolder + "\\" + fileName);
                    }
                    // Set even when the move failed, so a repeated completion for this transfer is
                    // ignored.
                    _fileTransferComplete = true;
                    m_sessionPictureCounter += 1;

                    try
                    {
                        WirelessObjectReceiveComplete(WirelessDeviceType.BlueTooth, fileName);
                    }
                    catch (Exception ex)
                    {
                        _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferComplete - WirelessObjectReceiveComplete call to client threw an exception: {0}", ex.Message);
                    }
                }
                else
                {
                    _eventLogger.LogEvent(EventSeverity.Warning, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferComplete - invalid file type for {0}, _currentFile is {1}", fileName == null ? string.Empty : fileName, _currentFile);
                    if (!nArgsOK) //the SSBT DLL does not pass a filename on an error, so use _currentFile - ugh
                    {
                        // The last accepted name of either family stands in, because _currentFile
                        // is shared.
                        fileName = _currentFile == null ? string.Empty : _currentFile;
                        _fileTransferComplete = true;
                        m_sessionPictureCounter += 1;

                        try
                        {
                            WirelessObjectReceiveProgressUpdate(WirelessDeviceType.BlueTooth, fileName, _currentFileSize, _currentFileSize); // fake this since SSBT DLL does not update this file

                            WirelessObjectError(WirelessDeviceType.BlueTooth, ErrorType.TransferCancelledByConnection, "");

                            WirelessObjectReceiveComplete(WirelessDeviceType.BlueTooth, fileName);
                        }
                        catch (Exception ex)
                        {
                            _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferComplete - WirelessObjectReceiveProgressUpdate/WirelessObjectError/WirelessObjectReceiveComplete call to client threw an exception: {0}", ex.Message);
                        }
                    }

                    string badFile = privateFolder + "\\" + WithoutFolder(fileName);
                    try
                    {
                        if (File.Exists(badFile))
                            File.Delete(badFile);
                    }
                    catch (Exception ex)
                    {
                        _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferComplete - exception deleting {0}: {1}", badFile, ex.Message);
                    }
                }
            }
            else
            {
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, "BluetoothCaptureDevice::FileTransferComplete - WirelessObjectReceiveComplete is null, or _fileTransferComplete is true.");
            }
        }

        /// <summary>
        /// Configuration is reloaded before each start, so the monitor gets the current broadcast
        /// name; files are received into privateFolder, which equals publicFolder when moving is
        /// off.
        /// </summary>
        public void StartServer()
        {
            GetDeviceDrives();
            StartWirelessMonitor(m_KioskFriendlyName, privateFolder);
        }

        public void StopServer()
        {
            try
            {
                // The monitor is stopped before privateFolder is emptied; a throw here skips the
                // emptying and is logged by the outer catch.
                StopWirelessMonitor();

                // With moving off, privateFolder is the public folder, so skipping the delete
                // keeps delivered files.
                if (moveFiles)
                {
                    // Only top-level files are listed; each failed delete is logged and the rest
                    // continue, while a missing folder makes GetFiles throw into the outer catch.
                    string[] files = Directory.GetFiles(privateFolder);
                    foreach (string file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            _eventLogger.LogEvent(EventSeverity.Warning, EventCategory.DeviceStatus, "BluetoothCaptureDevice::StopServer - exception deleting {0}: {1}", file, ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string strText = "Error stopping bluetooth server: " + ex.ToString();
                _eventLogger.LogEvent(EventSeverity.Error, EventCategory.DeviceStatus, strText);
            }
        }

        /// <summary>
        /// Delegates to checkMediaForSources with no checks of its own.
        /// </summary>
        public void CheckForImages()
        {
            checkMediaForSources();
        }

        /***
         *	Function determines whether  
         *	wireless media is available	
         * 
         ***/
        public bool CheckForWirelessInputMedia()
        {
            // True only when m_HotFolder exists and FilesExistInPath reports a match for "*.*"; an
            // unset, empty folder gives false.
            bool btMediaExists = false;

            if (Directory.Exists(m_HotFolder))
                if (FilesExistInPath(m_HotFolder, "*.*"))
                    btMediaExists = true;

            return btMediaExists;
        }

        /// <summary>
        /// Empties the top level of publicFolder and is called by ResetDevice. Does nothing before
        /// configuration has loaded. A failure on one file is logged with the folder path and the
        /// rest continue; a failure listing the folder is dropped without a log.
        /// </summary>
        public void CleanUpDirectory()
        {
            if (!_configLoaded)
                return;

            string strPath = publicFolder;

            try
            {
                string[] files = Directory.GetFiles(strPath);

                foreach (string file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        _eventLogger.LogEvent(EventSeverity.Warning, EventCategory.DeviceStatus, "BluetoothCaptureDevice::CleanUpDirectory - Error deleting {0}: {1}", strPath, ex.Message);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The name a remote device gave, without any folder part, so the path built from it stays
        /// in its folder.
        /// </summary>
        private static string WithoutFolder(string name)
        {
            // Example: "DCIM\sub/pic.jpg" and "C:pic.jpg" both give "pic.jpg"; with no separator
            // LastIndexOfAny returns -1, so Substring(0) returns the name unchanged, and a name
            // ending in a separator gives "".
            return name == null ? null : name.Substring(name.LastIndexOfAny(new char[] { '\\', '/', ':' }) + 1);
        }

        /// <summary>
        /// Accepts a name that ends, ignoring case, with any filter minus its first character; e.g.
        /// filter "*.jpg" yields ".JPG" and "beach.Jpg" matches. The name must be strictly longer
        /// than the extension, so ".jpg" alone fails; null or empty names and an empty filter list
        /// give false.
        /// </summary>
        private bool IsValidFileType(string filename)
        {
            if (String.IsNullOrEmpty(filename))
                return false;

            bool isValid = false;

            foreach (string filter in _fileFilters)
            {
                try
                {
                    // An empty filter throws here; the error is logged and the next filter is
                    // tried.
                    string strValidExtension = filter.Substring(1).ToUpper();

                    if (filename.Length > strValidExtension.Length)
                    {
                        _eventLogger.LogEvent(EventSeverity.Verbose, EventCategory.DeviceStatus, "IsValidFileType - String 1: " + filename.Substring(filename.Length - strValidExtension.Length).ToUpper() + " String 2: " + strValidExtension);
                        if (filename.Substring(filename.Length - strValidExtension.Length).ToUpper() == strValidExtension)
                        {
                            isValid = true;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    string _logString = string.Format("IsValidFileType - Error checking for valid filename type\nfilename={0}\nerror={1}", filename, ex.ToString());
                    _eventLogger.LogEvent(EventSeverity.Warning, EventCategory.DeviceStatus, _logString);
                }
            }

            return isValid;
        }

        /// <summary>
        /// Adds one entry describing the adapter: the configured model for the first of its
        /// hardware IDs found in the map, or else "HW ID: " plus the first ID reported; nothing is
        /// added when neither exists. Lookups are case-sensitive because the dictionary uses the
        /// default comparer.
        /// </summary>
        private void GetAdapterDataFromHardwareID()
        {
            try
            {
                // An unreadable map comes back empty, which leaves only the "HW ID: " fallback.
                Dictionary<string, string> map = GetHardwareIDMap();
                string dataVal = null;
                string[] hardwareIds = null;
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select HardwareID from Win32_PNPEntity where Service='SS1BTUSB'");
                foreach (ManagementObject moDevice in searcher.Get())
                {
                    PropertyDataCollection pdcProperties = moDevice.Properties;
                    foreach (PropertyData p in pdcProperties)
                    {
                        // HardwareID is read as a string array; the cast assumes that shape, and
                        // any failure ends the whole lookup in the catch.
                        hardwareIds = (string[])p.Value;

                        foreach (string hardwareId in hardwareIds)
                        {
                            if (map.ContainsKey(hardwareId))
                            {
                                dataVal = map[hardwareId];
                                break;
                            }
                        }
                        // Once a mapped model is found the property loop stops; the device loop
                        // continues, but dataVal keeps its value unless a later device matches
                        // too.
                        if (!String.IsNullOrEmpty(dataVal))
                            break;
                    }
                }

                string adapterInfo = null;
                if (String.IsNullOrEmpty(dataVal))
                {
                    // The fallback uses the first ID of the last array read.
                    if ((hardwareIds != null) && (hardwareIds.Length > 0))
                        adapterInfo = "HW ID: " + hardwareIds[0];
                }
                else
                {
                    adapterInfo = dataVal;
                }

                if (!String.IsNullOrEmpty(adapterInfo))
                    _deviceInfo.Add(adapterInfo);
            }
            catch (Exception ex)
            {
                _eventLogger.LogErr("GetAdapterDataFromHardwareID: exception during processing. Exception = {0}", ex);
            }
        }

        /// <summary>
        /// Builds the map from subkeys of PrivateConfigurationKey\HardwareIDToAdapterMap, each
        /// holding a HardwareID and an AdapterModel value. An exception while reading, such as Add
        /// throwing on a duplicate or null HardwareID, stops loading and returns the entries
        /// gathered so far.
        /// </summary>
        private Dictionary<string, string> GetHardwareIDMap()
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            try
            {
                string mapKey = PrivateConfigurationKey + "\\HardwareIDToAdapterMap";
                string[] subKeys = Cfg.GetSubKeyNames(mapKey);
                foreach (string subkey in subKeys)
                {
                    string subkeyName = mapKey + "\\" + subkey;
                    string hardwareID = Cfg.GetString(subkeyName, "HardwareID");
                    string adapterModel = Cfg.GetString(subkeyName, "AdapterModel");
                    _eventLogger.LogInfo("GetHardwareIDMap: adding key = {0} and value = {1} to the hardware ID map", hardwareID, adapterModel);
                    // Keys are compared exactly as stored, so a configured ID must match the WMI
                    // string character for character, including case.
                    map.Add(hardwareID, adapterModel);
                }
            }
            catch (Exception ex)
            {
                _eventLogger.LogErr("GetHardwareIDMap: exception during processing. Exception = {0}", ex);
            }
            return map;
        }

    } // end class BluetoothCaptureDevice
} // end namespace
