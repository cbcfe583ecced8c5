using System.Drawing.Drawing2D;

namespace TorroRel;

// placeholder: issue 3
internal sealed class WelcomePill : Button { public WelcomePill(string text, bool filled) { Text = text; Filled = filled; } public bool Filled { get; set; } }

// placeholder: issue 3
internal static class WelcomeSlides { public static Image? Image(int index) => null; }

// placeholder: issue 3
internal sealed class PrivacySwitch : Control { public bool On { get; set; } public bool Locked { get; set; } }

// placeholder: issue 3
internal sealed class HelpCircle : Control { }

// placeholder: issue 3
internal static class HelpSheet { public static void Open(Control owner) { } }

// placeholder: issue 3
internal class GoldButton : Button { }

// placeholder: issue 3
internal sealed class OrDivider : Control { public OrDivider(int width) { Width = width; } }

// placeholder: issue 3
internal sealed class AppleSsoButton : Button { public AppleSsoButton(bool dark) { } }

// placeholder: issue 3
internal sealed class GoogleSsoButton : Button { }

// placeholder: issue 3
internal static class AppleLogoMark { public static Bitmap Bitmap() => new Bitmap(16, 16); }

// placeholder: issue 3
internal static class PasswordReveal { public static bool UseSlash(bool revealed) => !revealed; }

// placeholder: issue 3
internal enum FirstRunPage { Privacy, Customize, Welcome }

// placeholder: issue 3
internal enum FirstRunChoice { SignIn, SignUp }

