/*
 * Every text helper goes through the private Text factory, which sets size, weight, colour and
 * wrapping; cards, tiles, badges and buttons add brushes and corners around such text.
 * InputMultiAsync builds its fields with LabeledBox, shows them in a ContentDialog attached to the
 * owner window, and returns the trimmed values paired with their labels, which GetInput then looks
 * up by a fragment of the label.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Plumber.App.WinUI;

/// <summary>
/// The desktop's palette and the small factories every view builds its controls with. Each call
/// returns a new control.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Every palette colour has alpha 0xFF, so all are opaque.
    /// </summary>
    public static readonly Color PageBg = ColorHelper.FromArgb(0xFF, 0xFA, 0xFB, 0xFC);
    public static readonly Color CardBg = Colors.White;
    public static readonly Color CardBorder = ColorHelper.FromArgb(0xFF, 0xE2, 0xE8, 0xF0);
    public static readonly Color Accent = ColorHelper.FromArgb(0xFF, 0x03, 0x69, 0xA1);
    public static readonly Color TextPrimary = ColorHelper.FromArgb(0xFF, 0x0F, 0x17, 0x2A);
    public static readonly Color TextMuted = ColorHelper.FromArgb(0xFF, 0x64, 0x74, 0x8B);
    public static readonly Color Success = ColorHelper.FromArgb(0xFF, 0x16, 0xA3, 0x4A);
    public static readonly Color Danger = ColorHelper.FromArgb(0xFF, 0xDC, 0x26, 0x26);

    /// <summary>
    /// A new brush each call, so changing one control's brush leaves every other control as it was.
    /// </summary>
    public static SolidColorBrush Brush(Color color) => new(color);

    /// <summary>Somoni with two decimals and a space between thousands: "1 234.50 TJS".</summary>
    public static string Tjs(decimal amount) =>
        amount.ToString("#,0.00", CultureInfo.InvariantCulture).Replace(',', ' ') + " TJS";

    /// <summary>
    /// Type scale: H1 28 bold, H2 18 semibold, Body 14, Muted 14 by default in the muted colour.
    /// </summary>
    public static TextBlock H1(string text) => Text(text, 28, TextPrimary, FontWeights.Bold);

    public static TextBlock H2(string text) => Text(text, 18, TextPrimary, FontWeights.SemiBold);

    public static TextBlock Muted(string text, double size = 14) => Text(text, size, TextMuted, FontWeights.Normal);

    /// <summary>
    /// When both flags are set, bold wins.
    /// </summary>
    public static TextBlock Body(string text, bool bold = false, bool semibold = false) =>
        Text(text, 14, TextPrimary, bold ? FontWeights.Bold : semibold ? FontWeights.SemiBold : FontWeights.Normal);

    /// <summary>
    /// All text wraps, so long names and details break onto new lines instead of running past their
    /// container.
    /// </summary>
    private static TextBlock Text(string text, double size, Color color, Windows.UI.Text.FontWeight weight) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight,
        Foreground = Brush(color),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Border width and corner radius are fixed; only the padding is the caller's choice.
    /// </summary>
    public static Border Card(UIElement child, double padding = 16) => new()
    {
        Background = Brush(CardBg),
        BorderBrush = Brush(CardBorder),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(padding),
        Child = child,
    };

    /// <summary>The label is a TextBlock, so callers can change it once the button exists.</summary>
    public static Button PrimaryButton(string text, RoutedEventHandler? onClick = null)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = text, Foreground = Brush(Colors.White), FontWeight = FontWeights.SemiBold },
            Background = Brush(Accent),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 8, 18, 8),
        };
        // Without a handler the caller must attach Click itself.
        if (onClick is not null) button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Unlike PrimaryButton, a handler is required here.
    /// </summary>
    public static Button SecondaryButton(string text, RoutedEventHandler onClick)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = text, Foreground = Brush(Accent) },
            Background = Brush(CardBg),
            BorderBrush = Brush(CardBorder),
            CornerRadius = new CornerRadius(10),
        };
        button.Click += onClick;
        return button;
    }

    public static Border MetricTile(string title, string value)
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(Muted(title, 12));
        // The value line uses the 24-point bold style that no public helper offers.
        panel.Children.Add(Text(value, 24, TextPrimary, FontWeights.Bold));
        return Card(panel, 14);
    }

    /// <summary>The brand mark: a rounded accent square with a white "P".</summary>
    public static Border BrandBadge(double size) => new()
    {
        Width = size,
        Height = size,
        Background = Brush(Accent),
        CornerRadius = new CornerRadius(size / 4),
        Child = new TextBlock
        {
            Text = "P",
            FontSize = size * 0.55,
            FontWeight = FontWeights.Bold,
            Foreground = Brush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>A circle with the name's first letter; a blank name shows "?".</summary>
    public static Border LetterAvatar(string name, double size = 36) => new()
    {
        Width = size,
        Height = size,
        Background = Brush(Accent),
        CornerRadius = new CornerRadius(size / 2),
        Child = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(name) ? "?" : name.Trim()[..1].ToUpperInvariant(),
            FontWeight = FontWeights.Bold,
            Foreground = Brush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>Adds a caption and a text box to the container and returns the box.</summary>
    public static TextBox LabeledBox(Panel container, string label, string text = "", string placeholder = "")
    {
        // The caption is added before the box, so it sits above it in a stacking container.
        var box = new TextBox { Text = text, PlaceholderText = placeholder };
        container.Children.Add(Muted(label, 13));
        container.Children.Add(box);
        return box;
    }

    /// <summary>
    /// A dialog with one text box a field (label, starting value, read-only). Returns each label
    /// with what was typed, or null when cancelled.
    /// </summary>
    public static async Task<List<(string Label, string Value)>?> InputMultiAsync(Window owner, string title,
        List<(string Label, string? Value, bool ReadOnly)> fields, string primary, string close)
    {
        // The list of boxes keeps the fields' order, so the result comes back in the order the
        // fields were given.
        var panel = new StackPanel { Spacing = 8, MinWidth = 340 };
        var boxes = new List<(string Label, TextBox Box)>();
        foreach (var (label, value, readOnly) in fields)
        {
            // A null starting value shows an empty box.
            var box = LabeledBox(panel, label, value ?? string.Empty);
            box.IsReadOnly = readOnly;
            boxes.Add((label, box));
        }

        // The dialog is shown over the owner's XamlRoot; the scroll viewer caps its height at 560
        // so long field lists scroll.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new ScrollViewer { Content = panel, MaxHeight = 560 },
            PrimaryButtonText = primary,
            CloseButtonText = close,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = owner.Content.XamlRoot,
        };
        // Any result but the primary button, such as the close button, returns null.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        // Every value is trimmed, read-only ones included. Because GetInput matches by label
        // fragment and takes the first hit, a label contained in an earlier label can be shadowed
        // by it.
        return boxes.Select(b => (b.Label, b.Box.Text.Trim())).ToList();
    }

    /// <summary>The value of the first field whose label contains the key, ignoring case; empty when none.</summary>
    public static string GetInput(List<(string Label, string Value)> values, string key) =>
        values.FirstOrDefault(v => v.Label.Contains(key, StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty;
}
