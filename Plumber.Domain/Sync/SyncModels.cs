/*
 * Models a local outbox of sync events and per-store pull and push checkpoints, and status changes
 * return new copies through with-expressions instead of mutating.
 */
namespace Plumber.Domain.Sync;

/// <summary>
/// Local outbox event.
/// </summary>
public sealed record SyncOutboxEvent(
    Guid Id,
    Guid StoreId,
    Guid SessionId,
    SyncEventType Type,
    string AggregateType,
    Guid AggregateId,
    string PayloadJson,
    string IdempotencyKey,
    SyncEventStatus Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? SyncedAtUtc,
    string? LastError)
{
    public SyncOutboxEvent MarkSynced(DateTimeOffset nowUtc) => this with { Status = SyncEventStatus.Synced, SyncedAtUtc = nowUtc, LastError = null };
    /// <summary>
    /// SyncedAtUtc is left unchanged, so an event that was synced earlier keeps its old timestamp.
    /// </summary>
    public SyncOutboxEvent MarkFailed(string error) => this with { Status = SyncEventStatus.Failed, LastError = error };
}

public sealed record SyncCheckpoint(Guid StoreId, DateTimeOffset LastPulledAtUtc, DateTimeOffset LastPushedAtUtc);
