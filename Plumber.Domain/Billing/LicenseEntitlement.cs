/*
 * Immutable record holding a store's plan, status, feature list and separate online and offline
 * expiry times.
 */
namespace Plumber.Domain.Billing;

public sealed record LicenseEntitlement(
    Guid BusinessId,
    Guid StoreId,
    Guid? SubscriptionId,
    string PlanCode,
    SubscriptionStatus Status,
    DateTimeOffset ValidUntilUtc,
    DateTimeOffset OfflineValidUntilUtc,
    string? DeviceId,
    IReadOnlyList<string> Features);
