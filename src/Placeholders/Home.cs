namespace TorroRel;

// placeholder: issue 5
internal enum ConnectFace { Idle, Connecting, Connected }

// placeholder: issue 5
internal sealed class ConnectPowerButton : Control { public ConnectFace Face { get; set; } }

// placeholder: issue 5
internal sealed class ChromeLine : Control
{
    public Color ValueColor { get; set; }
    public void Set(string caption, string value, Color valueColor) { Text = caption + value; ValueColor = valueColor; }
}

// placeholder: issue 5
internal enum StatusValueTone { Green, Yellow, Red }

// placeholder: issue 5
internal static class StatusChrome { public static Color ForState(string state) => Color.Red; }

// placeholder: issue 5
internal static class SpeedCardPaint { public static void Draw(Graphics g, Rectangle rect, string down, string up) { } }

// placeholder: issue 5
internal sealed class ConnectDimmer : Control { public void Attach(Control shell, Rectangle screenBand) { } public void Detach() { } }

// placeholder: issue 5
internal sealed class DarkScrollBar : Control
{
    public event EventHandler? ScrollValueChanged;
    public int Viewport { get; set; }
    public int Maximum { get; set; }
    public int Value { get; set; }
    public bool Needed => false;
    public void SetValueSilent(int value) => Value = value;
    public void Reveal() { ScrollValueChanged?.Invoke(this, EventArgs.Empty); }
    public void HideNow() { }
}

// placeholder: issue 5
internal class WheelScrollPanel : Panel { }

// placeholder: issue 5
internal sealed class LocationList : Control
{
    public event EventHandler<Server>? ServerSelected;
    public void Bind(IEnumerable<Server> servers, string? filter, Func<string, Image?> flagFor, Server? selected) { ServerSelected?.Invoke(this, selected!); }
    public void SetSelected(Server? server) { }
}

// placeholder: issue 5
internal static class LocationLabel { public static string ServerRow(string? country, string? name) => name ?? ""; }

// placeholder: issue 5
internal static class MenuGlyph { public static PictureBox Create(Image icon) => new PictureBox { Image = icon }; }

// placeholder: issue 5
internal static class ConnectDrawerLeave { public static void Dismiss(IWin32Window? owner) { } }
