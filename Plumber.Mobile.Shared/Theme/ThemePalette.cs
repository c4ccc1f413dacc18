/*
 * Holds the app's shared colours, sizes and icon glyph strings as static constants that the UI
 * builders read, so the cards, headers and buttons draw from one palette. Nothing here changes at
 * run time.
 */
using Microsoft.Maui.Graphics;

namespace Plumber.Mobile.Shared.Theme
{
    public static class ThemePalette
    {
        /// <summary>
        /// Accent is the primary button fill and the end stop of both header gradients, which start
        /// at GradStart.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb("#0369A1");
        public static readonly Color AccentDark = Color.FromArgb("#075985");
        public static readonly Color GradStart = Color.FromArgb("#0284C7");
        public static readonly Color Bg = Color.FromArgb("#FAFBFC");
        public static readonly Color CardBg = Colors.White;
        public static readonly Color CardBorder = Color.FromArgb("#E2E8F0");
        public static readonly Color TextPrimary = Color.FromArgb("#0F172A");
        public static readonly Color TextMuted = Color.FromArgb("#64748B");
        public static readonly Color Success = Color.FromArgb("#16A34A");
        public static readonly Color Danger = Color.FromArgb("#DC2626");
        public static readonly Color ChipBlueBg = Color.FromArgb("#E0F2FE");

        /// <summary>
        /// Radius is the corner radius UI.Card gives every card, and Pad is Card's default padding,
        /// both in device-independent units.
        /// </summary>
        public const double Radius = 20;
        public const double Pad = 16;

        /// <summary>
        /// These strings are meant to be shown through UI.Icon, which sets the MaterialIcons font
        /// family; in a font without these code points they would not draw the named symbols.
        /// </summary>
        public static class Icons
        {
            public const string Home = "\uE88A";        // home
            public const string ReceiptLong = "\uEF6E"; // receipt_long
            public const string MoreHoriz = "\uE5D3";   // more_horiz
            public const string Payments = "\uE8A1";    // payments
            public const string Storefront = "\uEA12";  // storefront
            public const string Person = "\uE7FD";      // person
            public const string Logout = "\uE9BA";      // logout
            public const string Refresh = "\uE5D5";     // refresh
            public const string WaterDrop = "\uE798";   // water_drop
            public const string TrendingUp = "\uE8E5";  // trending_up
        }
    }
}
