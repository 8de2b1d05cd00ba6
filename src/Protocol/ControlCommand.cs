/*
 * Describes an inbound command as it is read from one stdin line. Id is passed back on replies and
 * errors, Op picks the handler in Program, and Args holds the optional parameters for every op.
 */
using System.Text.Json.Serialization;

namespace Briberix.BtLinkHelper.Protocol;

public sealed class ControlCommand
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("op")]
    public string Op { get; init; } = "";

    [JsonPropertyName("args")]
    public CommandArgs? Args { get; init; }
}

/// <summary>
/// Every field is nullable because each op reads only its own subset. Which fields an op requires
/// is enforced by the dispatcher's when guards, not here.
/// </summary>
public sealed class CommandArgs
{
    [JsonPropertyName("totalTimeoutMs")]
    public int? TotalTimeoutMs { get; init; }

    [JsonPropertyName("sliceMs")]
    public int? SliceMs { get; init; }

    [JsonPropertyName("scanExpiryMs")]
    public int? ScanExpiryMs { get; init; }

    [JsonPropertyName("address")]
    public string? Address { get; init; }

    [JsonPropertyName("pin")]
    public string? Pin { get; init; }

    [JsonPropertyName("serviceUuid")]
    public string? ServiceUuid { get; init; }

    [JsonPropertyName("sessionId")]
    public string? SessionId { get; init; }

    [JsonPropertyName("dataB64")]
    public string? DataB64 { get; init; }
}
