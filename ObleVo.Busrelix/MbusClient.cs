/*
 * Drives a meter bus through an injected transport. It finds meters by probing primary addresses,
 * or by splitting secondary selection masks on collisions. It reads a meter's telegram and any
 * continuation pages into one readout. It writes a new primary address, secondary identity or
 * record value, then checks the result by reading back. Every public read, scan and write holds
 * the one-slot semaphore for its whole sequence, and the private helpers assume the caller holds
 * it; each write re-reads the meter and compares its identity before sending.
 */
namespace ObleVo.Busrelix;

public sealed class MbusClient : IDisposable
{
    /// <summary>
    /// Owned by the client: Dispose disposes it. Its BaudRate is shared state, so each operation
    /// sets it before its first frame.
    /// </summary>
    private readonly IBusTransport bus;
    private readonly ConnectionSettings settings;
    private readonly Action<string>? log;
    private bool disposed;
    /// <summary>
    /// Held across retries and continuation pages so no other caller can change the baud rate or
    /// slip a frame between a selection and the request that follows it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public MbusClient(IBusTransport bus, ConnectionSettings settings, Action<string>? log = null)
    {
        // Validation runs before any field is assigned, so invalid settings fail construction.
        settings.Validate();
        this.bus = bus;
        this.settings = settings;
        this.log = log;
    }

    /// <summary>
    /// Every frame passes through here: cancellation is checked, then GapMs elapses before the
    /// exchange, so consecutive frames are always spaced by at least that gap.
    /// </summary>
    private async Task<BusReply> Send(byte[] frame, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await Task.Delay(settings.GapMs, ct);
        return await bus.ExchangeAsync(frame, ct);
    }

    /// <summary>
    /// Sends up to retries + 1 requests and returns the first reply that is not silence, which may
    /// be data or a collision; for example, Retries = 2 allows three requests. If all are silent,
    /// the last silent reply is returned. The two control bytes differ only in bit 0x20, and
    /// ReadInternal alternates them per page.
    /// </summary>
    private async Task<BusReply> ReadReply(byte address, CancellationToken ct, bool fcb = true, int? retries = null)
    {
        var reply = new BusReply(ReplyKind.Silence, null, Array.Empty<byte>(), null);
        for (var attempt = 0; attempt <= (retries ?? settings.Retries); attempt++)
        {
            reply = await Send(Frames.Short(fcb ? (byte)0x7B : (byte)0x5B, address), ct);
            if (reply.Kind != ReplyKind.Silence) break;
        }
        return reply;
    }

    /// <summary>
    /// Silence becomes TimeoutException, and a collision or missing frame becomes
    /// InvalidDataException. The address match is enforced only for queries at 0…250; a query at
    /// 0xFD accepts any frame address.
    /// </summary>
    private static MeterReadout ParseReply(BusReply reply, byte queried)
    {
        if (reply.Kind == ReplyKind.Silence) throw new TimeoutException("Meter did not respond.");
        if (reply.Kind != ReplyKind.Data || reply.Frame is null) throw new InvalidDataException("Collision or invalid meter response.");
        if (queried <= 250 && reply.Frame.Address != queried) throw new InvalidDataException("Response belongs to a different address.");
        return Records.Parse(reply.Frame);
    }

    /// <summary>
    /// Resets at 0xFD, then sends the selection with the identity bytes as given. If nothing
    /// answers, it retries once under code 0x56, with bytes 0–3 and 4–5 each reversed. Anything but
    /// an acknowledgement after that throws.
    /// </summary>
    private async Task Select(SecondaryAddress target, CancellationToken ct)
    {
        await Send(Frames.Short(0x40, 0xFD), ct);
        var ack = await Send(Frames.Long(0x53, 0xFD, 0x52, target.Bytes), ct);
        if (ack.Kind == ReplyKind.Silence)
        {
            var reversed = target.Bytes;
            Array.Reverse(reversed, 0, 4); Array.Reverse(reversed, 4, 2);
            ack = await Send(Frames.Long(0x53, 0xFD, 0x56, reversed), ct);
        }
        if (ack.Kind != ReplyKind.Acknowledge) throw new InvalidDataException("Exact secondary selection was not acknowledged.");
    }

