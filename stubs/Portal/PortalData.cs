// Stand-in for the account portal's data: the accounts and VPN servers the portal stand-in
// (PortalStandIn.cs) starts from, read from portal-data.json and then kept in memory only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Portal;

/// <summary>One portal account. Passwords are plain test passwords.</summary>
public sealed class Account
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Status { get; set; } = "unpaid";
    public string PortalToken { get; set; } = "";
    public string ReferralCode { get; set; } = "";
    public bool NewsOffers { get; set; } = true;
    public bool Analytics { get; set; } = true;
    public string AppleUserId { get; set; } = "";
    public string GoogleUserId { get; set; } = "";
    public int ShareCount { get; set; }

    /// <summary>The stand-in's paid statuses.</summary>
    public bool IsPaid => Status is "active" or "trialing";
}

/// <summary>One VPN server: Base64Data is its OpenVPN client config in base64.</summary>
public sealed class ServerEntry
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Country { get; set; } = "";
    public string Base64Data { get; set; } = "";
}

/// <summary>The published app version the update check reads; a relative DownloadUrl is under the portal root.</summary>
public sealed class SoftwareVersion
{
    public string LatestVersion { get; set; } = "1.0.0.0";
    public string DownloadUrl { get; set; } = "";
}

/// <summary>The contents of portal-data.json.</summary>
public sealed class PortalData
{
    public List<Account> Accounts { get; set; } = new();
    public List<string> Coupons { get; set; } = new();
    public List<ServerEntry> Servers { get; set; } = new();
    public SoftwareVersion Software { get; set; } = new();

    public static PortalData Load(string path) =>
        JsonSerializer.Deserialize<PortalData>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
        ?? new PortalData();

    /// <summary>The account with this email, in any case; null for a blank or unknown one.</summary>
    public Account? Find(string? email) =>
        string.IsNullOrWhiteSpace(email) ? null
        : Accounts.FirstOrDefault(a => a.Email.Equals(email!.Trim(), StringComparison.OrdinalIgnoreCase));

    public Account? FindByToken(string? token) =>
        string.IsNullOrWhiteSpace(token) ? null : Accounts.FirstOrDefault(a => a.PortalToken == token);

    /// <summary>A new unpaid account with a fresh portal token and referral code.</summary>
    public Account Create(string email, string password)
    {
        var id = Guid.NewGuid().ToString("N");
        var account = new Account
        {
            Email = email.Trim().ToLowerInvariant(),
            Password = password,
            PortalToken = "tok-" + id,
            ReferralCode = id.Substring(0, 8).ToUpperInvariant(),
        };
        Accounts.Add(account);
        return account;
    }
}
