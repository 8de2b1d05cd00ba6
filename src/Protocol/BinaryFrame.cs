using System.Text.Json.Serialization;

namespace Briberix.BtLinkHelper.Protocol;

public sealed class BinaryFrame
{
    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = "";

    /// <summary>
    /// Base64-encoded bytes. Stdio JSON cannot carry raw binary directly, so
    /// every RFCOMM data frame is base64 encoded on the wire.
    /// </summary>
    [JsonPropertyName("dataB64")]
    public string DataB64 { get; init; } = "";
}
