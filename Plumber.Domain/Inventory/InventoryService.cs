/*
 * Deducts a sale quantity from a product's inventory lots, oldest-expiring first, and records
 * reconciliations when local and server counts differ. DeductFifo converts the quantity to base
 * units, checks stock, then walks the matching lots. It returns copies of all the given lots plus
 * one negative movement per lot it drew from. Reconcile only builds a record when the two
 * quantities differ.
 */
namespace Plumber.Domain.Inventory;

public sealed class InventoryService
{
    private readonly UnitConversionService _units;

    public InventoryService(UnitConversionService units)
    {
        _units = units;
    }

    public InventoryDeduction DeductFifo(
        Product product,
        IReadOnlyCollection<InventoryLot> lots,
        UnitKind saleUnit,
        decimal saleQuantity,
        InventoryMovementReason reason,
        Guid? saleId,
        Guid? userId,
        DateTimeOffset nowUtc,
        bool blockExpiredLots = false)
    {
            var baseToDeduct = _units.ToBase(product, saleUnit, saleQuantity);
            var today = DateOnly.FromDateTime(nowUtc.UtcDateTime);

            // available stock (exclude expired when blocking is on)
            var available = lots.Where(x => x.ProductId == product.Id && (!blockExpiredLots || !x.IsExpired(today))).Sum(x => x.QuantityBase);
            // The stock check runs before any lot is touched, so a shortfall throws without
            // producing partial updates or movements.
            if (available < baseToDeduct)
            {
                // if expired lots are blocking, distinguish from "not enough" for a clear error
                if (blockExpiredLots)
                {
                    var stockWithExpired = lots.Where(x => x.ProductId == product.Id).Sum(x => x.QuantityBase);
                    // Example: 5 are needed, unexpired lots hold 3 and all lots hold 6, so the
                    // expired error is thrown. If all lots held only 4, the insufficient error
                    // follows instead.
                    if (stockWithExpired >= baseToDeduct) throw new ExpiredInventoryException("Товар просрочен — продажа заблокирована: " + product.NameRu + ".");
                }
                throw new InsufficientInventoryException($"Insufficient inventory for {product.NameRu}. Required {baseToDeduct}, available {available}.");
            }

            decimal remaining = baseToDeduct;
            // Keyed by every lot passed in, including other products' lots, so the result returns
            // all of them, changed or not. A duplicate Id makes ToDictionary throw.
            var updatedById = lots.ToDictionary(x => x.Id);
            var movements = new List<InventoryMovement>();
            // Lots without an expiration date sort last. Ties are broken by receipt time.
            foreach (var lot in lots.Where(x => x.ProductId == product.Id && x.QuantityBase > 0m && (!blockExpiredLots || !x.IsExpired(today))).OrderBy(x => x.ExpirationDate ?? DateOnly.MaxValue).ThenBy(x => x.ReceivedAtUtc))
            {
                if (remaining <= 0m)
                {
                    break;
                }

                // Example: lots of 2 and 5 with 4 needed take 2, then 2, leaving 3 in the second
                // lot.
                var deduct = Math.Min(lot.QuantityBase, remaining);
                remaining -= deduct;
                updatedById[lot.Id] = lot with { QuantityBase = lot.QuantityBase - deduct };
                movements.Add(new InventoryMovement(
                    Guid.NewGuid(),
                    product.StoreId,
                    product.Id,
                    lot.Id,
                    -deduct,
                    reason,
                    saleId,
                    userId,
                    nowUtc,
                    reason == InventoryMovementReason.OwnerWithdrawal ? "Taken by owner" : "FIFO deduction"));
            }

            return new InventoryDeduction(updatedById.Values.ToList(), movements);
    }

    public InventoryReconciliation Reconcile(Guid storeId, Guid productId, decimal localQuantityBase, decimal serverQuantityBase, DateTimeOffset nowUtc)
    {
        // Equal quantities are rejected, so a reconciliation always records a real difference.
        if (localQuantityBase == serverQuantityBase)
        {
            throw new PlumberDomainException("Reconciliation requires a quantity difference.");
        }

        return new InventoryReconciliation(Guid.NewGuid(), storeId, productId, localQuantityBase, serverQuantityBase, "Server and local inventory differ after sync.", nowUtc);
    }
}
