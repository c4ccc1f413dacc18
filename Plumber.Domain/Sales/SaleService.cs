/*
 * Builds sale lines from products and assembles them into checked-out transactions whose totals
 * are computed on demand. CreateLine converts the requested quantity to the product's base unit
 * and takes the price of the chosen sellable unit. Checkout wraps the lines, discount and payment
 * into a SaleTransaction. The transaction's Subtotal, Total and Change are derived from its lines
 * each time they are read.
 */
using Plumber.Domain.Inventory;

namespace Plumber.Domain.Sales;

public sealed record SaleLine(
    Guid Id,
    Guid ProductId,
    string ProductNameRu,
    UnitKind Unit,
    decimal Quantity,
    decimal QuantityBase,
    Money UnitPrice,
    SaleLineKind Kind)
{
    public Guid? SourceSaleLineId { get; init; }
    public decimal RefundedQuantity { get; init; }

    /// <summary>
    /// Owner withdrawals contribute nothing and returns count negatively, so a return of 2 at 150
    /// gives -300.
    /// </summary>
    public Money LineTotal => Kind is SaleLineKind.OwnerWithdrawal
        ? Money.Zero(UnitPrice.Currency)
        : Kind is SaleLineKind.Return
            ? UnitPrice.Multiply(-Quantity)
            : UnitPrice.Multiply(Quantity);
}

public sealed record SaleTransaction(
    Guid Id,
    Guid StoreId,
    Guid CashierId,
    Guid SessionId,
    DateTimeOffset CompletedAtUtc,
    IReadOnlyList<SaleLine> Lines,
    Discount? Discount,
    Money Paid)
{
    public Guid? CustomerId { get; init; }
    public Money Subtotal => Lines.Aggregate(Money.Zero(Paid.Currency), static (sum, line) => sum.Add(line.LineTotal));
    public Money Total
    {
        get
        {
            var subtotal = Subtotal;
            // The discount is validated against the current subtotal before its amount is
            // subtracted in the subtotal's currency.
            Discount?.Validate(subtotal);
            return Discount is null ? subtotal : subtotal.Subtract(new Money(Discount.Amount, subtotal.Currency));
        }
    }
    public Money Change => Paid.Subtract(Total);
}

public sealed record HeldTransaction(
    Guid Id,
    Guid StoreId,
    Guid CashierId,
    DateTimeOffset HeldAtUtc,
    IReadOnlyList<SaleLine> Lines);

public sealed class SaleService(UnitConversionService units)
{
    public SaleLine CreateLine(Product product, UnitKind unit, decimal quantity, SaleLineKind kind)
    {
        var qtyBase = units.ToBase(product, unit, quantity);
        var price = product.GetSellableUnit(unit).Price;
        return new SaleLine(Guid.NewGuid(), product.Id, product.NameRu, unit, quantity, qtyBase, price, kind);
    }

    public SaleTransaction Checkout(
        Guid storeId,
        Guid cashierId,
        Guid sessionId,
        IReadOnlyList<SaleLine> lines,
        Discount? discount,
        Money paid,
        DateTimeOffset nowUtc,
        bool allowUnderpayment = false)
    {
        if (lines.Count == 0) throw new PlumberDomainException("Sale requires at least one line.");
        var tx = new SaleTransaction(Guid.NewGuid(), storeId, cashierId, sessionId, nowUtc, lines, discount, paid);
        // A negative change means underpayment, for example a total of 500 paid with 400 gives
        // -100, which is rejected unless the caller allows it.
        if (!allowUnderpayment && tx.Change.Amount < 0) throw new PlumberDomainException("Paid amount cannot be lower than total.");
        return tx;
    }
}
