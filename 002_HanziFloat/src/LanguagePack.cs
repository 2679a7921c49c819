/*
 * Maps a language code to a bundle of branding strings, data and manifest file names, and a
 * phonetic flag, which the windows read through the static Current instance. For builds a new pack
 * on each call after lower-casing the code, and any unmatched code, "zh" included, falls through
 * to the parameterless constructor, whose property initializers hold the Chinese values. Current
 * starts as For("zh") and has a public setter, so any window that reads it before it is reassigned
 * gets the Chinese pack.
 */
namespace HanziFloat;

/// <summary>
/// Per-language branding and file mapping.
/// One <see cref="Current"/> instance, set once at startup, parameterizes every window
/// (icons, colours, word filter) so the shared source stays identical across add-ins.
/// </summary>
public class LanguagePack
{
    /// <summary>
    /// LicensePrefix is derived from this value, and any code other than the five listed maps to
    /// "HZ".
    /// </summary>
    public string Code { get; init; } = "zh";                  // zh | fr | es | it | de | en
    public string AppName { get; init; } = "ChineseBuddy";
    public string NativeLanguage { get; init; } = "Chinese";   // for marketing copy
    public string EnglishTagline { get; init; } = "Chinese Dialogue Reader";
    public string VocabFile { get; init; } = "chinese-dialogs.json";
    public string ManifestFile { get; init; } = "manifest_zh.json";
    public string HotKeyLetter { get; init; } = "W";
    public string PhoneticLabel { get; init; } = "Speaker";
    /// <summary>
    /// No initializer sets this, and no branch of For sets it to true, so every pack from For
    /// leaves it false and callers such as ActivationWindow show their non-phonetic text.
    /// </summary>
    public bool HasPhonetic { get; init; }                     // false → hide phonetic UI
    public string SupportEmail { get; init; } = "support@buddy-apps.example";
    public string PriceText { get; init; } = "$29.99 USD";
    public string PurchaseUrl { get; init; } = "https://www.buddy-apps.example/buy.html";

    /// <summary>Licence-key body prefix: FR, ES, IT, DE, EN, or HZ for Chinese.</summary>
    public string LicensePrefix => this.Code switch { "fr" => "FR", "es" => "ES", "it" => "IT", "de" => "DE", "en" => "EN", _ => "HZ" };

    /// <summary>
    /// The code is lower-cased first, so "DE" and "de" both reach the German branch (AppName
    /// "GermanBuddy", LicensePrefix "DE"). A null code throws here rather than falling back to the
    /// default.
    /// </summary>
    public static LanguagePack For(string code) => code.ToLowerInvariant() switch
    {
        "fr" => new LanguagePack
        {
            Code = "fr", AppName = "FrenchBuddy", NativeLanguage = "French", EnglishTagline = "French Dialogue Reader",
            VocabFile = "french-dialogs.json", ManifestFile = "manifest_fr.json", HotKeyLetter = "F", PhoneticLabel = "Speaker", HasPhonetic = false,
            SupportEmail = "support@buddy-apps.example",
        },
        "es" => new LanguagePack
        {
            Code = "es", AppName = "SpanishBuddy", NativeLanguage = "Spanish", EnglishTagline = "Spanish Dialogue Reader",
            VocabFile = "spanish-dialogs.json", ManifestFile = "manifest_es.json", HotKeyLetter = "S", PhoneticLabel = "Speaker", HasPhonetic = false,
            SupportEmail = "support@buddy-apps.example",
        },
        "it" => new LanguagePack
        {
            Code = "it", AppName = "ItalianBuddy", NativeLanguage = "Italian", EnglishTagline = "Italian Dialogue Reader",
            VocabFile = "italian-dialogs.json", ManifestFile = "manifest_it.json", HotKeyLetter = "I", PhoneticLabel = "Speaker", HasPhonetic = false,
            SupportEmail = "support@buddy-apps.example",
        },
        "de" => new LanguagePack
        {
            Code = "de", AppName = "GermanBuddy", NativeLanguage = "German", EnglishTagline = "German Dialogue Reader",
            VocabFile = "german-dialogs.json", ManifestFile = "manifest_de.json", HotKeyLetter = "D", PhoneticLabel = "Speaker", HasPhonetic = false,
            SupportEmail = "support@buddy-apps.example",
        },
        "en" => new LanguagePack
        {
            Code = "en", AppName = "EnglishBuddy", NativeLanguage = "English", EnglishTagline = "English Dialogue Reader",
            VocabFile = "english-dialogs.json", ManifestFile = "manifest_en.json", HotKeyLetter = "E", PhoneticLabel = "Speaker", HasPhonetic = false,
            SupportEmail = "support@buddy-apps.example",
        },
        _ => new LanguagePack(), // zh defaults above
    };

    /// <summary>Set once at startup. Defaults to Chinese.</summary>
    public static LanguagePack Current { get; set; } = For("zh");
}
