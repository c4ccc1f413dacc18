/*
 * Stores a store's point-of-sale data in one SQLite file: users, products with their selling
 * units, inventory lots and movements, cashier sessions, sales, customers, finance entries,
 * customer debts and payments, the audit log and the sync outbox. Every public method opens its
 * own connection through Open, runs parameterized SQL through Exec or a local command, maps each
 * row to a domain object by column position, and disposes the connection before returning, so no
 * connection, reader or transaction is shared between calls. Writes that touch several rows run in
 * one transaction that commits only as its last step; if any statement throws, the
 * undisposed-but-uncommitted transaction is rolled back and none of those rows remain. Ids, enums,
 * timestamps and decimals are written through ToString or SqliteConvert helpers and read back with
 * GetString, then parsed with Guid.Parse or SqliteConvert. Initialize creates the database folder
 * and passes a connection to SqliteSchema.Ensure.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Plumber.Application.Stores;
using Plumber.Domain;
using Plumber.Domain.Customers;
using Plumber.Domain.Finance;
using Plumber.Domain.Inventory;
using Plumber.Domain.Security;
using Plumber.Domain.Sales;
using Plumber.Domain.Sync;

namespace Plumber.Infrastructure.Sqlite;

/// <summary>
/// SQLite implementation of <see cref="ILocalPlumberStore"/>.
/// Каждая операция открывает собственное подключение.
/// </summary>
public sealed class SqliteLocalPlumberStore : ILocalPlumberStore
{
    /// <summary>
    /// Built once in the constructor and reused by every Open call; each call creates a fresh
    /// connection from it.
    /// </summary>
    private readonly string connectionString;

    /// <summary>
    /// Kept alongside the connection string so Initialize can work out which folder must exist
    /// before the file is opened.
    /// </summary>
    private readonly string databasePath;

    /// <summary>
    /// Only builds the connection string; nothing touches the disk until Initialize or the first
    /// operation opens a connection.
    /// </summary>
    public SqliteLocalPlumberStore(string databasePath)
    {
        this.databasePath = databasePath;
        // ReadWriteCreate lets SQLite create the database file when it does not exist yet, but
        // SQLite does not create missing parent folders, which is why Initialize does that.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = this.databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        };
        connectionString = builder.ToString();
    }

    /// <summary>
    /// Prepares the folder and hands an open connection to SqliteSchema.Ensure; the connection is
    /// disposed as soon as that call returns.
    /// </summary>
    public void Initialize()
    {
        // GetFullPath resolves a relative path against the current directory first, so a bare file
        // name such as "plumber.db" still yields a folder to create.
        var directory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        // GetDirectoryName returns null for a root path; CreateDirectory is skipped in that case,
        // and it does nothing when the folder already exists.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var connection = Open();
        SqliteSchema.Ensure(connection);
    }

    /// <summary>
    /// Returns an already opened connection; the caller owns it and disposes it with using, which
    /// closes it at the end of each public method.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Runs one non-query statement. The transaction may be null for single-statement writes; when
    /// the connection has an active transaction, Microsoft.Data.Sqlite requires each command to
    /// carry it, so callers inside a transaction always pass it.
    /// </summary>
    private static void Exec(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] args)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // Each tuple becomes one named parameter; the SQL must use the same $name spelling, and
        // every value passes through SqliteConvert.OrDbNull before it is bound.
        foreach (var (name, value) in args)
        {
            command.Parameters.AddWithValue(name, SqliteConvert.OrDbNull(value));
        }

        command.ExecuteNonQuery();
    }

    // =====================================================================
    // Пользователи и роли
    // =====================================================================

    public void UpsertUser(UserAccount user)
    {
        // Upsert keyed on id: a new id inserts a row, an existing id overwrites every other
        // column, including store, role and password hash.
        using var connection = Open();
        Exec(connection, null, """
            INSERT INTO users (id, store_id, user_name, display_name, role, is_active, password_hash)
            VALUES ($id, $store, $name, $display, $role, $active, $hash)
            ON CONFLICT(id) DO UPDATE SET
                store_id = $store, user_name = $name, display_name = $display,
                role = $role, is_active = $active, password_hash = $hash
            """,
            ("$id", user.Id.ToString()), ("$store", user.StoreId.ToString()), ("$name", user.UserName),
            ("$display", user.DisplayName), ("$role", user.Role.ToString()), ("$active", user.IsActive ? 1 : 0),
            ("$hash", user.PasswordHash));
    }

    /// <summary>
    /// Returns the first row the query yields for that user name, or null when no row matches.
    /// </summary>
    public UserAccount? GetUserByUserName(string userName)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, store_id, user_name, display_name, role, is_active, password_hash FROM users WHERE user_name = $name";
        command.Parameters.AddWithValue("$name", userName);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadUser(reader) : null;
    }

    public IReadOnlyList<UserAccount> ListUsers()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, store_id, user_name, display_name, role, is_active, password_hash FROM users ORDER BY user_name";
        using var reader = command.ExecuteReader();
        var result = new List<UserAccount>();
        while (reader.Read())
        {
            result.Add(ReadUser(reader));
        }

        return result;
    }

    /// <summary>
    /// Column ordinals 0 to 6 must match the SELECT lists in GetUserByUserName and ListUsers
    /// exactly; every column is read as non-null.
    /// </summary>
    private static UserAccount ReadUser(SqliteDataReader reader)
    {
        return new UserAccount(
            Guid.Parse(reader.GetString(0)),
            Guid.Parse(reader.GetString(1)),
            reader.GetString(2),
            reader.GetString(3),
            SqliteConvert.ToEnum<UserRole>(reader.GetString(4)),
            reader.GetInt64(5) != 0,
            reader.GetString(6));
    }

    // =====================================================================
    // Номенклатура
    // =====================================================================

    public void UpsertProduct(Product product)
    {
        // The product row and its unit rows are written in one transaction so a reader never sees
        // a product whose unit list is half replaced.
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // On an existing id every product column is overwritten with the values of the passed
        // object.
        Exec(connection, transaction, """
            INSERT INTO products (id, store_id, sku, name_ru, barcode, base_unit, base_price, currency,
                                  manufacturer, size, material, rating, is_favorite, image_path, category)
            VALUES ($id, $store, $sku, $name, $barcode, $unit, $price, $cur, $maker, $size, $material, $rating, $fav, $img, $cat)
            ON CONFLICT(id) DO UPDATE SET
                store_id = $store, sku = $sku, name_ru = $name, barcode = $barcode, base_unit = $unit,
                base_price = $price, currency = $cur, manufacturer = $maker, size = $size,
                material = $material, rating = $rating, is_favorite = $fav, image_path = $img, category = $cat
            """,
            ("$id", product.Id.ToString()), ("$store", product.StoreId.ToString()), ("$sku", product.Sku),
            ("$name", product.NameRu), ("$barcode", product.Barcode), ("$unit", product.BaseUnit.ToString()),
            ("$price", SqliteConvert.Dec(product.BasePrice.Amount)), ("$cur", product.BasePrice.Currency),
            ("$maker", product.Manufacturer), ("$size", product.Size), ("$material", product.Material.ToString()),
            ("$rating", product.Rating), ("$fav", product.IsFavorite ? 1 : 0), ("$img", product.ImagePath),
            ("$cat", product.Category));

        // Units are replaced rather than merged: all stored units of the product are deleted and
        // product.Units is inserted again, so a product saved with 3 units and later with 2 ends
        // with exactly 2 rows, and an empty Units list leaves none.
        Exec(connection, transaction, "DELETE FROM product_units WHERE product_id = $pid", ("$pid", product.Id.ToString()));
        foreach (var unit in product.Units)
        {
            Exec(connection, transaction, """
                INSERT INTO product_units (id, product_id, unit, display_name_ru, factor_to_base, is_sellable, price, currency)
                VALUES ($id, $pid, $unit, $name, $factor, $sellable, $price, $cur)
                """,
                ("$id", unit.Id.ToString()), ("$pid", product.Id.ToString()), ("$unit", unit.Unit.ToString()),
                ("$name", unit.DisplayNameRu), ("$factor", SqliteConvert.Dec(unit.FactorToBase)),
                ("$sellable", unit.IsSellable ? 1 : 0), ("$price", SqliteConvert.Dec(unit.Price.Amount)),
                ("$cur", unit.Price.Currency));
        }

        // Commit is the last step; if any insert above throws, disposing the transaction rolls
        // back the product and unit changes together.
        transaction.Commit();
    }

    /// <summary>
    /// Loads all units of all products into one dictionary first, then reads the products ordered
    /// by name_ru and attaches each product's list by id.
    /// </summary>
    public IReadOnlyList<Product> ListProducts()
    {
        using var connection = Open();
        var units = LoadUnits(connection);
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, store_id, sku, name_ru, barcode, base_unit, base_price, currency,
                   manufacturer, size, material, rating, is_favorite, image_path, category
            FROM products ORDER BY name_ru
            """;
        using var reader = command.ExecuteReader();
        var result = new List<Product>();
        while (reader.Read())
        {
            result.Add(ReadProduct(reader, units));
        }

        return result;
    }

    /// <summary>
    /// Loads units only for the requested id, then reads at most one product row; returns null when
    /// no product has that id, even if unit rows for it exist.
    /// </summary>
    public Product? GetProduct(Guid productId)
    {
        using var connection = Open();
        var units = LoadUnits(connection, productId);
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, store_id, sku, name_ru, barcode, base_unit, base_price, currency,
                   manufacturer, size, material, rating, is_favorite, image_path, category
            FROM products WHERE id = $id
            """;
        command.Parameters.AddWithValue("$id", productId.ToString());
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadProduct(reader, units) : null;
    }

    /// <summary>
    /// Groups unit rows by product id. Without productId it reads the whole table; with it, only
    /// that product's rows. For example rows (A, box), (A, piece), (B, meter) give A → [box, piece]
    /// and B → [meter].
    /// </summary>
    private static Dictionary<Guid, List<ProductUnit>> LoadUnits(SqliteConnection connection, Guid? productId = null)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, product_id, unit, display_name_ru, factor_to_base, is_sellable, price, currency FROM product_units" +
            (productId is null ? string.Empty : " WHERE product_id = $pid");
        if (productId is not null)
        {
            command.Parameters.AddWithValue("$pid", productId.Value.ToString());
        }

        var result = new Dictionary<Guid, List<ProductUnit>>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var unit = new ProductUnit(
                Guid.Parse(reader.GetString(0)),
                Guid.Parse(reader.GetString(1)),
                SqliteConvert.ToEnum<UnitKind>(reader.GetString(2)),
                reader.GetString(3),
                SqliteConvert.ToDec(reader.GetString(4)),
                reader.GetInt64(5) != 0,
                new Money(SqliteConvert.ToDec(reader.GetString(6)), reader.GetString(7)));

            // The first unit seen for a product creates its list; later units of the same product
            // are appended to it.
            if (!result.TryGetValue(unit.ProductId, out var list))
            {
                result[unit.ProductId] = list = new List<ProductUnit>();
            }

            list.Add(unit);
        }

        return result;
    }

    /// <summary>
    /// Ordinals follow the SELECT lists in ListProducts and GetProduct. Only barcode, rating,
    /// image_path and category are checked for NULL; every other column is read as non-null.
    /// </summary>
    private static Product ReadProduct(SqliteDataReader reader, Dictionary<Guid, List<ProductUnit>> units)
    {
        var id = Guid.Parse(reader.GetString(0));
        return new Product(
            id,
            Guid.Parse(reader.GetString(1)),
            reader.GetString(2),
            reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            SqliteConvert.ToEnum<UnitKind>(reader.GetString(5)),
            new Money(SqliteConvert.ToDec(reader.GetString(6)), reader.GetString(7)),
            reader.GetString(8),
            reader.GetString(9),
            SqliteConvert.ToEnum<Material>(reader.GetString(10)),
            units.TryGetValue(id, out var list) ? list : new List<ProductUnit>())
        {
            Rating = reader.IsDBNull(11) ? null : reader.GetString(11),
            IsFavorite = reader.GetInt64(12) != 0,
            ImagePath = reader.IsDBNull(13) ? null : reader.GetString(13),
            Category = reader.IsDBNull(14) ? null : reader.GetString(14),
        };
    }

    // =====================================================================
    // Партии и остатки
    // =====================================================================

    public void AddLot(InventoryLot lot, InventoryMovement receiptMovement)
    {
        // The lot and its receipt movement share one transaction, so stock never increases without
        // the matching movement row, or the reverse.
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        InsertLot(connection, transaction, lot);
        InsertMovement(connection, transaction, receiptMovement);
        transaction.Commit();
    }

    /// <summary>
    /// With productId null every lot is returned; otherwise only that product's lots. The query has
    /// no ORDER BY, so row order is whatever SQLite returns.
    /// </summary>
    public IReadOnlyList<InventoryLot> ListLots(Guid? productId = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, store_id, product_id, quantity_base, unit_cost, currency, received_at, batch_number, expiration_date FROM inventory_lots" +
            (productId is null ? string.Empty : " WHERE product_id = $pid");
        if (productId is not null)
        {
            command.Parameters.AddWithValue("$pid", productId.Value.ToString());
        }

        var result = new List<InventoryLot>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new InventoryLot(
                Guid.Parse(reader.GetString(0)),
                Guid.Parse(reader.GetString(1)),
                Guid.Parse(reader.GetString(2)),
                SqliteConvert.ToDec(reader.GetString(3)),
                new Money(SqliteConvert.ToDec(reader.GetString(4)), reader.GetString(5)),
                SqliteConvert.ToTs(reader.GetString(6)))
            {
                // Batch number and expiration date are optional; a NULL column leaves the property
                // null, and expiration is parsed with ToDay, not ToTs.
                BatchNumber = reader.IsDBNull(7) ? null : reader.GetString(7),
                ExpirationDate = reader.IsDBNull(8) ? null : SqliteConvert.ToDay(reader.GetString(8)),
            });
        }

        return result;
    }

    /// <summary>
    /// Stock in base units is the sum of quantity_base over all the product's lots, added in C#
    /// decimal arithmetic after parsing each text value. For example lots of 10 and 2.5 give 12.5;
    /// a product with no lots gives 0.
    /// </summary>
    public decimal GetStockBase(Guid productId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT quantity_base FROM inventory_lots WHERE product_id = $pid";
        command.Parameters.AddWithValue("$pid", productId.ToString());
        var sum = 0m;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            sum += SqliteConvert.ToDec(reader.GetString(0));
        }

        return sum;
    }

    /// <summary>
    /// Shared by AddLot and RecordSale. On a new id it inserts the full lot; on an existing id only
    /// quantity_base changes, so store, product, cost, receipt time, batch and expiry keep the
    /// values from the first insert. This is how RecordSale writes reduced lot quantities.
    /// </summary>
    private static void InsertLot(SqliteConnection connection, SqliteTransaction transaction, InventoryLot lot)
    {
        Exec(connection, transaction, """
            INSERT INTO inventory_lots (id, store_id, product_id, quantity_base, unit_cost, currency, received_at, batch_number, expiration_date)
            VALUES ($id, $store, $pid, $qty, $cost, $cur, $received, $batch, $expiry)
            ON CONFLICT(id) DO UPDATE SET quantity_base = $qty
            """,
            ("$id", lot.Id.ToString()), ("$store", lot.StoreId.ToString()), ("$pid", lot.ProductId.ToString()),
            ("$qty", SqliteConvert.Dec(lot.QuantityBase)), ("$cost", SqliteConvert.Dec(lot.UnitCost.Amount)),
            ("$cur", lot.UnitCost.Currency), ("$received", SqliteConvert.Ts(lot.ReceivedAtUtc)),
            ("$batch", lot.BatchNumber), ("$expiry", SqliteConvert.Day(lot.ExpirationDate)));
    }

    /// <summary>
    /// A plain insert with no conflict clause: each movement is appended once. LotId, SaleId and
    /// UserId may be null and are then stored as NULL.
    /// </summary>
    private static void InsertMovement(SqliteConnection connection, SqliteTransaction transaction, InventoryMovement movement)
    {
        Exec(connection, transaction, """
            INSERT INTO inventory_movements (id, store_id, product_id, lot_id, quantity_base, reason, sale_id, user_id, occurred_at, note)
            VALUES ($id, $store, $pid, $lot, $qty, $reason, $sale, $user, $at, $note)
            """,
            ("$id", movement.Id.ToString()), ("$store", movement.StoreId.ToString()), ("$pid", movement.ProductId.ToString()),
            ("$lot", movement.LotId?.ToString()), ("$qty", SqliteConvert.Dec(movement.QuantityBase)),
            ("$reason", movement.Reason.ToString()), ("$sale", movement.SaleId?.ToString()),
            ("$user", movement.UserId?.ToString()), ("$at", SqliteConvert.Ts(movement.OccurredAtUtc)), ("$note", movement.Note));
    }

    // =====================================================================
    // Смены кассира
    // =====================================================================

    public void SaveSession(CashierSession session)
    {
        // First save inserts the session; later saves with the same id change only logout time,
        // closing cash and the pending-sync flag, leaving login time and opening cash as first
        // written.
        using var connection = Open();
        Exec(connection, null, """
            INSERT INTO cashier_sessions (id, store_id, user_id, login_at, logout_at, opening_cash, closing_cash, currency, has_pending_sync)
            VALUES ($id, $store, $user, $login, $logout, $open, $close, $cur, $pending)
            ON CONFLICT(id) DO UPDATE SET logout_at = $logout, closing_cash = $close, has_pending_sync = $pending
            """,
            ("$id", session.Id.ToString()), ("$store", session.StoreId.ToString()), ("$user", session.UserId.ToString()),
            ("$login", SqliteConvert.Ts(session.LoginAtUtc)),
            ("$logout", session.LogoutAtUtc is { } logoutAt ? SqliteConvert.Ts(logoutAt) : null),
            ("$open", SqliteConvert.Dec(session.OpeningCash.Amount)),
            ("$close", session.ClosingCash is null ? null : SqliteConvert.Dec(session.ClosingCash.Value.Amount)),
            ("$cur", session.OpeningCash.Currency), ("$pending", session.HasPendingSync ? 1 : 0));
    }

    /// <summary>
    /// Finds the user's session whose logout_at is still NULL; if several exist, the one with the
    /// greatest login_at wins. Returns null when the user has no open session.
    /// </summary>
    public CashierSession? GetOpenSession(Guid userId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, store_id, user_id, login_at, logout_at, opening_cash, closing_cash, currency, has_pending_sync
            FROM cashier_sessions WHERE user_id = $user AND logout_at IS NULL
            ORDER BY login_at DESC LIMIT 1
            """;
        command.Parameters.AddWithValue("$user", userId.ToString());
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        // One currency column serves both opening and closing cash, so both Money values are built
        // with it.
        var currency = reader.GetString(7);
        return new CashierSession(
            Guid.Parse(reader.GetString(0)),
            Guid.Parse(reader.GetString(1)),
            Guid.Parse(reader.GetString(2)),
            SqliteConvert.ToTs(reader.GetString(3)),
            reader.IsDBNull(4) ? null : SqliteConvert.ToTs(reader.GetString(4)),
            new Money(SqliteConvert.ToDec(reader.GetString(5)), currency),
            reader.IsDBNull(6) ? null : new Money(SqliteConvert.ToDec(reader.GetString(6)), currency),
            reader.GetInt64(8) != 0);
    }

    // =====================================================================
    // Продажи
    // =====================================================================

    public void RecordSale(SaleTransaction sale, InventoryDeduction deduction, AuditEvent auditEvent, IReadOnlyList<SyncOutboxEvent> outboxEvents)
    {
        // The whole sale is one transaction: header, lines, updated lots, stock movements, the
        // audit record and outbox events are either all stored or, if any insert throws before
        // Commit, all rolled back.
        using var connection = Open();
        using var transaction = connection.BeginTransaction();

        // Sales are inserted without a conflict clause; HasSale lets callers check for an existing
        // id first.
        Exec(connection, transaction, """
            INSERT INTO sales (id, store_id, cashier_id, session_id, completed_at, discount_amount, discount_reason, discount_user_id, paid, currency, customer_id)
            VALUES ($id, $store, $cashier, $session, $at, $damount, $dreason, $duser, $paid, $cur, $customer)
            """,
            ("$id", sale.Id.ToString()), ("$store", sale.StoreId.ToString()), ("$cashier", sale.CashierId.ToString()),
            ("$session", sale.SessionId.ToString()), ("$at", SqliteConvert.Ts(sale.CompletedAtUtc)),
            ("$damount", sale.Discount is null ? null : SqliteConvert.Dec(sale.Discount.Amount)),
            ("$dreason", sale.Discount?.Reason), ("$duser", sale.Discount?.AppliedByUserId.ToString()),
            ("$paid", SqliteConvert.Dec(sale.Paid.Amount)), ("$cur", sale.Paid.Currency),
            ("$customer", sale.CustomerId?.ToString()));

        // Each line stores both the quantity in the sold unit and quantity_base, plus the optional
        // source line id and the refunded quantity.
        foreach (var line in sale.Lines)
        {
            Exec(connection, transaction, """
                INSERT INTO sale_lines (id, sale_id, product_id, product_name_ru, unit, quantity, quantity_base,
                                        unit_price, currency, kind, source_sale_line_id, refunded_quantity)
                VALUES ($id, $sale, $pid, $name, $unit, $qty, $qtyBase, $price, $cur, $kind, $source, $refunded)
                """,
                ("$id", line.Id.ToString()), ("$sale", sale.Id.ToString()), ("$pid", line.ProductId.ToString()),
                ("$name", line.ProductNameRu), ("$unit", line.Unit.ToString()), ("$qty", SqliteConvert.Dec(line.Quantity)),
                ("$qtyBase", SqliteConvert.Dec(line.QuantityBase)), ("$price", SqliteConvert.Dec(line.UnitPrice.Amount)),
                ("$cur", line.UnitPrice.Currency), ("$kind", line.Kind.ToString()),
                ("$source", line.SourceSaleLineId?.ToString()), ("$refunded", SqliteConvert.Dec(line.RefundedQuantity)));
        }

        // Lots already existing get only their quantity_base overwritten by InsertLot's upsert, so
        // the deduction must carry the final remaining quantity, not the amount taken.
        foreach (var lot in deduction.UpdatedLots)
        {
            InsertLot(connection, transaction, lot);
        }

        foreach (var movement in deduction.Movements)
        {
            InsertMovement(connection, transaction, movement);
        }

        // The audit insert runs inside the sale transaction, so its seq number is assigned and
        // committed together with the sale.
        InsertAudit(connection, transaction, auditEvent);

        // Outbox events are stored with the status and timestamps they carry; ListPendingOutbox
        // later picks up those whose status is Pending or Failed.
        foreach (var evt in outboxEvents)
        {
            Exec(connection, transaction, """
                INSERT INTO sync_outbox (id, store_id, session_id, type, aggregate_type, aggregate_id, payload_json,
                                         idempotency_key, status, created_at, synced_at, last_error)
                VALUES ($id, $store, $session, $type, $aggType, $aggId, $payload, $key, $status, $created, $synced, $error)
                """,
                ("$id", evt.Id.ToString()), ("$store", evt.StoreId.ToString()), ("$session", evt.SessionId.ToString()),
                ("$type", evt.Type.ToString()), ("$aggType", evt.AggregateType), ("$aggId", evt.AggregateId.ToString()),
                ("$payload", evt.PayloadJson), ("$key", evt.IdempotencyKey), ("$status", evt.Status.ToString()),
                ("$created", SqliteConvert.Ts(evt.CreatedAtUtc)),
                ("$synced", evt.SyncedAtUtc is { } syncedAt ? SqliteConvert.Ts(syncedAt) : null),
                ("$error", evt.LastError));
        }

        transaction.Commit();
    }

    /// <summary>
    /// Uses the half-open range [fromUtc, toUtc): a sale completed exactly at fromUtc is included,
    /// one completed exactly at toUtc is not. Lines are read first and grouped by sale id, then the
    /// sale headers in completed_at order take their lists.
    /// </summary>
    public IReadOnlyList<SaleTransaction> ListSales(DateTimeOffset fromUtc, DateTimeOffset toUtc)
    {
        using var connection = Open();

        var linesBySale = new Dictionary<Guid, List<SaleLine>>();
        // The using block disposes the line reader and command before the sale query runs on the
        // same connection.
        using (var lineCommand = connection.CreateCommand())
        {
            // The join applies the same date filter as the header query, so only lines of sales in
            // the range are loaded.
            lineCommand.CommandText = """
                SELECT l.id, l.sale_id, l.product_id, l.product_name_ru, l.unit, l.quantity, l.quantity_base,
                       l.unit_price, l.currency, l.kind, l.source_sale_line_id, l.refunded_quantity
                FROM sale_lines l JOIN sales s ON s.id = l.sale_id
                WHERE s.completed_at >= $from AND s.completed_at < $to
                """;
            lineCommand.Parameters.AddWithValue("$from", SqliteConvert.Ts(fromUtc));
            lineCommand.Parameters.AddWithValue("$to", SqliteConvert.Ts(toUtc));
            using var reader = lineCommand.ExecuteReader();
            while (reader.Read())
            {
                var saleId = Guid.Parse(reader.GetString(1));
                var line = new SaleLine(
                    Guid.Parse(reader.GetString(0)),
                    Guid.Parse(reader.GetString(2)),
                    reader.GetString(3),
                    SqliteConvert.ToEnum<UnitKind>(reader.GetString(4)),
                    SqliteConvert.ToDec(reader.GetString(5)),
                    SqliteConvert.ToDec(reader.GetString(6)),
                    new Money(SqliteConvert.ToDec(reader.GetString(7)), reader.GetString(8)),
                    SqliteConvert.ToEnum<SaleLineKind>(reader.GetString(9)))
                {
                    SourceSaleLineId = reader.IsDBNull(10) ? null : Guid.Parse(reader.GetString(10)),
                    RefundedQuantity = SqliteConvert.ToDec(reader.GetString(11)),
                };
                // Groups lines per sale id the same way LoadUnits groups units per product.
                if (!linesBySale.TryGetValue(saleId, out var list))
                {
                    linesBySale[saleId] = list = new List<SaleLine>();
                }

                list.Add(line);
            }
        }

        using var saleCommand = connection.CreateCommand();
        saleCommand.CommandText = """
            SELECT id, store_id, cashier_id, session_id, completed_at, discount_amount, discount_reason, discount_user_id,
                   paid, currency, customer_id
            FROM sales WHERE completed_at >= $from AND completed_at < $to ORDER BY completed_at
            """;
        saleCommand.Parameters.AddWithValue("$from", SqliteConvert.Ts(fromUtc));
        saleCommand.Parameters.AddWithValue("$to", SqliteConvert.Ts(toUtc));

        var result = new List<SaleTransaction>();
        using var saleReader = saleCommand.ExecuteReader();
        while (saleReader.Read())
        {
            var saleId = Guid.Parse(saleReader.GetString(0));
            var currency = saleReader.GetString(9);
            // A Discount is built only when discount_amount is not NULL; reason and user id are
            // then read as non-null.
            var discount = saleReader.IsDBNull(5)
                ? null
                : new Discount(SqliteConvert.ToDec(saleReader.GetString(5)), saleReader.GetString(6), Guid.Parse(saleReader.GetString(7)));
            result.Add(new SaleTransaction(
                saleId,
                Guid.Parse(saleReader.GetString(1)),
                Guid.Parse(saleReader.GetString(2)),
                Guid.Parse(saleReader.GetString(3)),
                SqliteConvert.ToTs(saleReader.GetString(4)),
                linesBySale.TryGetValue(saleId, out var lines) ? lines : new List<SaleLine>(),
                discount,
                new Money(SqliteConvert.ToDec(saleReader.GetString(8)), currency))
            {
                CustomerId = saleReader.IsDBNull(10) ? null : Guid.Parse(saleReader.GetString(10)),
            });
        }

        return result;
    }

    /// <summary>
    /// True when a sale row with this id exists; ExecuteScalar yields null when the query returns
    /// no row.
    /// </summary>
    public bool HasSale(Guid saleId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sales WHERE id = $id LIMIT 1";
        command.Parameters.AddWithValue("$id", saleId.ToString());
        return command.ExecuteScalar() is not null;
    }

    // =====================================================================
    // Покупатели
    // =====================================================================

    public void UpsertCustomer(Customer customer)
    {
        // Upsert keyed on id; on an existing customer only name, phone, note and loyalty points
        // change, while store id and creation time keep their first values.
        using var connection = Open();
        Exec(connection, null, """
            INSERT INTO customers (id, store_id, name, phone, note, loyalty_points, created_at)
            VALUES ($id, $store, $name, $phone, $note, $points, $created)
            ON CONFLICT(id) DO UPDATE SET name = $name, phone = $phone, note = $note, loyalty_points = $points
            """,
            ("$id", customer.Id.ToString()), ("$store", customer.StoreId.ToString()), ("$name", customer.Name),
            ("$phone", customer.Phone), ("$note", customer.Note), ("$points", customer.LoyaltyPoints),
            ("$created", SqliteConvert.Ts(customer.CreatedAtUtc)));
    }

    /// <summary>
    /// Returns all customers ordered by name; phone and note may be null.
    /// </summary>
    public IReadOnlyList<Customer> ListCustomers()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, store_id, name, phone, note, loyalty_points, created_at FROM customers ORDER BY name";
        using var reader = command.ExecuteReader();
        var result = new List<Customer>();
        while (reader.Read())
        {
            result.Add(new Customer(
                Guid.Parse(reader.GetString(0)),
                Guid.Parse(reader.GetString(1)),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                (int)reader.GetInt64(5),
                SqliteConvert.ToTs(reader.GetString(6))));
        }

        return result;
    }

    // =====================================================================
    // Финансовый журнал
    // =====================================================================

    public void AddFinanceEntry(FinanceEntry entry)
    {
        // Validate runs before any connection is opened, so an entry it rejects by throwing never
        // reaches the database.
        entry.Validate();
        using var connection = Open();
        // A plain insert with no conflict clause: entries are only appended, never updated here.
        Exec(connection, null, """
            INSERT INTO finance_entries (id, store_id, kind, category, amount, currency, note, occurred_at, user_id)
            VALUES ($id, $store, $kind, $category, $amount, $cur, $note, $at, $user)
            """,
            ("$id", entry.Id.ToString()), ("$store", entry.StoreId.ToString()), ("$kind", entry.Kind.ToString()),
            ("$category", entry.Category), ("$amount", SqliteConvert.Dec(entry.Amount.Amount)), ("$cur", entry.Amount.Currency),
            ("$note", entry.Note), ("$at", SqliteConvert.Ts(entry.OccurredAtUtc)), ("$user", entry.UserId?.ToString()));
    }

    /// <summary>
    /// Same half-open range as ListSales: occurred_at &gt;= fromUtc and &lt; toUtc, oldest first.
    /// </summary>
    public IReadOnlyList<FinanceEntry> ListFinanceEntries(DateTimeOffset fromUtc, DateTimeOffset toUtc)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, store_id, kind, category, amount, currency, note, occurred_at, user_id
            FROM finance_entries WHERE occurred_at >= $from AND occurred_at < $to ORDER BY occurred_at
            """;
        command.Parameters.AddWithValue("$from", SqliteConvert.Ts(fromUtc));
        command.Parameters.AddWithValue("$to", SqliteConvert.Ts(toUtc));
        using var reader = command.ExecuteReader();
        var result = new List<FinanceEntry>();
        while (reader.Read())
        {
            var currency = reader.GetString(5);
            result.Add(new FinanceEntry(
                Guid.Parse(reader.GetString(0)),
                Guid.Parse(reader.GetString(1)),
                SqliteConvert.ToEnum<FinanceEntryKind>(reader.GetString(2)),
                reader.GetString(3),
                new Money(SqliteConvert.ToDec(reader.GetString(4)), currency),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                SqliteConvert.ToTs(reader.GetString(7)),
                reader.IsDBNull(8) ? null : Guid.Parse(reader.GetString(8))));
        }

        return result;
    }

    // =====================================================================
    // Долги покупателей
    // =====================================================================

    public void UpsertCustomerDebt(CustomerDebtAccount debt)
    {
        // Validated before the write, as in AddFinanceEntry.
        debt.Validate();
        using var connection = Open();
        // On an existing id only paid, remaining, closed time and debtor name and phone change;
        // original amount, sale, customer, currency, creation time and creator keep their first
        // values.
        Exec(connection, null, """
            INSERT INTO customer_debts (id, store_id, sale_id, customer_id, debtor_name, debtor_phone,
                                        original_amount, paid_amount, remaining_amount, currency, created_at, closed_at, created_by)
            VALUES ($id, $store, $sale, $customer, $name, $phone, $orig, $paid, $remaining, $cur, $created, $closed, $by)
            ON CONFLICT(id) DO UPDATE SET
                paid_amount = $paid, remaining_amount = $remaining, closed_at = $closed,
                debtor_name = $name, debtor_phone = $phone
            """,
            ("$id", debt.Id.ToString()), ("$store", debt.StoreId.ToString()), ("$sale", debt.SaleId.ToString()),
            ("$customer", debt.CustomerId?.ToString()), ("$name", debt.DebtorName), ("$phone", debt.DebtorPhone),
            ("$orig", SqliteConvert.Dec(debt.OriginalAmount.Amount)), ("$paid", SqliteConvert.Dec(debt.PaidAmount.Amount)),
            ("$remaining", SqliteConvert.Dec(debt.RemainingAmount.Amount)), ("$cur", debt.OriginalAmount.Currency),
            ("$created", SqliteConvert.Ts(debt.CreatedAtUtc)),
            ("$closed", debt.ClosedAtUtc is { } closedAt ? SqliteConvert.Ts(closedAt) : null),
            ("$by", debt.CreatedByUserId.ToString()));
    }

    /// <summary>
    /// With openOnly the WHERE clause keeps only debts whose closed_at is NULL; the ORDER BY is
    /// appended after it so the SQL stays valid in both cases, newest debts first.
    /// </summary>
    public IReadOnlyList<CustomerDebtAccount> ListCustomerDebts(bool openOnly = false)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, store_id, sale_id, customer_id, debtor_name, debtor_phone, original_amount,
                   paid_amount, remaining_amount, currency, created_at, closed_at, created_by
            FROM customer_debts
            """ + (openOnly ? " WHERE closed_at IS NULL" : string.Empty) + " ORDER BY created_at DESC";
        using var reader = command.ExecuteReader();
        var result = new List<CustomerDebtAccount>();
        while (reader.Read())
        {
            // All three amounts share the single currency column.
            var currency = reader.GetString(9);
            result.Add(new CustomerDebtAccount(
                Guid.Parse(reader.GetString(0)),
                Guid.Parse(reader.GetString(1)),
                Guid.Parse(reader.GetString(2)),
                reader.IsDBNull(3) ? null : Guid.Parse(reader.GetString(3)),
                reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                new Money(SqliteConvert.ToDec(reader.GetString(6)), currency),
                new Money(SqliteConvert.ToDec(reader.GetString(7)), currency),
                new Money(SqliteConvert.ToDec(reader.GetString(8)), currency),
                SqliteConvert.ToTs(reader.GetString(10)),
                reader.IsDBNull(11) ? null : SqliteConvert.ToTs(reader.GetString(11)),
                Guid.Parse(reader.GetString(12))));
        }

        return result;
    }

    /// <summary>
    /// Records the payment and updates the debt's running totals in one transaction.
    /// </summary>
    public void AddCustomerDebtPayment(CustomerDebtPayment payment)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();

        Exec(connection, transaction, """
            INSERT INTO customer_debt_payments (id, store_id, debt_id, amount, currency, occurred_at, user_id, note)
            VALUES ($id, $store, $debt, $amount, $cur, $at, $user, $note)
            """,
            ("$id", payment.Id.ToString()), ("$store", payment.StoreId.ToString()), ("$debt", payment.DebtId.ToString()),
            ("$amount", SqliteConvert.Dec(payment.Amount.Amount)), ("$cur", payment.Amount.Currency),
            ("$at", SqliteConvert.Ts(payment.OccurredAtUtc)), ("$user", payment.UserId?.ToString()), ("$note", payment.Note));

        // The query command must carry the transaction because the connection already has one
        // open; the running totals are read inside it.
        using (var debtQuery = connection.CreateCommand())
        {
            debtQuery.Transaction = transaction;
            debtQuery.CommandText = "SELECT paid_amount, remaining_amount FROM customer_debts WHERE id = $id";
            debtQuery.Parameters.AddWithValue("$id", payment.DebtId.ToString());
            using var reader = debtQuery.ExecuteReader();
            if (reader.Read())
            {
                // Paid grows by the payment; remaining shrinks but is clamped at 0. With remaining
                // 300 and paid 200, a payment of 100 gives paid 300 and remaining 200; a payment
                // of 500 gives paid 700 and remaining 0.
                var paid = SqliteConvert.ToDec(reader.GetString(0)) + payment.Amount.Amount;
                var remaining = Math.Max(0m, SqliteConvert.ToDec(reader.GetString(1)) - payment.Amount.Amount);
                // The reader is closed before the UPDATE runs on the same connection so the read
                // of the debt row is finished before that row is rewritten.
                reader.Close();
                // closed_at is set to the payment time once remaining reaches 0 and written as
                // NULL otherwise, so the debt stays open until fully paid.
                Exec(connection, transaction, "UPDATE customer_debts SET paid_amount = $paid, remaining_amount = $remaining, closed_at = $closed WHERE id = $id",
                    ("$paid", SqliteConvert.Dec(paid)), ("$remaining", SqliteConvert.Dec(remaining)),
                    ("$closed", remaining <= 0 ? SqliteConvert.Ts(payment.OccurredAtUtc) : null),
                    ("$id", payment.DebtId.ToString()));
            }
        }

        // If no debt has payment.DebtId, the payment row is still committed and no debt row
        // changes.
        transaction.Commit();
    }

    // =====================================================================
    // Аудит
    // =====================================================================

    private static void InsertAudit(SqliteConnection connection, SqliteTransaction transaction, AuditEvent auditEvent)
    {
        Exec(connection, transaction, """
            INSERT INTO audit_events (id, store_id, user_id, session_id, action, entity_type, entity_id, occurred_at, payload_json, previous_hash, hash, seq)
            VALUES ($id, $store, $user, $session, $action, $etype, $eid, $at, $payload, $prev, $hash,
                    (SELECT COALESCE(MAX(seq), 0) + 1 FROM audit_events))
            """,
            ("$id", auditEvent.Id.ToString()), ("$store", auditEvent.StoreId.ToString()),
            ("$user", auditEvent.UserId?.ToString()), ("$session", auditEvent.SessionId?.ToString()),
            ("$action", auditEvent.Action.ToString()), ("$etype", auditEvent.EntityType), ("$eid", auditEvent.EntityId?.ToString()),
            ("$at", SqliteConvert.Ts(auditEvent.OccurredAtUtc)), ("$payload", auditEvent.PayloadJson),
            ("$prev", auditEvent.PreviousHash), ("$hash", auditEvent.Hash));
    }

    /// <summary>
    /// Returns the hash of the event with the highest seq, or null when the table is empty or that
    /// hash is NULL.
    /// </summary>
    public string? GetLastAuditHash()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT hash FROM audit_events ORDER BY seq DESC LIMIT 1";
        return command.ExecuteScalar() as string;
    }

    // =====================================================================
    // Очередь исходящей синхронизации
    // =====================================================================

    public IReadOnlyList<SyncOutboxEvent> ListPendingOutbox(int limit = 500)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, store_id, session_id, type, aggregate_type, aggregate_id, payload_json, idempotency_key, status, created_at, synced_at, last_error
            FROM sync_outbox WHERE status IN ('Pending', 'Failed') ORDER BY created_at LIMIT $limit
            """;
        command.Parameters.AddWithValue("$limit", limit);
        using var reader = command.ExecuteReader();
        var result = new List<SyncOutboxEvent>();
        while (reader.Read())
        {
            result.Add(new SyncOutboxEvent(
                Guid.Parse(reader.GetString(0)),
                Guid.Parse(reader.GetString(1)),
                Guid.Parse(reader.GetString(2)),
                SqliteConvert.ToEnum<SyncEventType>(reader.GetString(3)),
                reader.GetString(4),
                Guid.Parse(reader.GetString(5)),
                reader.GetString(6),
                reader.GetString(7),
                SqliteConvert.ToEnum<SyncEventStatus>(reader.GetString(8)),
                SqliteConvert.ToTs(reader.GetString(9)),
                reader.IsDBNull(10) ? null : SqliteConvert.ToTs(reader.GetString(10)),
                reader.IsDBNull(11) ? null : reader.GetString(11)));
        }

        return result;
    }

    /// <summary>
    /// All ids are updated in one transaction with the same synced time, and last_error is cleared.
    /// An empty collection commits nothing; an unknown id updates no row and raises no error.
    /// </summary>
    public void MarkOutboxSynced(IReadOnlyCollection<Guid> eventIds, DateTimeOffset nowUtc)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        foreach (var id in eventIds)
        {
            Exec(connection, transaction, "UPDATE sync_outbox SET status = 'Synced', synced_at = $at, last_error = NULL WHERE id = $id",
                ("$at", SqliteConvert.Ts(nowUtc)), ("$id", id.ToString()));
        }

        transaction.Commit();
    }

    /// <summary>
    /// Sets the status to Failed and stores the error text; the event keeps its place in
    /// ListPendingOutbox results so it is retried. An unknown id changes nothing.
    /// </summary>
    public void MarkOutboxFailed(Guid eventId, string error)
    {
        using var connection = Open();
        Exec(connection, null, "UPDATE sync_outbox SET status = 'Failed', last_error = $error WHERE id = $id",
            ("$error", error), ("$id", eventId.ToString()));
    }
}