    /// <summary>
    /// A target with a secondary identity is always selected and read at 0xFD, even if it also has
    /// a primary address. The method then follows continuation pages until there are no more
    /// records, a page repeats, or MaxPages is reached, and merges everything into one readout.
    /// </summary>
    private async Task<MeterReadout> ReadInternal(DiscoveredMeter target, CancellationToken ct)
    {
        bus.BaudRate = target.Baud;
        byte address = target.Data.PrimaryAddress;
        if (target.Data.Secondary is { } id) { await Select(id, ct); address = 0xFD; }
        else
        {
            // Addresses above 250 are rejected before any frame is sent; a valid address gets a
            // reset before the first read.
            if (address > 250) throw new ArgumentException("No usable meter address.");
            await Send(Frames.Short(0x40, address), ct);
        }
        var first = ParseReply(await ReadReply(address, ct), address);
        if (target.Data.Secondary is not null && first.Secondary != target.Data.Secondary) throw new InvalidDataException("Selected meter identity changed.");
        // An Identity stored as "?" skips this check, so an unidentified primary target is
        // accepted whoever answers.
        if (target.Data.Secondary is null && target.Data.Identity != "?" && first.Identity != target.Data.Identity) throw new InvalidDataException("Selected meter identity changed.");
        var rows = new List<MeterRecord>(); var warnings = first.Warnings.ToList(); var seen = new HashSet<string>();
        var pages = new List<byte[]>();
        var current = first; var fcb = true; var page = 0;
        while (true)
        {
            // A meter resending the same page would loop forever, so a repeated hex signature ends
            // the read with a warning rather than an exception.
            var signature = Convert.ToHexString(current.Raw);
            if (!seen.Add(signature))
            {
                warnings.Add("Repeated continuation telegram; readout is incomplete.");
                break;
            }
            pages.Add(current.Raw);
            // Indexes run on across pages: after five rows, the next page's first record gets
            // Index 6. Keys from later pages are prefixed, so key "x" on page 2 becomes "p2:x";
            // WriteRecordAsync matches records by these keys.
            foreach (var r in current.Records) rows.Add(r with { Index = rows.Count + 1, Key = page == 0 ? r.Key : $"p{page}:{r.Key}" });
            if (!current.MoreRecords) break;
            // With MaxPages = 3, pages 0, 1 and 2 are read, and a further continuation flag stops
            // the loop with a warning while MoreRecords stays true.
            if (++page >= settings.MaxPages) { warnings.Add("Continuation limit reached; readout is incomplete."); break; }
            fcb = !fcb;
            var next = ParseReply(await ReadReply(address, ct, fcb), address);
            if (next.Secondary != first.Secondary || next.Identity != first.Identity) throw new InvalidDataException("Identity changed between telegram pages.");
            current = next;
        }
        // Header fields come from the first page, and Raw is all pages concatenated. A stored
        // primary address of 0…250 is kept, so a meter read at 0xFD still reports the address it
        // was found with.
        return first with
        {
            PrimaryAddress = target.Data.PrimaryAddress <= 250 ? target.Data.PrimaryAddress : first.PrimaryAddress,
            Records = rows,
            MoreRecords = current.MoreRecords,
            Warnings = warnings,
            Raw = pages.SelectMany(x => x).ToArray()
        };
    }

    public async Task<DiscoveredMeter> ReadAsync(DiscoveredMeter target, CancellationToken ct)
    {
        await gate.WaitAsync(ct); try { return new(await ReadInternal(target, ct), target.Baud, DateTimeOffset.UtcNow); } finally { gate.Release(); }
    }

