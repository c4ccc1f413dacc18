namespace Plumber.Mobile.Shared.Theme
{
    /// <summary>
    /// The PLUMBER mark drawn from the theme's colours, no image file: a rounded tile with a water
    /// drop. On a light background (onLight) the tile is the accent and the drop white; on the
    /// coloured header it is the other way round.
    /// </summary>
    public sealed class BrandMark : GraphicsView
    {
        public BrandMark(double size, bool onLight)
        {
            WidthRequest = size;
            HeightRequest = size;
            Drawable = new MarkDrawable(onLight ? ThemePalette.Accent : Colors.White, onLight ? Colors.White : ThemePalette.Accent);
        }

        private sealed class MarkDrawable(Color tile, Color drop) : IDrawable
        {
            public void Draw(ICanvas canvas, RectF rect)
            {
                var size = Math.Min(rect.Width, rect.Height);
                canvas.FillColor = tile;
                canvas.FillRoundedRectangle(rect.X, rect.Y, size, size, size * 0.28f);

                // A drop: a circle for the belly and a triangle up to the tip.
                var cx = rect.X + size / 2;
                var radius = size * 0.22f;
                var belly = rect.Y + size * 0.6f;
                var path = new PathF();
                path.MoveTo(cx, rect.Y + size * 0.16f);
                path.LineTo(cx + radius * 0.95f, belly - radius * 0.3f);
                path.LineTo(cx - radius * 0.95f, belly - radius * 0.3f);
                path.Close();
                canvas.FillColor = drop;
                canvas.FillPath(path);
                canvas.FillCircle(cx, belly, radius);
            }
        }
    }
}
