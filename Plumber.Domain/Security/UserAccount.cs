/*
 * An immutable user tied to one store, with a role, an active flag and a password hash.
 */
namespace Plumber.Domain.Security;

public sealed record UserAccount(
    Guid Id,
    Guid StoreId,
    string UserName,
    string DisplayName,
    UserRole Role,
    bool IsActive,
    string PasswordHash);
