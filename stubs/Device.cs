// Stand-in for Velneto.RetailPlatform.Device, the kiosk device manager's device contracts: the
// events a wireless capture device raises and the codes they carry.
namespace Velneto.RetailPlatform.Device
{
    public enum WirelessDeviceType
    {
        BlueTooth
    }

    /// <summary>
    /// Why a wireless transfer failed.
    /// </summary>
    public enum ErrorType
    {
        InvalidPicture,
        TransferCancelledByConnection
    }

    /// <summary>
    /// The state a device reports to the device manager.
    /// </summary>
    public enum DeviceStatusCode
    {
        NoError,
        NotFound
    }

    public delegate void WirelessObjectReceiveRequestHandler(WirelessDeviceType deviceType, string objectName);
    public delegate void WirelessObjectReceiveProgressUpdateHandler(WirelessDeviceType deviceType, string objectName, int bytesComplete, int objectLength);
    public delegate void WirelessObjectReceiveCompleteHandler(WirelessDeviceType deviceType, string objectName);
    public delegate void WirelessObjectErrorHandler(WirelessDeviceType deviceType, ErrorType error, string objectName);

    /// <summary>
    /// The events the device manager hears from a device that receives files over the air.
    /// </summary>
    public interface IWirelessEvents
    {
        event WirelessObjectReceiveRequestHandler WirelessObjectReceiveRequest;
        event WirelessObjectReceiveProgressUpdateHandler WirelessObjectReceiveProgressUpdate;
        event WirelessObjectReceiveCompleteHandler WirelessObjectReceiveComplete;
        event WirelessObjectErrorHandler WirelessObjectError;
    }
}
