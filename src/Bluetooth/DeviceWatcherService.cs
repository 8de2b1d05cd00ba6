using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Briberix.BtLinkHelper.Protocol;
using Briberix.BtLinkHelper.Runtime;

namespace Briberix.BtLinkHelper.Bluetooth;

/// <summary>
/// Push-based Bluetooth discovery built on DeviceWatcher. One watcher covers
/// unpaired devices, one covers paired devices; their events are turned into
/// device.* and scan.* events on the transport.
/// </summary>
public sealed class DeviceWatcherService : IAsyncDisposable
{
    static readonly string[] RequestedProperties = new[]
    {
        "System.Devices.Aep.SignalStrength",
        "System.Devices.Aep.IsConnected",
        "System.Devices.Aep.IsPaired",
        "System.Devices.Aep.DeviceAddress",
        "System.ItemNameDisplay",
    };

    private readonly StdioTransport _transport;
    private DeviceWatcher? _unpairedWatcher;
    private DeviceWatcher? _pairedWatcher;   // AQS kind=Paired for paired-cache enumeration
    private CancellationTokenSource? _scanCts;
    private volatile bool _pairedCacheReplayed;
    private TimeSpan _scanExpiry = TimeSpan.FromSeconds(6);
    private readonly Dictionary<string, (BluetoothDeviceDto Dto, DateTimeOffset SeenAt)> _seen = new();
    private readonly object _seenLock = new();
    private readonly Dictionary<string, BluetoothDeviceDto> _pairedCandidates = new(); // live paired candidates awaiting a signal-strength update

    public DeviceWatcherService(StdioTransport transport)
    {
        _transport = transport;
    }

    public async Task StartAsync(int totalTimeoutMs, int sliceMs, int scanExpiryMs)
    {
        // A running scan is stopped first, so its watchers and token source are never orphaned
        // when a new scan starts. Their Stopped is detached, so a late one cannot end the new scan.
        var previous = new[] { _unpairedWatcher, _pairedWatcher };
        await StopAsync().ConfigureAwait(false);
        foreach (var w in previous)
            if (w != null) w.Stopped -= OnStopped;
        _scanExpiry = TimeSpan.FromMilliseconds(scanExpiryMs);
        // Clearing both maps under the lock keeps late callbacks from the previous watchers from
        // racing the reset.
        lock (_seenLock) { _seen.Clear(); _pairedCandidates.Clear(); }
        _pairedCacheReplayed = false;
        _enumerationCompletedCount = 0;
        _stoppedEmitted = 0;

        // One watcher per pairing state. The paired watcher's handlers
        // receive the paired-cache replay as well as later updates.
        _unpairedWatcher = DeviceInformation.CreateWatcher(
            BluetoothDevice.GetDeviceSelectorFromPairingState(false),
            RequestedProperties,
            DeviceInformationKind.AssociationEndpoint);
        _pairedWatcher = DeviceInformation.CreateWatcher(
            BluetoothDevice.GetDeviceSelectorFromPairingState(true),
            RequestedProperties,
            DeviceInformationKind.AssociationEndpoint);

        _unpairedWatcher.Added += OnAdded;
        _unpairedWatcher.Updated += OnUpdated;
        _pairedWatcher.Added += OnPairedAdded;
        _pairedWatcher.Updated += OnPairedUpdated;
        // The replay flag is set before either watcher starts, so it cannot be missed.
        _pairedWatcher.EnumerationCompleted += (_, _) => _pairedCacheReplayed = true;
        AttachHandlers(_unpairedWatcher);
        AttachHandlers(_pairedWatcher);

        _unpairedWatcher.Start();
        _pairedWatcher.Start();

        await _transport.WriteEventAsync(requestId: null,
            new ControlEvent { Type = "scan.started" }).ConfigureAwait(false);

        // The token source is created after scan.started is written; it ends the expiry loop and
        // the deadline when the scan stops.
        _scanCts = new CancellationTokenSource();
        _ = ExpiryLoopAsync(TimeSpan.FromMilliseconds(sliceMs), _scanCts.Token);
        _ = DeadlineAsync(TimeSpan.FromMilliseconds(totalTimeoutMs), _scanCts.Token);
    }

