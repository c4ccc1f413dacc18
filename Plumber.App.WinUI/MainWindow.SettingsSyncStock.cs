/*
 * Builds the settings, stock and updates views, fills a demo cart, saves the window as a PNG, and
 * runs server sync for this window. A sync first pushes pending outbox events, then sends a
 * catalog snapshot with current stock, then pulls phone sales and records each one through
 * ApplyMobileSale. That method does its own FIFO stock deduction and writes a chained audit event.
 * The methods share the settings object, which is saved through SettingsStore.Save after each
 * change. They also share apiToken, which gates every network step, and the syncStatusText and
 * stockListPanel fields, which the view builders create and later calls update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Plumber.Application.Sync;
using Plumber.Domain;
using Plumber.Domain.Inventory;
using Plumber.Domain.Sales;
using Plumber.Domain.Security;
using Plumber.Domain.Sync;
using Plumber.Infrastructure.Http;
using Plumber.Infrastructure.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Data;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace Plumber.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>Pre-fills a realistic cart so the tour can show a filled checkout.</summary>
    private void PreloadTourCart()
    {
        // Leaves a cart that already has lines untouched, so calling this twice never stacks demo
        // lines onto a real or earlier cart.
        if (cart.Count > 0) return;
        var products = store.ListProducts();
        // Each tuple is a SKU and a quantity, and the quantity is taken in the product's base unit
        // by CreateLine below.
        var demo = new[] { ("PPR-20", 4m), ("UG-20", 6m), ("KR-12", 1m) };
        foreach (var (sku, qty) in demo)
        {
            var product = products.FirstOrDefault(x => x.Sku == sku);
            // SKUs missing from the catalog are skipped without notice, so the cart may end up
            // with fewer than three lines or none.
            if (product != null)
                cart.Add(sales.CreateLine(product, product.BaseUnit, qty, SaleLineKind.Sale));
        }
    }

    private async Task CapturePngAsync(string path)
    {
        if (Content is not FrameworkElement root) return;
        // Falls back to 1200x760 when the root has not been measured yet, because ActualWidth and
        // ActualHeight are 0 before layout.
        var width = (int)(root.ActualWidth > 0 ? root.ActualWidth : 1200);
        var height = (int)(root.ActualHeight > 0 ? root.ActualHeight : 760);
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
        await bitmap.RenderAsync(root, width, height);
        var pixels = await bitmap.GetPixelsAsync();
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        // GetDirectoryName gives null or empty for a bare root path, so folder creation is skipped
        // there; otherwise missing folders are created so File.Create does not fail.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        await using var stream = File.Create(path);
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream.AsRandomAccessStream());
        var bytes = pixels.ToArray();
        // The pixels from GetPixelsAsync are BGRA8 premultiplied, matching the declared format.
        // The bitmap's own PixelWidth and PixelHeight are used rather than the requested size, so
        // the buffer length agrees with the dimensions.
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, bytes);
        // Writes the encoded PNG into the stream before the stream is disposed when the method
        // returns.
        await encoder.FlushAsync();
    }

    // ---- Settings view -------------------------------------------------

    private UIElement BuildSettingsView()
    {
        var stack = new StackPanel { Spacing = 12, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        stack.Children.Add(Ui.H1("Настройки"));

        var serverCard = new StackPanel { Spacing = 8 };
        serverCard.Children.Add(Ui.H2("Сервер"));
        serverCard.Children.Add(Ui.Muted("API: " + ApiBaseUrl, 13));
        serverCard.Children.Add(Ui.Muted($"Магазин: {settings.StoreId}", 13));
        stack.Children.Add(Ui.Card(serverCard));

        var syncCard = new StackPanel { Spacing = 8 };
        syncCard.Children.Add(Ui.H2("Синхронизация"));
        // The count is read only when the view is built; SyncNowAsync later rewrites the text
        // through syncStatusText.
        var pending = store.ListPendingOutbox().Count;
        // Kept in a field so SyncNowAsync can update it; rebuilding the view points the field at
        // the newest text block.
        syncStatusText = Ui.Muted(SyncStatusLine(pending), 13);
        syncCard.Children.Add(syncStatusText);
        syncCard.Children.Add(Ui.PrimaryButton("Синхронизировать (Ctrl+L)", async (_, _) => await SyncNowAsync()));
        stack.Children.Add(Ui.Card(syncCard));

        var loanCard = new StackPanel { Spacing = 8 };
        loanCard.Children.Add(Ui.H2("Продажа в долг"));
        loanCard.Children.Add(Ui.Muted("Разрешить отпускать товар с оплатой позже (полностью или частично). Долги появятся в разделе «Продажи».", 13));
        var loanToggle = new ToggleSwitch { IsOn = settings.LoanSalesEnabled, OnContent = "Включено", OffContent = "Выключено" };
        // Each toggle is saved at once, and the payment options for loans follow this setting.
        loanToggle.Toggled += (_, _) =>
        {
            settings.LoanSalesEnabled = loanToggle.IsOn;
            SettingsStore.Save(settings);
            ShowInfo(loanToggle.IsOn ? "Продажа в долг включена — при оплате появятся варианты «В долг» и «Частично»." : "Продажа в долг выключена.");
        };
        loanCard.Children.Add(loanToggle);
        stack.Children.Add(Ui.Card(loanCard));

        var updateCard = new StackPanel { Spacing = 8 };
        updateCard.Children.Add(Ui.H2("Обновления"));
        updateCard.Children.Add(Ui.Muted("Установлена версия " + PlumberSelfUpdater.CurrentVersion() + ". Проверка и установка вынесены в раздел «Обновления».", 13));
        updateCard.Children.Add(Ui.SecondaryButton("Открыть «Обновления»", (_, _) =>
        {
            // Does nothing if the shell or the updates item has not been created yet.
            if (updatesNavItem is not null && shell is not null) shell.SelectedItem = updatesNavItem;
        }));
        stack.Children.Add(Ui.Card(updateCard));

        var aboutCard = new StackPanel { Spacing = 4 };
        aboutCard.Children.Add(Ui.H2("PLUMBER by MELVIVIK"));
        aboutCard.Children.Add(Ui.Muted("Версия " + PlumberSelfUpdater.CurrentVersion() + " · офлайн-касса для магазина сантехники", 13));
        stack.Children.Add(Ui.Card(aboutCard));

        return stack;
    }

    private string SyncStatusLine(int pending)
    {
        // A null LastSyncAtUtc gives the "not yet" text; otherwise the UTC time is shown in local
        // time as dd.MM.yyyy HH:mm.
        var last = settings.LastSyncAtUtc is { } t ? t.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "ещё не было";
        return $"Ожидает отправки: {pending} · последняя синхронизация: {last}";
    }

    private async Task SyncNowAsync()
    {
        var pending = store.ListPendingOutbox();
        // Without a token nothing is pushed or pulled at all; pending events simply stay in the
        // outbox.
        if (apiToken is null)
        {
            ShowInfo("Нет соединения с сервером — данные будут отправлены позже.", isError: true);
            return;
        }

        // The outbox push and the marking of its results run only when something is pending; the
        // catalog push and the phone-sale pull below run on every sync that has a token.
        SyncPushResponse? response = null;
        List<Guid> doneIds = [];
        if (pending.Count > 0)
        {
            var request = new SyncPushRequest(settings.StoreId,
                pending.Select(SyncEventDto.From).ToList());
            // A null response returns before any event is marked, so every event stays pending and
            // the catalog and phone-sale steps are skipped too.
            response = await api.PushSyncAsync(apiToken, request);
            if (response is null)
            {
                ShowInfo("Сервер недоступен. Данные сохранены локально и будут отправлены позже.", isError: true);
                return;
            }

            var now = DateTimeOffset.UtcNow;
            // Accepted and Duplicate both leave the pending list. For example, 5 events answered 3
            // Accepted, 1 Duplicate and 1 Rejected give 4 done ids and one failed event. Other
            // outcomes leave an event as it was.
            doneIds = response.Results
                .Where(r => r.Outcome is "Accepted" or "Duplicate").Select(r => r.EventId).ToList();
            if (doneIds.Count > 0) store.MarkOutboxSynced(doneIds, now);
            foreach (var r in response.Results.Where(r => r.Outcome == "Rejected"))
                store.MarkOutboxFailed(r.EventId, r.Error ?? "rejected");

            // Updated only when an outbox push was answered, so a sync with nothing pending keeps
            // the old time.
            settings.LastSyncAtUtc = now;
            SettingsStore.Save(settings);
        }
        // Runs after the outbox push, once the server has answered it, or at once when nothing is
        // pending. A failed catalog push only adds a note to the message.
        var catalogPushed = await PushCatalogSnapshotAsync();
        var pulled = await PullMobileSalesAsync();
        // Re-read after marking so the status line counts only what is still pending.
        var stillPending = store.ListPendingOutbox().Count;
        if (syncStatusText is not null) syncStatusText.Text = SyncStatusLine(stillPending);
        var pulledNote = pulled > 0 ? $" · с телефона: {pulled}" : string.Empty;
        var catalogNote = catalogPushed ? string.Empty : " · каталог не отправлен";
        // A null response here only happens when nothing was pending, because a failed push
        // returned earlier.
        if (response is null)
            ShowInfo($"Все данные уже отправлены.{pulledNote}{catalogNote}");
        else
            ShowInfo(response.Rejected == 0
                ? $"Синхронизация завершена: отправлено {doneIds.Count}{pulledNote}{catalogNote}."
                : $"Отправлено {doneIds.Count}, отклонено {response.Rejected} — см. журнал.",
                isError: response.Rejected > 0);
    }

    private async Task<bool> PushCatalogSnapshotAsync()
    {
        if (apiToken is null) return false;
        // Sends every product with its stock from GetStockBase; enum fields go as their names.
        var items = store.ListProducts().Select(p => new CatalogItemDto(
            p.Id, p.Sku, p.NameRu, p.Barcode, p.BaseUnit.ToString(),
            p.BasePrice.Amount, p.BasePrice.Currency,
            p.Manufacturer, p.Size, p.Material.ToString(), p.Rating, p.Category,
            store.GetStockBase(p.Id))).ToList();
        var request = new CatalogPushRequest(settings.StoreId, items);
        return await api.PushCatalogAsync(apiToken, request);
    }

    private async Task<int> PullMobileSalesAsync()
    {
        // The session check matters because ApplyMobileSale attributes each sale to session.Id.
        // Without a token, user or session nothing is pulled and the watermark stays.
        if (apiToken is null || currentUser is null || session is null) return 0;
        // MinValue on the first pull asks for all phone sales; later pulls ask only for sales
        // after the saved watermark.
        var after = settings.MobileSalesPulledUpToUtc ?? DateTimeOffset.MinValue;
        var sales = await api.GetMobileSalesAsync(apiToken, after);
        // A failed (null) or empty reply leaves the watermark unchanged.
        if (sales is null || sales.Count == 0) return 0;
        var applied = 0;
        var newest = after;
        // Processes sales in receive order while tracking the largest ReceivedAtUtc as the new
        // watermark.
        foreach (var mobileSale in sales.OrderBy(s => s.ReceivedAtUtc))
        {
            // Sales already stored are skipped but still advance the watermark, so an overlapping
            // pull never records a sale twice.
            if (!store.HasSale(mobileSale.SaleId))
            {
                // If deducting throws a PlumberDomainException, the sale is recorded again without
                // deduction, so it is still kept and counted but stock is not reduced. An
                // exception from the second try escapes, and the watermark is then not saved.
                try { ApplyMobileSale(mobileSale, true); applied++; }
                catch (PlumberDomainException) { ApplyMobileSale(mobileSale, false); applied++; }
            }
            if (mobileSale.ReceivedAtUtc > newest) newest = mobileSale.ReceivedAtUtc;
        }
        // Saved once after the loop; if the loop throws partway, the next pull starts from the old
        // watermark and HasSale filters what was already stored.
        settings.MobileSalesPulledUpToUtc = newest;
        SettingsStore.Save(settings);
        return applied;
    }

    private void ApplyMobileSale(MobileSaleRecord mobileSale, bool deduct = true)
    {
        var saleLines = new List<SaleLine>();
        var updatedLots = new List<InventoryLot>();
        var movements = new List<InventoryMovement>();
        // Lots are loaded once per sale and kept as a working copy, so a later line for the same
        // product sees the earlier deductions.
        var lots = store.ListLots().ToList();
        foreach (var line in mobileSale.Lines)
        {
            var product = store.GetProduct(line.ProductId);
            // A product missing locally falls back to Piece; the line is still recorded, but it
            // never deducts stock.
            var unit = product?.BaseUnit ?? UnitKind.Piece;
            saleLines.Add(new SaleLine(Guid.NewGuid(), line.ProductId, line.NameRu, unit, line.Quantity, line.Quantity,
                new Money(line.UnitPrice, mobileSale.Currency), SaleLineKind.Sale));

            if (!deduct || product is null) continue;
            // blockExpiredLots is false, so expired lots may be consumed. Movements carry the sale
            // id, the phone cashier and the sale's completion time.
            var deduction = inventory.DeductFifo(product, lots, unit, line.Quantity, InventoryMovementReason.Sale,
                mobileSale.SaleId, mobileSale.CashierUserId, mobileSale.CompletedAtUtc, blockExpiredLots: false);
            // Swaps each updated lot into the working list by id.
            lots = lots.Where(l => deduction.UpdatedLots.All(u => u.Id != l.Id)).Concat(deduction.UpdatedLots).ToList();
            // Keeps only the latest state of each lot, so two lines drawing on one lot save one
            // final lot.
            foreach (var lot in deduction.UpdatedLots) { updatedLots.RemoveAll(l => l.Id == lot.Id); updatedLots.Add(lot); }
            movements.AddRange(deduction.Movements);
        }

        // session is non-null here because PullMobileSalesAsync checks it before calling; the sale
        // keeps the phone cashier but the desktop session.
        var sale = new SaleTransaction(mobileSale.SaleId, settings.StoreId, mobileSale.CashierUserId, session!.Id, mobileSale.CompletedAtUtc,
            saleLines, null, new Money(mobileSale.Paid, mobileSale.Currency));
        // Chained to the previous audit hash, with a payload noting the mobile source and whether
        // stock was deducted.
        var audit = AuditEvent.Create(settings.StoreId, mobileSale.CashierUserId, session.Id, AuditAction.SaleCompleted, "MobileSale",
            mobileSale.SaleId, mobileSale.CompletedAtUtc, new { source = "mobile", deduct }, store.GetLastAuditHash());
        // An empty outbox list keeps the pulled sale from being queued for pushing back to the
        // server.
        store.RecordSale(sale,
            new InventoryDeduction(updatedLots, movements),
            audit, Array.Empty<SyncOutboxEvent>());
    }

    // ---- Stock / warehouse view ----------------------------------------

    private UIElement BuildStockView()
    {
        var root = new StackPanel { Spacing = 12 };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = Ui.H1("Склад");
        Grid.SetColumn(title, 0);
        header.Children.Add(title);
        // The receive button appears only for a logged-in role with ManageInventory.
        if (currentUser is not null && RolePolicy.Can(currentUser.Role, Permission.ManageInventory))
        {
            var receiveButton = Ui.PrimaryButton("Приход товара", async (_, _) => await PromptReceiveLotAsync());
            Grid.SetColumn(receiveButton, 1);
            header.Children.Add(receiveButton);
        }
        root.Children.Add(header);

        // Assigned before RefreshStockList, which does nothing while this field is null.
        stockListPanel = new StackPanel { Spacing = 8 };
        root.Children.Add(new ScrollViewer { Content = stockListPanel, MaxHeight = 660 });
        RefreshStockList();
        return root;
    }

    private void RefreshStockList()
    {
        if (stockListPanel is null) return;
        stockListPanel.Children.Clear();
        var products = store.ListProducts();
        if (products.Count == 0)
        {
            stockListPanel.Children.Add(Ui.Muted("Каталог пуст — добавьте товары.", 13));
            return;
        }
        // Expiry is checked against today's UTC date.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        foreach (var product in products)
        {
            var lots = store.ListLots(product.Id);
            // The total includes expired lots, which are also shown apart. For example, lots of 10
            // and 4 where the 4 is expired show 14 with an expired note of 4.
            var total = lots.Sum(l => l.QuantityBase);
            var expired = lots.Where(l => l.IsExpired(today)).Sum(l => l.QuantityBase);

            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            left.Children.Add(Ui.Body(product.NameRu, bold: true));
            var lotText = expired > 0 ? $" · просрочено: {expired:0.##}" : string.Empty;
            left.Children.Add(Ui.Muted($"Партий: {lots.Count}{lotText}", 12));
            Grid.SetColumn(left, 0);
            row.Children.Add(left);

            var right = new TextBlock
            {
                Text = $"{total:0.##} {UnitName(product.BaseUnit)}",
                FontSize = 18,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = Ui.Brush(total > 0 ? Ui.TextPrimary : Ui.Danger),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(right, 1);
            row.Children.Add(right);

            stockListPanel.Children.Add(Ui.Card(row, padding: 14));
        }
    }

    // ---- Self-update ----------------------------------------------------

    private PlumberSelfUpdater SelfUpdater => selfUpdater ??= new PlumberSelfUpdater(ApiBaseUrl);

    /// <summary>
    /// Wrapped in a vertical-only ScrollViewer so long update content scrolls without widening the
    /// page.
    /// </summary>
    private UIElement BuildUpdatesView()
    {
        var root = new StackPanel { Spacing = 12, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(Ui.H1("Обновления"));
        root.Children.Add(Ui.Card(BuildUpdateHero()));
        root.Children.Add(Ui.Card(BuildUpdateHowItWorks()));
        return new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }
}
