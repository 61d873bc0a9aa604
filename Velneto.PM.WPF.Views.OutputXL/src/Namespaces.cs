// The screen imports these namespaces of the kiosk application; the types it takes from them are
// all in other namespaces, so they are declared here, empty.
namespace Velneto.PM.Common.Session
{
}

namespace Velneto.RetailPlatform.DestinationSupport
{
}
