/*
 * Exercises the store, sale, inventory and role rules through the shared Fixtures and one
 * UnitConversionService. The first test follows a sale end to end: build a line, check out, and
 * deduct stock first-expiry-first. It then writes an audit event chained to the last hash, records
 * everything with its outbox events, and marks those events synced or failed. The other tests
 * check one rule each, mostly by asserting the exception a bad input raises.
 */
using Plumber.Application.Security;
using Plumber.Domain;
using Plumber.Domain.Customers;
using Plumber.Domain.Finance;
using Plumber.Domain.Inventory;
using Plumber.Domain.Sales;
using Plumber.Domain.Security;
using Plumber.Domain.Sync;
using static Plumber.Tests.Fixtures;

namespace Plumber.Tests.Core;

public class SaleAndStoreTests
{
    /// <summary>
    /// The sale and inventory services in each test share this converter, so line quantities and
    /// stock deductions use the same unit factors.
    /// </summary>
    private readonly UnitConversionService units = new();

    [Fact]
    public void SaleIsRecordedWithDeductionAuditAndOutbox_ThenSynced()
    {
        var store = NewStore();
        var product = Pipe();
        store.UpsertProduct(product);
        var lot = Lot(product, 120m);
        store.AddLot(lot, Receipt(lot));
        var sales = new SaleService(units);
        var cashier = Guid.NewGuid();
        var sessionId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;

        var line = sales.CreateLine(product, UnitKind.Coil, 2m, SaleLineKind.Sale);
        // 2 coils become 100 base units, so the Pipe fixture converts a coil at 50, as asserted
        // later.
        Assert.Equal(100m, line.QuantityBase);
        Assert.Equal(700m, line.UnitPrice.Amount);
        var sale = sales.Checkout(StoreId, cashier, sessionId, [line], new Discount(50m, "опт", cashier), Money.Somoni(1400m), now);
        // 2 × 700 = 1400, less the 50 discount gives 1350; paying 1400 leaves 50 change.
        Assert.Equal(1350m, sale.Total.Amount);
        Assert.Equal(50m, sale.Change.Amount);

        // Deducts the line's 2 coils, that is 100 base units, from the 120-unit lot, leaving the
        // 20 asserted below.
        var deduction = new InventoryService(units).DeductFifo(product, store.ListLots(product.Id), line.Unit, line.Quantity,
            InventoryMovementReason.Sale, sale.Id, cashier, now);
        // Chained to the store's last audit hash, read before RecordSale stores this event.
        var audit = AuditEvent.Create(StoreId, cashier, sessionId, AuditAction.SaleCompleted, "Sale", sale.Id, now, new { sale.Id }, store.GetLastAuditHash());
        var saleEvent = Outbox(sale.Id, sessionId, now);
        var other = Outbox(Guid.NewGuid(), sessionId, now);
        // Only saleEvent belongs to the sale; the other event is there to be marked failed below.
        store.RecordSale(sale, deduction, audit, [saleEvent, other]);

        Assert.True(store.HasSale(sale.Id));
        Assert.False(store.HasSale(Guid.NewGuid()));
        var stored = Assert.Single(store.ListSales(now.AddMinutes(-1), now.AddMinutes(1)));
        Assert.Equal(1350m, stored.Total.Amount);
        Assert.Equal("опт", stored.Discount!.Reason);
        Assert.Equal(100m, Assert.Single(stored.Lines).QuantityBase);
        Assert.Equal(20m, store.GetStockBase(product.Id));
        Assert.Equal(audit.Hash, store.GetLastAuditHash());

        Assert.Equal(2, store.ListPendingOutbox().Count);
        // A synced event leaves the pending list, while a failed one stays in it with Failed
        // status and its error text.
        store.MarkOutboxSynced([saleEvent.Id], now);
        store.MarkOutboxFailed(other.Id, "rejected");
        var pending = Assert.Single(store.ListPendingOutbox());
        Assert.Equal(SyncEventStatus.Failed, pending.Status);
        Assert.Equal("rejected", pending.LastError);
    }

