/*
 * Tests the record parser by wrapping hand-made data blocks in long frames, decoding them and
 * checking the readout: identity, medium, record text, DIF/DIFE fields, keys, warnings and
 * re-encoding. The helpers go from bytes to frame to readout, so each test gives only the data
 * block. The tests cover the demo frames, several CI header variants, truncation, rejected input
 * and Encode round trips.
 */
using ObleVo.Busrelix;
using Xunit;

namespace ObleVo.Busrelix.Tests;

public class RecordsTests
{
    // ID 12345678, manufacturer KAM, version 1, medium water, access 0x10, status 0, signature 0.
    static readonly byte[] Header = [0x78, 0x56, 0x34, 0x12, 0x2D, 0x2C, 0x01, 0x07, 0x10, 0x00, 0x00, 0x00];

    /// <summary>
    /// Building with Frames.Long and decoding again means the parser only sees frames the decoder
    /// accepted, and the ! assumes that decode succeeded.
    /// </summary>
    static MbusFrame Frame(byte ci, params byte[] data) => Frames.Decode(Frames.Long(0x08, 5, ci, data)).Frame!;
    /// <summary>
    /// Uses CI 0x72 and prepends Header, so each test's bytes start at the first DIF after the
    /// 12-byte header.
    /// </summary>
    static MeterReadout Parse(params byte[] records) => Records.Parse(Frame(0x72, [.. Header, .. records]));
    /// <summary>
    /// Trim drops the trailing space when Unit is empty, as in "Model version AB".
    /// </summary>
    static string Shown(MeterRecord r) => $"{r.Name} {r.Value} {r.Unit}".Trim();

    [Fact]
    public void DemoFramesDecode()
    {
        // The boolean argument picks the demo medium: false is expected to give a heat meter, true
        // a water meter.
        var heat = Records.Parse(Frames.Decode(Capture.DemoFrame("00000001", 1, false)).Frame!);
        Assert.Equal(("00000001", "KAM", "Heat", (byte)1, true), (heat.Identity, heat.Manufacturer, heat.MediumName, heat.PrimaryAddress, heat.Decoded));
        Assert.Equal(["Energy 12345 Wh", "Volume 123.456 m³", "Flow temperature 63 °C", "Return temperature 45 °C", "Power 1000 W", "Date 2026-11-11"],
            heat.Records.Select(Shown));
        Assert.Equal(("date", true), (heat.Records[5].Encoding, heat.Records[5].CanEncode));
        // Index is expected to count records from 1 in telegram order.
        Assert.Equal(Enumerable.Range(1, 6), heat.Records.Select(r => r.Index));
        var water = Records.Parse(Frames.Decode(Capture.DemoFrame("00000002", 2, true)).Frame!);
        Assert.Equal(("00000002", "Water", (byte)2), (water.Identity, water.MediumName, water.PrimaryAddress));
        Assert.Equal(["Volume 123.456 m³", "Volume flow 0.123 m³/h"], water.Records.Select(Shown));
    }

    [Fact]
    public void BigEndianAndFixedFrames()
    {
        // CI 0x76 carries the same ID and manufacturer bytes reversed, and the data 00 01 E2 40
        // read big-endian is 123456, shown as 123.456 m³.
        var big = Records.Parse(Frame(0x76, 0x12, 0x34, 0x56, 0x78, 0x2C, 0x2D, 0x01, 0x07, 0x10, 0x00, 0x00, 0x00, 0x04, 0x13, 0x00, 0x01, 0xE2, 0x40));
        Assert.Equal(("12345678", "KAM", "Volume 123.456 m³", true), (big.Identity, big.Manufacturer, Shown(big.Records[0]), big.Records[0].BigEndian));
        // Fixed data: BCD counters, energy in Wh × 10^3 and volume in m³ × 10^-3.
        var fixedData = Records.Parse(Frame(0x73, 0x78, 0x56, 0x34, 0x12, 0x05, 0x00, 0x05, 0x29, 0x56, 0x34, 0x12, 0x00, 0x21, 0x43, 0x00, 0x00));
        Assert.Equal("12345678", fixedData.Identity);
        // The counters 56 34 12 00 and 21 43 00 00 read as little-endian BCD give 123456 × 10^3 =
        // 123456000 Wh and 4321 × 10^-3 = 4.321 m³.
        Assert.Equal(["Energy 123456000 Wh", "Volume 4.321 m³"], fixedData.Records.Select(Shown));
        Assert.Throws<NotSupportedException>(() => Records.Parse(Frame(0x71, 0x00)));
    }

    [Fact]
    public void ShortAndNoHeaderFramesHaveNoIdentity()
    {
        // CI 0x7A gives only access 0x21 and status 0x04, so the identity fields fall back to "?".
        // The record 01 03 07 is an 8-bit value of 7 Wh.
        var shortHeader = Records.Parse(Frame(0x7A, 0x21, 0x04, 0x00, 0x00, 0x01, 0x03, 0x07));
        Assert.Equal(("?", "?", (byte)0x21, (byte)0x04, "Energy 7 Wh"), (shortHeader.Identity, shortHeader.Manufacturer, shortHeader.AccessNumber, shortHeader.Status, Shown(shortHeader.Records[0])));
        Assert.Contains("Meter status flags: 0x04", shortHeader.Warnings);
        var none = Records.Parse(Frame(0x78, 0x01, 0x03, 0x07));
        Assert.Equal((null, (byte)0x0F, "Energy 7 Wh"), (none.Secondary, none.Medium, Shown(none.Records[0])));
    }

