/*
 * Describes the JSON shape of one Bluetooth device entry. Source defaults to the live literal, and
 * a null Rssi is left out when the entry is written through StdioTransport, whose options skip
 * nulls.
 */
using System.Text.Json.Serialization;

namespace Briberix.BtLinkHelper.Bluetooth;

public sealed class BluetoothDeviceDto
{
    [JsonPropertyName("address")]
    public string Address { get; init; } = "";

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; init; } = "";

    [JsonPropertyName("connected")]
    public bool Connected { get; init; }

    [JsonPropertyName("authenticated")]
    public bool Authenticated { get; init; }

    [JsonPropertyName("rssi")]
    public int? Rssi { get; init; }

    [JsonPropertyName("source")]
    public string Source { get; init; } = BluetoothDeviceSourceLiteral.Live;
}
