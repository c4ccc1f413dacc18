/*
 * Immutable record of a named store under one business, with an active flag.
 */
namespace Plumber.Domain.Billing;

public sealed record StoreAccount(
    Guid Id,
    Guid BusinessId,
    string Name,
    bool IsActive,
    DateTimeOffset CreatedAtUtc);
