/*
 * Each test builds a LevelConverter on its own port number, 21 to 27, with the Meter objects it
 * needs, then makes a client on that port and runs one job. Where the job writes, the test checks
 * the Meter's own state as well as the returned result. Disposing the converter at the end of each
 * test deletes its COMn link.
 */
using MeterBus;
using ObleVo.Busrelix;
using Xunit;
using Xunit.Abstractions;

namespace ObleVo.Busrelix.Tests;

/// <summary>The bus jobs through SerialBusTransport and MbusClient, against the level converter stand-in.</summary>
public class BusTests(ITestOutputHelper output)
{
    /// <summary>
    /// Single records in DIF, VIF and four little-endian data bytes: 0x00003039 is 12345 for
    /// Energy, key "0403"; 0x0001E240 is 123456 for Volume, key "0413".
    /// </summary>
    static readonly byte[] Energy = [0x04, 0x03, 0x39, 0x30, 0x00, 0x00], Volume = [0x04, 0x13, 0x40, 0xE2, 0x01, 0x00];

    MbusClient Client(LevelConverter bus, int timeout = 250, int pages = 16)
    {
        // Client log lines go to the test output. The last argument carries pages, which one test
        // lowers to 1.
        var settings = new ConnectionSettings(bus.Port, 2400, timeout, 1, 20, pages);
        Action<string> log = output.WriteLine;
        return new MbusClient(new SerialBusTransport(settings, log), settings, log);
    }

    static async Task<DiscoveredMeter> Find(MbusClient client, byte address) =>
        Assert.Single(await client.ScanPrimaryAsync(address, address, [2400], null, null, CancellationToken.None));

    [Fact]
    public async Task PrimaryScanFindsEachMeterAtItsOwnSpeed()
    {
        // The converter lets a meter reply only when its Baud equals the port's current speed, so
        // meter 2 is found only in the 9600 pass, and address 3 answers at neither speed.
        using var bus = new LevelConverter(21, new Meter(1, "10000001", [Energy]), new Meter(2, "10000002", [Energy, Volume]) { Baud = 9600 });
        using var client = Client(bus);
        var found = new List<DiscoveredMeter>();
        var meters = await client.ScanPrimaryAsync(1, 3, [2400, 9600], found.Add, null, CancellationToken.None);
        Assert.Equal(meters, found);
        Assert.Equal([("10000001", 2400, "1", 1), ("10000002", 9600, "2", 2)], meters.Select(m => (m.Id, m.Baud, m.Primary, m.Points)).OrderBy(x => x.Id));
    }

    [Fact]
    public async Task SecondaryScanNarrowsACollision()
    {
        using var bus = new LevelConverter(22, new Meter(1, "10000001", [Energy]), new Meter(2, "20000002", [Volume]));
        using var client = Client(bus);
        // Every meter that matches a selection acknowledges it, so a selection that fits both
        // meters sends two 0xE5 bytes back to back. Both IDs must still be found.
        var meters = await client.ScanSecondaryAsync(new SelectionMask(), [2400], null, null, CancellationToken.None);
        Assert.Equal(["10000001", "20000002"], meters.Select(m => m.Id).Order());
        Assert.All(meters, m => Assert.Single(m.Data.Records));
    }

    [Fact]
    public async Task ReadMergesPagesUpToTheLimit()
    {
        using var bus = new LevelConverter(23, new Meter(1, "10000001", [Energy], [Volume]));
        using (var client = Client(bus))
        {
            var meter = await client.ReadAsync(await Find(client, 1), CancellationToken.None);
            Assert.Equal(["0403", "p1:0413"], meter.Data.Records.Select(r => r.Key));
            Assert.False(meter.Data.MoreRecords);
        }
        // With pages set to 1, reading stops after the first page. That page's trailing 0x1F
        // leaves MoreRecords true and brings the limit warning, and only Energy is kept.
        using var limited = Client(bus, pages: 1);
        var first = await limited.ReadAsync(await Find(limited, 1), CancellationToken.None);
        Assert.True(first.Data.MoreRecords);
        Assert.Contains("Continuation limit reached; readout is incomplete.", first.Data.Warnings);
        Assert.Single(first.Data.Records);
    }

    [Fact]
    public async Task ChangePrimaryIsVerifiedAndRefusesAnOccupiedAddress()
    {
        var meter = new Meter(1, "10000001", [Energy]);
        using var bus = new LevelConverter(24, meter, new Meter(2, "10000002", [Energy]));
        using var client = Client(bus);
        // Meter.Write sets Primary on data 0x01, 0x7A and an address, so both the readback and the
        // Meter object must show 5.
        var result = await client.ChangePrimaryAsync(await Find(client, 1), 5, true, CancellationToken.None);
        Assert.True(result.Verified, result.Message);
        Assert.Equal(((byte)5, (byte)5), (meter.Primary, result.Readback!.PrimaryAddress));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.ChangePrimaryAsync(new DiscoveredMeter(result.Readback, 2400, DateTimeOffset.UtcNow), 2, true, CancellationToken.None));
        Assert.Equal(5, meter.Primary);
    }

    [Fact]
    public async Task ChangeSecondaryIdIsVerifiedAndTheMeterAnswersToIt()
    {
        var meter = new Meter(1, "10000001", [Energy]);
        using var bus = new LevelConverter(25, meter);
        using var client = Client(bus);
        // Meter.Write stores a new ID from 0x0C, 0x79 and four bytes. Reading again through the
        // readback must return it.
        var result = await client.ChangeSecondaryIdAsync(await Find(client, 1), "10000009", true, CancellationToken.None);
        Assert.True(result.Verified, result.Message);
        Assert.Equal("10000009", meter.Id);
        var again = await client.ReadAsync(new DiscoveredMeter(result.Readback!, 2400, DateTimeOffset.UtcNow), CancellationToken.None);
        Assert.Equal("10000009", again.Id);
    }

    [Fact]
    public async Task WriteRecordIsVerifiedByReadback()
    {
        // This meter acknowledges every write but keeps its records, which separates Acknowledged
        // from Verified below.
        var stubborn = new Meter(2, "10000002", [Energy]) { IgnoresWrites = true };
        using var bus = new LevelConverter(26, new Meter(1, "10000001", [Energy]), stubborn);
        using var client = Client(bus);
        var target = await Find(client, 1);
        // Meter.Write replaces the stored record whose DIF/VIF header and length match, so 54321
        // replaces 12345.
        var result = await client.WriteRecordAsync(target, target.Data.Records[0], "54321", true, CancellationToken.None);
        Assert.True(result.Verified, result.Message);
        Assert.Equal("54321", result.Readback!.Records[0].Value);
        await Assert.ThrowsAsync<ArgumentException>(() => client.WriteRecordAsync(target with { Data = result.Readback }, result.Readback.Records[0], "54321", true, CancellationToken.None));
        var kept = await Find(client, 2);
        var refused = await client.WriteRecordAsync(kept, kept.Data.Records[0], "54321", true, CancellationToken.None);
        Assert.Equal((true, false), (refused.Acknowledged, refused.Verified));
    }

    [Fact]
    public async Task CancellingAScanEndsIt()
    {
        using var bus = new LevelConverter(27);
        using var client = Client(bus);
        // No meter is on the bus, so none of the addresses 0 to 250 answers. The token fires after
        // 600 ms, and the scan must end with an OperationCanceledException or a subclass of it.
        using var cancel = new CancellationTokenSource(600);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.ScanPrimaryAsync(0, 250, [2400], null, null, cancel.Token));
    }
}
