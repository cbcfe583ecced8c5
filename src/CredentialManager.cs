using System;
using CredentialManagement;

namespace TorroRel;

/// <summary>
/// Windows Credential Manager integration for VPN credentials.
/// </summary>
internal class CredentialManager
{
    /// <summary>
    /// All three methods use the same generic target "TorroRel", so only one username/password pair
    /// is stored and saving again replaces it.
    /// </summary>
    public void SaveCredentials(string username, string password)
    {
        using var cred = new Credential
        {
            Username = username,
            Password = password,
            Target = "TorroRel",
            Type = CredentialType.Generic,
            PersistanceType = PersistanceType.LocalComputer
        };
        cred.Save();
    }

    public void ClearCredentials()
    {
        using var cred = new Credential
        {
            Target = "TorroRel",
            Type = CredentialType.Generic,
            PersistanceType = PersistanceType.LocalComputer
        };
        cred.Delete();
    }

    public (string username, string password)? RetrieveCredentials()
    {
        using var cred = new Credential
        {
            Target = "TorroRel",
            Type = CredentialType.Generic,
            PersistanceType = PersistanceType.LocalComputer
        };
        // Load returns false when no entry exists, which gives null rather than empty strings.
        if (cred.Load())
            return (cred.Username, cred.Password);
        return null;
    }
}
