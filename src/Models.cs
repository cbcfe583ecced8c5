/*
 * Plain result carriers: LoginResult holds an authentication outcome whose Status and Error
 * default to empty strings, and UserPrefsResult holds a success flag with two consent flags.
 */
namespace TorroRel;

internal sealed class LoginResult
{
    public bool Authenticated { get; init; }

    public bool AccountNotFound { get; init; }

    public bool SubscriptionActive { get; init; }

    public string Details { get; init; }

    public string Status { get; init; } = "";

    public string Error { get; init; } = "";

    public string ReferralCode { get; init; }
}

internal sealed class UserPrefsResult
{
    public bool Ok { get; init; }
    public bool Marketing { get; init; }
    public bool Analytics { get; init; }
}
