/*
 * Builds shared test data under one store id: a pipe whose two units carry its id, lots for a
 * product, purchase receipts for a lot, and a fresh initialized SQLite store for each call.
 */
using Plumber.Domain;
using Plumber.Domain.Inventory;
using Plumber.Infrastructure.Sqlite;

namespace Plumber.Tests;

/// <summary>Test data: a pipe sold by the metre and by the 50-metre coil, and a temp SQLite file.</summary>
internal static class Fixtures
{
    /// <summary>
    /// Created once per test run, and everything built here uses it.
    /// </summary>
    public static readonly Guid StoreId = Guid.NewGuid();

    public static Product Pipe(Guid? id = null)
    {
        var productId = id ?? Guid.NewGuid();
        return new Product(productId, StoreId, "PPR-20", "Труба PPR 20мм", "4600000000017", UnitKind.Metre,
            Money.Somoni(15m), "Valtec", "20mm", Material.Ppr,
            [
                new ProductUnit(Guid.NewGuid(), productId, UnitKind.Metre, "метр", 1m, true, Money.Somoni(15m)),
                new ProductUnit(Guid.NewGuid(), productId, UnitKind.Coil, "бухта", 50m, true, Money.Somoni(700m)),
            ])
        { Category = "Трубы" };
    }

    /// <summary>
    /// daysAgo backdates the receive time, ten days by default, and ExpirationDate stays null
    /// unless one is given.
    /// </summary>
    public static InventoryLot Lot(Product product, decimal qty, DateOnly? expiry = null, int daysAgo = 10) =>
        new(Guid.NewGuid(), StoreId, product.Id, qty, Money.Somoni(9m), DateTimeOffset.UtcNow.AddDays(-daysAgo))
        { ExpirationDate = expiry };

    /// <summary>
    /// The receipt moves the lot's whole base quantity as a purchase, at the lot's own receive
    /// time.
    /// </summary>
    public static InventoryMovement Receipt(InventoryLot lot) =>
        new(Guid.NewGuid(), lot.StoreId, lot.ProductId, lot.Id, lot.QuantityBase, InventoryMovementReason.Purchase,
            null, null, lot.ReceivedAtUtc, "Приход");

    public static SqliteLocalPlumberStore NewStore()
    {
        // A new file name on each call keeps each test's database apart.
        var store = new SqliteLocalPlumberStore(Path.Combine(Path.GetTempPath(), "plumber-tests", Guid.NewGuid() + ".db"));
        store.Initialize();
        return store;
    }
}
