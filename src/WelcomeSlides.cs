namespace TorroRel;

/// <summary>Art for the three Welcome slides, read from resources/images beside the app.</summary>
internal static class WelcomeSlides
{
    /// <summary>Longest edge kept in memory; the art box is 200 px, so this covers 2x scaling.</summary>
    private const int MaxEdge = 400;

    private static readonly Dictionary<string, Image> Loaded = new();

    /// <summary>
    /// The WelcomeArt file for the slide, or null when the file is missing or cannot be decoded.
    /// A loaded image is kept and handed out again while it is still readable.
    /// </summary>
    public static Image? Image(int index)
    {
        var name = WelcomeArt.FileName(index);
        if (Loaded.TryGetValue(name, out var cached) && SafeGdi.IsAlive(cached))
            return cached;

        var path = Path.Combine(AppContext.BaseDirectory, "resources", "images", name);
        var source = SafeGdi.FromFile(path);
        var image = SafeGdi.FitMaxEdge(source, MaxEdge);
        // FitMaxEdge hands back a new bitmap when it had to shrink the source.
        if (source is not null && !ReferenceEquals(source, image))
            source.Dispose();
        if (image is null)
        {
            Loaded.Remove(name);
            return null;
        }

        Loaded[name] = image;
        return image;
    }
}
