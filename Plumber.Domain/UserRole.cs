/*
 * Five user roles; Administrator is zero, so a default value reads as Administrator.
 */
namespace Plumber.Domain;

public enum UserRole
{
    Administrator,
    Owner,
    Cashier,
    Manager,
    Warehouse
}
