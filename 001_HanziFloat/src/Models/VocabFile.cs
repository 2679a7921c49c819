using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HanziFloat.Models
{
    /// <summary>
    /// The vocab file: a language tag and its words, grouped by category.
    /// </summary>
    public class VocabFile
    {
        [JsonPropertyName("language")]
        public string Language { get; set; } = string.Empty;

        [JsonPropertyName("categories")]
        public List<VocabCategory> Categories { get; set; } = new();
    }

    public class VocabCategory
    {
        [JsonPropertyName("category")]
        public string Category { get; set; } = string.Empty;

        [JsonPropertyName("words")]
        public List<VocabEntry> Words { get; set; } = new();
    }
}