    private void AttachHandlers(DeviceWatcher w)
    {
        // Removed, EnumerationCompleted and Stopped are handled the same
        // way for both watchers.
        w.Removed += OnRemoved;
        w.EnumerationCompleted += OnEnumerationCompleted;
        w.Stopped += OnStopped;
    }

    public async Task StopAsync()
    {
        // Grab CTS outside any lock — cancellation is safe without one.
        var cts = Interlocked.Exchange(ref _scanCts, null);
        cts?.Cancel();
        cts?.Dispose();

        // Swap watcher fields to null so DisposeAsync (and any concurrent
        // StopAsync) cannot act on stale references.
        DeviceWatcher? unpaired = Interlocked.Exchange(ref _unpairedWatcher, null);
        DeviceWatcher? paired = Interlocked.Exchange(ref _pairedWatcher, null);

        // Per-watcher try/catch so a failure on one watcher does not skip
        // stopping the other. Terminal emit is handled in the Stopped callback
        // with an Interlocked gate (_stoppedEmitted) so it cannot double-emit.
        foreach (var w in new[] { unpaired, paired })
        {
            if (w == null) continue;
            try
            {
                var s = w.Status;
                // Only Started or EnumerationCompleted watchers are stopped. A watcher already
                // stopping, stopped or aborted is left alone.
                if (s == DeviceWatcherStatus.Started || s == DeviceWatcherStatus.EnumerationCompleted)
                    w.Stop();
            }
            catch (Exception ex)
            {
                // Each watcher reports its own failure, so one failure can produce up to two
                // scan.failed events.
                await _transport.WriteEventAsync(null, new ControlEvent
                    { Type = "scan.failed", Reason = ex.Message }).ConfigureAwait(false);
            }
        }
    }

    public async Task SnapshotPairedAsync(string? requestId)
    {
        // All-device AQS, paired state — we don't care if the device is
        // currently radio-visible. Bluetooth driver still knows about it.
        var sel = BluetoothDevice.GetDeviceSelectorFromPairingState(true);
        IReadOnlyList<DeviceInformation> infos;
        try
        {
            // FindAllAsync is a one-shot query and does not touch the live watchers or _seen.
            infos = await DeviceInformation.FindAllAsync(
                sel, RequestedProperties, DeviceInformationKind.AssociationEndpoint);
        }
        catch (Exception ex)
        {
            await _transport.WriteErrorAsync(requestId, "paired-snapshot-failed", ex.Message)
                .ConfigureAwait(false);
            return;
        }
        // Every device in the snapshot is tagged "paired-cache" so it can be told apart from live
        // entries.
        var devices = infos.Select(info => ToDto(info, BluetoothDeviceSourceLiteral.PairedCache)).ToList();
        await _transport.WriteEventAsync(requestId, new ControlEvent
            { Type = "paired.snapshot", Devices = devices }).ConfigureAwait(false);
    }

    /// <summary>
    /// Live-discovery path.
    /// Not-paired incoming broadcasts emit IMMEDIATELY. Paired entries are
    /// staged in _pairedCandidates and only emitted once the paired cache has
    /// been replayed and an Updated carries a signal strength.
    /// </summary>
    private void OnAdded(DeviceWatcher sender, DeviceInformation info)
    {
        // The returned task is not awaited, so a faulted transport write is not observed here.
        ReportAsync(info, removed: false);
    }

    private void OnUpdated(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        BluetoothDeviceDto? merged;
        lock (_seenLock)
        {
            // Updates for ids never reported, or already removed or expired, are dropped without
            // an event.
            if (!_seen.TryGetValue(update.Id, out var prev)) return;
            merged = MergeUpdate(prev.Dto, update);
            _seen[update.Id] = (merged, DateTimeOffset.UtcNow);
        }
        // Fire outside lock.
        _ = _transport.WriteEventAsync(requestId: null,
            new ControlEvent { Type = "device.updated", Device = merged });
    }

