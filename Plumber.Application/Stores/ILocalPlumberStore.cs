/*
 * Declares the local storage contract for users, products, inventory lots and stock, cashier
 * sessions, sales, customers, finance entries and customer debts, plus the audit hash and the sync
 * outbox. It exposes signatures only, with no behavior of its own.
 */
using Plumber.Domain.Customers;
using Plumber.Domain.Finance;
using Plumber.Domain.Inventory;
using Plumber.Domain.Sales;
using Plumber.Domain.Security;
using Plumber.Domain.Sync;

namespace Plumber.Application.Stores;

public interface ILocalPlumberStore
{
    void Initialize();
    void UpsertUser(UserAccount user);
    UserAccount? GetUserByUserName(string userName);
    IReadOnlyList<UserAccount> ListUsers();
    void UpsertProduct(Product product);
    IReadOnlyList<Product> ListProducts();
    Product? GetProduct(Guid productId);
    /// <summary>
    /// A lot is added together with its receipt movement in the same call.
    /// </summary>
    void AddLot(InventoryLot lot, InventoryMovement receiptMovement);
    IReadOnlyList<InventoryLot> ListLots(Guid? productId = null);
    decimal GetStockBase(Guid productId);
    void SaveSession(CashierSession session);
    CashierSession? GetOpenSession(Guid userId);
    /// <summary>
    /// A sale is passed with its inventory deduction, audit event and outbox events in one call.
    /// </summary>
    void RecordSale(SaleTransaction sale, InventoryDeduction deduction, AuditEvent auditEvent, IReadOnlyList<SyncOutboxEvent> outboxEvents);
    IReadOnlyList<SaleTransaction> ListSales(DateTimeOffset fromUtc, DateTimeOffset toUtc);
    bool HasSale(Guid saleId);

    // Customers
    void UpsertCustomer(Customer customer);
    IReadOnlyList<Customer> ListCustomers();

    // Finance
    void AddFinanceEntry(FinanceEntry entry);
    IReadOnlyList<FinanceEntry> ListFinanceEntries(DateTimeOffset fromUtc, DateTimeOffset toUtc);
    void UpsertCustomerDebt(CustomerDebtAccount debt);
    IReadOnlyList<CustomerDebtAccount> ListCustomerDebts(bool openOnly = false);
    void AddCustomerDebtPayment(CustomerDebtPayment payment);

    // Sync / audit
    string GetLastAuditHash();
    /// <summary>
    /// At most 500 pending events by default.
    /// </summary>
    IReadOnlyList<SyncOutboxEvent> ListPendingOutbox(int limit = 500);
    /// <summary>
    /// Marks a batch of events synced at one timestamp; failures are marked one event at a time
    /// with error text.
    /// </summary>
    void MarkOutboxSynced(IReadOnlyCollection<Guid> eventIds, DateTimeOffset nowUtc);
    void MarkOutboxFailed(Guid eventId, string error);
}
