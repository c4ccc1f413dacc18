using Microsoft.Data.Sqlite;

namespace Plumber.Infrastructure.Sqlite;

/// <summary>Создаёт локальную схему SQLite при первом запуске.</summary>
/// <remarks>
/// Создание таблиц SQLite (упрощённо; для продакшена — EF Core Migrations).
/// </remarks>
internal static class SqliteSchema
{
    /// <summary>
    /// Safe to call on every start because each statement uses IF NOT EXISTS, so an existing
    /// database keeps its tables and rows. Existing tables are never altered, so a column added to
    /// a definition here does not reach a database created earlier. The connection must already be
    /// open.
    /// Creates the tables and indexes if they are missing; the connection must already be open.
    /// </summary>
    public static void Ensure(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        // WAL mode is stored in the database file and lets readers proceed while a write is in
        // progress. No foreign keys are declared, so SQLite does not check the ids that link
        // tables. Amounts, quantities and prices are TEXT, so ORDER BY on them sorts as strings.
        // The UNIQUE idempotency_key makes a second outbox row with the same key fail instead of
        // queuing a duplicate. user_name is unique across all stores, not per store.
        // All statements run as one batch; every CREATE uses IF NOT EXISTS, so calling this on an
        // existing database leaves tables, rows and indexes as they are, and any column added
        // later is never applied to an older file.
        command.CommandText = """
PRAGMA journal_mode = WAL;

CREATE TABLE IF NOT EXISTS users (
    id TEXT PRIMARY KEY,
    store_id TEXT NOT NULL,
    user_name TEXT NOT NULL UNIQUE,
    display_name TEXT NOT NULL,
    role TEXT NOT NULL,
    is_active INTEGER NOT NULL,
    password_hash TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS products (
    id TEXT PRIMARY KEY,
    store_id TEXT NOT NULL,
    sku TEXT NOT NULL,
    name_ru TEXT NOT NULL,
    barcode TEXT NULL,
    base_unit TEXT NOT NULL,
    base_price TEXT NOT NULL,
    currency TEXT NOT NULL,
    manufacturer TEXT NOT NULL DEFAULT '',
    size TEXT NOT NULL DEFAULT '',
    material TEXT NOT NULL DEFAULT 'Unspecified',
    rating TEXT NULL,
    is_favorite INTEGER NOT NULL DEFAULT 0,
    image_path TEXT NULL,
    category TEXT NULL
);

CREATE TABLE IF NOT EXISTS product_units (
    id TEXT PRIMARY KEY,
    product_id TEXT NOT NULL,
    unit TEXT NOT NULL,
    display_name_ru TEXT NOT NULL,
    factor_to_base TEXT NOT NULL,
    is_sellable INTEGER NOT NULL,
    price TEXT NOT NULL,
    currency TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_product_units_product ON product_units(product_id);

CREATE TABLE IF NOT EXISTS inventory_lots (
    id TEXT PRIMARY KEY,
    store_id TEXT NOT NULL,
    product_id TEXT NOT NULL,
    quantity_base TEXT NOT NULL,
    unit_cost TEXT NOT NULL,
    currency TEXT NOT NULL,
    received_at TEXT NOT NULL,
    batch_number TEXT NULL,
    expiration_date TEXT NULL
);
CREATE INDEX IF NOT EXISTS ix_lots_product ON inventory_lots(product_id);

CREATE TABLE IF NOT EXISTS inventory_movements (
    id TEXT PRIMARY KEY,
    store_id TEXT NOT NULL,
    product_id TEXT NOT NULL,
    lot_id TEXT NULL,
    quantity_base TEXT NOT NULL,
    reason TEXT NOT NULL,
    sale_id TEXT NULL,
    user_id TEXT NULL,
    occurred_at TEXT NOT NULL,
    note TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_movements_product ON inventory_movements(product_id);

CREATE TABLE IF NOT EXISTS cashier_sessions (
    id TEXT PRIMARY KEY,
    store_id TEXT NOT NULL,
    user_id TEXT NOT NULL,
    login_at TEXT NOT NULL,
    logout_at TEXT NULL,
    opening_cash TEXT NOT NULL,
    closing_cash TEXT NULL,
    currency TEXT NOT NULL,
    has_pending_sync INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS sales (
    id TEXT PRIMARY KEY,
    store_id TEXT NOT NULL,
    cashier_id TEXT NOT NULL,
    session_id TEXT NOT NULL,
    completed_at TEXT NOT NULL,
    discount_amount TEXT NULL,
    discount_reason TEXT NULL,
    discount_user_id TEXT NULL,
    paid TEXT NOT NULL,
    currency TEXT NOT NULL,
    customer_id TEXT NULL
);
CREATE INDEX IF NOT EXISTS ix_sales_completed ON sales(completed_at);

CREATE TABLE IF NOT EXISTS sale_lines (
    id TEXT PRIMARY KEY,
    sale_id TEXT NOT NULL,
    product_id TEXT NOT NULL,
    product_name_ru TEXT NOT NULL,
    unit TEXT NOT NULL,
    quantity TEXT NOT NULL,
    quantity_base TEXT NOT NULL,
    unit_price TEXT NOT NULL,
    currency TEXT NOT NULL,
    kind TEXT NOT NULL,
    source_sale_line_id TEXT NULL,
    refunded_quantity TEXT NOT NULL DEFAULT '0'
);
CREATE INDEX IF NOT EXISTS ix_sale_lines_sale ON sale_lines(sale_id);

CREATE TABLE IF NOT EXISTS customers (
    id TEXT PRIMARY KEY,
    store_id TEXT NOT NULL,
    name TEXT NOT NULL,
    phone TEXT NULL,
    note TEXT NULL,
    loyalty_points INTEGER NOT NULL,
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS finance_entries (
    id TEXT PRIMARY KEY,
    store_id TEXT NOT NULL,
    kind TEXT NOT NULL,
    category TEXT NOT NULL,
    amount TEXT NOT NULL,
    currency TEXT NOT NULL,
    note TEXT NULL,
    occurred_at TEXT NOT NULL,
    user_id TEXT NULL
);

CREATE TABLE IF NOT EXISTS audit_events (
    id TEXT PRIMARY KEY,
    store_id TEXT NOT NULL,
    user_id TEXT NULL,
    session_id TEXT NULL,
    action TEXT NOT NULL,
    entity_type TEXT NOT NULL,
    entity_id TEXT NULL,
    occurred_at TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    previous_hash TEXT NULL,
    hash TEXT NOT NULL,
    seq INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_audit_seq ON audit_events(seq);

CREATE TABLE IF NOT EXISTS customer_debts (
    id TEXT PRIMARY KEY,
    store_id TEXT NOT NULL,
    sale_id TEXT NOT NULL,
    customer_id TEXT NULL,
    debtor_name TEXT NOT NULL,
    debtor_phone TEXT NULL,
    original_amount TEXT NOT NULL,
    paid_amount TEXT NOT NULL,
    remaining_amount TEXT NOT NULL,
    currency TEXT NOT NULL,
    created_at TEXT NOT NULL,
    closed_at TEXT NULL,
    created_by TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_debts_open ON customer_debts(closed_at);

CREATE TABLE IF NOT EXISTS customer_debt_payments (
    id TEXT PRIMARY KEY,
    store_id TEXT NOT NULL,
    debt_id TEXT NOT NULL,
    amount TEXT NOT NULL,
    currency TEXT NOT NULL,
    occurred_at TEXT NOT NULL,
    user_id TEXT NULL,
    note TEXT NULL
);
CREATE INDEX IF NOT EXISTS ix_debt_payments_debt ON customer_debt_payments(debt_id);

CREATE TABLE IF NOT EXISTS sync_outbox (
    id TEXT PRIMARY KEY,
    store_id TEXT NOT NULL,
    session_id TEXT NOT NULL,
    type TEXT NOT NULL,
    aggregate_type TEXT NOT NULL,
    aggregate_id TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    idempotency_key TEXT NOT NULL UNIQUE,
    status TEXT NOT NULL,
    created_at TEXT NOT NULL,
    synced_at TEXT NULL,
    last_error TEXT NULL
);
CREATE INDEX IF NOT EXISTS ix_outbox_status ON sync_outbox(status);
""";
        // The statements run in order without a transaction. If one fails, those before it stay
        // applied, and the next call skips them.
        command.ExecuteNonQuery();
    }
}
