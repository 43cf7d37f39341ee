using System.Text.Json.Serialization;

namespace RensaRia.Connector.Common;

/// <summary>
/// Base of every v2 message. Both members are get-only: they are written on every frame, and a
/// frame that carries them still reads under DurableProtocol.Json.
/// </summary>
public abstract record DurableMessageDto
{
    [JsonPropertyName("v")]
    public int V => 2;

    public abstract DurableMessageType Type { get; }
}
