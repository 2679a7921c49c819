using System.Text.Json.Serialization;

namespace HanziFloat.Models
{
    /// <summary>
    /// One recording in a voice manifest. Path is relative to Data; entries without one are
    /// left out when the manifest is loaded.
    /// </summary>
    public class VoiceEntry
    {
        [JsonPropertyName("source")]
        public string? Source { get; set; }

        [JsonPropertyName("sourceId")]
        public string? SourceId { get; set; }

        [JsonPropertyName("text")]
        public string? Text { get; set; }

        [JsonPropertyName("file")]
        public string? File { get; set; }

        [JsonPropertyName("path")]
        public string? Path { get; set; }
    }
}
