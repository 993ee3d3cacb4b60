// Stand-in for the M-Bus USB level converter and the meters behind it (a device that can't be had
// here). It serves a Linux pseudo-terminal linked as COMn in the current directory, so that the
// project's SerialBusTransport opens it unchanged, and answers as M-Bus meters do.
using System.Runtime.InteropServices;

namespace MeterBus;

/// <summary>A meter on the bus: its identity, speed and pages of raw DIF/VIF/data records.</summary>
public sealed class Meter(byte primary, string id, params byte[][][] pages)
{
    public byte Primary { get; set; } = primary;
    public string Id { get; set; } = id;
    public ushort Manufacturer { get; set; } = 0x2C2D;
    public byte Version { get; set; } = 1;
    public byte Medium { get; set; } = 7;
    public int Baud { get; set; } = 2400;
    /// <summary>Acknowledges SND_UD but keeps its values.</summary>
    public bool IgnoresWrites { get; set; }
    public List<List<byte[]>> Pages { get; } = pages.Select(p => p.ToList()).ToList();
    internal bool Selected;
    int page; bool? lastFcb; byte access;

    /// <summary>ID in BCD, low pair first, then manufacturer low and high byte, version and medium.</summary>
    byte[] Identity => [.. Enumerable.Range(0, 4).Select(i => Convert.ToByte(Id.Substring(6 - 2 * i, 2), 16)),
        (byte)Manufacturer, (byte)(Manufacturer >> 8), Version, Medium];

    internal void Reset() { page = 0; lastFcb = null; }

    internal byte[] Respond(byte address, bool fcb)
    {
        // A toggled FCB asks for the next page; the same FCB asks for the last one again.
        if (lastFcb is bool last && last != fcb) page = (page + 1) % Pages.Count;
        lastFcb = fcb;
        byte[] records = [.. Pages[page].SelectMany(r => r), .. page < Pages.Count - 1 ? new byte[] { 0x1F } : []];
        return LevelConverter.Long(0x08, address, 0x72,
            [.. Identity, access++, 0, 0, 0, .. records]);
    }

    /// <summary>ID nibbles match an F wildcard or themselves, the other bytes FF or themselves.</summary>
    internal bool Matches(byte[] mask, bool reversed)
    {
        if (reversed) mask = [mask[3], mask[2], mask[1], mask[0], mask[5], mask[4], mask[6], mask[7]];
        var own = Identity;
        for (var i = 0; i < 4; i++)
            foreach (var shift in new[] { 0, 4 })
                if (((mask[i] >> shift) & 15) != 15 && ((mask[i] >> shift) & 15) != ((own[i] >> shift) & 15)) return false;
        return Enumerable.Range(4, 4).All(i => mask[i] == 0xFF || mask[i] == own[i]);
    }

    internal void Write(byte[] data, bool big)
    {
        if (IgnoresWrites) return;
        if (data is [0x01, 0x7A, var address]) Primary = address;
        else if (data is [0x0C, 0x79, _, _, _, _]) Id = Convert.ToHexString(big ? data[2..] : data[2..].Reverse().ToArray());
        else
        {
            // DIF and DIFEs, then VIF and VIFEs: each byte with bit 7 set is followed by another.
            var n = 0; while ((data[n++] & 0x80) != 0) { } while ((data[n++] & 0x80) != 0) { }
            foreach (var records in Pages)
            {
                var i = records.FindIndex(r => r.Length == data.Length && r.AsSpan(0, n).SequenceEqual(data.AsSpan(0, n)));
                if (i >= 0) { records[i] = data; return; }
            }
        }
    }
}

