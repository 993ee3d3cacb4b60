using System.IO.Ports;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObleVo.Busrelix;

/// <param name="Port">Explicit COM port; blank means manual selection is required.</param>
/// <param name="Baud">One of EN 13757-2 300..9600 bit/s speeds.</param>
/// <param name="ResponseTimeoutMs">Absolute time allowed for a reply or timeout.</param>
/// <param name="Retries">Additional request attempts after the first.</param>
/// <param name="GapMs">Quiet time between master frames.</param>
/// <param name="MaxPages">ELL first-fragment plus continuation reads.</param>
public sealed record ConnectionSettings(
    string Port = "",
    int Baud = 2400,
    int ResponseTimeoutMs = 500,
    int Retries = 1,
    int GapMs = 50,
    int MaxPages = 16)
{
    /// <summary>
    /// Only these speeds pass Validate.
    /// </summary>
    public static readonly int[] BaudRates = [300, 600, 1200, 2400, 4800, 9600];

    public void Validate()
    {
        // Accepts COM followed by 1 to 5 digits with no leading zero, so a blank port always
        // fails.
        if (!Regex.IsMatch(Port, "^COM[1-9][0-9]{0,4}$", RegexOptions.CultureInvariant))
            throw new ArgumentException("Choose an available COM port.");
        // Timeout, retries, gap and page count are capped so the worst-case read time stays
        // bounded.
        if (!BaudRates.Contains(Baud)
            || ResponseTimeoutMs is < 100 or > 15_000
            || Retries is < 0 or > 3
            || GapMs is < 20 or > 5_000
            || MaxPages is < 1 or > 64)
            throw new ArgumentException("Connection values are outside supported limits.");
    }

    /// <summary>Strictly deserializes a local JSON profile/request.</summary>
    public static ConnectionSettings Load(string json)
    {
        // Size is capped before parsing.
        if (json.Length > 64 * 1024) throw new FormatException("Profile is too large.");
        // Unknown JSON properties throw instead of being ignored, and a literal null is rejected.
        var settings = JsonSerializer.Deserialize<ConnectionSettings>(json,
            new JsonSerializerOptions { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow })
            ?? throw new FormatException("Invalid connection profile.");
        // A profile that parses but is out of range is never returned.
        settings.Validate();
        return settings;
    }
}