    private void OnPairedAdded(DeviceWatcher sender, DeviceInformation info)
    {
        // Paired devices are staged here; device.added fires
        // later from OnPairedUpdated.
        lock (_seenLock)
        {
            // Re-adding the same id overwrites the staged entry and resets its merged state.
            _pairedCandidates[info.Id] = ToDto(info, BluetoothDeviceSourceLiteral.Live);
        }
    }

    /// <summary>
    /// A paired device is announced only when an update carries SignalStrength and arrives after
    /// EnumerationCompleted. Updates before that only refresh the staged candidate.
    /// </summary>
    private void OnPairedUpdated(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        // Paired watcher enumeration sequence (diag-02/04, Realtek 8761B):
        //   Added(id, no signal-strength, no connected)
        //   EnumerationCompleted (cache playback done)
        //   Updated(id, signal-strength populated)           ← first update
        //   Updated(id, is-connected populated)
        //
        // Gate emit on SignalStrength because that's the first reliable signal.
        if (_pairedCacheReplayed && update.Properties.TryGetValue(
                "System.Devices.Aep.SignalStrength", out var ss) && ss != null)
        {
            // First update with RSSI = device is live. Emit device.added.
            BluetoothDeviceDto? merged = null;
            lock (_seenLock)
            {
                // Remove-and-test means only the first qualifying update for an id emits
                // device.added. Later ones find no candidate and go through OnUpdated as
                // device.updated.
                if (_pairedCandidates.Remove(update.Id, out var cand))
                {
                    merged = MergeUpdate(cand, update);
                    _seen[update.Id] = (merged, DateTimeOffset.UtcNow);
                }
            }
            if (merged != null)
            {
                _ = _transport.WriteEventAsync(requestId: null,
                    new ControlEvent { Type = "device.added", Device = merged });
            }
            else
            {
                // Fell through — treat as plain updated.
                OnUpdated(sender, update);
            }
        }
        else
        {
            // Update the staged candidate silently. No device.updated emit
            // until the device goes live.
            lock (_seenLock)
            {
                if (_pairedCandidates.TryGetValue(update.Id, out var cand))
                    _pairedCandidates[update.Id] = MergeUpdate(cand, update);
            }
            // This runs for every non-qualifying update too. For a still-staged device it returns
            // early, because OnUpdated ignores ids missing from _seen.
            OnUpdated(sender, update);
        }
    }

