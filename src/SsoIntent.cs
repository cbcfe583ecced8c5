namespace TorroRel;

/// <summary>Whether a provider sign-in looks up an existing account or creates one.</summary>
internal enum SsoIntent { Login, Signup }
