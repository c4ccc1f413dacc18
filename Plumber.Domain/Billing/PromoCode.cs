/*
 * Immutable promo code record holding its discount or access grant, redemption limits and expiry,
 * plus a check on whether it is still redeemable.
 */
namespace Plumber.Domain.Billing;

public sealed record PromoCode(
    Guid Id,
    string Code,
    string Name,
    PromoCodeKind Kind,
    bool IsLifetimeAccess,
    Guid? GrantedPlanId,
    SubscriptionPlanTier? GrantedPlanTier,
    decimal PercentOff,
    Money AmountOff,
    int ExtraTrialDays,
    int FreeAccessDays,
    DateTimeOffset? GrantedAccessEndsAtUtc,
    int MaxRedemptions,
    int RedeemedCount,
    DateTimeOffset? ExpiresAtUtc,
    bool IsActive,
    DateTimeOffset CreatedAtUtc)
{
    /// <summary>
    /// MaxRedemptions of zero or less means no limit, and a null expiry never lapses; at exactly
    /// ExpiresAtUtc the code is already expired.
    /// </summary>
    public bool CanRedeem(DateTimeOffset nowUtc) =>
        IsActive &&
        (ExpiresAtUtc is null || ExpiresAtUtc > nowUtc) &&
        (MaxRedemptions <= 0 || RedeemedCount < MaxRedemptions);
}
