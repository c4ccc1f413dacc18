/*
 * Subscription tiers; Starter is zero, so it is the default value.
 */
namespace Plumber.Domain.Billing;

public enum SubscriptionPlanTier
{
    Starter,
    Business,
    Enterprise
}
