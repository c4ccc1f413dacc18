/*
 * Maps each user role to a fixed permission set, then answers or enforces checks against that
 * table.
 */
namespace Plumber.Domain.Security;

public static class RolePolicy
{
    /// <summary>
    /// Administrator receives every Permission value through Enum.GetValues, so new enum members
    /// reach it without edits; other roles list theirs explicitly.
    /// </summary>
    private static readonly IReadOnlyDictionary<UserRole, Permission[]> Permissions = new Dictionary<UserRole, Permission[]>
    {
        [UserRole.Administrator] = Enum.GetValues<Permission>(),
        [UserRole.Owner] = [Permission.RunPos, Permission.ViewInventory, Permission.ApplyDiscount, Permission.OwnerWithdrawal, Permission.ManageInventory, Permission.ManageSuppliers, Permission.ViewReports, Permission.ViewAnalytics, Permission.ManageBilling, Permission.Sync],
        [UserRole.Manager] = [Permission.RunPos, Permission.ViewInventory, Permission.ManageSuppliers, Permission.ViewReports, Permission.ViewAnalytics, Permission.Sync],
        [UserRole.Warehouse] = [Permission.ViewInventory, Permission.ManageInventory, Permission.ManageSuppliers, Permission.Sync],
        [UserRole.Cashier] = [Permission.RunPos, Permission.ViewInventory, Permission.ApplyDiscount, Permission.OwnerWithdrawal, Permission.Sync]
    };
    /// <summary>
    /// A role missing from the table makes the indexer throw KeyNotFoundException rather than
    /// return false.
    /// </summary>
    public static bool Can(UserRole role, Permission permission) => Permissions[role].Contains(permission);
    public static void Demand(UserRole role, Permission permission)
    {
        // A denied check throws, for example "Warehouse cannot perform RunPos."
        if (!Can(role, permission)) throw new PlumberDomainException($"{role} cannot perform {permission}.");
    }
}
