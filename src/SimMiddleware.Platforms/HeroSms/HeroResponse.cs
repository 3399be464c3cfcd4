/*
 * Decodes a MessagePack response into its four leading header fields and keeps the whole buffer
 * for command-specific parsing. ParseAuthSession rereads that buffer from the start, takes the
 * device fields, then scans forward for the SIM catalog map. It fills the session's catalog and
 * its country and operator lookup maps, recording a parse error string instead of failing when the
 * catalog cannot be located or decoded.
 */
using System.Runtime.CompilerServices;

namespace SimMiddleware.Platforms.HeroSms;

/// <summary>HeroSMS command response, decoded from MessagePack.</summary>
public class HeroResponse
{
    public int CommandOrdinal { get; set; }
    public int ResponseCode { get; set; }
    public string? Description { get; set; }
    public int RulesId { get; set; }
    public byte[] RawData { get; set; } = Array.Empty<byte>();
    /// <summary>Position in RawData where command-specific data begins.</summary>
    public int DataOffset { get; set; }

    public bool IsSuccess => ResponseCode == 0;

    public static HeroResponse Parse(byte[] msgpackData)
    {
        // Header order is fixed: command ordinal, response code, nullable description, rules id.
        // DataOffset records where the command-specific fields begin.
        var reader = new MsgPackReader(msgpackData);
        return new HeroResponse
        {
            RawData = msgpackData,
            CommandOrdinal = reader.ReadInt(),
            ResponseCode = reader.ReadInt(),
            Description = reader.ReadNullableString(),
            RulesId = reader.ReadInt(),
            DataOffset = reader.Position,
        };
    }

    /// <summary>
    /// Parse auth session from a successful cmd_auth response.
    /// The server returns full SIM catalog + country/operator name lists.
    /// </summary>
    public HeroAuthSession? ParseAuthSession()
    {
        // Returns null for any other command or a non-zero response code.
        if (CommandOrdinal != HeroProtocol.CMD_AUTH || !IsSuccess) return null;
        try
        {
            var r = new MsgPackReader(RawData);
            r.ReadInt(); r.ReadInt(); r.ReadNullableString(); r.ReadInt();  // header fields
            var session = new HeroAuthSession
            {
                DeviceId = r.ReadInt(),
                PartnerId = r.ReadInt(),
                DeviceToken = r.ReadNullableString() ?? string.Empty,
            };

            // Skip following fields until we reach the SIM catalog map (SortedMap<String, SimMobileEntry>).
            // The catalog is a map16 with more than 100 entries or a map32.
            try
            {
                var skipDebug = new System.Text.StringBuilder();
                int scanned = 0;
                int mapCount = 0;
                bool catalogFound = false;
                // Walks top-level values, logging "[index@position:marker]" for each one. The
                // first map32, or the first map16 with more than 100 pairs, is taken as the
                // catalog. Smaller map16 values are skipped entry by entry, for example 12 pairs
                // means 24 skipped values.
                while (r.HasMore && !catalogFound)
                {
                    int p = r.Position;
                    byte b = RawData[p];
                    skipDebug.Append($"[{scanned}@{p}:0x{b:X2}] ");
                    if (b == 0xDE) // map16
                    {
                        mapCount = r.ReadMapHeader();
                        if (mapCount > 100) { catalogFound = true; break; }
                        // Not the catalog — skip its entries
                        for (int j = 0; j < mapCount * 2; j++) r.Skip();
                    }
                    else if (b == 0xDF) // map32
                    {
                        mapCount = r.ReadMapHeader();
                        catalogFound = true; break; // catalog is probably map32
                    }
                    else r.Skip();
                    scanned++;
                    // Gives up after 51 scanned values.
                    if (scanned > 50) break;
                }
                session._catalogDebug = skipDebug.ToString();
                // The session is still returned with its device fields when no catalog is found;
                // only the error text marks the failure.
                if (!catalogFound)
                {
                    session._catalogParseError = $"SIM catalog not found after {scanned} fields. Types: {skipDebug}";
                    return session;
                }

                // Each entry is a prefix string key followed by three skipped values. Then come
                // operator id, operator name, country id, country name, balance, and the enabled
                // flag, read in that order.
                for (int i = 0; i < mapCount; i++)
                {
                    var prefix = r.ReadString();
                    r.Skip();
                    r.Skip();
                    r.Skip();
                    var opId = r.ReadInt();
                    var opName = r.ReadNullableString() ?? "";
                    var countryId = r.ReadInt();
                    var countryName = r.ReadNullableString() ?? "";
                    var balanceUssd = r.ReadNullableString();
                    var enabled = r.ReadBool(); // isEnabled: bool

                    // A repeated prefix overwrites the earlier entry.
                    session.SimCatalog[prefix] = new HeroSimCatalogEntry
                    {
                        IccidPrefix = prefix,
                        CountryId = countryId,
                        Country = countryName,
                        OperatorId = opId,
                        Operator = opName,
                        BalanceUssd = balanceUssd,
                        Enabled = enabled,
                    };

                    // TryAdd keeps the first id seen for a name. A later entry with the same
                    // country name but a different id does not replace it.
                    session.CountryMap.TryAdd(countryName.ToLowerInvariant(), countryId);
                    session.OperatorMap.TryAdd((countryId, opName.ToLowerInvariant()), opId);
                }
            }
            catch (Exception ex)
            {
                // Entries added before the failure stay in the session, and the cursor position
                // and buffer length show where decoding stopped.
                session._catalogParseError = $"pos={r.Position}/{RawData.Length}: {ex.Message}";
            }

            return session;
        }
        catch { return null; }
    }
}
