// DeviceGateway.cs imports these namespaces but uses no type from them; they are only declared
// here for those using directives to resolve.
namespace IxveRo.Models.LocalCommerce
{
}

namespace IxveRo.Services.LocalCommerce
{
}
