// Stands in for the Deepgram .NET SDK: the live transcription options and the messages that CalteZo reads.
using System.Text.Json.Serialization;

namespace Deepgram.Models.Listen.v2.WebSocket;

public class LiveSchema
{
    public string? Model { get; set; }
    public string? Language { get; set; }
    public bool? SmartFormat { get; set; }
    public bool? FillerWords { get; set; }
    public bool? Punctuate { get; set; }
    public bool? InterimResults { get; set; }
    public bool? Diarize { get; set; }
    public bool? MultiChannel { get; set; }
    public int? Channels { get; set; }
    public string? Encoding { get; set; }
    public int? SampleRate { get; set; }
}

public class OpenResponse
{
    public string? Type { get; set; }
}

/// <summary>
/// This keeps only type, is_final and transcripts; the SDK's class also carries speech_final,
/// start, duration and metadata.
/// </summary>
public class ResultResponse
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("is_final")]
    public bool? IsFinal { get; set; }

    [JsonPropertyName("channel")]
    public Channel Channel { get; set; } = new();
}

public class Channel
{
    [JsonPropertyName("alternatives")]
    public List<Alternative> Alternatives { get; set; } = [];
}

public class Alternative
{
    [JsonPropertyName("transcript")]
    public string? Transcript { get; set; }
}
