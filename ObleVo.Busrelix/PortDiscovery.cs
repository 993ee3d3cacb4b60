using System.IO.Ports;
using System.Management;

namespace ObleVo.Busrelix;

/// <summary>
/// A serial port as the OS reported it, with what the operating system knows about
/// who owns it. <paramref name="Suggested"/> marks ports named for an M-Bus adapter
/// or carrying a Silicon Labs chip identifier — sorted to the front.
/// </summary>
public sealed record PortInfo(string Port, string Name, string HardwareId, bool Suggested)
{
    public override string ToString() => $"{Port} · {Name}{(Suggested ? " ★" : "")}";
}

/// <summary>
/// A USB serial device, labelled for M-Bus or carrying a Silicon Labs chip identifier,
/// that Windows reported a configuration problem for.
/// </summary>
public sealed record UsbProblem(string Name, string HardwareId, int Code);

/// <summary>
/// Enumerates serial ports together with the driver name and hardware identity
/// Windows reports for them.
/// </summary>
public static class PortDiscovery
{
    /// <summary>
    /// Every present COM port (<c>SerialPort.GetPortNames</c> — physical USB ports and
    /// Bluetooth/virtual ports alike), sorted with likely-adapter ports first. A port
    /// without driver detail is still offered under a generic name.
    /// </summary>
    public static (IReadOnlyList<PortInfo> Ports, IReadOnlyList<UsbProblem> UsbProblems) Find()
    {
        var names = new Dictionary<string, (string Name, string Hardware, bool Exact)>(
            StringComparer.OrdinalIgnoreCase);
        var usbProblems = new List<UsbProblem>();

        // The querying user may lack the WMI serial provider's permissions
        // (UnauthorizedAccessException) or the Windows Management service may be off
        // (COMException/ManagementException) — both mean there simply is no driver
        // detail to offer, so fall through to the port names alone.
        try
        {
            // Only USB devices and the Ports class are queried, so a non-USB device outside that
            // class never gets driver detail and falls back to the generic entry.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name,PNPDeviceID,ConfigManagerErrorCode FROM Win32_PnPEntity " +
                "WHERE PNPDeviceID LIKE 'USB%' OR PNPClass='Ports'");
            using var devices = searcher.Get();
            foreach (ManagementObject device in devices)
            {
                // Each ManagementObject wraps a COM object and is disposed as soon as its fields
                // are read, not left for finalization.
                using (device)
                {
                    var name = device["Name"]?.ToString() ?? "";
                    var hardware = device["PNPDeviceID"]?.ToString() ?? "";
                    var labelled = name.Contains("M-Bus", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("MR003", StringComparison.OrdinalIgnoreCase);
                    // The port is taken from the "(COMn)" suffix of the device name; a device
                    // without it is never matched to a port but can still raise a problem.
                    var match = System.Text.RegularExpressions.Regex.Match(name, @"\((COM[1-9][0-9]*)\)");
                    if (match.Success)
                        names[match.Groups[1].Value] = (name, hardware,
                            labelled || hardware.Contains("VID_10C4", StringComparison.OrdinalIgnoreCase));
                    // A missing error code counts as 0, meaning no problem reported.
                    var code = Convert.ToInt32(device["ConfigManagerErrorCode"] ?? 0);
                    // Problems are kept only for adapter-like devices, using the same label or
                    // VID_10C4 test that makes a port suggested.
                    if (code != 0 && (labelled || hardware.Contains("VID_10C4", StringComparison.OrdinalIgnoreCase)))
                        usbProblems.Add(new UsbProblem(name, hardware, code));
                }
            }
        }
        catch (ManagementException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        catch (UnauthorizedAccessException) { }
        // Stable across enumeration order: suggested first, then by port
        // string length (COM9 before COM10), then by port name.
        var found = SerialPort.GetPortNames()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p => names.TryGetValue(p, out var info)
                ? new PortInfo(p, info.Name, info.Hardware, info.Exact)
                : new PortInfo(p, "Serial port", "", false))
            .OrderByDescending(p => p.Suggested).ThenBy(p => p.Port.Length).ThenBy(p => p.Port)
            .ToArray();
        return (found, usbProblems);
    }
}
