/*
 * Builds and checks the bytes of a serial frame format (five-byte short frames, and long frames
 * with a length byte, an additive checksum and a 0x16 stop byte), and classifies raw replies as
 * silence, a one-byte 0xE5 acknowledge, a data frame or a collision. SecondaryAddress converts an
 * eight-digit BCD identity plus manufacturer, version and medium between text, wire bytes and
 * reply headers.
 */
using System;
using System.Globalization;
using System.Linq;

namespace ObleVo.Busrelix;

public sealed record MbusFrame(byte Control, byte Address, byte Ci, byte[] Data, byte[] Raw);
public sealed record BusReply(ReplyKind Kind, MbusFrame? Frame, byte[] Raw, string? Problem = null);
public static class Frames
{
    /// <summary>
    /// The checksum is control plus address modulo 256, so control 0x5B and address 0xFE give 0x59.
    /// </summary>
    public static byte[] Short(byte control, byte address) => [0x10, control, address, unchecked((byte)(control + address)), 0x16];
    public static byte[] Long(byte control, byte address, byte ci, ReadOnlySpan<byte> data)
    {
        // The length byte holds data plus 3 and must fit in one byte, which caps data at 252.
        if (data.Length > 252) throw new ArgumentOutOfRangeException(nameof(data));
        var f = new byte[data.Length + 9];
        f[0] = f[3] = 0x68;
        // For 2 data bytes the length byte is 5 and the frame is 11 bytes long.
        f[1] = f[2] = (byte)(data.Length + 3);
        f[4] = control; f[5] = address; f[6] = ci;
        data.CopyTo(f.AsSpan(7));
        // The sum covers the length-byte count of bytes from the control byte, meaning control,
        // address, CI and data.
        f[^2] = Checksum(f.AsSpan(4, f[1]));
        f[^1] = 0x16;
        return f;
    }
    static byte Checksum(ReadOnlySpan<byte> data) { var s = 0; foreach (var b in data) s += b; return unchecked((byte)s); }
    public static BusReply Decode(byte[] raw)
    {
        if (raw.Length == 0) return new(ReplyKind.Silence, null, raw);
        if (raw.Length == 1 && raw[0] == 0xE5) return new(ReplyKind.Acknowledge, null, raw);
        // A valid long frame is exactly its length byte plus 6, so at most 255 + 6 = 261 bytes.
        if (raw.Length < 9 || raw.Length > 261 || raw[0] != 0x68 || raw[3] != 0x68 || raw[1] != raw[2] || raw[1] < 3 || raw.Length != raw[1] + 6 || raw[^1] != 0x16 || Checksum(raw.AsSpan(4, raw[1])) != raw[^2]) return new(ReplyKind.Collision, null, raw, "Invalid, truncated, or overlapping response");
        // The mask ignores bits 4 and 5, so only 0x08, 0x18, 0x28 and 0x38 pass.
        if ((raw[4] & 0b1100_1111) != 0x08) return new(ReplyKind.Collision, null, raw, "Unexpected response control field");
        return new(ReplyKind.Data, new MbusFrame(raw[4], raw[5], raw[6], raw[7..^2], raw), raw);
    }
    public static byte[] Hex(string value, int maxBytes = 8192)
    {
        // Rejects oversized input before filtering, allowing up to two separator characters per
        // byte pair.
        if (value.Length > maxBytes * 4) throw new FormatException("Hex input is too large.");
        var clean = new string(value.Where(c => !char.IsWhiteSpace(c) && c is not '-' and not ':').ToArray());
        if (clean.Length % 2 != 0 || clean.Length > maxBytes * 2) throw new FormatException("Use complete hexadecimal byte pairs.");
        return Convert.FromHexString(clean);
    }
}
public sealed record SecondaryAddress(string Id, ushort Manufacturer, byte Version, byte Medium)
{
    /// <summary>
    /// Three 5-bit fields each map 1 to 'A' through '@' plus the value.
    /// </summary>
    public string ManufacturerCode => Manufacturer is 0 or 0xffff ? "?" : new([(char)('@' + ((Manufacturer >> 10) & 31)), (char)('@' + ((Manufacturer >> 5) & 31)), (char)('@' + (Manufacturer & 31))]);
    public string Full => Id + Manufacturer.ToString("X4") + Version.ToString("X2") + Medium.ToString("X2");
    /// <summary>
    /// Manufacturer goes out low byte first, while Full prints it high byte first.
    /// </summary>
    public byte[] Bytes => [.. Bcd(Id), (byte)Manufacturer, (byte)(Manufacturer >> 8), Version, Medium];
    public static byte[] Bcd(string digits)
    {
        if (digits.Length != 8 || digits.Any(c => c is < '0' or > '9')) throw new FormatException("Identification must contain exactly eight decimal digits.");
        // Digit pairs are read as hex so "12" becomes 0x12, with the last pair first: "12345678"
        // gives 78 56 34 12.
        return [.. Enumerable.Range(0, 4).Select(i => byte.Parse(digits[(6 - 2 * i)..(8 - 2 * i)], NumberStyles.HexNumber, CultureInfo.InvariantCulture))];
    }
    public static SecondaryAddress Parse(string full)
    {
        if (full.Length != 16) throw new FormatException("Use 8 ID digits + 4 manufacturer hex digits + 2 version + 2 medium hex digits.");
        _ = Bcd(full[..8]);
        var m = Convert.FromHexString(full[8..]);
        return new(full[..8], (ushort)((m[0] << 8) | m[1]), m[2], m[3]);
    }
    public static SecondaryAddress FromHeader(ReadOnlySpan<byte> b, bool bigEndian = false)
    {
        if (b.Length < 8) throw new FormatException("Incomplete secondary identity.");
        var bcd = b[..4].ToArray();
        // Reversing puts the most significant digits first for ToHexString.
        if (!bigEndian) Array.Reverse(bcd);
        if (bcd.Any(x => (x >> 4) > 9 || (x & 0xf) > 9)) throw new FormatException("Invalid BCD meter identity.");
        var manufacturer = bigEndian ? (ushort)((b[4] << 8) | b[5]) : (ushort)(b[4] | (b[5] << 8));
        return new(Convert.ToHexString(bcd), manufacturer, b[6], b[7]);
    }
}
