/*
 * These MainWindow members build dialogs in code for settling a customer debt, receiving a stock
 * lot and choosing how a sale is paid. Each prompt fills a StackPanel with controls, shows it
 * through Dialog and reads the controls only after the primary button was pressed. If the dialog
 * is dismissed, the prompt returns without writing anything. The debt and lot prompts write
 * straight to store, stamped with settings.StoreId, the current user's id if there is one, and UTC
 * time. The two payment prompts return a SalePaymentPlan to their caller, or null when cancelled
 * or refused.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Plumber.Domain;
using Plumber.Domain.Inventory;

namespace Plumber.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Records one payment against debt, capped at what is still owed. The box starts at the full
    /// remaining amount, so accepting the dialog unchanged settles the whole debt.
    /// </summary>
    private async Task PromptSettleDebtAsync(Plumber.Domain.Finance.CustomerDebtAccount debt)
    {
        var container = new StackPanel { Spacing = 10, MinWidth = 320 };
        container.Children.Add(Ui.H2(debt.DebtorName + " · долг " + Ui.Tjs(debt.RemainingAmount.Amount)));
        var amount = new NumberBox { Value = (double)debt.RemainingAmount.Amount, Minimum = 0.01, Maximum = (double)debt.RemainingAmount.Amount };
        container.Children.Add(Ui.Muted("Сумма погашения, TJS", 13));
        container.Children.Add(amount);
        if (await Dialog("Погашение долга", container, "Принять оплату").ShowAsync() != ContentDialogResult.Primary) return;
        // A cleared box gives NaN, which has no decimal value.
        if (double.IsNaN(amount.Value))
        {
            ShowInfo("Укажите сумму погашения.", true);
            return;
        }
        // Math.Min caps the typed amount again before recording it, so 500 typed against 300 still
        // owed records 300. On success the view switches to "sales".
        store.AddCustomerDebtPayment(new Plumber.Domain.Finance.CustomerDebtPayment(
            Guid.NewGuid(),
            settings.StoreId,
            debt.Id,
            Money.Somoni(Math.Min((decimal)amount.Value, debt.RemainingAmount.Amount)),
            DateTimeOffset.UtcNow,
            currentUser?.Id,
            null));
        ShowInfo("Оплата принята.", false);
        Navigate("sales");
    }

    /// <summary>
    /// Receives a new inventory lot for a product picked from the catalogue, and writes the lot
    /// together with its purchase movement.
    /// </summary>
    private async Task PromptReceiveLotAsync()
    {
        var products = store.ListProducts();
        // With no products the combo would have no entries, and products[SelectedIndex] below
        // would have nothing to index.
        if (products.Count == 0)
        {
            ShowInfo("Сначала добавьте товар в каталог.", true);
            return;
        }

        var container = new StackPanel { Spacing = 8, MinWidth = 380 };
        container.Children.Add(Ui.Muted("Товар", 13));
        var productBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var p in products)
        {
            // Items are added in the same order as products, so combo index i is products[i]. That
            // is how the selection is resolved after the dialog.
            productBox.Items.Add($"{p.NameRu} ({p.Sku})");
        }

        productBox.SelectedIndex = 0;
        container.Children.Add(productBox);
        container.Children.Add(Ui.Muted("Количество (в базовых единицах)", 13));
        var qtyBox = new NumberBox { Value = 1, Minimum = 0.01 };
        container.Children.Add(qtyBox);
        container.Children.Add(Ui.Muted("Закупочная цена за единицу, TJS", 13));
        var costBox = new NumberBox { Value = 0, Minimum = 0 };
        container.Children.Add(costBox);
        var batchBox = Ui.LabeledBox(container, "Номер партии (необязательно)");
        container.Children.Add(Ui.Muted("Срок годности (только для герметиков/химии)", 13));
        var expiryDate = new CalendarDatePicker
        {
            PlaceholderText = "Бессрочно",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        container.Children.Add(expiryDate);

        // The SelectedIndex check guards the products lookup in case the combo ends up with no
        // selection.
        if (await Dialog("Приход товара", container, "Оприходовать").ShowAsync() != ContentDialogResult.Primary || productBox.SelectedIndex < 0)
        {
            return;
        }

        // A cleared box gives NaN, which has no decimal value: a receipt needs a quantity, and a
        // cleared cost counts as 0.
        if (double.IsNaN(qtyBox.Value))
        {
            ShowInfo("Укажите количество.", true);
            return;
        }

        var product = products[productBox.SelectedIndex];
        var now = DateTimeOffset.UtcNow;
        var lot = new InventoryLot(
            Guid.NewGuid(),
            settings.StoreId,
            product.Id,
            (decimal)qtyBox.Value,
            Money.Somoni(double.IsNaN(costBox.Value) ? 0m : (decimal)costBox.Value),
            now)
            {
            // A blank batch number is stored as null, otherwise it is trimmed. An empty date
            // picker means the lot gets no expiration date.
            BatchNumber = string.IsNullOrWhiteSpace(batchBox.Text) ? null : batchBox.Text.Trim(),
            ExpirationDate = expiryDate.Date is { } expiryAt ? DateOnly.FromDateTime(expiryAt.Date) : null
        };
        // The receipt movement carries the lot's full quantity under the Purchase reason and is
        // passed to AddLot together with the lot.
        var movement = new InventoryMovement(
            Guid.NewGuid(),
            settings.StoreId,
            product.Id,
            lot.Id,
            lot.QuantityBase,
            InventoryMovementReason.Purchase,
            null,
            currentUser?.Id,
            now,
            "Приход");
        // AddLot receives the lot and its movement in one call. Afterwards the stock list is
        // refreshed so the new quantity shows.
        store.AddLot(lot, movement);
        ShowInfo("Товар оприходован.", false);
        RefreshStockList();
    }

    /// <summary>
    /// Asks how a sale of totalDue is settled. Mode index 0 is full payment, 1 is all on debt, and
    /// 2 is partial payment. The result is null only when the dialog is dismissed.
    /// </summary>
    private async Task<SalePaymentPlan> PromptPaymentPlanAsync(decimal totalDue)
    {
        var container = new StackPanel { Spacing = 10, MinWidth = 380 };
        container.Children.Add(Ui.H2("Итого к оплате: " + Ui.Tjs(totalDue)));
        var modeCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, SelectedIndex = 0 };
        modeCombo.Items.Add("Оплата полностью");
        modeCombo.Items.Add("В долг");
        modeCombo.Items.Add("Частично");
        container.Children.Add(Ui.Muted("Тип оплаты", 13));
        container.Children.Add(modeCombo);
        var paidBox = new NumberBox { Value = (double)totalDue, Minimum = 0 };
        container.Children.Add(Ui.Muted("Оплачено сейчас, TJS", 13));
        container.Children.Add(paidBox);
        var customers = store.ListCustomers();
        // Index 0 is the "no existing customer" entry, so entry k stands for customers[k - 1].
        var customerCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, SelectedIndex = 0 };
        customerCombo.Items.Add("Без существующего клиента");
        foreach (var customer in customers)
        {
            customerCombo.Items.Add(customer.Name + " · " + (customer.Phone ?? "без телефона"));
        }

        container.Children.Add(Ui.Muted("Клиент", 13));
        container.Children.Add(customerCombo);
        var nameBox = new TextBox { PlaceholderText = "Имя должника" };
        var phoneBox = new TextBox { PlaceholderText = "Телефон должника" };
        container.Children.Add(nameBox);
        container.Children.Add(phoneBox);
        var hint = Ui.Muted("Для долга или частичной оплаты укажите имя или телефон. Полная оплата не создаёт долг.", 13);
        container.Children.Add(hint);

        // Turns the current control values into a plan, or returns null with a message. It runs in
        // the primary-button handler to decide whether the dialog may close. It runs again after
        // the dialog returns to produce the result from the same control values.
        SalePaymentPlan BuildPlan(out string errorText)
        {
            errorText = null;
            // A cleared box gives NaN and counts as nothing paid.
            decimal paidAmount = double.IsNaN(paidBox.Value) ? 0m : (decimal)paidBox.Value;
            if (paidAmount < 0)
            {
                errorText = "Оплаченная сумма не может быть отрицательной.";
                return null;
            }

            // The mode overrides the typed amount. With totalDue 120, full gives paid 120, debt
            // gives paid 0 and debt 120, and partial with 50 typed gives a debt of 70.
            var mode = modeCombo.SelectedIndex;
            if (mode == 0)
            {
                paidAmount = totalDue;
            }
            else if (mode == 1)
            {
                paidAmount = 0m;
            }

            // Only partial mode can reach this error, because the other two modes have just fixed
            // paidAmount at totalDue or 0.
            if (paidAmount > totalDue)
            {
                errorText = "Оплата не может быть больше итога чека.";
                return null;
            }

            if (mode == 0)
            {
                return SalePaymentPlan.Paid(Money.Somoni(paidAmount));
            }

            // The range check keeps index 0 and any index past the list from reaching customers.
            var selectedCustomer = customerCombo.SelectedIndex > 0 && customerCombo.SelectedIndex <= customers.Count
                ? customers[customerCombo.SelectedIndex - 1]
                : null;
            string name = nameBox.Text.Trim();
            string phone = phoneBox.Text.Trim();
            // A chosen customer replaces whatever was typed in the name and phone boxes. A missing
            // phone becomes "", which is later stored as null.
            if (selectedCustomer != null)
            {
                name = selectedCustomer.Name;
                phone = selectedCustomer.Phone ?? "";
            }

            // Whatever is left unpaid becomes a debt, which needs someone to owe it.
            if (paidAmount < totalDue && string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(phone))
            {
                errorText = "Для долга укажите имя или телефон должника.";
                return null;
            }

            // The second argument is always null here. The remaining debt is totalDue minus
            // paidAmount and is zero only when a partial payment covers the full total.
            return new SalePaymentPlan(
                Money.Somoni(paidAmount),
                null,
                Money.Somoni(totalDue - paidAmount),
                name,
                string.IsNullOrWhiteSpace(phone) ? null : phone,
                selectedCustomer?.Id);
        }

        // Keeps the form consistent with the chosen mode. The paid box can be edited only in
        // partial mode; otherwise it shows the fixed amount that BuildPlan will use.
        void UpdatePaymentFields()
        {
            bool isPartial = modeCombo.SelectedIndex == 2;
            bool isDebt = modeCombo.SelectedIndex == 1;
            paidBox.IsEnabled = isPartial;
            if (!isPartial)
            {
                paidBox.Value = isDebt ? 0 : (double)totalDue;
            }

            // Debt and partial payment both open a debt, so both can pick an existing customer.
            customerCombo.IsEnabled = isPartial || isDebt;
            // In debt and partial mode the name and phone boxes show only while no existing
            // customer is selected.
            bool needsCustomer = (isPartial || isDebt) && customerCombo.SelectedIndex <= 0;
            nameBox.Visibility = needsCustomer ? Visibility.Visible : Visibility.Collapsed;
            phoneBox.Visibility = needsCustomer ? Visibility.Visible : Visibility.Collapsed;
            hint.Visibility = needsCustomer ? Visibility.Visible : Visibility.Collapsed;
        }

        // Both combos re-run the update on change. The call below sets up the controls for the
        // initial full-payment mode before the dialog opens.
        modeCombo.SelectionChanged += (_, _) => UpdatePaymentFields();
        customerCombo.SelectionChanged += (_, _) => UpdatePaymentFields();
        UpdatePaymentFields();
        var dialog = Dialog("Оплата чека", container, "Подтвердить");
        // Setting args.Cancel keeps the dialog open on invalid input, so the user can correct it
        // instead of losing the entries.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            SalePaymentPlan plan = BuildPlan(out var errorText);
            if (plan == null)
            {
                args.Cancel = true;
                if (!string.IsNullOrWhiteSpace(errorText))
                {
                    // The error replaces the hint's guidance text and stays there for the rest of
                    // this dialog. It is made visible even when the hint would otherwise be
                    // collapsed.
                    hint.Text = errorText;
                    hint.Visibility = Visibility.Visible;
                }
            }
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }

        return BuildPlan(out _);
    }

    /// <summary>
    /// Takes a cash payment for totalDue and returns a fully paid plan for the amount received. It
    /// returns null when the dialog is dismissed or too little is received.
    /// </summary>
    private async Task<SalePaymentPlan> PromptCashPaymentAsync(decimal totalDue)
    {
        var container = new StackPanel { Spacing = 10, MinWidth = 320 };
        container.Children.Add(Ui.H2("К оплате: " + Ui.Tjs(totalDue)));
        // Math.Max keeps the starting value at or above the box minimum of 0, even if totalDue is
        // negative.
        var receivedBox = new NumberBox { Value = (double)Math.Max(0m, totalDue), Minimum = 0 };
        container.Children.Add(Ui.Muted("Получено, TJS", 13));
        container.Children.Add(receivedBox);
        if (await Dialog("Оплата", container, "Завершить продажу").ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }

        // A cash sale never leaves a debt, so less than the total is refused; more is paid with
        // change. A cleared box gives NaN and counts as nothing received.
        var received = double.IsNaN(receivedBox.Value) ? 0m : (decimal)receivedBox.Value;
        if (received < totalDue)
        {
            // This refusal ends the prompt with null rather than reopening the dialog, so the
            // cashier has to start the payment again.
            ShowInfo("Получено меньше суммы к оплате.", true);
            return null;
        }

        // Remaining debt is zero, so a cash sale never leaves a debt.
        return SalePaymentPlan.Paid(Money.Somoni(received)) with
        {
            RemainingDebt = Money.Zero("TJS")
        };
    }
}
