/*
 * One day's receipt count with gross, discount and net sales.
 */
namespace Plumber.Domain.Reports;

public sealed record DailySalesReport(DateOnly Date, int ReceiptCount, Money GrossSales, Money Discounts, Money NetSales);