    public async Task<IReadOnlyList<DiscoveredMeter>> ScanPrimaryAsync(int from, int to, IEnumerable<int> rates,
        Action<DiscoveredMeter>? found, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        // Both bounds are inclusive, and addresses above 250 cannot be scanned.
        if (from < 0 || to > 250 || to < from) throw new ArgumentException("Primary scan range must be 0…250.");
        var speeds = ValidateRates(rates);
        await gate.WaitAsync(ct);
        var result = new Dictionary<string, DiscoveredMeter>();
        var probes = 0;
        try
        {
            foreach (var rate in speeds)
            {
                bus.BaudRate = rate;
                for (int address = from; address <= to; address++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Each address gets exactly one request with no retries; a missed answer
                    // simply leaves the address unfound.
                    var reply = await ReadReply((byte)address, ct, retries: 0); probes++;
                    if (reply.Kind == ReplyKind.Data)
                    {
                        try
                        {
                            if (reply.Frame!.Address != address)
                                throw new InvalidDataException("Response belongs to a different address.");
                            // When the scan reply decodes, the meter is reset and read again with
                            // normal retries, so the stored readout comes from ParseReply.
                            var readout = Records.Discover(reply.Frame);
                            if (readout.Decoded)
                            {
                                await Send(Frames.Short(0x40, (byte)address), ct);
                                readout = ParseReply(await ReadReply((byte)address, ct), (byte)address);
                            }
                            var discovered = new DiscoveredMeter(readout, rate, DateTimeOffset.UtcNow);
                            // Deduplication by Key spans all addresses and rates, so found fires
                            // only on a meter's first sighting.
                            if (result.TryAdd(discovered.Key, discovered)) found?.Invoke(discovered);
                        }
                        catch (Exception ex) when (ex is FormatException or NotSupportedException or InvalidOperationException or InvalidDataException)
                        { log?.Invoke($"Primary {address} · {ex.Message}"); progress?.Report(new(probes, result.Count, $"{address} / {rate}", ex.Message)); }
                    }
                    else if (reply.Kind == ReplyKind.Collision) log?.Invoke($"Primary {address}: collision or invalid response.");
                    // Reported after every probe; a probe whose decode failed has already reported
                    // once with the error text.
                    progress?.Report(new(probes, result.Count, $"{address} / {rate}"));
                }
            }
            return result.Values.ToArray();
        }
        finally { gate.Release(); }
    }

