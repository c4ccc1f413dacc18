/*
 * Immutable record of a business account, its owner's login details and suspension flag.
 */
namespace Plumber.Domain.Billing;

public sealed record BusinessAccount(
    Guid Id,
    string Name,
    string OwnerName,
    string OwnerEmail,
    string OwnerPasswordHash,
    bool IsSuspended,
    DateTimeOffset CreatedAtUtc);
