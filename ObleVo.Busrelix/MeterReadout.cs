/*
 * Carries one meter's reply: addresses, header bytes, records, warnings and the raw frame.
 */
namespace ObleVo.Busrelix;

public sealed record MeterReadout(
    byte PrimaryAddress,
    SecondaryAddress? Secondary,
    string Identity,
    string Manufacturer,
    byte Medium,
    byte Status,
    byte AccessNumber,
    IReadOnlyList<MeterRecord> Records,
    bool MoreRecords,
    IReadOnlyList<string> Warnings,
    byte[] Raw,
    bool Decoded = true)
{
    /// <summary>
    /// The secondary address wins when present; otherwise, e.g. primary 5 with identity 12345678
    /// gives fixed:5:12345678.
    /// </summary>
    public string Key => Secondary?.Full ?? $"fixed:{PrimaryAddress}:{Identity}";
    /// <summary>
    /// Unlisted codes fall back to hex, e.g. 30 gives Medium 0x1E.
    /// </summary>
    public string MediumName => Medium switch { 0 => "Other", 1 => "Oil", 2 => "Electricity", 3 => "Gas", 4 or 12 => "Heat", 5 => "Steam", 6 => "Hot water", 7 or 22 => "Water", 8 => "Heat cost allocator", 9 => "Compressed air", 10 or 11 => "Cooling", 13 => "Heat / cooling", 14 => "System", 23 => "Dual water", 24 => "Pressure", 25 => "A/D converter", _ => $"Medium 0x{Medium:X2}" };
}
