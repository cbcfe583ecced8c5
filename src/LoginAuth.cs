/*
 * Sorts a failed native login into one of two outcomes, using the HTTP status or the portal's
 * error string: an inline error on the panel, or a route to sign-up. IsAccountNotFound computes
 * the flag. ShowInlineAuthError and OpenSignUp then split the unauthenticated case on it, so for
 * an unauthenticated result exactly one of them is true.
 */
using System;

namespace TorroRel;

/// <summary>
/// Portal status keys for the native login flow.
/// </summary>
internal static class LoginAuth
{
    public static bool ShowInlineAuthError(bool authenticated, bool accountNotFound)
        => !authenticated && !accountNotFound;

    public static bool IsAccountNotFound(string error, int httpStatus = 0)
    {
        // A 404 status returns true whatever the error text says.
        if (httpStatus == 404)
            return true;

        // Null becomes empty, and trimming makes whitespace-only text count as no error.
        string e = (error ?? "").Trim();
        if (e.Length == 0)
            return false;
        // These are exact matches that ignore case, so "USER_NOT_FOUND" also matches.
        if (e.Equals("account_not_found", StringComparison.OrdinalIgnoreCase)
            || e.Equals("user_not_found", StringComparison.OrdinalIgnoreCase)
            || e.Equals("not_found", StringComparison.OrdinalIgnoreCase)
            || e.Equals("no_account", StringComparison.OrdinalIgnoreCase)
            || e.Equals("unknown_user", StringComparison.OrdinalIgnoreCase)
            || e.Equals("email_not_found", StringComparison.OrdinalIgnoreCase)
            || e.Equals("User not found", StringComparison.OrdinalIgnoreCase))
            return true;
        // A substring search catches longer messages; for example, "Error: account not found for
        // this email" returns true.
        return e.IndexOf("user not found", StringComparison.OrdinalIgnoreCase) >= 0
               || e.IndexOf("account not found", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool OpenSignUp(bool authenticated, bool accountNotFound) => !authenticated && accountNotFound;
}
