/*
 * Builds the sales screen and runs an automated screenshot tour of the main window. BuildSalesView
 * reads today's sales and the open customer debts from the store, then lays out two metric tiles,
 * a scrolling list of sales and a debt list with settle buttons. TryStartUiTour does nothing
 * unless PLUMBER_UI_TOUR names an output folder. When it does, a Root.Loaded handler resizes the
 * window and captures the login screen. It then seeds demo data if the store is empty, logs in
 * through TourLogin, and moves through the tabs with SelectTab, saving a PNG of each. Finally it
 * writes a done or failure file and exits the app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Plumber.Application;
using Plumber.Domain;
using Plumber.Domain.Finance;
using Plumber.Domain.Inventory;
using Plumber.Domain.Sales;
using Plumber.Domain.Security;
using Plumber.Domain.Sync;

namespace Plumber.App.WinUI;

public sealed partial class MainWindow : Window
{
    private UIElement BuildSalesView()
    {
        // Takings over the current UTC calendar day.
        var utcNow = DateTimeOffset.UtcNow;
        // Midnight of the current UTC date, fixed to offset zero, so at 21:30 UTC the window runs
        // from that day's 00:00 UTC to the next 00:00 UTC whatever the machine's time zone.
        var today = utcNow.Date;
        var fromUtc = new DateTimeOffset(today, TimeSpan.Zero);
        var toUtc = fromUtc.AddDays(1);
        var todaysSales = store.ListSales(fromUtc, toUtc);
        // Sum over an empty list is zero, so the revenue tile still shows a value when nothing was
        // sold.
        var revenue = todaysSales.Sum(s => s.Total.Amount);

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(Ui.H1("Продажи за сегодня"));

        var metrics = new Grid { ColumnSpacing = 12 };
        metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var countTile = Ui.MetricTile("Чеков", todaysSales.Count.ToString());
        Grid.SetColumn(countTile, 0);
        metrics.Children.Add(countTile);
        var revenueTile = Ui.MetricTile("Выручка", Ui.Tjs(revenue));
        Grid.SetColumn(revenueTile, 1);
        metrics.Children.Add(revenueTile);
        stack.Children.Add(metrics);

        var list = new StackPanel { Spacing = 8 };
        // Newest sale first; the row shows local clock time, while the day window above is chosen
        // in UTC.
        foreach (var sale in todaysSales.OrderByDescending(s => s.CompletedAtUtc))
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel();
            text.Children.Add(Ui.Body(sale.CompletedAtUtc.ToLocalTime().ToString("HH:mm"), bold: true));
            text.Children.Add(Ui.Muted(
                $"Позиций: {sale.Lines.Count}" + (sale.Discount is null ? string.Empty : $" · скидка {sale.Discount.Amount:0.00}"),
                12));
            Grid.SetColumn(text, 0);
            row.Children.Add(text);

            var amount = Ui.Body(Ui.Tjs(sale.Total.Amount), bold: true);
            amount.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(amount, 1);
            row.Children.Add(amount);

            list.Children.Add(Ui.Card(row));
        }

        // After the loop, so this placeholder is the list's only child when the day has no sales.
        if (todaysSales.Count == 0)
        {
            list.Children.Add(Ui.Muted("Продаж пока нет."));
        }

        // The height cap makes a long sale list scroll instead of pushing the debt section further
        // down.
        stack.Children.Add(new ScrollViewer { Content = list, MaxHeight = 380 });

        // Debts customers owe the store. They sit outside the revenue card above on
        // purpose: this view is about money the till actually took today.
        var debts = store.ListCustomerDebts(openOnly: true);
        // The whole debt section, heading included, is omitted when no debt is open.
        if (debts.Count > 0)
        {
            // The heading carries the total still owed, summed from each debt's remaining amount.
            stack.Children.Add(Ui.H2("Долги · " + Ui.Tjs(debts.Sum(d => d.RemainingAmount.Amount))));

            var debtList = new StackPanel { Spacing = 8 };
            foreach (var debt in debts)
            {
                var row = new Grid { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var who = new StackPanel();
                who.Children.Add(Ui.Body(debt.DebtorName, bold: true));
                // The cast truncates, so a debt 20.9 days old counts as 20 days.
                var days = (int)(DateTimeOffset.UtcNow - debt.CreatedAtUtc).TotalDays;
                who.Children.Add(Ui.Muted(
                    $"{debt.DebtorPhone ?? "без телефона"} · {days} дн назад · оплачено {Ui.Tjs(debt.PaidAmount.Amount)}", 12));
                Grid.SetColumn(who, 0);
                row.Children.Add(who);

                var remaining = Ui.Body(Ui.Tjs(debt.RemainingAmount.Amount), bold: true);
                remaining.VerticalAlignment = VerticalAlignment.Center;
                // Strictly greater than the threshold: a debt exactly RecoOverdueDebtDays old
                // stays in the normal colour.
                remaining.Foreground = Ui.Brush(days > RecoOverdueDebtDays ? Ui.Danger : Ui.TextPrimary);
                Grid.SetColumn(remaining, 1);
                row.Children.Add(remaining);

                // Each foreach iteration has its own debt variable, so every button settles the
                // debt of its own row.
                var settle = Ui.SecondaryButton("Погасить", async (_, _) => await PromptSettleDebtAsync(debt));
                Grid.SetColumn(settle, 2);
                row.Children.Add(settle);

                debtList.Children.Add(Ui.Card(row));
            }

            stack.Children.Add(new ScrollViewer { Content = debtList, MaxHeight = 260 });
        }

        return stack;
    }

    private void TryStartUiTour()
    {
        var outDir = Environment.GetEnvironmentVariable("PLUMBER_UI_TOUR");
        // An unset or whitespace-only variable leaves the tour off and the app starts normally.
        if (string.IsNullOrWhiteSpace(outDir))
        {
            return;
        }

        // Creates the output folder, including missing parents, and does nothing if it already
        // exists.
        Directory.CreateDirectory(outDir);
        // The work runs once the root has loaded, when XamlRoot and its rasterization scale can be
        // read.
        Root.Loaded += async (_, _) =>
        {
            try
            {
                // Client area is logical DIPs; multiply to hit 1440x880 physical pixels.
                var scale = Root.XamlRoot?.RasterizationScale ?? 1.0;
                AppWindow.Resize(new Windows.Graphics.SizeInt32(
                    (int)(1440 * scale), (int)(880 * scale)));
                // Fixed waits give layout and rendering time to finish before each capture.
                await Task.Delay(700); // layout settle
                await CapturePngAsync(Path.Combine(outDir, "01-login.png"));

                SeedTourDemoData();
                // Logs in before the tab loop because SelectTab finds nothing until BuildShell has
                // created the shell.
                TourLogin();
                await Task.Delay(500);

                foreach (var (tag, file) in new[]
                {
                    ("pos", "02-pos.png"),
                    ("products", "03-products.png"),
                    ("stock", "04-stock.png"),
                    ("sales", "05-sales.png"),
                    ("recommendations", "06-recommendations.png"),
                    ("settings", "07-settings.png"),
                    ("updates", "08-updates.png"),
                })
                {
                    // A tag that matches no menu item leaves the current tab selected, and the
                    // screenshot is still taken.
                    SelectTab(tag);
                    if (tag == "pos")
                    {
                        // Demo-only cart state so the POS shot shows a ready cashier screen.
                        PreloadTourCart();
                        RefreshCart();
                    }

                    await Task.Delay(650);
                    await CapturePngAsync(Path.Combine(outDir, file));
                }

                // The marker holds a round-trip ("O") UTC timestamp, so a script watching the
                // folder can tell the run finished.
                await File.WriteAllTextAsync(Path.Combine(outDir, "TOUR_DONE"), DateTimeOffset.UtcNow.ToString("O"));
            }
            catch (Exception ex)
            {
                // Any exception, including a missing admin user in TourLogin, is written to this
                // file in place of the marker.
                await File.WriteAllTextAsync(Path.Combine(outDir, "TOUR_FAILED.txt"), ex.ToString());
            }
            finally
            {
                // Runs whether the tour succeeded or failed, so a tour run always closes the app.
                Microsoft.UI.Xaml.Application.Current.Exit();
            }
        };
    }

    private void TourLogin()
    {
        // Needs an existing "admin" user; without one the tour stops through its catch block.
        currentUser = store.GetUserByUserName("admin")
            ?? throw new InvalidOperationException("tour: seeded admin missing");
        // A fresh session with 500 somoni opening cash, saved before the shell is built so the
        // shell starts with a session.
        session = new CashierSession(
            Guid.NewGuid(),
            settings.StoreId,
            currentUser.Id,
            DateTimeOffset.UtcNow,
            LogoutAtUtc: null,
            OpeningCash: Money.Somoni(500));
        store.SaveSession(session);
        BuildShell();
    }

    private void SelectTab(string tag)
    {
        // Before the shell exists there are no menu items to select.
        if (shell is null)
        {
            return;
        }

        foreach (var item in shell.MenuItems.OfType<NavigationViewItem>())
        {
            // The first menu item whose Tag equals the given string is selected; later duplicates
            // are ignored.
            if ((string?)item.Tag == tag)
            {
                shell.SelectedItem = item;
                return;
            }
        }
    }

    private void SeedTourDemoData()
    {
        // Any existing product skips all seeding, including sales and the debt, so repeated tours
        // do not duplicate demo data.
        if (store.ListProducts().Count > 0)
        {
            return;
        }

        var nowUtc = DateTimeOffset.UtcNow;

        // Each row is SKU, name, barcode, unit kind, price, brand, size, material, pressure
        // rating, category, opening stock and expiry. Only the sealant has an expiry, 14 months
        // ahead. The cast on the first row makes the last element nullable for every row.
        var catalog = new[]
        {
            ("PPR-20", "Труба PPR 20мм", "4600000000017", UnitKind.Metre, 15m, "Valtec", "20mm", Material.Ppr, "PN20", "Трубы", 240m, (DateOnly?)null),
            ("PPR-32", "Труба PPR 32мм", "4600000000024", UnitKind.Metre, 28m, "Valtec", "32mm", Material.Ppr, "PN20", "Трубы", 120m, null),
            ("KR-12", "Кран шаровой 1/2\"", "4600000000031", UnitKind.Piece, 65m, "Itap", "1/2\"", Material.Brass, "PN25", "Краны", 48m, null),
            ("UG-20", "Уголок 20мм 90°", "4600000000048", UnitKind.Piece, 6m, "Valtec", "20mm", Material.Ppr, null, "Фитинги", 350m, null),
            ("GERM-S", "Герметик силиконовый", "4600000000055", UnitKind.Piece, 28m, "Момент", "280мл", Material.Other, null, "Химия", 24m,
                DateOnly.FromDateTime(nowUtc.AddMonths(14).UtcDateTime)),
            ("SMES-K", "Смеситель кухонный", "4600000000062", UnitKind.Piece, 320m, "Grohe", "1/2\"", Material.Brass, null, "Смесители", 7m, null),
        };

        foreach (var (sku, name, barcode, kind, price, brand, size, material, rating, category, stock, expiry) in catalog)
        {
            var productId = Guid.NewGuid();
            // One sellable unit with factor 1, priced like the product.
            IReadOnlyList<ProductUnit> units =
            [
                new ProductUnit(
                    Guid.NewGuid(),
                    productId,
                    kind,
                    UnitName(kind),
                    FactorToBase: 1m,
                    IsSellable: true,
                    Price: Money.Somoni(price))
            ];
            var product = new Product(productId, settings.StoreId, sku, name, barcode, kind, Money.Somoni(price), brand, size, material, units)
            {
                Rating = rating,
                Category = category,
            };

            store.UpsertProduct(product);
            // Cost is 60% of the shelf price, so the 15-somoni pipe is stocked at 9, received 12
            // days ago.
            var lot = new InventoryLot(
                Guid.NewGuid(),
                settings.StoreId,
                productId,
                stock,
                Money.Somoni(price * 0.6m),
                nowUtc.AddDays(-12))
            {
                ExpirationDate = expiry,
                BatchNumber = expiry is null ? null : "B-2406",
            };
            store.AddLot(lot, new InventoryMovement(
                Guid.NewGuid(),
                settings.StoreId,
                productId,
                lot.Id,
                stock,
                InventoryMovementReason.Purchase,
                null,
                null,
                nowUtc.AddDays(-12),
                "Приход"));
        }

        // Assumes the admin user exists; the null-forgiving operator suppresses only the compiler
        // warning.
        var admin = store.GetUserByUserName("admin")!;
        // A demo session opened six hours ago with no logout, shared by every seeded sale.
        var demoSession = new CashierSession(
            Guid.NewGuid(), settings.StoreId, admin.Id, nowUtc.AddHours(-6), null, Money.Somoni(500));
        store.SaveSession(demoSession);

        var products = store.ListProducts();

        // Each demo sale goes through checkout, a FIFO stock deduction, an audit event and an
        // outbox event, is stored together, then is marked synced at once so nothing stays
        // pending. The paid amount equals the line total.
        void RecordDemoSale(string sku, decimal qty, DateTimeOffset at)
        {
            var product = products.First(x => x.Sku == sku);
            var line = sales.CreateLine(product, product.BaseUnit, qty, SaleLineKind.Sale);
            var tx = sales.Checkout(
                settings.StoreId,
                admin.Id,
                demoSession.Id,
                [line],
                discount: null,
                paid: Money.Somoni(line.LineTotal.Amount),
                nowUtc: at);
            // Reads the product's lots again for every sale rather than reusing one list.
            var lots = store.ListLots(product.Id);
            var deduction = inventory.DeductFifo(
                product, lots, product.BaseUnit, qty, InventoryMovementReason.Sale, tx.Id, admin.Id, at, true);
            // Passes the latest stored audit hash, so each new event is linked to the one before
            // it.
            var audit = AuditEvent.Create(
                settings.StoreId, admin.Id, demoSession.Id, AuditAction.SaleCompleted,
                "Sale", tx.Id, at,
                new { demo = true },
                store.GetLastAuditHash());
            var outbox = new SyncOutboxEvent(
                Guid.NewGuid(), settings.StoreId, demoSession.Id, SyncEventType.SaleCompleted,
                "Sale", tx.Id, "{\"demo\":true}", $"demo-{tx.Id}",
                SyncEventStatus.Pending, at, null, null);
            store.RecordSale(tx, deduction, audit, [outbox]);
            store.MarkOutboxSynced([outbox.Id], nowUtc);
        }

        // For d = 35: d % 5 is 0, so the time is 35 days and 3 hours back. PPR-20 gets 4 + 35 % 3
        // = 6 m. There is no valve sale because 35 is odd. Sealant and elbows are added because 35
        // is divisible by 7. Overall this gives 35 pipe sales, 17 valve sales and 5 each of
        // sealant and elbows.
        for (var d = 35; d >= 1; d--)
        {
            // The offset runs from -3 to +1 hours, which spreads the sales over different times of
            // day.
            var at = nowUtc.AddDays(-d).AddHours(-3).AddHours(d % 5);
            RecordDemoSale("PPR-20", 4m + d % 3, at);
            if (d % 2 == 0)
            {
                RecordDemoSale("KR-12", 1m, at.AddMinutes(40));
            }

            if (d % 7 == 0)
            {
                RecordDemoSale("GERM-S", 1m, at.AddMinutes(70));
                RecordDemoSale("UG-20", 4m, at.AddMinutes(95));
            }
        }

        // These two count as today's sales only when the current UTC time is past 03:00, because
        // the sales view uses the UTC day.
        RecordDemoSale("PPR-20", 6m, nowUtc.AddHours(-3));
        RecordDemoSale("KR-12", 2m, nowUtc.AddHours(-2));

        // One open debt so the sales view and reports show outstanding money.
        var debt = new CustomerDebtAccount(
            Guid.NewGuid(),
            settings.StoreId,
            Guid.NewGuid(),
            default,
            "ИП Демо (сантехмонтаж)",
            "+992 00 000 00 00",
            Money.Somoni(850),
            Money.Somoni(200),
            Money.Somoni(650),
            nowUtc.AddDays(-21),
            null,
            admin.Id);
        // 850 owed, 200 paid, 650 remaining, opened 21 days ago; it shows in the danger colour
        // when RecoOverdueDebtDays is below 21.
        store.UpsertCustomerDebt(debt);

        // Turns on loan sales and saves the settings, so the setting is stored and not only held
        // in memory.
        settings.LoanSalesEnabled = true;
        SettingsStore.Save(settings);
    }
}
