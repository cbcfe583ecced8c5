namespace TorroRel;

/// <summary>
/// The application's start-up configuration, which the .NET 8 Windows Forms SDK generates and
/// net48 does not.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
