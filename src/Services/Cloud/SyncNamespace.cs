// CloudSyncState and LocalFirmDataResetService import IxveRo.Services.Sync; the namespace holds no
// types, so it is only declared here for those using directives to resolve.
namespace IxveRo.Services.Sync
{
}
