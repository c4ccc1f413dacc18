/*
 * Manual payment request states; Pending is zero, so it is the default value.
 */
namespace Plumber.Domain.Billing;

public enum ManualPaymentRequestStatus
{
    Pending,
    Approved,
    Rejected
}
