/*
 * Holds the user's settings as one flat object read and written with System.Text.Json. Each
 * property maps to the camelCase key in its attribute, so renaming a C# property keeps saved files
 * readable, but changing an attribute string does not. When a key is missing from the JSON, the
 * initializer value stays, so partial or older files pick up the defaults below.
 */
using System.Text.Json.Serialization;

namespace HanziFloat.Models
{
    public class Config
    {
        [JsonPropertyName("currentIndex")]
        public int CurrentIndex { get; set; }

        [JsonPropertyName("isAutoPlay")]
        public bool IsAutoPlay { get; set; } = true;

        [JsonPropertyName("autoPlayInterval")]
        public int AutoPlayInterval { get; set; } = 5;

        [JsonPropertyName("isTopmost")]
        public bool IsTopmost { get; set; } = true;

        [JsonPropertyName("showPinyin")]
        public bool ShowPinyin { get; set; } = true;

        [JsonPropertyName("showSpeaker")]
        public bool ShowSpeaker { get; set; } = true;

        [JsonPropertyName("autoSpeak")]
        public bool AutoSpeak { get; set; } = true;

        /// <summary>
        /// "All" is the value that WordService.GetAllCategories lists first and that
        /// FilterByCategory treats as no filter.
        /// </summary>
        [JsonPropertyName("selectedCategory")]
        public string SelectedCategory { get; set; } = "All";

        [JsonPropertyName("windowLeft")]
        public double WindowLeft { get; set; }

        [JsonPropertyName("windowTop")]
        public double WindowTop { get; set; }

        [JsonPropertyName("speakTimes")]
        public int SpeakTimes { get; set; } = 1;

        [JsonPropertyName("switchInterval")]
        public int SwitchInterval { get; set; } = 2;

        [JsonPropertyName("volume")]
        public int Volume { get; set; } = 100;

        [JsonPropertyName("windowOpacity")]
        public int WindowOpacity { get; set; } = 100;

        [JsonPropertyName("isMiniMode")]
        public bool IsMiniMode { get; set; }

        [JsonPropertyName("isShuffle")]
        public bool IsShuffle { get; set; }

        [JsonPropertyName("isActivated")]
        public bool IsActivated { get; set; }

        /// <summary>
        /// Dates and the license key are kept as plain strings, and each is empty until a value is
        /// written.
        /// </summary>
        [JsonPropertyName("firstLaunchDate")]
        public string FirstLaunchDate { get; set; } = string.Empty;

        [JsonPropertyName("lastRunDate")]
        public string LastRunDate { get; set; } = string.Empty;

        [JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("licenseActivatedAt")]
        public string LicenseActivatedAt { get; set; } = string.Empty;
    }
}
