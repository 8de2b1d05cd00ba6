/*
 * Turns WinRT pairing and unpairing outcomes into short string codes that callers can put into
 * events. Both mappers are pure switch expressions with no shared state, and a status value not
 * named in a switch becomes "unknown" rather than throwing.
 */
using Windows.Devices.Enumeration;

namespace Briberix.BtLinkHelper.Bluetooth;

/// <summary>
/// Maps WinRT pairing and unpairing status enums onto a small canonical
/// error vocabulary.
/// </summary>
public static class BluetoothErrorMapper
{
    /// <summary>
    /// Paired and AlreadyPaired both give "ok", so a caller cannot tell a new pairing from an
    /// existing one by the code alone. The other named statuses each get their own code; for
    /// example, InvalidCeremonyData is reported as "pin-mismatch". Any unlisted enum value falls to
    /// "unknown".
    /// </summary>
    public static string FromPairing(DevicePairingResultStatus status) => status switch
    {
        DevicePairingResultStatus.Paired => "ok",
        DevicePairingResultStatus.AlreadyPaired => "ok",
        DevicePairingResultStatus.NotReadyToPair => "not-ready",
        DevicePairingResultStatus.NotPaired => "not-paired",
        DevicePairingResultStatus.ConnectionRejected => "rejected",
        DevicePairingResultStatus.TooManyConnections => "too-many-connections",
        DevicePairingResultStatus.HardwareFailure => "hardware-failure",
        DevicePairingResultStatus.AuthenticationTimeout => "auth-timeout",
        DevicePairingResultStatus.AuthenticationNotAllowed => "auth-not-allowed",
        DevicePairingResultStatus.AuthenticationFailure => "auth-failed",
        DevicePairingResultStatus.NoSupportedProfiles => "no-supported-profiles",
        DevicePairingResultStatus.ProtectionLevelCouldNotBeMet => "protection-level",
        DevicePairingResultStatus.AccessDenied => "access-denied",
        DevicePairingResultStatus.InvalidCeremonyData => "pin-mismatch",
        DevicePairingResultStatus.PairingCanceled => "cancelled",
        DevicePairingResultStatus.OperationAlreadyInProgress => "in-progress",
        DevicePairingResultStatus.RequiredHandlerNotRegistered => "no-handler",
        DevicePairingResultStatus.RejectedByHandler => "rejected-by-handler",
        DevicePairingResultStatus.RemoteDeviceHasAssociation => "already-associated",
        DevicePairingResultStatus.Failed => "failed",
        _ => "unknown",
    };

    /// <summary>
    /// Unpair has fewer outcomes. Unpaired and AlreadyUnpaired both count as "ok", so unpairing a
    /// device that is not paired still reads as success.
    /// </summary>
    public static string FromUnpair(DeviceUnpairingResultStatus status) => status switch
    {
        DeviceUnpairingResultStatus.Unpaired => "ok",
        DeviceUnpairingResultStatus.AlreadyUnpaired => "ok",
        DeviceUnpairingResultStatus.OperationAlreadyInProgress => "in-progress",
        DeviceUnpairingResultStatus.AccessDenied => "access-denied",
        DeviceUnpairingResultStatus.Failed => "failed",
        _ => "unknown",
    };
}
