/*
 * Two billing periods: Monthly has the value zero and Annual has one.
 */
namespace Plumber.Domain.Billing;

public enum BillingInterval
{
    Monthly,
    Annual
}
