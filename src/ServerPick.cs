/*
 * Picks the server to preselect and recognizes Australian servers from country or name text.
 * ChooseDefault prefers the server whose id matches the saved one, then the first server
 * IsAustralia accepts, then the head of the list.
 */
namespace TorroRel;

/// <summary>Default server: the last used one, else the first Australian one, else the first in the list.</summary>
internal static class ServerPick
{
    public static Server? ChooseDefault(IReadOnlyList<Server>? servers, int lastServerId)
    {
        if (servers is null || servers.Count == 0)
        {
            return null;
        }

        // Zero means no saved server, so the lookup is skipped; a saved id missing from the list
        // falls through to the Australian choice.
        if (lastServerId != 0)
        {
            Server? last = servers.FirstOrDefault(s => s.Id == lastServerId);
            if (last is not null)
            {
                return last;
            }
        }

        return servers.FirstOrDefault(IsAustralia) ?? servers[0];
    }

    public static bool IsAustralia(Server server) => LooksAustralian(server.Name, server.Country);

    public static bool LooksAustralian(string? name, string? country)
    {
        // Trimming and a case-insensitive comparison let " au " or "Aus" match; a null country
        // becomes empty, matches none of the codes and leaves only the name test.
        string c = (country ?? "").Trim().Replace('_', ' ');
        if (c.Equals("Australia", StringComparison.OrdinalIgnoreCase)
            || c.Equals("AU", StringComparison.OrdinalIgnoreCase)
            || c.Equals("AUS", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return (name ?? "").Replace('_', ' ').IndexOf("Australia", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