    public async Task<IReadOnlyList<DiscoveredMeter>> ScanSecondaryAsync(SelectionMask mask, IEnumerable<int> rates,
        Action<DiscoveredMeter>? found, IProgress<ScanProgress>? progress, CancellationToken ct, int maxProbes = 5000)
    {
        // Arguments are checked before waiting on the gate, so bad input fails at once.
        var speeds = ValidateRates(rates);
        if (maxProbes < 1) throw new ArgumentOutOfRangeException(nameof(maxProbes));
        await gate.WaitAsync(ct);
        var result = new Dictionary<string, DiscoveredMeter>();
        var probes = 0;
        try
        {
          foreach (var rate in speeds)
          {
            bus.BaudRate = rate;
            // A depth-first search over masks: a silent mask is dropped, a data reply is recorded,
            // and a collision splits the mask into its children.
            var pending = new Stack<SelectionMask>();
            pending.Push(mask);
            while (pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                // The counter spans all rates. Exceeding maxProbes throws, so the meters gathered
                // so far are not returned.
                if (++probes > maxProbes) throw new InvalidOperationException("Secondary scan limit reached.");
                var current = pending.Pop();
                await Send(Frames.Short(0x40, 0xFD), ct);
                var reply = await Send(Frames.Long(0x53, 0xFD, 0x52, current.Bytes), ct);
                // A selection is only acknowledged; the selected meter's data is then requested at
                // 0xFD, as after Select.
                if (reply.Kind == ReplyKind.Acknowledge) reply = await ReadReply(0xFD, ct);
                if (reply.Kind == ReplyKind.Data)
                {
                    try
                    {
                        if (reply.Frame!.Address != 0xFD)
                            throw new InvalidDataException("Response unexpectedly used a primary address.");
                        var readout = ParseReply(reply, 0xFD); var discovered = new DiscoveredMeter(readout, rate, DateTimeOffset.UtcNow);
                        if (result.TryAdd(discovered.Key, discovered)) found?.Invoke(discovered);
                    }
                    catch (Exception ex) when (ex is FormatException or NotSupportedException or InvalidOperationException or InvalidDataException)
                    { log?.Invoke($"Selection {current} · {ex.Message}"); progress?.Report(new(probes, result.Count, current.ToString(), ex.Message)); }
                }
                else if (reply.Kind == ReplyKind.Collision) {
                    // Children are pushed last first so they are probed in order, 0 first; a mask
                    // with no wildcard left has none and is dropped.
                    foreach (var child in current.Children().Reverse()) pending.Push(child);
                }
                progress?.Report(new(probes, result.Count, current.ToString()));
            }
          }
          return result.Values.ToArray();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Duplicates are removed, keeping first-seen order. An empty list, or any rate absent from
    /// ConnectionSettings.BaudRates, is rejected.
    /// </summary>
    private static int[] ValidateRates(IEnumerable<int> rates)
    {
        var speeds = rates.Distinct().ToArray();
        if (speeds.Length == 0 || speeds.Any(x => !ConnectionSettings.BaudRates.Contains(x))) throw new ArgumentException("Invalid scan baud rates.");
        return speeds;
    }
    /// <summary>
    /// Blocks a write when bit 0x10 of the fresh readout's fifth raw byte is set (skipped for
    /// shorter telegrams), or when the identity or secondary address differs from the selected
    /// meter.
    /// </summary>
    private static void CheckIdentity(MeterReadout current, MeterReadout expected)
    {
        if (current.Raw.Length > 4 && (current.Raw[4] & 0x10) != 0) throw new InvalidOperationException("Meter is busy (DFC); configuration was not sent.");
        if (current.Identity != expected.Identity || current.Secondary != expected.Secondary) throw new InvalidDataException("Meter identity no longer matches the selected device.");
    }

    /// <summary>
    /// Sends one write frame and reads back only if it is acknowledged, after a 300 ms wait. No
    /// acknowledgement returns unacknowledged with no retry. A readback failure returns
    /// acknowledged but unverified, with the error text. Only cancellation propagates. Writes to a
    /// meter with a secondary identity go to 0xFD, so the caller must have selected it just before.
    /// </summary>
    private async Task<WriteResult> WriteAndVerify(DiscoveredMeter target, byte[] payload, Func<CancellationToken, Task<MeterReadout>> readback, Func<MeterReadout, bool> verify, CancellationToken ct)
    {
        var address = target.Data.Secondary is null ? target.Data.PrimaryAddress : (byte)0xFD;
        if (address > 250 && address != 0xFD) throw new ArgumentException("Broadcast writes are disabled.");
        // When byte 6 of the stored telegram is 0x76 or 0x77, the alternate code is used, just as
        // ChangeSecondaryIdAsync reverses the identity bytes for those meters.
        var ack = await Send(Frames.Long(0x73, address, target.Data.Raw.Length > 6 && target.Data.Raw[6] is 0x76 or 0x77 ? (byte)0x55 : (byte)0x51, payload), ct);
        if (ack.Kind != ReplyKind.Acknowledge) return new(false, false, "No exclusive acknowledgement. Inspect the meter before repeating a write.");
        try
        {
            await Task.Delay(300, ct);
            var readout = await readback(ct);
            var ok = verify(readout);
            return new(true, ok, ok ? "Write acknowledged and verified by readback." : "Acknowledged, but the requested value was not confirmed by readback.", readout);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new(true, false, "Acknowledged, but readback failed: " + ex.Message);
        }
    }

    public async Task<WriteResult> ChangePrimaryAsync(DiscoveredMeter target, byte newAddress, bool confirmed, CancellationToken ct)
    {
        if (!confirmed || newAddress is < 1 or > 250) throw new ArgumentException("Confirm a documented write and choose primary address 1…250.");
        if (target.Data.PrimaryAddress == newAddress) throw new ArgumentException("The meter already uses this primary address.");
        await gate.WaitAsync(ct);
        try
        {
            bus.BaudRate = target.Baud;
            // The new address must stay silent, with normal retries; a data reply or collision
            // means it is already taken.
            if ((await ReadReply(newAddress, ct)).Kind != ReplyKind.Silence)
                throw new InvalidOperationException("The requested primary address is occupied or ambiguous.");
            // Reading the target again also resets or selects it, so the following write reaches
            // that meter.
            CheckIdentity(await ReadInternal(target, ct), target.Data);
            // The readback resets and reads at the new address; verification needs the same
            // identity answering there.
            return await WriteAndVerify(target, [0x01, 0x7A, newAddress], async c =>
            { await Send(Frames.Short(0x40, newAddress), c); return ParseReply(await ReadReply(newAddress, c), newAddress); }, r => r.Identity == target.Data.Identity && r.Secondary == target.Data.Secondary && r.PrimaryAddress == newAddress, ct);
        }
        finally { gate.Release(); }
    }

    public async Task<WriteResult> ChangeSecondaryIdAsync(DiscoveredMeter target, string newId, bool confirmed, CancellationToken ct)
    {
        // The new identity is encoded, and reversed when needed, before the confirmation checks
        // run.
        var id = SecondaryAddress.Bcd(newId); var raw = target.Data.Raw;
        if (raw.Length > 6 && raw[6] is 0x76 or 0x77) Array.Reverse(id);
        if (!confirmed || target.Data.Secondary is null) throw new ArgumentException("A full secondary identity and documented-write confirmation are required.");
        if (newId == target.Id) throw new ArgumentException("Identification already matches.");
        await gate.WaitAsync(ct);
        try
        {
            var old = target.Data.Secondary; var updated = old with { Id = newId };
            bus.BaudRate = target.Baud;
            await Send(Frames.Short(0x40, 0xFD), ct);
            var ack = await Send(Frames.Long(0x53, 0xFD, 0x52, updated.Bytes), ct);
            if (ack.Kind == ReplyKind.Silence)
            {
                var reversed = updated.Bytes; Array.Reverse(reversed, 0, 4); Array.Reverse(reversed, 4, 2);
                ack = await Send(Frames.Long(0x53, 0xFD, 0x56, reversed), ct);
            }
            // A trial selection of the new identity in both byte orders must go unanswered; an
            // acknowledgement or collision means some meter already holds it.
            if (ack.Kind != ReplyKind.Silence) throw new InvalidOperationException("The requested secondary identity is already present or ambiguous.");
            // ReadInternal selects the old identity again, replacing the trial selection, before
            // the write goes to 0xFD.
            CheckIdentity(await ReadInternal(target, ct), target.Data);
            var destination = target with { Data = target.Data with { Secondary = updated, Identity = newId } };
            // The readback selects by the new identity, so it verifies only if the meter now
            // answers to it.
            return await WriteAndVerify(target, [0x0C, 0x79, ..id], c => ReadInternal(destination, c), r => r.Secondary == updated, ct);
        }
        finally { gate.Release(); }
    }

    public async Task<WriteResult> WriteRecordAsync(DiscoveredMeter target, MeterRecord selected, string newValue, bool documentedWritable, CancellationToken ct)
    {
        if (!documentedWritable) throw new ArgumentException("The device manual must document this exact record as writable.");
        var payload = Records.Encode(selected, newValue);
        // The payload is the record header followed by the new data, so comparing its tail with
        // the current data refuses a no-op write before the bus is used.
        if (payload.AsSpan(selected.Header.Length).SequenceEqual(selected.Data)) throw new ArgumentException("The requested encoded value is already current.");
        await gate.WaitAsync(ct);
        try
        {
            var current = await ReadInternal(target, ct);
            CheckIdentity(current, target.Data);
            // SingleOrDefault also throws InvalidOperationException when two records share the
            // key.
            var match = current.Records.SingleOrDefault(r => r.Key == selected.Key) ?? throw new InvalidOperationException("Record layout changed. Read the meter again.");
            if (!match.Header.SequenceEqual(selected.Header) || !match.Data.SequenceEqual(selected.Data)) throw new InvalidOperationException("Record changed since it was displayed. Read again before writing.");
            // Verification needs the same identity and a record with the same key and header whose
            // data equals the bytes written.
            return await WriteAndVerify(target, payload, c => ReadInternal(target, c), r => r.Secondary == target.Data.Secondary && r.Identity == target.Data.Identity && r.Records.Any(x => x.Key == selected.Key && x.Header.SequenceEqual(selected.Header) && x.Data.AsSpan().SequenceEqual(payload.AsSpan(selected.Header.Length))), ct);
        }
        finally { gate.Release(); }
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (disposed) return;
        disposed = true;
        bus.Dispose();
    }
}
