/*
 * Records describing scan output: a discovered meter wraps its readout with baud rate and read
 * time and exposes display strings, alongside progress and write-result records.
 */
namespace ObleVo.Busrelix;

public sealed record DiscoveredMeter(MeterReadout Data, int Baud, DateTimeOffset ReadAt)
{
    public string Key => Data.Key;
    public string Id => Data.Identity;
    public string Manufacturer => Data.Manufacturer;
    /// <summary>
    /// Addresses above 250 display as a dash, as does a missing secondary address.
    /// </summary>
    public string Primary => Data.PrimaryAddress <= 250 ? Data.PrimaryAddress.ToString() : "—";
    public string Secondary => Data.Secondary?.Full ?? "—";
    public string Medium => Data.MediumName;
    public int Points => Data.Records.Count;
}

/// <summary>Progress notification of a scan.</summary>
public sealed record ScanProgress(int Probes, int Found, string Target, string? Problem = null);

/// <summary>Acknowledgement plus verified readback of a write.</summary>
public sealed record WriteResult(bool Acknowledged, bool Verified, string Message, MeterReadout? Readback = null);
