/*
 * Describes a customer's debt tied to a sale and each payment made against it. Validate throws
 * PlumberDomainException when a rule is broken.
 */
namespace Plumber.Domain.Finance;

public sealed record CustomerDebtAccount(
    Guid Id,
    Guid StoreId,
    Guid SaleId,
    Guid? CustomerId,
    string DebtorName,
    string? DebtorPhone,
    Money OriginalAmount,
    Money PaidAmount,
    Money RemainingAmount,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ClosedAtUtc,
    Guid CreatedByUserId)
{
    public void Validate()
    {
        // A debtor needs at least a name or a phone number. Either one alone passes.
        if (string.IsNullOrWhiteSpace(DebtorName) && string.IsNullOrWhiteSpace(DebtorPhone)) throw new PlumberDomainException("Debtor name or phone is required.");
        // Only the original amount must be above zero; paid and remaining may be zero, so a fresh
        // debt of 50 with 0 paid passes.
        if (OriginalAmount.Amount <= 0m || PaidAmount.Amount < 0m || RemainingAmount.Amount < 0m) throw new PlumberDomainException("Debt amounts must be positive.");
    }
}

public sealed record CustomerDebtPayment(
    Guid Id,
    Guid StoreId,
    Guid DebtId,
    Money Amount,
    DateTimeOffset OccurredAtUtc,
    Guid? UserId,
    string? Note);
