namespace TorroRel;

/// <summary>
/// Whether a connect may put up its own dialog (subscribe offer or error).
/// </summary>
internal static class ConnectBusyPolicy
{
    /// <summary>
    /// Only while the side drawer is closed, no other native dialog or delete-account flow is
    /// open, and the connect that asks is still the current one.
    /// </summary>
    public static bool ShouldOfferSubscribe(bool drawerOpen, bool dialogInFlight, bool deleteInFlight, bool epochCurrent) =>
        !drawerOpen && !dialogInFlight && !deleteInFlight && epochCurrent;
}
