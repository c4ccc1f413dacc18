/*
 * Immutable record of a business redeeming a promo code, with an optional subscription.
 */
namespace Plumber.Domain.Billing;

public sealed record PromoRedemption(
    Guid Id,
    Guid PromoCodeId,
    Guid BusinessId,
    Guid? SubscriptionId,
    DateTimeOffset RedeemedAtUtc);
