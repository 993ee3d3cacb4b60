/*
 * Runs the offline jobs on frames built in memory: parsing, page merging, capture files, CSV
 * export and connection profiles. Demo turns a demo frame into a DiscoveredMeter by decoding and
 * parsing it.
 */
using System.Text.Json;
using ObleVo.Busrelix;
using Xunit;

namespace ObleVo.Busrelix.Tests;

/// <summary>The jobs that need no bus, through the calls that MainWindow makes.</summary>
public class OfflineTests
{
    /// <summary>
    /// ID 12345678 in BCD with the low pair first, then the manufacturer word, version 1, medium 7,
    /// access number 0x10, status 0 and two zero signature bytes.
    /// </summary>
    static readonly byte[] Header = [0x78, 0x56, 0x34, 0x12, 0x2D, 0x2C, 0x01, 0x07, 0x10, 0x00, 0x00, 0x00];

    static DiscoveredMeter Demo(string id, byte address, bool second) =>
        new(Records.Parse(Frames.Decode(Capture.DemoFrame(id, address, second)).Frame!), 2400, DateTimeOffset.UtcNow);

    [Fact]
    public void DecodeHexMergesPages()
    {
        // The first page ends in 0x1F, so the merge must join both pages into one meter, number
        // the records 1 and 2 and clear MoreRecords. One frame is written as plain hex, the other
        // as spaced hex.
        var first = Frames.Long(0x08, 1, 0x72, [.. Header, 0x04, 0x03, 0x39, 0x30, 0x00, 0x00, 0x1F]);
        var second = Frames.Long(0x08, 1, 0x72, [.. Header, 0x04, 0x13, 0x40, 0xE2, 0x01, 0x00]);
        var text = Convert.ToHexString(first) + "\n" + string.Join(" ", second.Select(b => b.ToString("X2")));
        var meter = Assert.Single(Capture.Merge(Capture.Split(Frames.Hex(text))));
        Assert.Equal(["0403", "p1:0413"], meter.Records.Select(r => r.Key));
        Assert.Equal([1, 2], meter.Records.Select(r => r.Index));
        Assert.False(meter.MoreRecords);
        // Raises the byte before the stop byte, the long frame's checksum, so Split must reject
        // the frame.
        second[^2]++;
        Assert.Throws<FormatException>(() => Capture.Split(Frames.Hex(Convert.ToHexString(second))));
    }

    [Fact]
    public void CaptureSavesAndLoadsTheTelegrams()
    {
        DiscoveredMeter[] meters = [Demo("00000001", 1, false), Demo("00000002", 2, true)];
        var frames = Capture.Load(Capture.Save(meters));
        Assert.Equal(meters.Select(m => m.Data.Raw), frames.Select(f => f.Raw));
        // An unknown property and a foreign product are both refused, each with its own exception.
        Assert.Throws<JsonException>(() => Capture.Load("""{"Version":1,"Product":"Busrelix","Telegrams":[],"Extra":1}"""));
        Assert.Throws<FormatException>(() => Capture.Load("""{"Version":1,"Product":"Other","Telegrams":[]}"""));
    }

    [Fact]
    public void CsvHasAHeaderAndOneRowARecord()
    {
        var lines = Csv.Export(Demo("00000001", 1, false).Data).Split("\r\n");
        Assert.Equal(8, lines.Length);
        Assert.Equal("\uFEFF\"ID\",\"Manufacturer\",\"Primary\",\"Point\",\"Value\",\"Unit\",\"Function\",\"Storage\",\"Tariff\",\"Subunit\",\"DIF/VIF\",\"Raw\"", lines[0]);
        Assert.Equal("\"00000001\",\"KAM\",\"1\",\"Energy\",\"12345\",\"Wh\",\"Instantaneous\",\"0\",\"0\",\"0\",\"0403\",\"39300000\"", lines[1]);
        Assert.StartsWith("\"00000001\",\"KAM\",\"1\",\"Date\",\"2026-11-11\"", lines[6]);
        // Flow temperature -0.5 °C.
        var negative = Records.Parse(Frames.Decode(Frames.Long(0x08, 1, 0x72, [.. Header, 0x01, 0x5A, 0xFB])).Frame!);
        // 0xFB read as a signed byte is -5, and VIF 0x5A scales it by 0.1. The CSV writes the
        // result with a leading apostrophe.
        Assert.Contains(",\"'-0.5\",", Csv.Export(negative));
    }

    [Fact]
    public void ProfileLoadsBackWhatSaveWrites()
    {
        var settings = new ConnectionSettings("COM7", 9600, 1000, 2, 100, 8);
        // Indented JSON must load back to an equal record, while an unknown property or an
        // unsupported baud rate is refused.
        Assert.Equal(settings, ConnectionSettings.Load(JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true })));
        Assert.Throws<JsonException>(() => ConnectionSettings.Load("""{"Port":"COM7","Parity":"None"}"""));
        Assert.Throws<ArgumentException>(() => ConnectionSettings.Load("""{"Port":"COM7","Baud":1234}"""));
    }
}