    private void OnRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        string? address = null;
        lock (_seenLock)
        {
            // The candidate is always dropped. device.removed is sent only for a device that was
            // already reported in _seen.
            _pairedCandidates.Remove(update.Id);
            if (_seen.Remove(update.Id, out var prev))
                address = prev.Dto.Address;
        }
        if (address == null) return;
        _ = _transport.WriteEventAsync(requestId: null, new ControlEvent
        {
            Type = "device.removed",
            Address = address,
        });
    }

    // Counts EnumerationCompleted callbacks from both watchers for diagnostic
    // purposes.
    private int _enumerationCompletedCount;

    private void OnEnumerationCompleted(DeviceWatcher sender, object args)
    {
        _enumerationCompletedCount++;
    }

    // Stopped is the terminal event of a watcher. One-terminal-per-request:
    // only emit once.
    private int _stoppedEmitted;

    private void OnStopped(DeviceWatcher sender, object args)
    {
        // Both watchers raise Stopped and both are wired to this handler, so without the gate
        // scan.stopped would be sent twice per scan. StartAsync resets the gate to 0.
        if (Interlocked.CompareExchange(ref _stoppedEmitted, 1, 0) != 0) return;
        int matched;
        // Matched counts devices currently in _seen, so staged paired candidates that never went
        // live are left out.
        lock (_seenLock) { matched = _seen.Count; }
        _ = _transport.WriteEventAsync(null, new ControlEvent
        {
            Type = "scan.stopped",
            Matched = matched,
        });
    }

    private async Task ReportAsync(DeviceInformation info, bool removed)
    {
        var dto = ToDto(info, source: BluetoothDeviceSourceLiteral.Live);
        lock (_seenLock)
        {
            // A repeated Added for the same id overwrites the entry and sends device.added again.
            _seen[info.Id] = (dto, DateTimeOffset.UtcNow);
        }
        await _transport.WriteEventAsync(requestId: null,
            new ControlEvent
            {
                Type = removed ? "device.removed" : "device.added",
                Device = dto,
            }).ConfigureAwait(false);
    }

    private async Task ExpiryLoopAsync(TimeSpan slice, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(slice, token).ConfigureAwait(false);
                // Example: with a 6 s expiry, an entry last touched more than 6 s ago is dropped.
                // Any device.added or device.updated refreshes SeenAt.
                var cutoff = DateTimeOffset.UtcNow - _scanExpiry;
                var expired = new List<string>();
                lock (_seenLock)
                {
                    // Iterates over a copy because entries are removed from _seen inside the loop.
                    foreach (var (id, (dto, t)) in _seen.ToList())
                    {
                        if (t < cutoff)
                        {
                            _seen.Remove(id);
                            expired.Add(dto.Address);
                        }
                    }
                }
                // Events are written outside the lock, so transport awaits never hold _seenLock.
                foreach (var address in expired)
                {
                    await _transport.WriteEventAsync(null, new ControlEvent
                    {
                        Type = "device.removed",
                        Address = address,
                    }).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task DeadlineAsync(TimeSpan timeout, CancellationToken token)
    {
        // Cancellation means the scan already stopped elsewhere, so StopAsync is not called a
        // second time.
        try { await Task.Delay(timeout, token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        await StopAsync().ConfigureAwait(false);
    }

    /// <summary>Carry cached values forward for any property not in this update.</summary>
    private static BluetoothDeviceDto MergeUpdate(BluetoothDeviceDto cached, DeviceInformationUpdate update)
    {
        update.Properties.TryGetValue("System.Devices.Aep.SignalStrength", out var rssiObj);
        update.Properties.TryGetValue("System.Devices.Aep.IsConnected", out var connectedObj);

        // A missing or non-bool IsConnected, or a non-int SignalStrength, keeps the cached value.
        // Example: cached Rssi -60 plus an update with only IsConnected=true gives Rssi -60,
        // Connected true.
        return new BluetoothDeviceDto
        {
            Address = cached.Address,
            DeviceName = cached.DeviceName,
            Connected = connectedObj is bool b ? b : cached.Connected,
            Authenticated = cached.Authenticated,
            Rssi = rssiObj is int r ? r : cached.Rssi,
            Source = cached.Source,
        };
    }

    private static BluetoothDeviceDto ToDto(DeviceInformation info, string source)
    {
        info.Properties.TryGetValue("System.Devices.Aep.SignalStrength", out var rssiObj);
        info.Properties.TryGetValue("System.Devices.Aep.IsConnected", out var connectedObj);
        info.Properties.TryGetValue("System.Devices.Aep.DeviceAddress", out var addrObj);
        // A non-string or missing DeviceAddress property falls back to parsing the device id.
        var address = addrObj as string
                      ?? ExtractAddressFromId(info.Id);

        return new BluetoothDeviceDto
        {
            Address = address,
            DeviceName = info.Name,
            Connected = (connectedObj is bool b) && b,
            Authenticated = info.Pairing.IsPaired,
            Rssi = rssiObj is int r ? r : null,
            Source = source,
        };
    }

    /// <summary>
    /// Takes the segment after the last '-' of the device ID as the address.
    /// Otherwise takes what follows the last "Bluetooth" token, or the raw ID.
    /// </summary>
    private static string ExtractAddressFromId(string deviceId)
    {
        // Example: for "ab-cd-11:22" this yields "11:22". A '-' at index 0 or as the last
        // character is rejected, which avoids returning the whole id or an empty string.
        var idx = deviceId.LastIndexOf('-');
        if (idx > 0 && idx < deviceId.Length - 1)
            return deviceId[(idx + 1)..];

        // Fallback: case-insensitive search for the "Bluetooth" token.
        const string bluetoothToken = "Bluetooth";
        // This is only reached when the id has no usable '-'. A token at the very end yields an
        // empty address.
        var tokIdx = deviceId.LastIndexOf(bluetoothToken, StringComparison.OrdinalIgnoreCase);
        if (tokIdx >= 0)
            return deviceId[(tokIdx + bluetoothToken.Length)..];

        return deviceId;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }
}
