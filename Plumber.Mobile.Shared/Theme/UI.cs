/*
 * Builds themed MAUI views in code from ThemePalette values: cards, labels, icon chips, a primary
 * button, gradient headers, metric tiles and letter avatars. Each call returns a new view with no
 * parent, so callers place it themselves and may change its properties afterwards. Larger builders
 * reuse smaller ones: MetricTile puts an IconChip and a Muted label inside a Card, and IconChip
 * wraps an Icon label.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using MauiShapes = Microsoft.Maui.Controls.Shapes;

namespace Plumber.Mobile.Shared.Theme
{
    public static class UI
    {
        /// <summary>
        /// The default padding is ThemePalette.Pad.
        /// </summary>
        public static Border Card(View content, double padding = ThemePalette.Pad)
        {
            // The panel has a white fill and a 1-unit border. Its shadow colour repeats
            // TextPrimary's RGB digits after a leading alpha byte, and it is offset 4 units down
            // with a 12-unit blur.
            return new Border
            {
                BackgroundColor = ThemePalette.CardBg,
                Stroke = new SolidColorBrush(ThemePalette.CardBorder),
                StrokeThickness = 1,
                StrokeShape = new MauiShapes.RoundRectangle { CornerRadius = new CornerRadius(ThemePalette.Radius) },
                Padding = padding,
                Content = content,
                Shadow = new Shadow
                {
                    Brush = new SolidColorBrush(Color.FromArgb("#1A0F172A")),
                    Offset = new Point(0, 4),
                    Radius = 12
                }
            };
        }

        public static Label Title(string text, double size = 24) => new Label
        {
            Text = text,
            FontSize = size,
            FontAttributes = FontAttributes.Bold,
            TextColor = ThemePalette.TextPrimary
        };

        public static Label Muted(string text, double size = 13) => new Label
        {
            Text = text,
            FontSize = size,
            TextColor = ThemePalette.TextMuted
        };

        /// <summary>
        /// The glyph only renders as an icon if the app registers a font under the MaterialIcons
        /// alias. Centring on both axes keeps the glyph in the middle when the label gets more room
        /// than it needs, as it does inside IconChip.
        /// </summary>
        public static Label Icon(string glyph, Color color, double size = 22) => new Label
        {
            Text = glyph,
            FontFamily = "MaterialIcons",
            FontSize = size,
            TextColor = color,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };

        /// <summary>
        /// The 44 by 44 tile has 14-unit corners and no stroke, and it holds a size-22 Icon, which
        /// leaves a margin around the glyph.
        /// </summary>
        public static Border IconChip(string glyph, Color fg, Color bg)
        {
            return new Border
            {
                WidthRequest = 44, HeightRequest = 44,
                BackgroundColor = bg,
                StrokeThickness = 0,
                StrokeShape = new MauiShapes.RoundRectangle { CornerRadius = new CornerRadius(14) },
                Content = Icon(glyph, fg, 22)
            };
        }

        public static Button PrimaryButton(string text) => new Button
        {
            Text = text,
            BackgroundColor = ThemePalette.Accent,
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            FontSize = 16,
            CornerRadius = 14,
            HeightRequest = 52
        };

        /// <summary>
        /// This builds the same gradient panel as HeaderGradient, but it puts a 56-size BrandMark
        /// above a larger 28-size title and uses 10-unit spacing.
        /// </summary>
        public static View BrandHeader(string title, string subtitle)
        {
            // Thickness runs left, top, right, bottom, so the top inset (40) is deeper than the
            // bottom one (24).
            var stack = new VerticalStackLayout
            {
                Spacing = 10,
                Padding = new Thickness(20, 40, 20, 24)
            };
            stack.Add(new BrandMark(56, false) { HorizontalOptions = LayoutOptions.Start });
            stack.Add(new Label
            {
                Text = title,
                FontSize = 28,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White
            });
            // A null or empty subtitle adds no label, so no blank row or extra spacing appears
            // under the title.
            if (!string.IsNullOrEmpty(subtitle))
                stack.Add(new Label
                {
                    Text = subtitle,
                    FontSize = 14,
                    TextColor = Color.FromArgb("#BAE6FD")
                });
            // The gradient points are relative to the panel, so the fill runs diagonally from
            // GradStart at the top-left to Accent at the bottom-right. CornerRadius(0, 0, 24, 24)
            // sets top-left, top-right, bottom-right and bottom-left in that order, so only the
            // bottom corners are rounded.
            return new Border
            {
                StrokeThickness = 0, Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(ThemePalette.GradStart, 0f),
                        new GradientStop(ThemePalette.Accent, 1f)
                    },
                    new Point(0, 0), new Point(1, 1)),
                StrokeShape = new MauiShapes.RoundRectangle { CornerRadius = new CornerRadius(0, 0, 24, 24) },
                Content = stack
            };
        }

        /// <summary>
        /// This is a text-only form of BrandHeader with 4-unit spacing and a 26-size title. The
        /// subtitle rule and the gradient are the same.
        /// </summary>
        public static View HeaderGradient(string title, string subtitle)
        {
            var stack = new VerticalStackLayout
            {
                Spacing = 4,
                Padding = new Thickness(20, 40, 20, 24)
            };
            stack.Add(new Label
            {
                Text = title,
                FontSize = 26,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White
            });
            if (!string.IsNullOrEmpty(subtitle))
                stack.Add(new Label
                {
                    Text = subtitle,
                    FontSize = 14,
                    TextColor = Color.FromArgb("#BAE6FD")
                });
            return new Border
            {
                StrokeThickness = 0, Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(ThemePalette.GradStart, 0f),
                        new GradientStop(ThemePalette.Accent, 1f)
                    },
                    new Point(0, 0), new Point(1, 1)),
                StrokeShape = new MauiShapes.RoundRectangle { CornerRadius = new CornerRadius(0, 0, 24, 24) },
                Content = stack
            };
        }

        /// <summary>
        /// Column 0 is Auto, so it shrinks to the chip's 44-unit width, and column 1 is Star, so
        /// the title and value take the rest. The card uses 14 padding in place of Pad.
        /// </summary>
        public static Border MetricTile(string title, string value, string glyph)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            var chip = IconChip(glyph, ThemePalette.Accent, ThemePalette.ChipBlueBg);
            grid.Add(chip, 0, 0);
            var textCol = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
            textCol.Add(Muted(title, 12));
            textCol.Add(new Label
            {
                Text = value,
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                TextColor = ThemePalette.TextPrimary
            });
            grid.Add(textCol, 1, 0);
            return Card(grid, 14);
        }

        /// <summary>
        /// The avatar shows the first non-space character of name in upper case, so "  anna" gives
        /// "A". A null, empty or whitespace-only name shows "?".
        /// </summary>
        public static Border LetterAvatar(string name, double size = 40)
        {
            var letter = string.IsNullOrWhiteSpace(name) ? "?" : name.Trim().Substring(0, 1).ToUpperInvariant();
            // A corner radius of half the size turns the square into a circle. At the default size
            // of 40 the radius is 20 and the font size is 40 × 0.45 = 18.
            return new Border
            {
                WidthRequest = size, HeightRequest = size,
                BackgroundColor = ThemePalette.GradStart,
                StrokeThickness = 0,
                StrokeShape = new MauiShapes.RoundRectangle { CornerRadius = new CornerRadius(size / 2) },
                Content = new Label
                {
                    Text = letter,
                    TextColor = Colors.White,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = size * 0.45,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                }
            };
        }
    }
}