    /// <summary>
    /// Each event's idempotency key is sale- followed by the aggregate id, with an empty JSON
    /// object as payload.
    /// </summary>
    private static SyncOutboxEvent Outbox(Guid aggregateId, Guid sessionId, DateTimeOffset now) =>
        new(Guid.NewGuid(), StoreId, sessionId, SyncEventType.SaleCompleted, "Sale", aggregateId, "{}", $"sale-{aggregateId}",
            SyncEventStatus.Pending, now, null, null);

    [Fact]
    public void CheckoutRefusesBadDiscountsUnderpaymentAndUnsoldUnits()
    {
        var sales = new SaleService(units);
        var product = Pipe();
        var line = sales.CreateLine(product, UnitKind.Metre, 10m, SaleLineKind.Sale);
        var user = Guid.NewGuid();
        // The same 10-metre line every time, which the assertions show totals 150. A discount of
        // 151 is refused and 149 paid is short. Paying 101 with underpayment allowed gives change
        // of 101 − 150 = −49.
        SaleTransaction Checkout(Discount? discount, decimal paid, bool allowUnderpayment = false) =>
            sales.Checkout(StoreId, user, Guid.NewGuid(), [line], discount, Money.Somoni(paid), DateTimeOffset.UtcNow, allowUnderpayment);

        Assert.Throws<PlumberDomainException>(() => Checkout(new Discount(-1m, "x", user), 150m));
        Assert.Throws<PlumberDomainException>(() => Checkout(new Discount(151m, "x", user), 150m));
        Assert.Throws<PlumberDomainException>(() => Checkout(null, 149m));
        Assert.Equal(-49m, Checkout(null, 101m, allowUnderpayment: true).Change.Amount);
        // An empty basket is refused, and so is a unit the product is not sold in (Box).
        Assert.Throws<PlumberDomainException>(() => sales.Checkout(StoreId, user, Guid.NewGuid(), [], null, Money.Somoni(0), DateTimeOffset.UtcNow));
        Assert.Throws<PlumberDomainException>(() => sales.CreateLine(product, UnitKind.Box, 1m, SaleLineKind.Sale));
    }

    [Fact]
    public void FifoTakesEarliestExpiryFirstAndRefusesShortOrExpiredStock()
    {
        var inventory = new InventoryService(units);
        var product = Pipe();
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var noExpiry = Lot(product, 5m, daysAgo: 30);
        var late = Lot(product, 3m, today.AddDays(20));
        var soon = Lot(product, 3m, today.AddDays(2));
        var now = DateTimeOffset.UtcNow;

        // 7 metres from lots of 5 (no expiry), 3 (in 20 days) and 3 (in 2 days). The 2-day lot
        // goes first, then the 20-day lot, and the last 1 comes from the undated lot, leaving 4.
        // An undated lot comes last, whatever its place in the list.
        var deduction = inventory.DeductFifo(product, [noExpiry, late, soon], UnitKind.Metre, 7m, InventoryMovementReason.Sale, null, null, now);
        var left = deduction.UpdatedLots.ToDictionary(l => l.Id, l => l.QuantityBase);
        Assert.Equal(0m, left[soon.Id]);
        Assert.Equal(0m, left[late.Id]);
        Assert.Equal(4m, left[noExpiry.Id]);
        Assert.Equal(-7m, deduction.Movements.Sum(m => m.QuantityBase));

        // Asking for 4 from a 3-unit lot throws instead of taking what is there.
        Assert.Throws<InsufficientInventoryException>(() =>
            inventory.DeductFifo(product, [soon], UnitKind.Metre, 4m, InventoryMovementReason.Sale, null, null, now));
        var expired = Lot(product, 10m, today.AddDays(-1));
        var expiringToday = Lot(product, 1m, today);
        // With blockExpiredLots, the lot dated yesterday cannot supply stock, so 5 against the 1
        // usable fails with the expiry exception. The lot expiring today still counts, since
        // asking for 1 succeeds with a single movement.
        Assert.Throws<ExpiredInventoryException>(() =>
            inventory.DeductFifo(product, [expired, expiringToday], UnitKind.Metre, 5m, InventoryMovementReason.Sale, null, null, now, blockExpiredLots: true));
        Assert.Single(inventory.DeductFifo(product, [expired, expiringToday], UnitKind.Metre, 1m, InventoryMovementReason.Sale, null, null, now, blockExpiredLots: true).Movements);
    }

