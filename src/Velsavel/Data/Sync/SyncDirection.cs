/*
 * Profile sync direction: None is 0, RemoteToLocal 1, LocalToRemote 2.
 */
namespace Velsavel.Data.Sync
{
    public enum ProfileSyncDirection
    {
        None = 0,
        RemoteToLocal,
        LocalToRemote
    }
}
