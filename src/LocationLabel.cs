namespace TorroRel;

/// <summary>How a server and its country read in the location list and in dialogs.</summary>
internal static class LocationLabel
{
    /// <summary>
    /// One line naming a server, "Country — Name". The country stands alone when the name is
    /// blank, and the name alone when the country is blank or already part of it (for example
    /// "Australia - Sydney" in Australia). Both blank give "".
    /// </summary>
    public static string ServerRow(string? country, string? name)
    {
        string place = Country(country);
        string server = (name ?? "").Trim();
        if (server.Length == 0)
            return place;
        if (place.Length == 0 || server.Replace('_', ' ').IndexOf(place, StringComparison.OrdinalIgnoreCase) >= 0)
            return server;
        return place + " — " + server;
    }

    /// <summary>A country as shown: trimmed, with underscores as spaces ("United_States" reads "United States").</summary>
    public static string Country(string? country) => (country ?? "").Trim().Replace('_', ' ');
}
