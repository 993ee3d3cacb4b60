/*
 * Turns captured bytes into validated long frames, saves them as versioned JSON of hex telegrams
 * and reads such files back. Every telegram passes through Split on both save and load, so only
 * complete data replies survive. Merge then folds decoded frames into one readout per meter key,
 * appending continuation pages.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleVo.Busrelix;

/// <summary>Versioned portable telegram capture.</summary>
public sealed record CaptureFile(int Version, string Product, IReadOnlyList<string> Telegrams);

public static class Capture
{
    /// <summary>
    /// Each frame must start with 0x68 and spans its length byte plus 6, so a length byte of 31
    /// consumes 37 bytes. Any non-data reply or partial tail rejects the whole capture.
    /// </summary>
    public static IReadOnlyList<MbusFrame> Split(byte[] data)
    {
        if (data.Length > 128 * 1024)
            throw new FormatException("Capture is too large.");
        var frames = new List<MbusFrame>();
        int position = 0;
        while (position < data.Length)
        {
            if (data.Length - position < 4 || data[position] != 0x68)
                throw new FormatException("Capture must contain complete RSP_UD long frames.");
            int length = data[position + 1] + 6;
            if (length > data.Length - position)
                throw new FormatException("Truncated capture.");
            var reply = Frames.Decode(data.AsSpan(position, length).ToArray());
            if (reply.Kind != ReplyKind.Data || reply.Frame is null)
                throw new FormatException(reply.Problem ?? "Invalid response telegram.");
            frames.Add(reply.Frame);
            position += length;
            // Checked after adding, so the 513th frame is the one that fails.
            if (frames.Count > 512)
                throw new FormatException("Too many captured frames.");
        }
        return frames;
    }

    /// <summary>
    /// Re-splits each meter's concatenated raw bytes so every frame becomes its own hex telegram.
    /// </summary>
    public static string Save(IEnumerable<DiscoveredMeter> meters) => JsonSerializer.Serialize(new CaptureFile(1, "Busrelix",
        meters.SelectMany(m => Split(m.Data.Raw)).Select(f => Convert.ToHexString(f.Raw)).ToArray()), new JsonSerializerOptions { WriteIndented = true });

    public static IReadOnlyList<MeterReadout> Merge(IEnumerable<MbusFrame> frames)
    {
        var byId = new Dictionary<string, MeterReadout>();
        foreach (var frame in frames)
        {
            var next = Records.Discover(frame);
            // Appending happens only while the earlier readout expects more records; otherwise the
            // later frame replaces it.
            if (byId.TryGetValue(next.Key, out var prior) && prior.MoreRecords)
            {
                // The page prefix is the number of frames already held, and numbering continues
                // from there, so 10 prior records plus 3 new ones become indices 11 to 13 keyed
                // p1:…. Raw is concatenated so this count stays right.
                int page = Split(prior.Raw).Count;
                var offset = prior.Records.Count;
                var appended = next.Records.Select((r, i) => r with { Index = offset + i + 1, Key = $"p{page}:{r.Key}" });
                byId[next.Key] = prior with { Records = prior.Records.Concat(appended).ToArray(), MoreRecords = next.MoreRecords,
                    Warnings = prior.Warnings.Concat(next.Warnings).Distinct().ToArray(), Raw = [.. prior.Raw, .. next.Raw] };
            }
            else byId[next.Key] = next;
        }
        return byId.Values.ToArray();
    }

    public static IReadOnlyList<MbusFrame> Load(string text)
    {
        if (text.Length > 1024 * 1024) throw new FormatException("Capture file is too large.");
        // Unknown JSON properties are rejected rather than ignored.
        var capture = JsonSerializer.Deserialize<CaptureFile>(text, new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow })
            ?? throw new FormatException("Invalid capture.");
        if (capture.Version != 1 || capture.Product != "Busrelix" || capture.Telegrams is null || capture.Telegrams.Count > 512 || capture.Telegrams.Any(t => t is null))
            throw new FormatException("Unsupported capture format.");
        return capture.Telegrams.SelectMany(t => Split(Frames.Hex(t, 8192))).ToArray();
    }

    /// <summary>Synthetic frame for GUI review.</summary>
    public static byte[] DemoFrame(string id = "00000001", byte address = 1, bool second = false)
    {
        // The second variant changes the last identity byte and the payload so two demo telegrams
        // differ.
        var ident = new SecondaryAddress(id, 0x2c2d, 0x01, second ? (byte)0x07 : (byte)0x04);
        byte[] rest = second ? new byte[] { 4, 0x13, 0x40, 0xe2, 1, 0, 4, 0x3b, 0x7b, 0, 0, 0 }
            : new byte[] { 4, 3, 57, 48, 0, 0, 4, 19, 64, 226, 1, 0, 2, 90, 118, 2, 2, 94, 194, 1, 4, 43, 232, 3, 0, 0, 2, 108, 75, 59 };
        return Frames.Long(0x08, address, 0x72, [.. ident.Bytes, 0x01, 0x00, 0x00, 0x00, .. rest]);
    }
}
