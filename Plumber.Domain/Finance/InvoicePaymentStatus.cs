/*
 * Invoice payment states; Unpaid is zero, so it is the default value.
 */
namespace Plumber.Domain.Finance;

public enum InvoicePaymentStatus
{
    Unpaid,
    PartiallyPaid,
    Paid
}
