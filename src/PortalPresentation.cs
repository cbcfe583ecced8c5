namespace TorroRel
{
    /// <summary>
    /// Chrome-faithful presentation decisions for the Windows shell.
    /// Keep these tiny rules testable without constructing WinForms controls.
    /// </summary>
    internal static class PortalPresentation
    {
        public const string WebViewUserAgentToken = "TorroRel";
        public const int WebChromeHeight = 52;
        public const int WebContentTopPad = 8;

        public static bool AccountManagementOpensSystemBrowser => true;
        public static bool FaqAndGuidesOpenSystemBrowser => true;

        /// <summary>Apple/Google ID-token intercept when the pink shell window is host (embed=1).</summary>
        public static bool SsoStaysInApp => true;
        /// <summary>
        /// The stay-in-app and system-browser flags for subscribe and delete-account are set as
        /// opposites of each other.
        /// </summary>
        public static bool SubscribeStaysInApp => true;
        public static bool SubscribeOpensSystemBrowser => false;
        public static bool DeleteAccountStaysInApp => true;
        public static bool DeleteAccountOpensSystemBrowser => false;

        /// <summary>
        /// Embedding depends only on whether a host window exists.
        /// </summary>
        public static bool EmbedInExistingWindow(bool hostWindowAvailable)
            => hostWindowAvailable;

        public static bool WebViewSitsBelowChrome => true;
    }
}
