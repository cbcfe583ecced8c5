namespace TorroRel;

/// <summary>The icon tile at the left of a side-menu row.</summary>
internal static class MenuGlyph
{
    /// <summary>
    /// A transparent picture docked left, one menu tile wide, showing the icon centred; a null
    /// icon keeps the slot so the row labels stay aligned.
    /// </summary>
    public static PictureBox Create(Image? icon) => new()
    {
        Image = icon,
        Dock = DockStyle.Left,
        Width = Math.Max(1, MenuIcons.TileSize),
        SizeMode = PictureBoxSizeMode.CenterImage,
        BackColor = Color.Transparent,
        Cursor = Cursors.Hand,
        TabStop = false,
    };
}
