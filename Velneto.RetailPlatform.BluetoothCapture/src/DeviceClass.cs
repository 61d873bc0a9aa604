namespace Velneto.RetailPlatform.BluetoothCapture
{
    /// <summary>
    /// The class of a device that an inquiry found; GetBTDeviceInfo hands one back.
    /// </summary>
    public class DeviceClass
    {
    }
}