    [Fact]
    public void DifeStorageTariffAndSubunit()
    {
        // DIF D4: extension, storage bit, maximum, 32-bit; DIFE 93: tariff 1, storage 3; DIFE 42: subunit, storage 2.
        var r = Parse(0xD4, 0x93, 0x42, 0x03, 0x01, 0x00, 0x00, 0x00).Records[0];
        // Storage is 1 (DIF bit) + 3<<1 + 2<<5 = 71, tariff comes from bits 4–5 of DIFE 93,
        // subunit is the DIFE 42 bit shifted by 1 = 2, and DIF bits 4–5 give function 1. HeaderHex
        // includes VIF 03.
        Assert.Equal((71UL, 1UL, 2UL, 1, "Maximum"), (r.Storage, r.Tariff, r.Subunit, r.Function, r.FunctionText));
        Assert.Equal("D4934203", r.HeaderHex);
    }

    [Fact]
    public void RepeatedHeadersGetDistinctKeys()
    {
        // The filler 0x2F is skipped. A second record with the same header gets a "#2" suffix so
        // keys stay unique.
        var readout = Parse(0x01, 0x03, 0x01, 0x2F, 0x01, 0x03, 0x02);
        Assert.Equal(["0103", "0103#2"], readout.Records.Select(r => r.Key));
    }

    [Fact]
    public void PlainTextUnitAndVariableLengthText()
    {
        // VIF 7C with "h/K" sent as K/h; field 13 with "AB" sent as BA.
        var readout = Parse(0x01, 0x7C, 0x03, 0x4B, 0x2F, 0x68, 0x05, 0x0D, 0xFD, 0x0C, 0x02, 0x42, 0x41);
        Assert.Equal(["Custom unit 5 h/K", "Model version AB"], readout.Records.Select(Shown));
        Assert.False(readout.Records[1].CanEncode);
        // A length byte of 0xE0 is expected to be rejected rather than read as text.
        Assert.Throws<NotSupportedException>(() => Parse(0x0D, 0xFD, 0x0C, 0xE0, 0x41));
    }

    [Fact]
    public void UndecodableValuesShowRawWithWarning()
    {
        // Unknown VIF 7F, a date with day 0, a BCD nibble over 9.
        var readout = Parse(0x02, 0x7F, 0x34, 0x12, 0x02, 0x6C, 0x00, 0x00, 0x0A, 0x13, 0x1A, 0x00);
        // Undecodable data is shown as raw hex, has no Numeric value, and adds its warning to the
        // readout.
        Assert.Equal(["3412", "0000", "1A00"], readout.Records.Select(r => r.Value));
        Assert.All(readout.Records, r => Assert.False(r.CanEncode));
        Assert.All(readout.Records, r => Assert.Contains(r.Warning!, readout.Warnings));
        Assert.Null(readout.Records[1].Numeric);
    }

    [Fact]
    public void ManufacturerDataAndMoreRecords()
    {
        // DIF 0x1F ends parsing with MoreRecords set. In the next case, 0x0F turns the remaining
        // bytes into one manufacturer-data record.
        var more = Parse(0x04, 0x03, 0x01, 0x00, 0x00, 0x00, 0x1F);
        Assert.True(more.MoreRecords);
        Assert.Single(more.Records);
        var specific = Parse(0x01, 0x03, 0x01, 0x0F, 0xAA, 0xBB);
        Assert.False(specific.MoreRecords);
        Assert.Equal(("Manufacturer data", "AABB", false), (specific.Records[1].Name, specific.Records[1].Value, specific.Records[1].CanEncode));
    }

    [Fact]
    public void TruncatedTelegramIsRawOnly()
    {
        // DIF 04 asks for 4 data bytes but only 01 00 follow.
        var frame = Frame(0x72, [.. Header, 0x04, 0x03, 0x01, 0x00]);
        Assert.Throws<FormatException>(() => Records.Parse(frame));
        // Unlike Parse, Discover keeps the header identity and returns no records plus a warning.
        var readout = Records.Discover(frame);
        Assert.Equal((false, "12345678", 0), (readout.Decoded, readout.Identity, readout.Records.Count));
        Assert.StartsWith("Raw-only reply", readout.Warnings[0]);
    }

    [Fact]
    public void EncodeRebuildsTheShownValue()
    {
        var demo = Records.Parse(Frames.Decode(Capture.DemoFrame()).Frame!);
        var bcd = Parse(0x0C, 0x13, 0x56, 0x34, 0x12, 0x00);
        foreach (var r in new[] { demo.Records[0], demo.Records[5], bcd.Records[0] })
            Assert.Equal([.. r.Header, .. r.Data], Records.Encode(r, r.Value));
        // A fractional value for the integer energy record is expected to be refused.
        Assert.Throws<ArgumentException>(() => Records.Encode(demo.Records[0], "12345.5"));
    }
}
