/*
 * Models manual income and expense entries, plus a summary that combines sales revenue and cost of
 * goods with those entries.
 */
namespace Plumber.Domain.Finance;

public sealed record FinanceEntry(
    Guid Id,
    Guid StoreId,
    FinanceEntryKind Kind,
    string Category,
    Money Amount,
    string Note,
    DateTimeOffset OccurredAtUtc,
    Guid? UserId)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Category)) throw new PlumberDomainException("Finance entry category is required.");
        if (Amount.Amount < 0m) throw new PlumberDomainException("Finance entry amount cannot be negative.");
    }

    /// <summary>
    /// Expenses are negated, so an expense of 30 gives -30 and income of 30 gives 30.
    /// </summary>
    public decimal SignedAmount => Kind == FinanceEntryKind.Expense ? -Amount.Amount : Amount.Amount;
}

public sealed record FinanceSummary(Money SalesRevenue, Money CostOfGoods, Money ManualIncome, Money ManualExpense)
{
    public Money GrossProfit => SalesRevenue.Subtract(CostOfGoods);
    /// <summary>
    /// With revenue 100, cost 60, income 10 and expense 5, Net is 45.
    /// </summary>
    public Money Net => SalesRevenue.Subtract(CostOfGoods).Add(ManualIncome).Subtract(ManualExpense);
}
