// Stand-in for the CredentialManagement NuGet package (Windows Credential Manager), which is not
// served here and has no store off Windows: entries are kept as files under
// %LOCALAPPDATA%/CredentialStore/, one per target.
using System;
using System.IO;
using System.Text;

namespace CredentialManagement;

/// <summary>Kind of credential; only generic credentials are stored.</summary>
public enum CredentialType { Generic = 1 }

/// <summary>How long an entry persists. Recorded for compatibility; every entry is a file.</summary>
public enum PersistanceType { Session = 1, LocalComputer = 2, Enterprise = 3 }

/// <summary>One username/password entry keyed by <see cref="Target"/>.</summary>
public sealed class Credential : IDisposable
{
    /// <summary>User name of the entry.</summary>
    public string? Username { get; set; }
    /// <summary>Secret of the entry.</summary>
    public string? Password { get; set; }
    /// <summary>Key of the entry.</summary>
    public string? Target { get; set; }
    /// <summary>Kind of credential.</summary>
    public CredentialType Type { get; set; } = CredentialType.Generic;
    /// <summary>Persistence requested.</summary>
    public PersistanceType PersistanceType { get; set; } = PersistanceType.LocalComputer;

    /// <summary>Folder that holds the entries.</summary>
    public static string StoreFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CredentialStore");

    private string FilePath
    {
        get
        {
            if (string.IsNullOrEmpty(Target))
                throw new InvalidOperationException("Target must be set.");
            var hex = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(Target))
                hex.Append(b.ToString("x2"));
            return Path.Combine(StoreFolder, hex + ".cred");
        }
    }

    /// <summary>Writes the entry; a missing username or password is stored empty.</summary>
    public bool Save()
    {
        var path = FilePath;
        Directory.CreateDirectory(StoreFolder);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, Encode(Username) + "\n" + Encode(Password) + "\n");
        if (File.Exists(path))
            File.Delete(path);
        File.Move(tmp, path);
        return true;
    }

    /// <summary>Fills <see cref="Username"/> and <see cref="Password"/>; false when there is no entry.</summary>
    public bool Load()
    {
        var path = FilePath;
        if (!File.Exists(path))
            return false;
        var lines = File.ReadAllText(path).Split('\n');
        if (lines.Length < 2)
            return false;
        Username = Decode(lines[0]);
        Password = Decode(lines[1]);
        return true;
    }

    /// <summary>Removes the entry; true when it existed.</summary>
    public bool Delete()
    {
        var path = FilePath;
        if (!File.Exists(path))
            return false;
        File.Delete(path);
        return true;
    }

    /// <summary>Nothing to release.</summary>
    public void Dispose() { }

    private static string Encode(string? s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));

    private static string Decode(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s.Trim()));
}
