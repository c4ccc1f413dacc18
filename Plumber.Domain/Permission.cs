/*
 * Twelve permission values, implicitly numbered zero to eleven in declaration order.
 */
namespace Plumber.Domain;

public enum Permission
{
    RunPos,
    ViewInventory,
    ApplyDiscount,
    OwnerWithdrawal,
    ManageInventory,
    ManageSuppliers,
    ManageUsers,
    ViewReports,
    ViewAnalytics,
    ManageBilling,
    Sync,
    RepairDatabase
}
