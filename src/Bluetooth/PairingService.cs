/*
 * Pairs and unpairs a Bluetooth device given as an address string, reporting each outcome as a
 * control event on the stdio transport under the caller's request id. Both operations first
 * resolve the address to a device record, and an unparsable or unknown address is reported as
 * "device-not-found". Pairing uses custom pairing with a handler that answers each prompt using
 * the supplied PIN. The system's status is mapped to a string where "ok" means completed.
 */
using Windows.Devices.Enumeration;
using Briberix.BtLinkHelper.Protocol;
using Briberix.BtLinkHelper.Runtime;

namespace Briberix.BtLinkHelper.Bluetooth;

public sealed class PairingService
{
    private readonly StdioTransport _transport;
    public PairingService(StdioTransport transport)
    {
        _transport = transport;
    }

    public async Task PairAsync(string requestId, string address, string pin)
    {
        var info = await ResolveDeviceInformationAsync(address).ConfigureAwait(false);
        if (info is null)
        {
            await _transport.WriteEventAsync(requestId, new ControlEvent { Type = "pair.failed", Address = address, Reason = "device-not-found" }).ConfigureAwait(false);
            return;
        }

        var customPairing = info.Pairing.Custom;
        void OnPairingRequested(
            DeviceInformationCustomPairing sender,
            DevicePairingRequestedEventArgs args)
        {
            HandlePairingRequest(args, pin);
        }

        // The handler is attached before pairing starts and detached in the finally block, so it
        // never stays subscribed after a success, a failure or an exception.
        customPairing.PairingRequested += OnPairingRequested;
        // With no PIN, ProvidePin is not offered, so the device is not asked for a PIN the handler
        // could not supply.
        var pairingKinds = string.IsNullOrEmpty(pin)
            ? DevicePairingKinds.ConfirmOnly | DevicePairingKinds.DisplayPin
            : DevicePairingKinds.ConfirmOnly | DevicePairingKinds.ProvidePin | DevicePairingKinds.ConfirmPinMatch;

        DevicePairingResult result;
        try
        {
            result = await customPairing.PairAsync(pairingKinds, DevicePairingProtectionLevel.Default);
        }
        catch (Exception ex)
        {
            await _transport.WriteEventAsync(requestId, new ControlEvent { Type = "pair.failed", Address = address, Reason = ex.Message }).ConfigureAwait(false);
            return;
        }
        finally
        {
            customPairing.PairingRequested -= OnPairingRequested;
        }

        // Only the mapped value "ok" counts as success; any other string is sent back as the
        // failure reason.
        var mapped = BluetoothErrorMapper.FromPairing(result.Status);
        if (mapped == "ok")
        {
            await _transport.WriteEventAsync(requestId, new ControlEvent { Type = "pair.completed", Address = address, Status = mapped }).ConfigureAwait(false);
        }
        else
        {
            await _transport.WriteEventAsync(requestId, new ControlEvent { Type = "pair.failed", Address = address, Reason = mapped }).ConfigureAwait(false);
        }
    }

    public async Task UnpairAsync(string requestId, string address)
    {
        var info = await ResolveDeviceInformationAsync(address).ConfigureAwait(false);
        if (info is null)
        {
            await _transport.WriteEventAsync(requestId, new ControlEvent { Type = "pair.failed", Address = address, Reason = "device-not-found" }).ConfigureAwait(false);
            return;
        }

        var result = await info.Pairing.UnpairAsync();
        var mapped = BluetoothErrorMapper.FromUnpair(result.Status);
        // On success Reason is null and Status is "ok"; on failure Status and Reason both carry
        // the mapped string.
        await _transport.WriteEventAsync(requestId, new ControlEvent
        {
            Type = mapped == "ok" ? "pair.completed" : "pair.failed",
            Address = address,
            Status = mapped,
            Reason = mapped == "ok" ? null : mapped,
        }).ConfigureAwait(false);
    }

    private static async Task<DeviceInformation?> ResolveDeviceInformationAsync(string address)
    {
        if (!TryParseBluetoothAddress(address, out var bdaddr))
        {
            return null;
        }

        try
        {
            var selector = Windows.Devices.Bluetooth.BluetoothDevice.GetDeviceSelectorFromBluetoothAddress(bdaddr);
            var devices = await DeviceInformation.FindAllAsync(selector).AsTask().ConfigureAwait(false);
            // Returns null when nothing matches, and the catch below also turns lookup errors into
            // null, so callers see both as "device-not-found".
            return devices.FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    private static void HandlePairingRequest(DevicePairingRequestedEventArgs args, string pin)
    {
        switch (args.PairingKind)
        {
            case DevicePairingKinds.ConfirmOnly:
            case DevicePairingKinds.DisplayPin:
            case DevicePairingKinds.ConfirmPinMatch:
                args.Accept();
                break;
            // An empty PIN leaves this request unaccepted.
            case DevicePairingKinds.ProvidePin:
                if (!string.IsNullOrEmpty(pin))
                {
                    args.Accept(pin);
                }
                break;
        }
    }

    private static bool TryParseBluetoothAddress(string address, out ulong bdaddr)
    {
        bdaddr = 0;
        // Every non-hex character is dropped, so any separator works: "AA:BB:CC:DD:EE:FF" becomes
        // "AABBCCDDEEFF", which parses to 0xAABBCCDDEEFF.
        var cleaned = new string(address.Where(c => Uri.IsHexDigit(c)).ToArray());
        // Exactly 12 hex digits make up a 48-bit address, which always fits in a ulong.
        if (cleaned.Length != 12)
        {
            return false;
        }

        return ulong.TryParse(cleaned, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out bdaddr);
    }
}
