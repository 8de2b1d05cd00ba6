// Stand-in for the Windows Runtime Bluetooth API with a simulated radio: device enumeration,
// watching and pairing over the devices of the radio's device file.
using Windows.Devices.Bluetooth;
using Windows.Foundation;

namespace Windows.Devices.Enumeration;

public enum DeviceInformationKind { AssociationEndpoint }

public enum DeviceWatcherStatus { Created, Started, EnumerationCompleted, Stopping, Stopped }

[Flags]
public enum DevicePairingKinds { ConfirmOnly = 1, DisplayPin = 2, ProvidePin = 4, ConfirmPinMatch = 8 }

public enum DevicePairingProtectionLevel { Default }

public enum DevicePairingResultStatus
{
    Paired, NotReadyToPair, NotPaired, AlreadyPaired, ConnectionRejected, TooManyConnections,
    HardwareFailure, AuthenticationTimeout, AuthenticationNotAllowed, AuthenticationFailure,
    NoSupportedProfiles, ProtectionLevelCouldNotBeMet, AccessDenied, InvalidCeremonyData,
    PairingCanceled, OperationAlreadyInProgress, RequiredHandlerNotRegistered, RejectedByHandler,
    RemoteDeviceHasAssociation, Failed,
}

public enum DeviceUnpairingResultStatus { Unpaired, AlreadyUnpaired, OperationAlreadyInProgress, AccessDenied, Failed }

public sealed class DeviceInformation
{
    internal DeviceInformation(SimulatedDevice device, bool withSignal)
    {
        // Id is the plain colon-separated address, where Windows gives a longer device id string.
        Id = device.Address;
        Name = device.Name;
        Properties = SimulatedRadio.Properties(device, withSignal);
        Pairing = new DeviceInformationPairing(device);
    }

    public string Id { get; }
    public string Name { get; }
    public IReadOnlyDictionary<string, object> Properties { get; }
    public DeviceInformationPairing Pairing { get; }

    /// <summary>
    /// The additional properties and kind are ignored: every event carries the few properties
    /// SimulatedRadio.Properties builds, where Windows reports the properties asked for.
    /// </summary>
    public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) =>
        new(aqsFilter);

    public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter) =>
        Task.FromResult<IReadOnlyList<DeviceInformation>>(
            SimulatedRadio.Select(aqsFilter).Select(d => new DeviceInformation(d, withSignal: false)).ToList());

    public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) =>
        FindAllAsync(aqsFilter);
}

public sealed class DeviceInformationUpdate
{
    internal DeviceInformationUpdate(string id, IReadOnlyDictionary<string, object> properties)
    {
        Id = id;
        Properties = properties;
    }

    public string Id { get; }
    public IReadOnlyDictionary<string, object> Properties { get; }
}

/// <summary>
/// Its first tick enumerates the in-range devices of its selector, then each later tick, about
/// once a second, is an update from each of them, as a device that keeps advertising gives.
/// </summary>
public sealed class DeviceWatcher
{
    private readonly string _selector;
    private readonly object _gate = new();
    private Timer? _timer;

    internal DeviceWatcher(string selector) => _selector = selector;

    public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;

    public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added;
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Updated;
#pragma warning disable CS0067 // the simulated radio's devices never leave during a scan
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed;
#pragma warning restore CS0067
    public event TypedEventHandler<DeviceWatcher, object>? EnumerationCompleted;
    public event TypedEventHandler<DeviceWatcher, object>? Stopped;

    /// <summary>
    /// Start runs from any status in this stub, where Windows throws unless the watcher is created,
    /// stopped or aborted.
    /// </summary>
    public void Start()
    {
        Status = DeviceWatcherStatus.Started;
        _timer = new Timer(_ => Tick(), null, 0, 1000);
    }

