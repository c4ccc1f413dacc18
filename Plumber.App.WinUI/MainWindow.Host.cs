using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Plumber.App.WinUI;

/// <summary>The window's view, written in code: no XAML compiles off Windows.</summary>
public sealed partial class MainWindow
{
    /// <summary>The grid every view is placed in.</summary>
    private Grid Root { get; } = new();

    private void InitializeComponent() => Content = Root;

    /// <summary>Shows a whole-window view, such as the sign-in screen, in place of what was there.</summary>
    private void SetHost(UIElement host)
    {
        Root.Children.Clear();
        Root.Children.Add(host);
    }

    /// <summary>The brand mark drawn as a bitmap: an accent disc with a white ring, no image file.</summary>
    private static ImageSource BrandMark(int size)
    {
        var bitmap = new WriteableBitmap(size, size);
        var pixels = new byte[size * size * 4];
        var centre = (size - 1) / 2.0;
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            var r = Math.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre)) / (size / 2.0);
            if (r > 1) continue;
            var ring = r is > 0.45 and < 0.6;
            var c = ring ? Microsoft.UI.Colors.White : Ui.Accent;
            var i = (y * size + x) * 4;
            (pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = (c.B, c.G, c.R, 0xFF);
        }

        using (var stream = bitmap.PixelBuffer.AsStream())
        {
            stream.Write(pixels, 0, pixels.Length);
        }

        bitmap.Invalidate();
        return bitmap;
    }

    /// <summary>The product's average lot cost per base unit, weighted by quantity; 0 without stock.</summary>
    private double UnitCostFor(Guid productId)
    {
        var lots = store.ListLots(productId).Where(l => l.QuantityBase > 0).ToList();
        var quantity = lots.Sum(l => l.QuantityBase);
        return quantity > 0 ? (double)(lots.Sum(l => l.QuantityBase * l.UnitCost.Amount) / quantity) : 0;
    }

    private string ProductName(Guid productId) => store.GetProduct(productId)?.NameRu ?? productId.ToString();
}
