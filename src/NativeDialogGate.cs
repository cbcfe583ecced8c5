namespace TorroRel;

/// <summary>True while a NativeOsDialog is open, so timers and flows hold their own prompts.</summary>
internal static class NativeDialogGate
{
    public static bool InFlight { get; internal set; }
}
