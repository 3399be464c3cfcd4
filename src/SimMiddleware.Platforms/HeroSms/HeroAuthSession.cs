namespace SimMiddleware.Platforms.HeroSms;

/// <summary>Auth session from an authenticated cmd_auth response.</summary>
public class HeroAuthSession
{
    /// <summary>Parse result from SIM catalog section.</summary>
    internal string? _catalogParseError;
    /// <summary>
    /// Text trace of the fields scanned before the SIM catalog, filled in by
    /// HeroResponse.ParseAuthSession.
    /// </summary>
    internal string? _catalogDebug;
    public int DeviceId { get; init; }
    public int PartnerId { get; init; }
    public string DeviceToken { get; init; } = string.Empty;
    /// <summary>ICCID prefix (e.g. "89460603", "895888") → SIM catalog entry.</summary>
    public Dictionary<string, HeroSimCatalogEntry> SimCatalog { get; } = new();

    /// <summary>Find a catalog entry by matching ICCID prefix (longest match first).</summary>
    public HeroSimCatalogEntry? FindByIccid(string iccid)
    {
        // Try progressively shorter prefixes, from 20 chars down to 4
        for (int len = Math.Min(iccid.Length, 20); len >= 4; len--)
        {
            // Longest prefix is tried first, so a specific key wins. An ICCID starting "89460603"
            // returns that entry even if "8946" is also a key. ICCIDs shorter than 4 characters
            // always return null.
            var prefix = iccid[..len];
            if (SimCatalog.TryGetValue(prefix, out var entry)) return entry;
        }
        return null;
    }
    /// <summary>Country name (lowercase) → countryId.</summary>
    public Dictionary<string, int> CountryMap { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>(countryId, operatorName lowercase) → operatorId.</summary>
    public Dictionary<(int countryId, string opName), int> OperatorMap { get; } = new();
}

/// <summary>SIM catalog entry from server auth response.</summary>
public class HeroSimCatalogEntry
{
    public string IccidPrefix { get; init; } = "";
    public int CountryId { get; init; }
    public string Country { get; init; } = "";
    public int OperatorId { get; init; }
    public string Operator { get; init; } = "";
    public string? BalanceUssd { get; init; }
    public bool Enabled { get; init; }
}
