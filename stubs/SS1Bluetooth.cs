// Stand-in for SS1BLUETOOTHCOMMONAPILib, the Bluetooth stack's COM library, a device: a dongle
// that initializes and takes security mode 3, with no phone in range.
using System;

namespace SS1BLUETOOTHCOMMONAPILib
{
    /// <summary>
    /// What an inquiry learned of one device.
    /// </summary>
    public struct BTDeviceInfo
    {
        public int lDeviceHandle;
    }

    public class SS1BluetoothCOMAPIClass
    {
        private int _nextShareHandle = 1;

        /// <summary>
        /// The name the dongle broadcasts.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Returns 0 (BT_STATUS_SUCCESS): the dongle is there.
        /// </summary>
        public int Initialize()
        {
            return 0;
        }

        /// <summary>
        /// Returns 0: security mode 3 is taken.
        /// </summary>
        public int SecurityMode3(int authentication, int encryption)
        {
            return 0;
        }

        public void ShareFolder(string path, string shareName, int properties, out int shareHandle)
        {
            shareHandle = _nextShareHandle++;
        }

        public void RemoveShare(int shareHandle)
        {
        }

        /// <summary>
        /// Returns 0: the inquiry finds no phone in range.
        /// </summary>
        public int GeneralInquiry()
        {
            return 0;
        }

        public void CancelInquiry()
        {
        }

        /// <summary>
        /// No device was found, so every index is out of range.
        /// </summary>
        public void GetDeviceInfo(int index, out BTDeviceInfo deviceInfo)
        {
            throw new ArgumentOutOfRangeException("index", index, "No device has been discovered");
        }

        /// <summary>
        /// Returns 0: there is no device to name.
        /// </summary>
        public int NameDiscovery(object device)
        {
            return 0;
        }

        public void GetObject(int accept)
        {
        }

        public void ApproveTransfer(int accept)
        {
        }
    }
}
