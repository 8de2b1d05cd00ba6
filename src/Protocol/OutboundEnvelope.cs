/*
 * Wraps every outbound line. StdioTransport sets Kind to "event", "data" or "error" and fills only
 * the matching payload, so the others are null and left out of the JSON.
 */
using System.Text.Json.Serialization;

namespace Briberix.BtLinkHelper.Protocol;

/// <summary>
/// Single envelope shared by every outbound frame, distinguished by
/// <c>kind</c>.
/// </summary>
public sealed class OutboundEnvelope
{
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "event";

    /// <summary>
    /// Null for data frames and for events not tied to a request, such as errors raised by the
    /// stdin loop.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("event")]
    public ControlEvent? Event { get; init; }

    [JsonPropertyName("binary")]
    public BinaryFrame? Binary { get; init; }

    [JsonPropertyName("error")]
    public ErrorInfo? Error { get; init; }
}

/// <summary>
/// Code is a short machine-readable string such as "bad-json" or "unknown-op"; Message carries
/// exception text or the rejected op name.
/// </summary>
public sealed class ErrorInfo
{
    [JsonPropertyName("code")]
    public string Code { get; init; } = "unknown";

    [JsonPropertyName("message")]
    public string Message { get; init; } = "";
}
