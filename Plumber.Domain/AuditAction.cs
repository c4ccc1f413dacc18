/*
 * Thirteen audit action kinds, implicitly numbered from zero in declaration order, so reordering
 * changes their values.
 */
namespace Plumber.Domain;

public enum AuditAction
{
    Login,
    LogoutSync,
    SaleCompleted,
    DiscountApplied,
    OwnerWithdrawal,
    InventoryCorrection,
    ProductMeasurementChanged,
    SupplierChanged,
    PurchaseInvoiceCreated,
    CsvImport,
    DatabaseRepair,
    UserChanged,
    SyncConflict
}
