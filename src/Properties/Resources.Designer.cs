namespace TorroRel.Properties;

/// <summary>Strongly typed access to the images and icons in Resources.resx (blank placeholder art).</summary>
[global::System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
internal static class Resources
{
    private static global::System.Resources.ResourceManager? resourceMan;
    private static global::System.Globalization.CultureInfo? resourceCulture;

    internal static global::System.Resources.ResourceManager ResourceManager =>
        resourceMan ??= new global::System.Resources.ResourceManager("TorroRel.Properties.Resources", typeof(Resources).Assembly);

    internal static global::System.Globalization.CultureInfo? Culture
    {
        get => resourceCulture;
        set => resourceCulture = value;
    }

    internal static System.Drawing.Bitmap Magnify => (System.Drawing.Bitmap)ResourceManager.GetObject("Magnify", resourceCulture)!;

    internal static System.Drawing.Bitmap Support => (System.Drawing.Bitmap)ResourceManager.GetObject("Support", resourceCulture)!;

    internal static System.Drawing.Bitmap account => (System.Drawing.Bitmap)ResourceManager.GetObject("account", resourceCulture)!;

    internal static System.Drawing.Bitmap australia => (System.Drawing.Bitmap)ResourceManager.GetObject("australia", resourceCulture)!;

    internal static System.Drawing.Bitmap avatar => (System.Drawing.Bitmap)ResourceManager.GetObject("avatar", resourceCulture)!;

    internal static System.Drawing.Bitmap disconnected => (System.Drawing.Bitmap)ResourceManager.GetObject("disconnected", resourceCulture)!;

    internal static System.Drawing.Bitmap exit => (System.Drawing.Bitmap)ResourceManager.GetObject("exit", resourceCulture)!;

    internal static System.Drawing.Bitmap gear_solid => (System.Drawing.Bitmap)ResourceManager.GetObject("gear_solid", resourceCulture)!;

    internal static System.Drawing.Bitmap mivizo_logo_white => (System.Drawing.Bitmap)ResourceManager.GetObject("mivizo_logo_white", resourceCulture)!;

    internal static System.Drawing.Bitmap pp => (System.Drawing.Bitmap)ResourceManager.GetObject("pp", resourceCulture)!;

    internal static System.Drawing.Bitmap right => (System.Drawing.Bitmap)ResourceManager.GetObject("right", resourceCulture)!;

    internal static System.Drawing.Bitmap tos => (System.Drawing.Bitmap)ResourceManager.GetObject("tos", resourceCulture)!;

    internal static System.Drawing.Bitmap? back => (System.Drawing.Bitmap?)ResourceManager.GetObject("back", resourceCulture);

    internal static System.Drawing.Icon normal => (System.Drawing.Icon)ResourceManager.GetObject("normal", resourceCulture)!;

    internal static System.Drawing.Icon disconnected_icon => (System.Drawing.Icon)ResourceManager.GetObject("disconnected_icon", resourceCulture)!;

    internal static System.Drawing.Icon connecting_icon => (System.Drawing.Icon)ResourceManager.GetObject("connecting_icon", resourceCulture)!;

    internal static System.Drawing.Icon connected_icon => (System.Drawing.Icon)ResourceManager.GetObject("connected_icon", resourceCulture)!;
}