    [Fact]
    public void ReconcileNeedsADifference()
    {
        var inventory = new InventoryService(units);
        // Given counts of 10 and 8, the result keeps 8 as the server quantity; equal counts throw.
        var reconciliation = inventory.Reconcile(StoreId, Guid.NewGuid(), 10m, 8m, DateTimeOffset.UtcNow);
        Assert.Equal(8m, reconciliation.ServerQuantityBase);
        Assert.Throws<PlumberDomainException>(() => inventory.Reconcile(StoreId, Guid.NewGuid(), 8m, 8m, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void RolePolicyGrantsByRole()
    {
        // Every Permission value is checked for Administrator, so a permission it is not granted
        // fails this test.
        Assert.All(Enum.GetValues<Permission>(), p => Assert.True(RolePolicy.Can(UserRole.Administrator, p)));
        Assert.False(RolePolicy.Can(UserRole.Warehouse, Permission.RunPos));
        Assert.True(RolePolicy.Can(UserRole.Warehouse, Permission.ManageInventory));
        Assert.False(RolePolicy.Can(UserRole.Manager, Permission.ApplyDiscount));
        // Demand turns a refusal into an exception.
        Assert.Throws<PlumberDomainException>(() => RolePolicy.Demand(UserRole.Cashier, Permission.ManageUsers));
    }

    [Fact]
    public void StoreKeepsUsersProductsLotsSessionsCustomersAndFinance()
    {
        var store = NewStore();
        var user = new UserAccount(Guid.NewGuid(), StoreId, "kassa", "Касса 1", UserRole.Cashier, true, PasswordHasher.Hash("1234"));
        store.UpsertUser(user);
        // Lookup by user name gives a record equal to the one upserted, and null for an unknown
        // name.
        Assert.Equal(user, store.GetUserByUserName("kassa"));
        Assert.Null(store.GetUserByUserName("nobody"));
        Assert.Single(store.ListUsers());

        var product = Pipe();
        store.UpsertProduct(product);
        var read = store.GetProduct(product.Id)!;
        Assert.Equal("Трубы", read.Category);
        // Unit factors survive the store round trip: the coil still converts at 50.
        Assert.Equal(50m, read.Units.Single(u => u.Unit == UnitKind.Coil).FactorToBase);
        Assert.Equal(Material.Ppr, store.ListProducts().Single().Material);

        var lot = Lot(product, 2.5m, DateOnly.FromDateTime(DateTime.UtcNow).AddDays(30));
        var second = Lot(product, 1.25m);
        store.AddLot(lot, Receipt(lot));
        store.AddLot(second, Receipt(second));
        // Stock is the sum of the lots, 2.5 + 1.25 = 3.75, with decimals kept exactly.
        Assert.Equal(3.75m, store.GetStockBase(product.Id));
        Assert.Equal(lot.ExpirationDate, store.ListLots(product.Id).Single(l => l.Id == lot.Id).ExpirationDate);

        var session = new CashierSession(Guid.NewGuid(), StoreId, user.Id, DateTimeOffset.UtcNow, null, Money.Somoni(500));
        store.SaveSession(session);
        Assert.Equal(session.Id, store.GetOpenSession(user.Id)!.Id);
        // Saving the same session id with a logout time updates it, and a session with LogoutAtUtc
        // set no longer counts as open.
        store.SaveSession(session with { LogoutAtUtc = DateTimeOffset.UtcNow, ClosingCash = Money.Somoni(800) });
        Assert.Null(store.GetOpenSession(user.Id));

        store.UpsertCustomer(new Customer(Guid.NewGuid(), StoreId, "Саид", "+992", "", 0, DateTimeOffset.UtcNow));
        Assert.Equal("Саид", store.ListCustomers().Single().Name);

        var now = DateTimeOffset.UtcNow;
        store.AddFinanceEntry(new FinanceEntry(Guid.NewGuid(), StoreId, FinanceEntryKind.Expense, "Аренда", Money.Somoni(300), "", now, user.Id));
        // An expense of 300 reads back with a signed amount of −300, and a whitespace-only title
        // is refused.
        Assert.Equal(-300m, store.ListFinanceEntries(now.AddMinutes(-1), now.AddMinutes(1)).Single().SignedAmount);
        Assert.Throws<PlumberDomainException>(() =>
            store.AddFinanceEntry(new FinanceEntry(Guid.NewGuid(), StoreId, FinanceEntryKind.Income, " ", Money.Somoni(1), "", now, null)));
    }

    [Fact]
    public void DebtPaymentsReduceAndCloseTheDebt()
    {
        var store = NewStore();
        // A 500 debt with 200 paid and 300 remaining.
        var debt = new CustomerDebtAccount(Guid.NewGuid(), StoreId, Guid.NewGuid(), null, "ИП Демо", null,
            Money.Somoni(500), Money.Somoni(200), Money.Somoni(300), DateTimeOffset.UtcNow, null, Guid.NewGuid());
        store.UpsertCustomerDebt(debt);

        store.AddCustomerDebtPayment(new CustomerDebtPayment(Guid.NewGuid(), StoreId, debt.Id, Money.Somoni(100), DateTimeOffset.UtcNow, null, null));
        var open = Assert.Single(store.ListCustomerDebts(openOnly: true));
        // Paying 100 takes the remaining amount from 300 to 200 and the paid amount from 200 to
        // 300.
        Assert.Equal(200m, open.RemainingAmount.Amount);
        Assert.Equal(300m, open.PaidAmount.Amount);

        store.AddCustomerDebtPayment(new CustomerDebtPayment(Guid.NewGuid(), StoreId, debt.Id, Money.Somoni(250), DateTimeOffset.UtcNow, null, "остаток"));
        // Paying 250 against the 200 left still closes the debt: the remaining amount stops at 0
        // rather than −50, and ClosedAtUtc is set.
        Assert.Empty(store.ListCustomerDebts(openOnly: true));
        var closed = Assert.Single(store.ListCustomerDebts());
        Assert.Equal(0m, closed.RemainingAmount.Amount);
        Assert.NotNull(closed.ClosedAtUtc);
        // A debtor with neither a name nor a phone is refused.
        Assert.Throws<PlumberDomainException>(() => store.UpsertCustomerDebt(debt with { DebtorName = "", DebtorPhone = null }));
    }

    [Fact]
    public void AuditEventsChainOnThePreviousHash()
    {
        var store = NewStore();
        Assert.Null(store.GetLastAuditHash());
        var product = Pipe();
        store.UpsertProduct(product);
        var lot = Lot(product, 10m);
        store.AddLot(lot, Receipt(lot));
        var sales = new SaleService(units);
        var inventory = new InventoryService(units);
        var hashes = new List<AuditEvent>();
        // Two sales of 1 metre each from a 10-metre lot; each audit event takes the store's last
        // hash, so the second chains on the first.
        for (var i = 0; i < 2; i++)
        {
            var line = sales.CreateLine(product, UnitKind.Metre, 1m, SaleLineKind.Sale);
            var sale = sales.Checkout(StoreId, Guid.NewGuid(), Guid.NewGuid(), [line], null, Money.Somoni(15), DateTimeOffset.UtcNow);
            var audit = AuditEvent.Create(StoreId, sale.CashierId, sale.SessionId, AuditAction.SaleCompleted, "Sale", sale.Id,
                sale.CompletedAtUtc, new { total = sale.Total.Amount }, store.GetLastAuditHash());
            store.RecordSale(sale, inventory.DeductFifo(product, store.ListLots(product.Id), UnitKind.Metre, 1m,
                InventoryMovementReason.Sale, sale.Id, null, sale.CompletedAtUtc), audit, []);
            hashes.Add(audit);
        }

        // The first event has no previous hash because the fresh store had none; stock ends at 10
        // − 2 = 8.
        Assert.Null(hashes[0].PreviousHash);
        Assert.Equal(hashes[0].Hash, hashes[1].PreviousHash);
        Assert.Equal(hashes[1].Hash, store.GetLastAuditHash());
        Assert.Equal(8m, store.GetStockBase(product.Id));
    }
}
