namespace Plumber.Domain.Billing;

/// <summary>
/// Tenant-scoped subscription snapshot.
/// </summary>
public sealed record BusinessSubscription(
    Guid Id,
    Guid BusinessId,
    Guid PlanId,
    SubscriptionStatus Status,
    DateTimeOffset TrialEndsAtUtc,
    DateTimeOffset CurrentPeriodEndsAtUtc,
    string? StripeCustomerId,
    string? StripeSubscriptionId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    int StoreSlots = 1,
    int ComplimentarySlots = 0);
