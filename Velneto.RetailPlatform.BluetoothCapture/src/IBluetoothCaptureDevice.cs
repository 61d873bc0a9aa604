using System.Management;
namespace Velneto.RetailPlatform.BluetoothCapture
{
    /// <summary>
    /// Interface used for control of a bluetooth Capture device.
    /// </summary>
    public interface IBluetoothCaptureDevice
    {
        /// <summary>
        /// Sets the name that will be associated with this host, and thus be displayed by mobile phones in the
        /// vicinity looking for devices offering file-transfer services.
        /// </summary>
        /// <param name="name">Desired name for the host.</param>
        void SetKioskBluetoothName(string name);

        /// <summary>
        /// Sets the folder (on the host) that contains images that will appear in the minicap directory tree
        /// </summary>
        /// <param name="path">Folder path on the host.</param>
        void SetKioskBluetoothImageFolder(string path);

        /// <summary>
        /// Perform a general inquiry operation to detect any nearby device that is open for discovery.
        /// </summary>
        /// <returns>True if even one device was discovered.</returns>
        bool PerformGeneralInquiry();

        /// <summary>
        /// Prematurely cancels the in-flight general inquiry operation.
        /// </summary>
        void CancelInquiry();

        /// <summary>
        /// Sets the Bluetooth radio to the 'security type' that will be used for connection purposes.
        /// </summary>
        /// <returns>security mode being used.</returns>
        int SetSecurityMode();

        /// <summary>
        /// Returns detailed information about devices that have been detected by the inquiry operation. This information
        /// passback is done via Out parameters, so this function can be called in a loop until the function returns false before
        /// looping will be terminated. This allows for this info to be retrieved without the use of a callback, which would be
        /// the standard approach in COM.
        /// </summary>
        /// <param name="index">Array Index, containing a list of device info, executed after a call to PerformGeneralInquiry.</param>
        /// <param name="classOfDevice">ClassOfDevice.</param>
        /// <param name="deviceHandle">Physical Handle.</param>
        /// <returns>true if this operation was successful. False if you were to go one beyond the last valid index and would throw and
        /// out of range exception.</returns>
        bool GetBTDeviceInfo(int index, out DeviceClass classOfDevice, out int deviceHandle);

        /// <summary>
        /// Once a bluetooth device has been connected to, this function needs to be called to retrieve the device's
        /// name.
        /// </summary>
        bool NameDiscovery();

        /// <summary>
        /// Starts the server in listen mode so that bluetooth-connected devices can connect and initiate file-transfer operations.
        /// </summary>
        void StartServer();

        /// <summary>
        /// Stops the server for file-transfer connections.
        /// </summary>
        void StopServer();

        /// <summary>
        /// Performs an inspection of the root directory for incoming images.
        /// </summary>
        void CheckForImages();

        /// <summary>
        /// check if a BT media input event is detected.
        /// </summary>
        bool CheckForWirelessInputMedia();
    }
}
