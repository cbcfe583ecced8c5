/*
 * Holds the result of ShareCopy.Parse with init-only properties. Nullable values stay null when
 * the portal omitted them.
 */
using System.Text.Json;

namespace TorroRel;

/// <summary>
/// Portal share response.
/// </summary>
internal sealed class ShareSnapshot
{
    public bool Ok { get; init; }
    public string? Code { get; init; }
    public string? ShareUrl { get; init; }
    public int? ShareCount { get; init; }
    public string? CurrentReward { get; init; }
    public string? DiscountCode { get; init; }
    public bool BillingPending { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Matches ShareCopy.HasCode, so a whitespace-only code counts as absent.
    /// </summary>
    public bool HasCode => !string.IsNullOrWhiteSpace(Code);
}
