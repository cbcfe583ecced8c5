namespace TorroRel;

/// <summary>The white wordmark art, zoomed into its box on a transparent background.</summary>
internal sealed class WordmarkBox : PictureBox
{
    public WordmarkBox(int width, int height)
    {
        Size = new Size(width, height);
        SizeMode = PictureBoxSizeMode.Zoom;
        BackColor = Color.Transparent;
        TabStop = false;
        Image = Load();
    }

    /// <summary>Adds a box centred across <paramref name="pageWidth"/> at <paramref name="top"/>.</summary>
    public static WordmarkBox Add(Control page, int top, int pageWidth, int width, int height)
    {
        var box = new WordmarkBox(width, height)
        {
            Location = new Point(Math.Max(0, (pageWidth - width) / 2), top),
        };
        page.Controls.Add(box);
        return box;
    }

    /// <summary>Loads the art again when the current image can no longer be drawn.</summary>
    public void ReloadIfDead()
    {
        if (!SafeGdi.IsAlive(Image))
        {
            Image = Load();
        }
    }

    private static Image? Load() => UiTheme.TryImage(() => Properties.Resources.mivizo_logo_white);
}
