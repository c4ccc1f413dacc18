namespace Plumber.Domain.Sales;

/// <summary>
/// A cashier's shift from sign-in to sign-out.
/// </summary>
public sealed record CashierSession(
    Guid Id,
    Guid StoreId,
    Guid UserId,
    DateTimeOffset LoginAtUtc,
    DateTimeOffset? LogoutAtUtc,
    Money OpeningCash,
    Money? ClosingCash = null,
    bool HasPendingSync = false);
