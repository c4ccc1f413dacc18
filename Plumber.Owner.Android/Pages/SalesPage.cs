/*
 * Shows the most recent sales, up to 50 fetched through MobileApiClient, as a scrollable list of
 * cards. The list loads once when the page is loaded and again on pull-to-refresh, and both paths
 * go through LoadAsync. A null result and an empty result each show their own single message card;
 * otherwise each sale becomes a card with an icon, time, line count and total.
 */
using Plumber.Mobile.Shared.Services;
using Plumber.Mobile.Shared.Theme;

namespace Plumber.Owner.Android.Pages;

public sealed class SalesPage : ContentPage
{
    private readonly MobileApiClient api = new();
    private readonly VerticalStackLayout list = new() { Spacing = 10, Padding = new Thickness(16, 0, 16, 24) };
    private readonly RefreshView refresher = new();

    public SalesPage()
    {
        Title = "Продажи";
        BackgroundColor = T.Bg;

        var content = new VerticalStackLayout { Spacing = 16 };
        content.Add(UI.HeaderGradient("Продажи", "Последние чеки"));
        content.Add(list);

        // IsRefreshing is reset only after the awaited load finishes, so the refresh spinner stays
        // visible while the request runs.
        refresher.Command = new Command(async () => { await LoadAsync(); refresher.IsRefreshing = false; });
        refresher.Content = new ScrollView { Content = content };
        Content = refresher;

        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var sales = await api.GetRecentSalesAsync(50);
        // The list is cleared after the await, so old cards stay on screen until the response
        // arrives, and each load replaces the cards rather than appending to them.
        list.Clear();

        // A null result is reported as a lost connection, separately from an empty list.
        if (sales is null)
        {
            list.Add(UI.Card(UI.Muted("Нет соединения с сервером. Потяните вниз, чтобы обновить.", 13), 16));
            return;
        }
        if (sales.Count == 0)
        {
            list.Add(UI.Card(UI.Muted("Продаж пока нет — они появятся после синхронизации кассы.", 13), 16));
            return;
        }

        foreach (var sale in sales)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            // Icon and total size to their content, while the star middle column takes the
            // remaining width, which pushes the total to the right edge.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Add(UI.IconChip(T.Icons.ReceiptLong, T.Accent, T.ChipBlueBg), 0, 0);
            var mid = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
            // The UTC completion time is shown in device-local time without a year.
            mid.Add(new Label
            {
                Text = sale.CompletedAtUtc.ToLocalTime().ToString("dd.MM HH:mm"),
                FontAttributes = FontAttributes.Bold,
                FontSize = 15,
                TextColor = T.TextPrimary
            });
            mid.Add(UI.Muted($"{sale.LineCount} поз.", 12));
            grid.Add(mid, 1, 0);
            // The total is formatted with two decimals, so 1234.5 shows as "1234.50" followed by
            // the sale's currency.
            grid.Add(new Label
            {
                Text = $"{sale.Total:0.00} {sale.Currency}",
                FontAttributes = FontAttributes.Bold,
                FontSize = 16,
                TextColor = T.Accent,
                VerticalOptions = LayoutOptions.Center
            }, 2, 0);

            list.Add(UI.Card(grid, 14));
        }
    }
}
