/*
 * Six subscription states; Trialing is zero, so it is the default value.
 */
namespace Plumber.Domain.Billing;

public enum SubscriptionStatus
{
    Trialing,
    Active,
    PastDue,
    Canceled,
    Suspended,
    Expired
}