    private void Tick()
    {
        lock (_gate)
        {
            var inRange = SimulatedRadio.Select(_selector).Where(d => d.InRange).ToList();
            if (Status == DeviceWatcherStatus.Started)
            {
                // Paired devices come from the cache first, with no signal strength yet.
                foreach (var d in inRange)
                    Added?.Invoke(this, new DeviceInformation(d, withSignal: !d.Paired));
                Status = DeviceWatcherStatus.EnumerationCompleted;
                EnumerationCompleted?.Invoke(this, new object());
            }
            else if (Status == DeviceWatcherStatus.EnumerationCompleted)
            {
                foreach (var d in inRange)
                    Updated?.Invoke(this, new DeviceInformationUpdate(d.Address, SimulatedRadio.Properties(d, withSignal: true)));
            }
        }
    }

    /// <summary>As with a radio, the stop completes later: Stopped is raised after Stop returns.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            Status = DeviceWatcherStatus.Stopping;
        }
        Task.Delay(100).ContinueWith(_ =>
        {
            lock (_gate) Status = DeviceWatcherStatus.Stopped;
            Stopped?.Invoke(this, new object());
        });
    }
}

public sealed class DeviceInformationPairing
{
    private readonly SimulatedDevice _device;

    internal DeviceInformationPairing(SimulatedDevice device)
    {
        _device = device;
        Custom = new DeviceInformationCustomPairing(device);
    }

    public bool IsPaired => _device.Paired;
    public DeviceInformationCustomPairing Custom { get; }

    public Task<DeviceUnpairingResult> UnpairAsync()
    {
        var status = _device.Paired ? DeviceUnpairingResultStatus.Unpaired : DeviceUnpairingResultStatus.AlreadyUnpaired;
        _device.Paired = false;
        return Task.FromResult(new DeviceUnpairingResult(status));
    }
}

public sealed class DeviceInformationCustomPairing
{
    private readonly SimulatedDevice _device;

    internal DeviceInformationCustomPairing(SimulatedDevice device) => _device = device;

    public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs>? PairingRequested;

    /// <summary>
    /// A device with a PIN asks for it when the kinds include ProvidePin, any other only for a
    /// confirmation; a request left unanswered is rejected.
    /// </summary>
    public Task<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported, DevicePairingProtectionLevel minProtectionLevel)
    {
        if (_device.Paired)
            return Task.FromResult(new DevicePairingResult(DevicePairingResultStatus.AlreadyPaired));

        var args = new DevicePairingRequestedEventArgs(
            _device.Pin is not null && pairingKindsSupported.HasFlag(DevicePairingKinds.ProvidePin)
                ? DevicePairingKinds.ProvidePin
                : DevicePairingKinds.ConfirmOnly);
        // With no handler attached, this stub returns RejectedByHandler where Windows gives
        // RequiredHandlerNotRegistered, and it offers ConfirmOnly even when the supported kinds
        // leave it out.
        PairingRequested?.Invoke(this, args);
        var status = !args.Accepted ? DevicePairingResultStatus.RejectedByHandler
            : args.PairingKind == DevicePairingKinds.ProvidePin && args.Pin != _device.Pin ? DevicePairingResultStatus.InvalidCeremonyData
            : DevicePairingResultStatus.Paired;
        _device.Paired = status == DevicePairingResultStatus.Paired;
        return Task.FromResult(new DevicePairingResult(status));
    }
}

public sealed class DevicePairingRequestedEventArgs
{
    internal DevicePairingRequestedEventArgs(DevicePairingKinds pairingKind) => PairingKind = pairingKind;

    public DevicePairingKinds PairingKind { get; }
    internal bool Accepted { get; private set; }
    internal string? Pin { get; private set; }

    public void Accept() => Accepted = true;

    public void Accept(string pin)
    {
        Accepted = true;
        Pin = pin;
    }
}

public sealed class DevicePairingResult
{
    internal DevicePairingResult(DevicePairingResultStatus status) => Status = status;

    public DevicePairingResultStatus Status { get; }
}

public sealed class DeviceUnpairingResult
{
    internal DeviceUnpairingResult(DeviceUnpairingResultStatus status) => Status = status;

    public DeviceUnpairingResultStatus Status { get; }
}
