namespace TorroRel;

/// <summary>Brand art on disk under resources/images beside the executable.</summary>
internal static class BrandAsset
{
    /// <summary>Logical edge of a side-menu tile at 96 DPI.</summary>
    private const int MenuTileLogical = 33;

    private static readonly Dictionary<string, Image?> MenuTiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Path of a file under resources/images in the application folder.</summary>
    internal static string ImagePath(params string[] parts) =>
        Path.Combine(new[] { AppContext.BaseDirectory, "resources", "images" }.Concat(parts).ToArray());

    /// <summary>Scales the home globe face for the given surface size ahead of its first paint.</summary>
    public static void WarmConnect(Size size) => BackgroundCache.Warm(size, BackgroundFace.Connect);

    /// <summary>
    /// The tile from resources/images/menu fitted to MenuTilePx, or null when the file is absent
    /// or unreadable (MenuIcons then draws its own tile). Each name is read from disk once.
    /// </summary>
    public static Image? MenuTile(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        if (MenuTiles.TryGetValue(fileName, out var cached) && (cached is null || SafeGdi.IsAlive(cached)))
        {
            return cached;
        }

        var source = SafeGdi.FromFile(ImagePath("menu", fileName));
        var fitted = SafeGdi.FitMaxEdge(source, MenuTilePx());
        if (!ReferenceEquals(fitted, source))
        {
            source?.Dispose();
        }

        MenuTiles[fileName] = fitted;
        return fitted;
    }

    public static int MenuTilePx() => UiDpi.Scale(MenuTileLogical);
}
