/*
 * Unit tests for the static AtParser helpers, which turn raw modem AT responses into typed values.
 * The IMSI constants pick the country that FindPhone uses to rebuild a full international number.
 */
using SimMiddleware.Core.Modems;

namespace SimMiddleware.Tests;

public class ModemParsingTests
{
    private const string ArImsi = "722310123456789";
    private const string PyImsi = "744040987654321";

    /// <summary>
    /// By the usual +CSQ scale, 21 maps to -113 + 2·21 = -71 dBm, and 99 means the signal is
    /// unknown, so the result is null.
    /// </summary>
    [Theory]
    [InlineData("+CSQ: 21,99", -71)]
    [InlineData("+CSQ: 99,99", null)]
    public void Csq_ToDbm(string response, int? expected)
    {
        Assert.Equal(expected, AtParser.ParseSignalDbm(response));
    }

    /// <summary>
    /// A national number gets the country prefix of the SIM's IMSI, so "0981123456" becomes
    /// +595981123456. When the IMSI matches neither known country, or the +CUSD reply has no text,
    /// the result is null.
    /// </summary>
    [Theory]
    [InlineData("+CNUM: \"\",\"+5491123456789\",145", ArImsi, "+5491123456789")]
    [InlineData("+CPBR: 1,\"0981123456\",129,\"Mi numero\"", PyImsi, "+595981123456")]
    [InlineData("+CUSD: 0,\"Tu numero es 11 2345-6789\",15", ArImsi, "+5491123456789")]
    [InlineData("+CUSD: 0,\"Tu numero es 595981123456\",15", PyImsi, "+595981123456")]
    [InlineData("+CUSD: 0,\"Tu numero es 1123456789\",15", "999990123456789", null)]
    [InlineData("+CUSD: 4", ArImsi, null)]
    public void FindPhone_NormalizedToE164(string text, string imsi, string? expected)
    {
        Assert.Equal(expected, AtParser.FindPhone(text, imsi));
    }

    [Fact]
    public void Identity_CopsAndCmti()
    {
        Assert.Equal("Claro AR", AtParser.ParseOperatorName("+COPS: 0,0,\"Claro AR\",7"));
        Assert.Equal(3, AtParser.ParseCmtiIndex("+CMTI: \"SM\",3"));
        // The expected ICCID is the run of digits with the trailing F padding dropped.
        Assert.Equal("8954310123456789012", AtParser.FirstDigits("+CCID: 8954310123456789012F", 18, 20));
    }
}
