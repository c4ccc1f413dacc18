/*
 * Builds audit events that form a hash chain. Create assigns the id, serializes the payload to
 * JSON, and hashes every field together with the previous link's hash, so altering any stored
 * event breaks every later link.
 */
using System.Text.Json;

namespace Plumber.Domain.Security;

/// <summary>
/// One link of the audit chain: Hash covers this event and the previous event's hash.
/// </summary>
public sealed record AuditEvent(
    Guid Id,
    Guid StoreId,
    Guid? UserId,
    Guid? SessionId,
    AuditAction Action,
    string EntityType,
    Guid? EntityId,
    DateTimeOffset OccurredAtUtc,
    string PayloadJson,
    string? PreviousHash,
    string Hash)
{
    public static AuditEvent Create(
        Guid storeId,
        Guid? userId,
        Guid? sessionId,
        AuditAction action,
        string entityType,
        Guid? entityId,
        DateTimeOffset occurredAtUtc,
        object payload,
        string? previousHash)
    {
        // The id is made first so that the hash covers it.
        var id = Guid.NewGuid();
        var payloadJson = JsonSerializer.Serialize(payload);
        // The action enters as its name rather than its number, and previousHash may be null for
        // the first link.
        var hash = StableHash.Sha256(
            new { id, storeId, userId, sessionId, action = action.ToString(), entityType, entityId, occurredAtUtc, payloadJson },
            previousHash);
        return new AuditEvent(id, storeId, userId, sessionId, action, entityType, entityId, occurredAtUtc, payloadJson, previousHash, hash);
    }
}
