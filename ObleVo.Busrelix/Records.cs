/*
 * Converts M-Bus long-frame payloads into MeterReadout records and turns an edited value back into
 * record bytes. Discover is the entry point: it hands the frame to Parse and, if decoding fails,
 * returns a raw-only readout instead of throwing. Fixed decodes the 16-byte fixed structure.
 * Describe and FixedUnit map unit codes to a name, unit and exact decimal scale built with Pow.
 * Integer, Bcd and Date decode raw fields, and Encode writes the same layouts in reverse, so an
 * encoded record reads back through them.
 */
using System.Globalization;
using System.Buffers.Binary;

namespace ObleVo.Busrelix;

/// <summary>
/// Long-format-frame mapping according to MBDOC48 / EN 13757-3.  Every value
/// keeps its declared raw representation so it can be edited while preserving
/// the record shape, then read again.  Unknown or custom codes are never
/// converted heuristically into another known unit.
/// </summary>
public static partial class Records
{
    /// <summary>
    /// Invariant culture keeps parsing and formatting of numbers and dates independent of the
    /// machine locale, so "1.5" never becomes fifteen.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Only the three caught exception types are turned into a raw-only readout; any other
    /// exception still propagates to the caller.
    /// </summary>
    public static MeterReadout Discover(MbusFrame frame)
    {
        try { return Parse(frame); }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or InvalidOperationException)
        {
            SecondaryAddress? id = null;
            // An identity is recovered only for CI 0x72 or 0x76 with at least 12 data bytes; the
            // flag passed to FromHeader is true only for 0x76.
            var rawOnlyCi = frame.Ci is 0x72 or 0x76;
            if (rawOnlyCi && frame.Data.Length >= 12)
            {
                try { id = SecondaryAddress.FromHeader(frame.Data, frame.Ci == 0x76); }
                catch (FormatException) { /* listed below with the parse error */ }
            }
            // The fallback carries no records, medium 0x0F, "—" placeholders when no identity was
            // found, the parse error as its only warning, and the untouched raw frame.
            return new(frame.Address, id, id?.Id ?? "—", id?.ManufacturerCode ?? "—",
                id?.Medium ?? 0x0F, 0, 0, [], false, ["Raw-only reply: " + ex.Message], frame.Raw, false);
        }
    }

    /// <summary>
    /// Checks that n bytes starting at p lie inside b. A negative length or offset also fails, so a
    /// malformed count becomes a FormatException rather than an index error.
    /// </summary>
    static void Need(byte[] b, int p, int n)
    { if (n < 0 || p < 0 || p + n > b.Length) throw new FormatException($"Truncated record at byte {p}."); }
    /// <summary>
    /// Maps the DIF data-field code to its byte width. Codes 4 and 5 both take 4 bytes, 7 takes 8,
    /// and 9–12 and 14 are BCD widths of 1, 2, 3, 4 and 6 bytes. Codes 0, 8 and 13 report zero, and
    /// 15 is rejected.
    /// </summary>
    static int Length(int dif) => dif switch
    {
        0 or 8 => 0, 1 => 1, 2 => 2, 3 => 3, 4 or 5 => 4, 6 => 6, 7 => 8,
        9 => 1, 10 => 2, 11 => 3, 12 => 4, 14 => 6, 13 => 0, _ => throw new FormatException("Invalid DIF."),
    };

    /// <summary>
    /// Reads 1–8 bytes as a two's-complement integer, least significant byte first unless big is
    /// set; the input array is copied, never reversed in place.
    /// </summary>
    public static decimal Integer(byte[] b, bool big = false)
    {
        if (b.Length is < 1 or > 8) throw new FormatException("Unsupported integer width.");
        var a = b.ToArray(); if (big) Array.Reverse(a);
        long v = 0; for (var i = 0; i < a.Length; i++) v |= (long)a[i] << 8 * i;
        // Sign-extends narrow values: [0xFF, 0xFF] gives 0xFFFF, then OR with -1 << 16 gives -1.
        // Eight bytes already fill the long.
        if (a.Length < 8 && (a[^1] & 0x80) != 0) v |= -1L << a.Length * 8;
        return v;
    }
    public static decimal Bcd(byte[] b, bool big = false)
    {
        // Bytes arrive least significant first, so they are reversed to process the most
        // significant pair of digits first.
        var a = b.ToArray(); if (!big) Array.Reverse(a);
        decimal v = 0; foreach (var x in a)
        {
            // Any nibble above 9 is rejected, so hex-coded sign or error markers never pass as
            // numbers. For example, [0x34, 0x12] reverses to 12, then 1234.
            if ((x >> 4) > 9 || (x & 15) > 9) throw new FormatException("Invalid BCD digit.");
            v = v * 100 + (x >> 4) * 10 + (x & 15);
        }
        return v;
    }

    /// <summary>
    /// Decodes a 2-byte date, or a 4-byte date and time whose first byte has bit 7 clear. The year
    /// is seven bits split across the day and month bytes and is offset from 2000.
    /// </summary>
    static string Date(byte[] raw, bool big, bool time)
    {
        var b = raw.ToArray(); if (big) Array.Reverse(b);
        int i = time ? 2 : 0;
        if (b.Length != (time ? 4 : 2) || (time && (b[0] & 0x80) != 0))
            throw new FormatException("Invalid date/time flags.");
        // For [0x81, 0x1C]: day = 1, month = 12, year = 4 | (0x10 >> 1) = 12, giving 2012-12-01.
        int day = b[i] & 31, month = b[i + 1] & 15, year = (b[i] >> 5) | ((b[i + 1] & 0xF0) >> 1);
        // Seven bits can reach 127. Values above 99 are treated as an unspecified date rather than
        // a year after 2099.
        if (year > 99) throw new FormatException("Unspecified date/year.");
        var d = new DateTime(2000 + year, month, day, time ? b[1] & 31 : 0, time ? b[0] & 63 : 0, 0);
        return d.ToString(time ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd", Inv);
    }
    /// <summary>
    /// Builds the power of ten by repeated exact decimal multiplication or division, so Pow(-3) is
    /// exactly 0.001 with no binary rounding.
    /// </summary>
    static decimal Pow(int n)
    {
        var v = decimal.One;
        for (var i = 0; i < Math.Abs(n); i++) v = n < 0 ? v / 10 : v * 10;
        return v;
    }

    // --- table 2.4 / annex C VIF decoding -------------------------------
    public static UnitInfo Describe(byte raw, IReadOnlyList<byte> ext, string? custom = null)
    {
        // The extension bit is masked off before table lookup. A custom unit string overrides the
        // table and counts as known only when no extension bytes follow.
        var c = raw & 0x7F;
        if (custom != null) return new("Custom unit", custom, 1, ext.Count == 0);
        if (c == 0x7D && ext.Count == 1)
        {
            var e = ext[0] & 0x7F;
            // One FD extension: 0x46 gives Pow(6 - 9) = 0.001 V, and current uses an offset of 12.
            if (e is >= 0x40 and <= 0x4F) return new("Voltage", "V", Pow((e & 0xF) - 9));
            if (e is >= 0x50 and <= 0x5F) return new("Current", "A", Pow((e & 0xF) - 12));
            return e switch
            {
                0x0A => new("Manufacturer", ""), 0x0B => new("Parameter set", ""),
                0x0C => new("Model version", ""), 0x0D => new("Hardware version", ""),
                0x0E => new("Firmware version", ""), 0x0F => new("Software version", ""),
                _ => new($"Extended VIF FD/{e:X2}", "", 1, false),
            };
        }
        // Any other extension chain is labelled with its hex codes and marked with the false flag,
        // so its value is never rescaled into a guessed unit.
        if (ext.Count > 0) return new($"VIF {raw:X2}/{string.Join('/', ext.Select(x => x.ToString("X2")))}", "", 1, false);
        // Each 8-code block uses its low three bits as the exponent offset. For example, 0x13 is
        // volume with Pow(3 - 6) = 0.001 m³.
        if (c < 0x08) return new("Energy", "Wh", Pow((c & 7) - 3));
        if (c < 0x10) return new("Energy", "J", Pow((c & 7)));
        if (c < 0x18) return new("Volume", "m³", Pow((c & 7) - 6));
        if (c < 0x20) return new("Mass", "kg", Pow((c & 7) - 3));
        // Time-based codes take their unit from the low two bits, so 0x22 means hours.
        if (c < 0x28) return new(c < 0x24 ? "On time" : "Operating time", new[]{"s","min","h","d"}[c & 3]);
        if (c < 0x30) return new("Power", "W", Pow((c & 7) - 3));
        if (c < 0x38) return new("Power", "J/h", Pow((c & 7)));
        if (c < 0x40) return new("Volume flow", "m³/h", Pow((c & 7) - 6));
        if (c < 0x48) return new("Volume flow", "m³/min", Pow((c & 7) - 7));
        if (c < 0x50) return new("Volume flow", "m³/s", Pow((c & 7) - 9));
        if (c < 0x58) return new("Mass flow", "kg/h", Pow((c & 7) - 3));
        if (c < 0x5C) return new("Flow temperature", "°C", Pow((c & 3) - 3));
        if (c < 0x60) return new("Return temperature", "°C", Pow((c & 3) - 3));
        if (c < 0x64) return new("Temperature difference", "K", Pow((c & 3) - 3));
        if (c < 0x68) return new("External temperature", "°C", Pow((c & 3) - 3));
        if (c < 0x6C) return new("Pressure", "bar", Pow((c & 3) - 3));
        // Only the date codes carry an encoding name, which Encode uses to choose the date path.
        return c switch
        {
            0x6C => new("Date", "", 1, true, "date"), 0x6D => new("Date / time", "", 1, true, "datetime"),
            0x6E => new("Heat cost allocator", "HCA"),
            >= 0x70 and <= 0x73 => new("Averaging duration", new[]{"s","min","h","d"}[c & 3]),
            >= 0x74 and <= 0x77 => new("Actuality duration", new[]{"s","min","h","d"}[c & 3]),
            0x78 => new("Fabrication number", ""), 0x79 => new("Identification", ""),
            0x7A => new("Primary address", ""), _ => new($"VIF 0x{raw:X2}", "", 1, false),
        };
    }

    /// <summary>
    /// Maps a 6-bit fixed-structure unit code by subtracting a per-range offset: 0x05 gives 10^3
    /// Wh, and 0x29 gives 0.001 m³.
    /// </summary>
    static UnitInfo FixedUnit(int code) => code switch
    {
        < 0x02 => new("Fixed unit 0x" + code.ToString("X2"), "", 1, false),
        <= 0x0A => new("Energy", "Wh", Pow(code - 2)),
        <= 0x13 => new("Energy", "J", Pow(code - 8)),
        <= 0x1C => new("Power", "W", Pow(code - 20)),
        <= 0x25 => new("Power", "J/h", Pow(code - 26)),
        <= 0x2E => new("Volume", "m³", Pow(code - 44)),
        <= 0x37 => new("Volume flow", "m³/h", Pow(code - 53)),
        0x38 => new("Temperature", "°C", 0.001m),
        0x39 => new("Heat cost allocator", "HCA"),
        0x3F => new("Counter", ""),
        _ => new("Fixed unit 0x" + code.ToString("X2"), "", 1, false),
    };

    private static MeterReadout Fixed(MbusFrame f, bool big)
    {
        var b = f.Data;
        if (b.Length != 16) throw new FormatException("Fixed-data response must contain 16 bytes.");
        // Collects the top two bits of each unit byte into one 4-bit code: b[6] = 0xC5 and b[7] =
        // 0x80 give 3 | 8 = 11.
        var dif = (byte)(((b[6] & 0xC0) >> 6) | ((b[7] & 0xC0) >> 4));
        // Codes 10–14 force big-endian reading of the identity and both counters, and are remapped
        // to 0x03–0x08 below; other codes pass through unchanged.
        if (dif is >= 10 and <= 14) big = true;
        // The identity is reordered so its hex string always shows the most significant byte
        // first.
        var identity = b[..4].ToArray(); if (!big) Array.Reverse(identity);
        var identification = Convert.ToHexString(identity);
        bool integer = (b[5] & 0x01) != 0;
        byte manufacturer = dif switch { 10 => 0x03, 11 => 0x04, 12 => 0x06, 13 => 0x07, 14 => 0x08, _ => dif };
        var records = new List<MeterRecord>(); var warnings = new List<string>();
        for (var s = 0; s < 2; s++)
        {
            // A code of 0x3E borrows the other counter's unit code and sets the record's eighth
            // field to 1; otherwise that field is status bit 1.
            var fixedCode = b[6 + s] & 0x3F; bool unspecified = fixedCode == 0x3E;
            if (unspecified) fixedCode = b[7 - s] & 0x3F;
            var u = FixedUnit(fixedCode);
            var raw = b[(8 + 4 * s)..(12 + 4 * s)];
            decimal? value = null; string text; string? note = null;
            try
            {
                // Status bit 0 chooses between binary and BCD counters. A bad BCD digit falls to
                // the catch and is shown as hex with the error as its note.
                if (u.Known) { value = (integer ? Integer(raw, big) : Bcd(raw, big)) * u.Scale; text = value.Value.ToString("G29", Inv); }
                else { text = Convert.ToHexString(raw); note = "Legacy fixed-unit code requires meter documentation"; }
            }
            catch (FormatException ex) { text = Convert.ToHexString(raw); note = ex.Message; }
            if (note != null) warnings.Add(note);
            records.Add(new(s + 1, "fixed:" + s, u.Known ? u.Name : "Counter " + (s + 1), text,
                u.Known ? u.Unit : $"Fixed unit 0x{fixedCode:X2}", integer ? "Int32" : "BCD8", 0,
                unspecified ? 1UL : (ulong)((b[5] >> 1) & 1), 0, 0, [], raw, value, u.Scale, big, false, note));
        }
        // Status bits 2–4 are reported as a warning, but the counters are still returned.
        if ((b[5] & 0x1C) != 0) warnings.Add($"Meter status flags: 0x{b[5]:X2}");
        return new(f.Address, null, identification, "—", manufacturer, b[5], b[4], records, false, warnings, f.Raw, true);
    }

    public static byte[] Encode(MeterRecord record, string value)
    {
        // Records that are marked not encodable, or whose header is shorter than two bytes, are
        // refused before any parsing.
        if (!record.CanEncode || record.Header.Length < 2) throw new ArgumentException("Record cannot be encoded generically.");
        if (record.Encoding is "date" or "datetime")
        {
            bool time = record.Encoding == "datetime";
            // A "T" separator is accepted in place of the space. Years outside 2000–2099 are
            // refused because Date reads back only 0–99.
            if (!DateTime.TryParseExact(value.Trim().Replace('T',' '),
                time ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd", Inv, DateTimeStyles.None, out var parsed) ||
                parsed.Year is < 2000 or > 2099)
                throw new FormatException("Use an exact local meter date/time in 2000–2099: yyyy-MM-dd or yyyy-MM-dd HH:mm. No timezone conversion is applied.");
            var b = record.Data.ToArray(); if (record.BigEndian) Array.Reverse(b);
            var i = time ? 2 : 0; var yy = parsed.Year - 2000;
            // Flag bits in the existing bytes are kept (0x40 of the minute byte, the top three
            // bits of the hour byte), while bit 7 of the minute byte is cleared.
            if (time) { b[0] = (byte)((b[0] & 0x40) | parsed.Minute); b[1] = (byte)((b[1] & 0xE0) | parsed.Hour); }
            b[i] = (byte)(parsed.Day | ((yy & 7) << 5));
            // This is the inverse of Date's year split: yy = 12 gives 0x81 for the 1st and 0x1C
            // for December.
            b[i + 1] = (byte)(parsed.Month | ((yy & 0x78) << 1));
            if (record.BigEndian) Array.Reverse(b);
            return [.. record.Header, .. b];
        }
        if (value.Contains(',') && value.Contains('.')) throw new FormatException("Use one decimal separator and no thousands separator.");
        // A comma is treated as the decimal point. Dividing by the scale converts display units to
        // raw units, so "1.5" at scale 0.001 becomes 1500.
        var number = decimal.Parse(value.Trim().Replace(',', '.'),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, Inv) / record.Scale;
        int dif = record.Header[0] & 0xF;
        // The existing data width is reused, so the record keeps its length.
        var width = record.Data.Length;
        byte[] encoded;
        if (dif == 5)
        {
            var single = (float)number;
            if (!float.IsFinite(single)) throw new OverflowException("Float is outside the supported range.");
            encoded = new byte[4]; BinaryPrimitives.WriteSingleLittleEndian(encoded, single);
        }
        else
        {
            // Integer and BCD fields need a whole raw value; any fraction left after scaling is
            // rejected rather than rounded.
            if (decimal.Truncate(number) != number) throw new ArgumentException("Value does not fit the record resolution.");
            if (dif is 9 or 10 or 11 or 12 or 14)
            {
                if (number < 0 || number >= Pow(width * 2)) throw new OverflowException("Value does not fit the BCD record.");
                var digits = number.ToString(new string('0', width * 2), Inv);
                // Digit pairs are taken from the right and parsed as hex, so 1234 at width 2
                // becomes [0x34, 0x12], the layout Bcd expects.
                encoded = Enumerable.Range(0, width).Select(i =>
                    byte.Parse(digits.Substring(digits.Length - 2 - 2*i, 2), NumberStyles.HexNumber)).ToArray();
            }
            else
            {
                // half is 2^(8·width−1), giving -32768..32767 at width 2; the bytes are then
                // written least significant first.
                decimal half = decimal.One; for (var i = 0; i < width * 8 - 1; i++) half *= 2;
                if (number < -half || number >= half) throw new OverflowException("Value does not fit the signed integer record.");
                var n = (long)number;
                encoded = Enumerable.Range(0, width).Select(i => (byte)((n >> (i * 8)) & 0xFF)).ToArray();
            }
        }
        // Big-endian records are reversed last, so one reversal covers the float, BCD and integer
        // paths.
        if (record.BigEndian) Array.Reverse(encoded);
        return [.. record.Header, .. encoded];
    }
}
