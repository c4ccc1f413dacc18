/*
 * Immutable plan record pairing a billing interval and price with an optional Stripe price ID.
 */
namespace Plumber.Domain.Billing;

public sealed record SubscriptionPlan(
    Guid Id,
    string Code,
    string Name,
    BillingInterval Interval,
    Money Price,
    string? StripePriceId,
    bool IsActive);
