/*
 * One event type serves all event kinds, told apart by Type. Fields an event does not use stay
 * null and are omitted on output by the transport's null-skipping serializer options.
 */
using System.Text.Json.Serialization;

namespace Briberix.BtLinkHelper.Protocol;

using Briberix.BtLinkHelper.Bluetooth;

public sealed class ControlEvent
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "";

    [JsonPropertyName("device")]
    public BluetoothDeviceDto? Device { get; init; }

    [JsonPropertyName("devices")]
    public IReadOnlyList<BluetoothDeviceDto>? Devices { get; init; }

    [JsonPropertyName("sessionId")]
    public string? SessionId { get; init; }

    [JsonPropertyName("address")]
    public string? Address { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    [JsonPropertyName("matched")]
    public int? Matched { get; init; }
}