/// <summary>The level converter: a pseudo-terminal linked as COMn, served on a background thread.</summary>
public sealed class LevelConverter : IDisposable
{
    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern nint ptsname(int fd);
    [DllImport("libc")] static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] static extern int close(int fd);
    [DllImport("libc")] static extern int poll(ref PollFd fd, nuint count, int timeout);
    [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
    [DllImport("libc")] static extern uint cfgetispeed(byte[] termios);
    [StructLayout(LayoutKind.Sequential)] struct PollFd { public int Fd; public short Events, Revents; }

    // Linux speed codes B300 … B9600.
    static readonly Dictionary<uint, int> Speeds = new() { [7] = 300, [8] = 600, [9] = 1200, [11] = 2400, [12] = 4800, [13] = 9600 };
    readonly int master;
    readonly Thread thread;
    volatile bool disposed;

    public LevelConverter(int number, params Meter[] meters)
    {
        Meters = [.. meters];
        Port = "COM" + number;
        master = posix_openpt(2 | 0x100); // O_RDWR | O_NOCTTY
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
        File.Delete(Port);
        File.CreateSymbolicLink(Port, Marshal.PtrToStringAnsi(ptsname(master))!);
        thread = new Thread(Serve) { IsBackground = true };
        thread.Start();
    }

    public string Port { get; }
    public List<Meter> Meters { get; }

    internal static byte[] Long(byte control, byte address, byte ci, byte[] data)
    {
        byte[] body = [control, address, ci, .. data];
        return [0x68, (byte)body.Length, (byte)body.Length, 0x68, .. body, (byte)body.Sum(x => x), 0x16];
    }

    void Serve()
    {
        var pending = new List<byte>(); var buffer = new byte[512];
        while (!disposed)
        {
            var fd = new PollFd { Fd = master, Events = 1 };
            if (poll(ref fd, 1, 50) <= 0) continue;
            var n = (int)read(master, buffer, buffer.Length);
            // With no slave open the master reports EIO; wait for the port to be opened.
            if (n <= 0) { Thread.Sleep(10); continue; }
            pending.AddRange(buffer.Take(n));
            while (Frame(pending) is { } frame)
            {
                byte[] reply = [.. Answer(frame)];
                if (reply.Length > 0) write(master, reply, reply.Length);
            }
        }
    }

    /// <summary>Takes the next complete short or long frame off the buffer, dropping bytes that start none.</summary>
    static byte[]? Frame(List<byte> pending)
    {
        while (pending.Count > 0)
        {
            if (pending[0] is 0x10 or 0x68)
            {
                if (pending[0] == 0x68 && pending.Count < 2) return null;
                int length = pending[0] == 0x10 ? 5 : pending[1] + 6;
                if (pending.Count < length) return null;
                if (pending[length - 1] == 0x16)
                {
                    var frame = pending.Take(length).ToArray(); pending.RemoveRange(0, length);
                    return frame;
                }
            }
            pending.RemoveAt(0);
        }
        return null;
    }

    /// <summary>The replies of every meter that hears the frame at this speed, run together as on the wire.</summary>
    List<byte> Answer(byte[] frame)
    {
        var termios = new byte[256];
        tcgetattr(master, termios);
        var baud = Speeds.GetValueOrDefault(cfgetispeed(termios));
        // A pty drops PARENB, and glibc then refuses a tcsetattr that changes nothing else, as
        // SerialPort's next open would be. IMAXBEL, inert here, keeps that open a change.
        termios[1] |= 0x20;
        tcsetattr(master, 0, termios);
        var reply = new List<byte>();
        bool longFrame = frame.Length > 5;
        byte control = longFrame ? frame[4] : frame[1], address = longFrame ? frame[5] : frame[2], ci = longFrame ? frame[6] : (byte)0;
        var data = longFrame ? frame[7..^2] : [];
        foreach (var m in Meters.Where(m => m.Baud == baud))
        {
            bool addressed = address == 0xFD ? m.Selected : m.Primary == address;
            if (!longFrame && control == 0x40 && addressed)
            {
                m.Reset(); m.Selected &= address != 0xFD; reply.Add(0xE5);
            }
            else if (!longFrame && control is 0x5B or 0x7B && addressed) reply.AddRange(m.Respond(address, control == 0x7B));
            else if (longFrame && control is 0x53 or 0x73 && address == 0xFD && ci is 0x52 or 0x56 && data.Length == 8)
            {
                m.Selected = m.Matches(data, ci == 0x56);
                if (m.Selected) { m.Reset(); reply.Add(0xE5); }
            }
            else if (longFrame && control is 0x53 or 0x73 && ci is 0x51 or 0x55 && addressed)
            {
                m.Write(data, ci == 0x55); reply.Add(0xE5);
            }
        }
        return reply;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        thread.Join();
        close(master);
        File.Delete(Port);
    }
}
