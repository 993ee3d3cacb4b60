using System.Buffers.Binary;

namespace ObleVo.Busrelix;

public static partial class Records
{
    /// <summary>
    /// Decodes an RSP_UD telegram: CI 0x72/0x76 variable data after the 12-byte header, 0x7A after
    /// the 4-byte short header, 0x78 with no header, 0x73/0x77 fixed data. 0x76 and 0x77 carry
    /// multi-byte values most significant byte first. A structure that runs past the data throws
    /// FormatException; a value that does not decode is shown as hex with a warning.
    /// </summary>
    public static MeterReadout Parse(MbusFrame frame)
    {
        var d = frame.Data; bool big = frame.Ci is 0x76 or 0x77;
        if (frame.Ci is 0x73 or 0x77) return Fixed(frame, big);
        int p = frame.Ci switch { 0x72 or 0x76 => 12, 0x7A => 4, 0x78 => 0, _ => throw new NotSupportedException($"Unsupported CI field 0x{frame.Ci:X2}.") };
        Need(d, 0, p);
        SecondaryAddress? id = p == 12 ? SecondaryAddress.FromHeader(d, big) : null;
        // Access number and status are the first two bytes after the identity, or of the short header.
        byte access = p == 0 ? (byte)0 : d[p - 4], status = p == 0 ? (byte)0 : d[p - 3];
        var records = new List<MeterRecord>(); var warnings = new List<string>(); var keys = new Dictionary<string, int>();
        bool more = false;
        while (p < d.Length)
        {
            int start = p; byte dif = d[p++];
            if (dif == 0x2F) continue;
            if (dif is 0x0F or 0x1F)
            {
                // The rest of the telegram is manufacturer data; 0x1F also announces another page.
                more = dif == 0x1F;
                if (p < d.Length)
                    records.Add(new(records.Count + 1, Key(keys, [dif]), "Manufacturer data", Convert.ToHexString(d[p..]), "", "Manufacturer",
                        0, 0, 0, 0, [dif], d[p..], null, 1, big, false));
                break;
            }
            // Storage number: DIF bit 6, then four bits per DIFE; tariff two and subunit one bit per DIFE.
            ulong storage = (ulong)((dif >> 6) & 1), tariff = 0, subunit = 0;
            for (int n = 0, e = dif; (e & 0x80) != 0; n++)
            {
                Need(d, p, 1); e = d[p++];
                storage |= (ulong)(e & 0x0F) << (1 + 4 * n);
                tariff |= (ulong)((e >> 4) & 3) << (2 * n);
                subunit |= (ulong)((e >> 6) & 1) << n;
            }
            Need(d, p, 1); byte vif = d[p++]; var ext = new List<byte>(); string? custom = null;
            for (int e = vif; (e & 0x80) != 0; ) { Need(d, p, 1); e = d[p++]; ext.Add((byte)e); }
            if ((vif & 0x7F) == 0x7C)
            {
                // Plain-text unit after the VIFEs: a length byte, then ASCII sent last character first.
                Need(d, p, 1); int length = d[p++]; Need(d, p, length);
                custom = Text(d[p..(p + length)]); p += length;
            }
            var header = d[start..p];
            int field = dif & 0x0F, width = Length(field);
            if (field == 13)
            {
                Need(d, p, 1); width = d[p++];
                if (width > 0xBF) throw new NotSupportedException($"Variable-length data type 0x{width:X2} is not supported.");
            }
            Need(d, p, width);
            var raw = d[p..(p + width)]; p += width;
            var u = Describe(vif, ext, custom);
            decimal? value = null; string text; string? note = null;
            try
            {
                if (!u.Known) { text = Convert.ToHexString(raw); note = "Unknown unit requires meter documentation"; }
                else if (u.Special != null) text = Date(raw, big, u.Special == "datetime");
                else if (field == 13) text = Text(raw);
                else if (field is 0 or 8) text = "";
                else
                {
                    value = field switch
                    {
                        5 => (decimal)(big ? BinaryPrimitives.ReadSingleBigEndian(raw) : BinaryPrimitives.ReadSingleLittleEndian(raw)),
                        >= 9 => Bcd(raw, big),
                        _ => Integer(raw, big),
                    } * u.Scale;
                    text = value.Value.ToString("G29", Inv);
                }
            }
            catch (Exception ex) when (ex is FormatException or ArgumentOutOfRangeException or OverflowException)
            { value = null; text = Convert.ToHexString(raw); note = ex.Message; }
            if (note != null) warnings.Add(note);
            var encoding = u.Special ?? field switch
            {
                0 => "None", 5 => "Real32", 8 => "Selection", 13 => "Text", >= 9 => $"BCD{2 * width}", _ => $"Int{8 * width}",
            };
            records.Add(new(records.Count + 1, Key(keys, header), u.Name, text, u.Unit, encoding, (dif >> 4) & 3, storage, tariff, subunit,
                header, raw, value, u.Scale, big, u.Known && note == null && field is not (0 or 8 or 13), note));
        }
        // Bits 0 and 1 report application errors, bits 2 to 4 power low, permanent and temporary errors.
        if ((status & 0x1F) != 0) warnings.Add($"Meter status flags: 0x{status:X2}");
        return new(frame.Address, id, id?.Id ?? "?", id?.ManufacturerCode ?? "?", id?.Medium ?? 0x0F, status, access,
            records, more, warnings, frame.Raw, true);
    }

    /// <summary>ASCII sent last character first.</summary>
    static string Text(byte[] b) => new(b.Reverse().Select(x => (char)x).ToArray());

    /// <summary>The header hex, with a count from the second time the same header appears.</summary>
    static string Key(Dictionary<string, int> keys, byte[] header)
    {
        var key = Convert.ToHexString(header);
        var count = keys[key] = keys.GetValueOrDefault(key) + 1;
        return count == 1 ? key : $"{key}#{count}";
    }
}
