using System.Drawing.Drawing2D;
using System.Reflection;

namespace TorroRel;

/// <summary>
/// The background faces (BackgroundLock's files under resources/images), scaled once per surface
/// size and blitted on paint. Without a face file the surface is plain Navy.
/// </summary>
internal static class BackgroundCache
{
    private sealed class Entry
    {
        public bool Loaded;
        public Image? Source;
        public Bitmap? Scaled;
    }

    private static readonly Dictionary<BackgroundFace, Entry> Faces = new();
    private static readonly MethodInfo? SetStyle =
        typeof(Control).GetMethod("SetStyle", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>Loads the face and scales it to <paramref name="size"/> ahead of the first paint.</summary>
    public static void Warm(Size size, BackgroundFace face) => SafeGdi.Try(() => ScaledFor(face, size));

    /// <summary>
    /// Draws the face scaled to fill <paramref name="rect"/> (or Navy without a face file). The
    /// blit uses SourceCopy and puts the caller's compositing mode back afterwards.
    /// </summary>
    public static void Paint(Graphics g, Rectangle rect, BackgroundFace face)
    {
        SafeGdi.Try(() =>
        {
            if (!SafeGdi.CanUse(g, rect))
            {
                return;
            }

            var scaled = ScaledFor(face, rect.Size);
            if (scaled is null)
            {
                using var navy = new SolidBrush(UiTheme.Navy);
                g.FillRectangle(navy, rect);
                return;
            }

            var mode = g.CompositingMode;
            g.CompositingMode = CompositingMode.SourceCopy;
            try
            {
                g.DrawImage(scaled, new Rectangle(rect.Location, scaled.Size),
                    new Rectangle(Point.Empty, scaled.Size), GraphicsUnit.Pixel);
            }
            finally
            {
                g.CompositingMode = mode;
            }
        });
    }

    /// <summary>
    /// Paints the part of the form-sized face that lies behind <paramref name="child"/>, so a
    /// transparent child continues its form's background.
    /// </summary>
    public static void PaintChild(Graphics g, Control child, BackgroundFace face)
    {
        SafeGdi.Try(() =>
        {
            if (child is null || child.IsDisposed)
            {
                return;
            }

            // Offsets are summed up the parent chain, which needs no window handles.
            var offset = Point.Empty;
            Control node = child;
            while (node.Parent is not null && node is not Form)
            {
                offset.Offset(node.Left, node.Top);
                node = node.Parent;
            }

            var surface = node.ClientSize.Width >= 2 && node.ClientSize.Height >= 2
                ? node.ClientSize
                : AuthChrome.Client;
            Paint(g, new Rectangle(-offset.X, -offset.Y, surface.Width, surface.Height), face);
        });
    }

    public static void PaintSharedChild(Graphics g, Control child) => PaintChild(g, child, BackgroundFace.Shared);

    /// <summary>Puts SourceOver back after a circuit blit, so later drawing blends.</summary>
    public static void FinishCircuit(Graphics g)
    {
        if (StartupPaint.RestoresSourceOverAfterCircuit)
        {
            SafeGdi.Try(() => g.CompositingMode = CompositingMode.SourceOver);
        }
    }

    /// <summary>Double-buffers a control's painting (one back buffer, all painting in WM_PAINT).</summary>
    public static void EnableCheapBuffer(Control control) =>
        Style(control, ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint);

    /// <summary>
    /// The control paints every pixel itself from its Paint handlers: no background erase, and a
    /// repaint on resize.
    /// </summary>
    public static void EnableOwnedPaint(Control control) =>
        Style(control, ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer);

    private static void Style(Control control, ControlStyles styles)
    {
        SafeGdi.Try(() =>
        {
            if (control is { IsDisposed: false })
            {
                SetStyle?.Invoke(control, new object[] { styles, true });
            }
        });
    }

    /// <summary>
    /// The face scaled to cover <paramref name="size"/> (cropped evenly, aspect kept), or null
    /// when there is no face file. A scaled bitmap for another size is dropped, not disposed, as
    /// an earlier paint may still hold it (ConnectResumePaint.RetiresScaledInsteadOfDisposeInPlace).
    /// </summary>
    private static Bitmap? ScaledFor(BackgroundFace face, Size size)
    {
        if (!ConnectResumePaint.CanPaintSurface(size.Width, size.Height))
        {
            return null;
        }

        if (!Faces.TryGetValue(face, out var entry))
        {
            entry = new Entry();
            Faces[face] = entry;
        }

        if (!entry.Loaded || (entry.Source is not null && !SafeGdi.IsAlive(entry.Source)))
        {
            entry.Loaded = true;
            entry.Scaled = null;
            entry.Source = SafeGdi.FromFile(BrandAsset.ImagePath(
                face == BackgroundFace.Connect ? BackgroundLock.ConnectFile : BackgroundLock.SharedFile));
        }

        var source = entry.Source;
        if (source is null)
        {
            return null;
        }

        if (entry.Scaled is { } ready && SafeGdi.IsAlive(ready) && ready.Size == size)
        {
            return ready;
        }

        var bmp = SafeGdi.CreateBitmap(size.Width, size.Height);
        if (bmp is null)
        {
            return null;
        }

        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            var scale = Math.Max(size.Width / (float)source.Width, size.Height / (float)source.Height);
            var w = source.Width * scale;
            var h = source.Height * scale;
            g.Clear(UiTheme.Navy);
            g.DrawImage(source, (size.Width - w) / 2, (size.Height - h) / 2, w, h);
        }

        entry.Scaled = bmp;
        return bmp;
    }
}
