/*
 * Carries one decoded meter data record and renders its header and data bytes as uppercase hex and
 * its function code as text.
 */
namespace ObleVo.Busrelix;

/// <summary>Decoded data record.</summary>
public sealed record MeterRecord(
    int Index, string Key, string Name, string Value, string Unit, string Encoding,
    int Function, ulong Storage, ulong Tariff, ulong Subunit, byte[] Header, byte[] Data,
    decimal? Numeric, decimal Scale, bool BigEndian, bool CanEncode, string? Warning = null) {
    public string HeaderHex => Convert.ToHexString(Header);
    public string RawHex => Convert.ToHexString(Data);
    /// <summary>
    /// Function must be 0 to 3; any other value throws.
    /// </summary>
    public string FunctionText => new[] { "Instantaneous", "Maximum", "Minimum", "Error state" }[Function];
}
