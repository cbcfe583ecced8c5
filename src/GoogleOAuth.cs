using System.Text;
using System.Text.Json;

namespace TorroRel;

/// <summary>The app's Google web client id and the local audience check of a Google id token.</summary>
internal static class GoogleOAuth
{
    /// <summary>The client id sent with the token exchange; a token's aud must name it.</summary>
    public const string WebClientId = "YOUR_GOOGLE_WEB_CLIENT_ID.apps.googleusercontent.com";

    /// <summary>
    /// True when the JWT payload's aud (a string, or an array holding it) equals WebClientId.
    /// A token that is not three dot-separated parts or whose payload is not JSON gives false.
    /// </summary>
    public static bool HasExpectedAudience(string idToken)
    {
        try
        {
            var parts = (idToken ?? "").Split('.');
            if (parts.Length != 3)
                return false;
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("aud", out var aud))
                return false;
            return aud.ValueKind switch
            {
                JsonValueKind.String => aud.GetString() == WebClientId,
                JsonValueKind.Array => aud.EnumerateArray().Any(a => a.ValueKind == JsonValueKind.String && a.GetString() == WebClientId),
                _ => false,
            };
        }
        catch
        {
            return false;
        }
    }
}
