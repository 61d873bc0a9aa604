// BluetoothCaptureDevice imports this namespace; it is declared here, in this part alone, because
// a namespace of this name seen by RpCommonCode would hide its LoggingHelper class.
namespace Velneto.RetailPlatform.LoggingHelper
{
}
