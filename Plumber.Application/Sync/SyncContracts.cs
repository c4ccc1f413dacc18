/*
 * Carries domain sync outbox events across the API as string-typed records, and defines the push
 * request plus a response with per-event outcomes and tallies.
 */
using Plumber.Domain.Sync;

namespace Plumber.Application.Sync;

/// <summary>The domain SyncOutboxEvent as it crosses the API, and the push types.</summary>
public sealed record SyncEventDto(
    Guid Id,
    Guid StoreId,
    Guid SessionId,
    string Type,
    string AggregateType,
    Guid AggregateId,
    string PayloadJson,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc)
{
    /// <summary>
    /// The event Type crosses as its ToString name; every other field is copied unchanged.
    /// </summary>
    public static SyncEventDto From(SyncOutboxEvent e) => new(
        e.Id, e.StoreId, e.SessionId, e.Type.ToString(), e.AggregateType, e.AggregateId, e.PayloadJson, e.IdempotencyKey, e.CreatedAtUtc);
}

public sealed record SyncPushRequest(Guid StoreId, IReadOnlyList<SyncEventDto> Events);
/// <summary>
/// Error is nullable, so an outcome may carry no message.
/// </summary>
public sealed record SyncEventResult(Guid EventId, string Outcome, string? Error);
public sealed record SyncPushResponse(
    int Accepted,
    int Duplicates,
    int Rejected,
    IReadOnlyList<SyncEventResult> Results);
