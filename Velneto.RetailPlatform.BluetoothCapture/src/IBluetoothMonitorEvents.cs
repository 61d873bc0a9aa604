using System;
namespace Velneto.RetailPlatform.BluetoothCapture
{
    /// <summary>
    /// Delegate used for general inquiry callback.
    /// </summary>
    /// <param name="numberOfDevices">Number of devices found.</param>
    /// <param name="devices">Device IDs.</param>
    /// <param name="status">Status.</param>
    public delegate void GeneralInquiryCompleteHandler(int numberOfDevices, int[] devices, byte status);

    /// <summary>
    /// Delegate used for notifying general inquiry has been cancelled.
    /// </summary>
    /// <param name="lStatus">Status code.</param>
    public delegate void InquiryCancelledHandler(int lStatus);

    /// <summary>
    /// Delegate used for asynchronous event notification of the result of a Bluetooth Name discovery operation.
    /// </summary>
    /// <param name="devName">Device Name.</param>
    /// <param name="handle">Handle to device.</param>
    /// <param name="status">Status.</param>
    public delegate void NameDiscoveryCompleteStringHandler(string devName, int handle, int status);

    /// <summary>
    /// Interface to describe the capture device behavior of raising events.
    /// </summary>
    /// <remarks>This could be expanded upon for other types of file capture device.</remarks>
    public interface IBluetoothMonitorEvents
    {
        /// <summary>
        /// Bluetooth general inquire complete event.
        /// </summary>
        event GeneralInquiryCompleteHandler GeneralInquiryComplete;

        /// <summary>
        /// Bluetooth name discovery complete.
        /// </summary>
        event NameDiscoveryCompleteStringHandler NameDiscoveryCompleteString;

        /// <summary>
        /// Bluetooth inquiry cancelled.
        /// </summary>
        event InquiryCancelledHandler InquiryCancelled;
    }
}
