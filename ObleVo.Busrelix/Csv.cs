/*
 * Builds CSV text from a meter readout: Export writes a byte-order mark, a header row and one
 * CRLF-terminated row per record, and every value passes through Cell, which quotes it and doubles
 * inner quotes.
 */
namespace ObleVo.Busrelix;

public static class Csv
{
    public static string Cell(object? value)
    {
        var text = value?.ToString() ?? "";
        var trimmed = text.TrimStart();
        // A leading tab or carriage return, or =, +, - or @ after leading blanks, gets an
        // apostrophe in front, so "-5" becomes "'-5".
        if (text.Length > 0 && ("\t\r".Contains(text[0]) || (trimmed.Length > 0 && "=+-@".Contains(trimmed[0])))) text = "'" + text;
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
    public static string Export(MeterReadout meter)
    {
        string[] header = ["ID", "Manufacturer", "Primary", "Point", "Value", "Unit", "Function", "Storage", "Tariff", "Subunit", "DIF/VIF", "Raw"];
        // Primary addresses above 250 are written as empty cells.
        return "\uFEFF" + string.Join(",", header.Select(Cell)) + "\r\n" + string.Join("\r\n", meter.Records.Select(r => string.Join(",", new object?[]
        {
            meter.Identity, meter.Manufacturer, meter.PrimaryAddress <= 250 ? meter.PrimaryAddress : "", r.Name, r.Value,
            r.Unit, r.FunctionText, r.Storage, r.Tariff, r.Subunit, r.HeaderHex, r.RawHex
        }.Select(Cell)))) + "\r\n";
    }
}
