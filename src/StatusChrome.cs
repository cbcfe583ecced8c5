namespace TorroRel;

/// <summary>Colours of the home status lines.</summary>
internal static class StatusChrome
{
    /// <summary>
    /// The theme colour for a status value such as "Connected" or "Status: Connecting…", by
    /// ConnectHomeLayout.Tone: green, yellow or red.
    /// </summary>
    public static Color ForState(string state) => ConnectHomeLayout.Tone(state) switch
    {
        StatusValueTone.Green => UiTheme.StatusGreen,
        StatusValueTone.Yellow => UiTheme.StatusYellow,
        _ => UiTheme.StatusRed,
    };
}
