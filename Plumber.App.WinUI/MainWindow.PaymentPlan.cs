/*
 * Collects how a point-of-sale sale is paid through a multi-field input dialog and turns the
 * answers into a SalePaymentPlan. It returns null when the cashier cancels or the input fails
 * validation. ShowPaymentPlanDialogAsync allows a partial payment, with the unpaid rest recorded
 * as a debt against a named person. ShowSimplePaymentDialogAsync requires cash plus card to match
 * the total within 0.01. Both report errors to the cashier through ShowInfo.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Plumber.Domain;
using Plumber.Domain.Finance;
using Plumber.Domain.Sales;

namespace Plumber.App.WinUI;

public sealed partial class MainWindow
{
    private async Task<SalePaymentPlan?> ShowPaymentPlanDialogAsync(decimal totalDue)
    {
        var values = await Ui.InputMultiAsync(this,
            "Расчет и Долг",
            new List<(string, string?, bool)>
            {
                ("Сумма к оплате", totalDue.ToString("0.00"), true),
                ("Сумма нал", "", false),
                ("Сумма карта", "", false),
                ("Сумма в долг", "", false),
                ("ИМЯ", "", false),
                ("ТЕЛЕФОН", "", false)
            },
            "Рассчитать и Продать",
            "Отмена");

        // When the dialog yields no values, the sale is abandoned without any message.
        if (values is null)
        {
            return null;
        }

        try
        {
            string cashText = Ui.GetInput(values, "Нал");
            string cardText = Ui.GetInput(values, "Карта");
            string name = Ui.GetInput(values, "ИМЯ");
            string phone = Ui.GetInput(values, "ТЕЛЕФОН");

            // Blank or unparsable amounts count as zero, parsed with the current culture, so
            // leaving card empty means the whole payment is cash.
            decimal cash = decimal.TryParse(cashText, out var n) ? n : 0m;
            decimal card = decimal.TryParse(cardText, out var c) ? c : 0m;

            // Worked example: a total of 100.00 with cash 30 and card 20 gives paidNow 50 and
            // remaining 50, which then needs a debtor name. Entering more than the total makes
            // remaining negative, and no name is asked for.
            decimal paidNow = cash + card;
            // Calculate remaining as total - paid (don't use form field)
            decimal remaining = totalDue - paidNow;

            // Validate sum
            decimal sum = paidNow + remaining;
            if (Math.Abs(sum - totalDue) > 0.01m)
            {
                ShowInfo($"Ошибка: Сумма платежей ({sum:0.00}) должна быть равна итоговой сумме ({totalDue:0.00})", true);
                return null;
            }

            if (remaining > 0 && string.IsNullOrWhiteSpace(name))
            {
                ShowInfo("Укажите имя для записи долга.", true);
                return null;
            }

            // PaidNow holds cash plus card, with the card part also given on its own; the customer
            // id is left null on this path.
            return new SalePaymentPlan(new Money(paidNow, Money.DefaultCurrency), new Money(card, Money.DefaultCurrency), new Money(remaining, Money.DefaultCurrency), name, phone, null);
        }
        catch (Exception ex)
        {
            ShowInfo($"Ошибка: {ex.Message}", true);
            return null;
        }
    }

    private async Task<SalePaymentPlan?> ShowSimplePaymentDialogAsync(decimal totalDue)
    {
        // Cash is prefilled with the full total and card with zero, so accepting the dialog
        // unchanged records a full cash payment.
        var values = await Ui.InputMultiAsync(this,
            "Оплата",
            new List<(string, string?, bool)>
            {
                ("Сумма к оплате", totalDue.ToString("0.00"), true),
                ("Сумма нал", totalDue.ToString("0.00"), false),
                ("Сумма карта", "0", false)
            },
            "Оплачено",
            "Отмена");

        if (values is null)
        {
            return null;
        }

        try
        {
            string cashText = Ui.GetInput(values, "Нал");
            string cardText = Ui.GetInput(values, "Карта");

            decimal cash = decimal.TryParse(cashText, out var n) ? n : 0m;
            decimal card = decimal.TryParse(cardText, out var c) ? c : 0m;

            decimal paidNow = cash + card;

            // Validate sum
            // Allows a difference of up to 0.01. For a total of 100.00, 99.99 passes and 99.98 is
            // rejected.
            if (Math.Abs(paidNow - totalDue) > 0.01m)
            {
                ShowInfo($"Ошибка: Сумма платежей ({paidNow:0.00}) должна быть равна итоговой сумме ({totalDue:0.00})", true);
                return null;
            }

            // No debt is possible on this path, so the debt is zero and the debtor name, phone and
            // customer id are null.
            return new SalePaymentPlan(new Money(paidNow, Money.DefaultCurrency), new Money(card, Money.DefaultCurrency), new Money(0m, Money.DefaultCurrency), null, null, null);
        }
        catch (Exception ex)
        {
            ShowInfo($"Ошибка: {ex.Message}", true);
            return null;
        }
    }

    internal sealed record SalePaymentPlan(
        Money PaidNow,
        Money? PaidByCard,
        Money RemainingDebt,
        string? DebtorName,
        string? DebtorPhone,
        Guid? CustomerId)
    {
        /// <summary>
        /// Builds a plan for a fully settled sale: the whole total is paid now, no card part is
        /// given, and the debt is zero in the same currency.
        /// </summary>
        public static SalePaymentPlan Paid(Money total) =>
            new(total, null, Money.Zero(total.Currency), null, null, null);
    }
}
