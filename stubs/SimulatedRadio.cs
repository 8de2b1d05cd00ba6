// Stand-in for the Windows Runtime Bluetooth API with a simulated radio: the radio's remote
// devices, read once from the JSON file named by BTLINK_DEVICES. Pairing state lasts as long as
// the process.
using System.Globalization;
using System.Text.Json;

namespace Windows.Devices.Bluetooth;

internal sealed class SimulatedDevice
{
    public string Address { get; init; } = "";
    public string Name { get; init; } = "";
    public bool Paired { get; set; }
    /// <summary>Signal strength in dBm; null when the device is out of range.</summary>
    public int? Rssi { get; init; }
    /// <summary>Null for confirm-only pairing.</summary>
    public string? Pin { get; init; }
    /// <summary>RFCOMM service UUID to the TCP port on this machine's loopback that plays it.</summary>
    public Dictionary<Guid, int> Services { get; init; } = new();
    public int OpenLinks;

    public ulong Bdaddr => ulong.Parse(Address.Replace(":", ""), NumberStyles.HexNumber);
    public bool InRange => Rssi is not null;
}

internal static class SimulatedRadio
{
    private static readonly Lazy<List<SimulatedDevice>> Loaded = new(() =>
        Environment.GetEnvironmentVariable("BTLINK_DEVICES") is { Length: > 0 } path
            ? JsonSerializer.Deserialize<List<SimulatedDevice>>(
                File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new()
            : new());

    public static IReadOnlyList<SimulatedDevice> Devices => Loaded.Value;

    /// <summary>
    /// Selectors are "paired:True|False" (every device of that pairing state) and "address:HEX12"
    /// (the device of that address when it is paired or in range).
    /// </summary>
    public static IEnumerable<SimulatedDevice> Select(string selector)
    {
        var value = selector[(selector.IndexOf(':') + 1)..];
        return selector.StartsWith("paired:")
            ? Devices.Where(d => d.Paired == bool.Parse(value))
            : Devices.Where(d => d.Bdaddr == ulong.Parse(value, NumberStyles.HexNumber) && (d.Paired || d.InRange));
    }

    public static Dictionary<string, object> Properties(SimulatedDevice d, bool withSignal)
    {
        var properties = new Dictionary<string, object>
        {
            ["System.Devices.Aep.DeviceAddress"] = d.Address,
            ["System.Devices.Aep.IsPaired"] = d.Paired,
            ["System.Devices.Aep.IsConnected"] = d.OpenLinks > 0,
        };
        if (withSignal && d.Rssi is int rssi)
            properties["System.Devices.Aep.SignalStrength"] = rssi;
        return properties;
    }
}
