/*
 * One word record as read from the vocabulary JSON. WordService turns it into a display word,
 * taking Phonetic before Ipa and English before ChineseMeaning, which is read from the "chinese"
 * key.
 */
using System.Text.Json.Serialization;

namespace HanziFloat.Models
{
    public class VocabEntry
    {
        [JsonPropertyName("word")]
        public string Word { get; set; } = string.Empty;

        [JsonPropertyName("pos")]
        public string? Pos { get; set; }

        [JsonPropertyName("phonetic")]
        public string? Phonetic { get; set; }

        [JsonPropertyName("ipa")]
        public string? Ipa { get; set; }

        [JsonPropertyName("english")]
        public string English { get; set; } = string.Empty;

        [JsonPropertyName("chinese")]
        public string? ChineseMeaning { get; set; }
    }
}
