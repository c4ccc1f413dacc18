/*
 * Whether a finance entry is income (value zero) or expense (value one).
 */
namespace Plumber.Domain.Finance;

public enum FinanceEntryKind
{
    Income,
    Expense
}
