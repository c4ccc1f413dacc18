/*
 * Sync event states; Pending is zero, so a default value reads as Pending.
 */
namespace Plumber.Domain;

public enum SyncEventStatus
{
    Pending,
    Synced,
    Failed
}
