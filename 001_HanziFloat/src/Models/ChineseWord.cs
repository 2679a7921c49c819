namespace HanziFloat.Models
{
    /// <summary>
    /// One loaded word as the window shows it. Chinese holds the word itself and Pinyin its
    /// pronunciation, whatever the edition's language.
    /// </summary>
    public class ChineseWord
    {
        public int Id { get; set; }

        public string Chinese { get; set; } = string.Empty;

        public string Pinyin { get; set; } = string.Empty;

        public string English { get; set; } = string.Empty;

        public string? PartOfSpeech { get; set; }

        public string Category { get; set; } = string.Empty;

        /// <summary>
        /// Path of the recording relative to Data, or null when the word has none.
        /// </summary>
        public string? AudioPath { get; set; }
    }
}
