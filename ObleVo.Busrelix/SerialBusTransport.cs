using System.IO.Ports;

namespace ObleVo.Busrelix;

/// <summary>Real COM adapter. One non-blocking read poll owns the port for each exchange.</summary>
public sealed class SerialBusTransport : IBusTransport
{
    private readonly SerialPort port;
    private readonly ConnectionSettings settings;
    private readonly Action<string>? log;
    private readonly SemaphoreSlim mutex = new(1, 1);
    private bool disposed;

    /// <summary>
    /// Opens a validated settings.Port exclusively. On any open failure the
    /// just-constructed SerialPort is disposed before the exception propagates,
    /// so the handle is never left to the garbage collector. Callers retain
    /// ownership of the returned transport and dispose it when finished with it.
    /// </summary>
    public SerialBusTransport(ConnectionSettings settings, Action<string>? log = null)
    {
        settings.Validate();
        this.settings = settings;
        this.log = log;
        port = new SerialPort(settings.Port, settings.Baud, Parity.Even, 8, StopBits.One)
        {
            Handshake = Handshake.None, DtrEnable = false, RtsEnable = false,
            ReadTimeout = 50, WriteTimeout = 3000, ReadBufferSize = 8192
        };
        try { port.Open(); }
        catch { port.Dispose(); throw; }
    }

    public int BaudRate
    {
        get => port.BaudRate;
        set
        {
            if (!ConnectionSettings.BaudRates.Contains(value)) throw new ArgumentException("Unsupported baud rate.");
            port.BaudRate = value;
        }
    }

    public async Task<BusReply> ExchangeAsync(byte[] request, CancellationToken cancellation)
    {
        await mutex.WaitAsync(cancellation);
        try
        {
            // Checked after taking the mutex, so a Dispose that lands while a caller waits is seen
            // before the port is touched.
            ObjectDisposedException.ThrowIf(disposed, this);
            return await Task.Run(() => Exchange(request, cancellation), cancellation);
        }
        finally { mutex.Release(); }
    }

    private BusReply Exchange(byte[] request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Stale bytes from an earlier reply are dropped so they are not read as this exchange's
        // answer.
        port.DiscardInBuffer();
        log?.Invoke($"TX {port.BaudRate} · {Convert.ToHexString(request)}");
        port.Write(request, 0, request.Length);
        var received = new List<byte>();
        var exchange = System.Diagnostics.Stopwatch.StartNew();
        var lastByteMs = 0.0;
        // First-response wait grows as the baud rate falls:
        // 330 bit-times = 330 000 / baud milliseconds, plus headroom.
        var firstWaitMs = Math.Max(settings.ResponseTimeoutMs,
            (int)Math.Ceiling(330_000.0 / port.BaudRate) + 100);
        // The silence that ends a reply is 45 ms, or 55 bit-times when longer; at 300 baud that is
        // about 183 ms.
        var gapMs = Math.Max(45.0, 55_000.0 / port.BaudRate);
        // Cap on the WHOLE exchange, not just the between-byte gap — bytes arriving
        // just under the gap indefinitely would otherwise spin this loop forever on a
        // noisy line, still holding the one exchange mutex.
        var absoluteCapMs = firstWaitMs + Math.Ceiling(8192 * 11 * 1000.0 / port.BaudRate) + 1000.0;
        while (exchange.Elapsed.TotalMilliseconds < absoluteCapMs)
        {
            token.ThrowIfCancellationRequested();
            // The 50 ms ReadTimeout makes each read a short poll so cancellation and the deadlines
            // are checked between bytes; anything past 8192 bytes ends the read early.
            try { var value = port.ReadByte(); if (value >= 0) { received.Add((byte)value); lastByteMs = exchange.Elapsed.TotalMilliseconds; if (received.Count > 8192) break; } }
            catch (TimeoutException) { }
            if ((received.Count == 0 && exchange.Elapsed.TotalMilliseconds >= firstWaitMs)
                || (received.Count > 0 && exchange.Elapsed.TotalMilliseconds - lastByteMs >= gapMs)) break;
        }
        var bytes = received.ToArray();
        // remote echo or USB/serial loopback can return the request; preserve physical semantics
        if (bytes.Length >= request.Length && bytes.AsSpan(0, request.Length).SequenceEqual(request))
            bytes = bytes[request.Length..];
        log?.Invoke(bytes.Length == 0 ? "RX · —" : "RX · " + Convert.ToHexString(bytes));
        return Frames.Decode(bytes);
    }

    public void Dispose()
    {
        // Repeated Dispose calls are harmless; ExchangeAsync throws ObjectDisposedException
        // afterward.
        if (disposed) return;
        disposed = true;
        port.Dispose();
    }
}
