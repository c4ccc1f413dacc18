/*
 * Shows modal forms that add a product line to the cart, set the cart discount or create or edit a
 * product, and saves an image of the window as a PNG file. Each form method builds a StackPanel of
 * inputs, shows it through Dialog and acts only when the primary button was pressed. The results
 * go to shared window state: cart, cartDiscount, or store through UpsertProduct. Each form method
 * then refreshes the matching view. Input problems are reported through ShowInfo and leave that
 * state unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Plumber.Domain;
using Plumber.Domain.Inventory;
using Plumber.Domain.Sales;
using Plumber.Domain.Security;

namespace Plumber.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task AddLineAsync(Product product)
    {
        // The combo items are added in the same order as this list, so the selected index picks
        // the unit from it directly.
        var list = product.Units.Where(u => u.IsSellable).ToList();
        var panel = new StackPanel { Spacing = 10, MinWidth = 320 };
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var unit in list) combo.Items.Add(unit.DisplayNameRu + " — " + Ui.Tjs(unit.Price.Amount));
        combo.SelectedIndex = 0;
        panel.Children.Add(Ui.Muted("Единица"));
        panel.Children.Add(combo);
        var qty = new NumberBox { Value = 1, Minimum = 0.01, SmallChange = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        panel.Children.Add(Ui.Muted("Количество"));
        panel.Children.Add(qty);
        var result = await Dialog(product.NameRu, panel, "В чек", "Отмена").ShowAsync();
        // SelectedIndex is below zero when nothing is selected, for instance when the product has
        // no sellable units.
        if (result != ContentDialogResult.Primary || combo.SelectedIndex < 0) return;
        // A cleared box gives NaN, which has no decimal value.
        if (double.IsNaN(qty.Value))
        {
            ShowInfo("Укажите количество.", true);
            return;
        }
        // The cart changes only if CreateLine returns; a PlumberDomainException leaves the cart as
        // it was and shows its message.
        try
        {
            var line = sales.CreateLine(product, list[combo.SelectedIndex].Unit, (decimal)qty.Value, SaleLineKind.Sale);
            cart.Add(line);
            RefreshCart();
        }
        catch (PlumberDomainException error)
        {
            ShowInfo(error.Message, true);
        }
    }

    private async Task EditDiscountAsync()
    {
        // A missing user is refused just like a role without ApplyDiscount, so the form never
        // opens for either.
        if (currentUser is null || !RolePolicy.Can(currentUser.Role, Permission.ApplyDiscount))
        {
            ShowInfo("Скидка недоступна для вашей роли.", true);
            return;
        }
        var panel = new StackPanel { Spacing = 10, MinWidth = 320 };
        var amount = new NumberBox { Value = 0, Minimum = 0 };
        panel.Children.Add(Ui.Muted("Сумма скидки, TJS"));
        panel.Children.Add(amount);
        var reason = new TextBox { PlaceholderText = "Причина (обязательно)" };
        panel.Children.Add(Ui.Muted("Причина"));
        panel.Children.Add(reason);
        var result = await Dialog("Скидка", panel, "Применить", "Отмена").ShowAsync();
        // Cancelling keeps the current discount; applying replaces it instead of adding to it.
        if (result != ContentDialogResult.Primary) return;
        // A zero or cleared (NaN) amount or a blank reason clears the discount instead of
        // rejecting it. For example, 50 TJS with an empty reason removes any existing discount.
        cartDiscount = double.IsNaN(amount.Value) || (decimal)amount.Value <= 0 || string.IsNullOrWhiteSpace(reason.Text)
            ? null
            : new Discount((decimal)amount.Value, reason.Text.Trim(), currentUser.Id);
        RefreshCart();
    }

    /// <summary>
    /// Draws the Root element into a bitmap and encodes it as PNG in memory before anything is
    /// written to path.
    /// </summary>
    private async Task SaveImageAsync(string path)
    {
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
        await bitmap.RenderAsync(Root);
        var pixels = (await bitmap.GetPixelsAsync()).ToArray();
        using var memory = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, memory);
        // The size comes from the rendered bitmap's pixel dimensions. Pixels are in BGRA8
        // premultiplied order at 96 DPI.
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels);
        await encoder.FlushAsync();
        // The encoder leaves the position at the end of the image, so the copy starts from 0.
        memory.Seek(0);
        // File.Create overwrites any file already at path.
        await using var stream = File.Create(path);
        await memory.AsStreamForRead().CopyToAsync(stream);
    }

    /// <summary>
    /// A null existing creates a product with a new Id. Otherwise the same Id is kept so the upsert
    /// replaces the stored product.
    /// </summary>
    private async Task EditProductAsync(Product? existing)
    {
        var panel = new StackPanel { Spacing = 8, MinWidth = 380 };
        var sku = Ui.LabeledBox(panel, "Артикул (SKU)", existing?.Sku ?? "", "");
        var name = Ui.LabeledBox(panel, "Название", existing?.NameRu ?? "", "");
        var barcode = Ui.LabeledBox(panel, "Штрихкод", existing?.Barcode ?? "", "");
        panel.Children.Add(Ui.Muted("Базовая единица"));
        var unitCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var unit in Enum.GetValues<UnitKind>()) unitCombo.Items.Add(UnitName(unit));
        unitCombo.SelectedIndex = (int)(existing?.BaseUnit ?? UnitKind.Piece);
        panel.Children.Add(unitCombo);
        panel.Children.Add(Ui.Muted("Цена за базовую единицу, TJS"));
        var price = new NumberBox { Value = (double)(existing?.BasePrice.Amount ?? 0), Minimum = 0 };
        panel.Children.Add(price);
        var manufacturer = Ui.LabeledBox(panel, "Производитель", existing?.Manufacturer ?? "", "Valtec, Rehau...");
        var size = Ui.LabeledBox(panel, "Размер", existing?.Size ?? "", "20mm, 1/2\", DN25");
        panel.Children.Add(Ui.Muted("Материал"));
        var materialCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var material in Enum.GetValues<Material>()) materialCombo.Items.Add(MaterialName(material));
        materialCombo.SelectedIndex = (int)(existing?.Material ?? Material.Unspecified);
        panel.Children.Add(materialCombo);
        var rating = Ui.LabeledBox(panel, "Давление/температура (необязательно)", existing?.Rating ?? "", "PN16, 90C");
        var category = Ui.LabeledBox(panel, "Категория (необязательно)", existing?.Category ?? "", "Трубы, Фитинги...");

        var result = await Dialog(existing is null ? "Новый товар" : "Изменить товар", panel, "Сохранить", "Отмена").ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        // These checks run after the dialog has closed, so a refusal discards everything entered.
        if (string.IsNullOrWhiteSpace(sku.Text) || string.IsNullOrWhiteSpace(name.Text))
        {
            ShowInfo("Артикул и название обязательны.", true);
            return;
        }
        var productId = existing?.Id ?? Guid.NewGuid();
        var baseUnit = (UnitKind)unitCombo.SelectedIndex;
        // A cleared box gives NaN and counts as 0, the new product's default.
        var basePrice = Money.Somoni(double.IsNaN(price.Value) ? 0m : (decimal)price.Value);
        // Keeps the old extra units except the new base unit and any with factor 1, leaving their
        // factors as they are. Example: old units Meter (1) and Coil (50) with the base changed to
        // Piece keep only Coil.
        var extra = (existing?.Units ?? []).Where(u => u.Unit != baseUnit && u.FactorToBase != 1m).ToList();
        // The base unit row is rebuilt with factor 1 and the form's price. It reuses the Id of an
        // old unit of the same kind, so that unit's Id survives the edit.
        var units = new List<ProductUnit> { new(existing?.Units.FirstOrDefault(u => u.Unit == baseUnit)?.Id ?? Guid.NewGuid(), productId, baseUnit, UnitName(baseUnit), 1m, true, basePrice) };
        units.AddRange(extra);
        var product = new Product(
            productId,
            settings.StoreId,
            sku.Text.Trim(),
            name.Text.Trim(),
            string.IsNullOrWhiteSpace(barcode.Text) ? null : barcode.Text.Trim(),
            baseUnit,
            basePrice,
            manufacturer.Text.Trim(),
            size.Text.Trim(),
            (Material)materialCombo.SelectedIndex,
            units)
        {
            Rating = string.IsNullOrWhiteSpace(rating.Text) ? null : rating.Text.Trim(),
            Category = string.IsNullOrWhiteSpace(category.Text) ? null : category.Text.Trim(),
            IsFavorite = existing?.IsFavorite ?? false,
            ImagePath = existing?.ImagePath
        };
        // Upsert adds a new product or replaces the one with the same Id, and the list is then
        // reloaded to show it.
        store.UpsertProduct(product);
        ShowInfo("Товар сохранён.");
        RefreshProductList();
    }
}
