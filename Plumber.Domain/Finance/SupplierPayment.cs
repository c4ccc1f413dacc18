/*
 * Immutable record of one payment to a supplier against a purchase invoice; UserId may be null.
 */
namespace Plumber.Domain.Finance;

public sealed record SupplierPayment(
    Guid Id,
    Guid StoreId,
    Guid SupplierId,
    Guid PurchaseInvoiceId,
    Money Amount,
    DateTimeOffset OccurredAtUtc,
    Guid? UserId,
    string Note);
