/*
 * Models a secondary search mask: an eight-character ID plus four byte fields, where F nibbles and
 * 0xFF bytes are wildcards. Matches tests an address against Bytes, and Children narrows the first
 * wildcard so a search can proceed step by step.
 */
using System.Linq;

namespace ObleVo.Busrelix;

/// <summary>Secondary search mask; F wildcards stand for nibble 0xF and byte 0xFF.</summary>
public sealed record SelectionMask(
    string Id = "FFFFFFFF", byte ManufacturerLow = 0xFF, byte ManufacturerHigh = 0xFF,
    byte Version = 0xFF, byte Medium = 0xFF) {
    public byte[] Bytes {
        get {
            if (Id.Length != 8 || Id.Any(c => !"0123456789F".Contains(c)))
                throw new FormatException("Secondary search mask: eight digits or F wildcards.");
            // ID digit pairs are read from the end, so "12345678" becomes bytes 0x78 0x56 0x34
            // 0x12, and an F digit yields an 0xF nibble.
            return [.. Enumerable.Range(0, 4).Select(i => byte.Parse(Id.Substring(6 - 2 * i, 2),
                System.Globalization.NumberStyles.HexNumber)), ManufacturerLow, ManufacturerHigh, Version, Medium];
        }
    }

    public bool Matches(SecondaryAddress s) {
        var value = s.Bytes;
        var mask = Bytes;
        for (var i = 0; i < 4; i++)
            for (var shift = 0; shift <= 4; shift += 4) {
                // The low nibble is checked first, then the high one; an 0xF mask nibble matches
                // any value nibble.
                var nibble = (mask[i] >> shift) & 0x0F;
                if (nibble != 0x0F && nibble != ((value[i] >> shift) & 0x0F)) return false;
            }
        for (var i = 4; i < 8; i++) if (mask[i] != 0xFF && mask[i] != value[i]) return false;
        return true;
    }

    /// <summary>Split the first wildcard into narrower masks: ten digits for the ID, 255 values for a byte.</summary>
    public IEnumerable<SelectionMask> Children() {
        var wildcard = Id.IndexOf('F');
        if (wildcard >= 0)
            for (var digit = '0'; digit <= '9'; digit++)
                yield return this with { Id = Id[..wildcard] + digit + Id[(wildcard + 1)..] };
        else for (var field = 0; field < 4; field++) {
            var value = field switch { 0 => ManufacturerLow, 1 => ManufacturerHigh, 2 => Version, _ => Medium };
            if (value != 0xFF) continue;
            // Candidates stop at 254 because 0xFF would reproduce the wildcard. The yield break
            // below limits expansion to the first wildcard field, and a fully exact mask yields
            // nothing.
            for (var candidate = 0; candidate < 255; candidate++)
                yield return field switch {
                    0 => this with { ManufacturerLow = (byte)candidate }, 1 => this with { ManufacturerHigh = (byte)candidate },
                    2 => this with { Version = (byte)candidate }, _ => this with { Medium = (byte)candidate } };
            yield break;
        }
    }

    /// <summary>
    /// Manufacturer is split low byte first, so 0x1234 gives 0x34, then 0x12.
    /// </summary>
    public static SelectionMask Exact(SecondaryAddress s) =>
        new(s.Id, (byte)s.Manufacturer, (byte)(s.Manufacturer >> 8), s.Version, s.Medium);
}
