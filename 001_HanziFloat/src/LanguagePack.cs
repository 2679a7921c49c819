/*
 * Holds the settings that differ between the app's language editions and picks the active set.
 * Each edition is one LanguagePack whose values are init-only, so they cannot change after
 * construction. For builds a fresh pack from a language code. Current holds the pack the rest of
 * the app reads, starting as the Chinese one. The windows copy its values into their controls when
 * they are constructed, so Current must be assigned before any of them is opened.
 */
namespace HanziFloat;

/// <summary>
/// Everything that differs between the language editions of the app —
/// app name, vocab and manifest file names, hotkey letter, license prefix
/// and phonetic column label.
/// </summary>
public class LanguagePack
{
    /// <summary>
    /// LicensePrefix is derived from this value, so any code outside the five non-Chinese ones gets
    /// the "HZ" prefix.
    /// </summary>
    public string Code { get; init; } = "zh";                     // "zh" | "fr" | "es" | "it" | "de" | "en"
    public string AppName { get; init; } = "ChineseBuddy";
    public string NativeLanguage { get; init; } = "Chinese";
    public string EnglishTagline { get; init; } = "Chinese Word Learner";
    public string VocabFile { get; init; } = "chinese-vocab.json";
    public string ManifestFile { get; init; } = "manifest_zh.json";
    public string HotKeyLetter { get; init; } = "W";
    public string PhoneticLabel { get; init; } = "Pinyin";          // "Pinyin" for Chinese, "Pronunciation" for the others
    /// <summary>
    /// For sets this to true for every code, so a false value only comes from building a pack
    /// directly with an initializer.
    /// </summary>
    public bool HasPhonetic { get; init; } = true;
    public string SupportEmail { get; init; } = "support@brightleaf.example";
    /// <summary>
    /// For never sets PriceText or PurchaseUrl, so every pack it returns carries these two
    /// defaults.
    /// </summary>
    public string PriceText { get; init; } = "$29.99 USD";
    public string PurchaseUrl { get; init; } = "https://www.brightleaf.example/buy.html";

    /// <summary>Two-letter prefix every license key in this pack carries —
    /// <c>HZ</c> for the Chinese edition, <c>FR</c>, <c>ES</c>, <c>IT</c>,
    /// <c>DE</c> and <c>EN</c> for the French, Spanish, Italian, German and
    /// English ones.</summary>
    public string LicensePrefix => Code switch
    {
        "fr" => "FR",
        "es" => "ES",
        "it" => "IT",
        "de" => "DE",
        "en" => "EN",
        _ => "HZ",
    };

    /// <summary>
    /// Set once when the type is first used; assigning a new pack later does not update windows
    /// that are already open, because they read it only in their constructors.
    /// </summary>
    public static LanguagePack Current { get; set; } = For("zh");

    /// <summary>
    /// Returns a new instance on each call, so two calls with the same code give equal but distinct
    /// objects. The code is lower-cased first: "FR" and "fr" both give the French pack. A null code
    /// throws before the switch is reached.
    /// </summary>
    public static LanguagePack For(string code)
    {
        // The discard arm covers "zh" and any unrecognised code. For example "pt" yields the
        // Chinese pack with Code "zh" and license prefix "HZ", not an error.
        return code.ToLowerInvariant() switch
        {
            "fr" => new LanguagePack
            {
                Code = "fr",
                AppName = "FrenchBuddy",
                NativeLanguage = "French",
                EnglishTagline = "French Word Learner",
                VocabFile = "french-vocab.json",
                ManifestFile = "manifest_fr.json",
                HotKeyLetter = "F",
                PhoneticLabel = "Pronunciation",
                HasPhonetic = true,
                SupportEmail = "support@brightleaf.example",
            },
            "es" => new LanguagePack
            {
                Code = "es",
                AppName = "SpanishBuddy",
                NativeLanguage = "Spanish",
                EnglishTagline = "Spanish Word Learner",
                VocabFile = "spanish-vocab.json",
                ManifestFile = "manifest_es.json",
                HotKeyLetter = "S",
                PhoneticLabel = "Pronunciation",
                HasPhonetic = true,
                SupportEmail = "support@brightleaf.example",
            },
            "it" => new LanguagePack
            {
                Code = "it",
                AppName = "ItalianBuddy",
                NativeLanguage = "Italian",
                EnglishTagline = "Italian Word Learner",
                VocabFile = "italian-vocab.json",
                ManifestFile = "manifest_it.json",
                HotKeyLetter = "I",
                PhoneticLabel = "Pronunciation",
                HasPhonetic = true,
                SupportEmail = "support@brightleaf.example",
            },
            "de" => new LanguagePack
            {
                Code = "de",
                AppName = "GermanBuddy",
                NativeLanguage = "German",
                EnglishTagline = "German Word Learner",
                VocabFile = "german-vocab.json",
                ManifestFile = "manifest_de.json",
                HotKeyLetter = "D",
                PhoneticLabel = "Pronunciation",
                HasPhonetic = true,
                SupportEmail = "support@brightleaf.example",
            },
            "en" => new LanguagePack
            {
                Code = "en",
                AppName = "EnglishBuddy",
                NativeLanguage = "English",
                EnglishTagline = "English Word Learner",
                VocabFile = "english-vocab.json",
                ManifestFile = "manifest_en.json",
                HotKeyLetter = "E",
                PhoneticLabel = "Pronunciation",
                HasPhonetic = true,
                SupportEmail = "support@brightleaf.example",
            },
            _ => new LanguagePack
            {
                Code = "zh",
                AppName = "ChineseBuddy",
                NativeLanguage = "Chinese",
                EnglishTagline = "Chinese Word Learner",
                VocabFile = "chinese-vocab.json",
                ManifestFile = "manifest_zh.json",
                HotKeyLetter = "W",
                PhoneticLabel = "Pinyin",
                HasPhonetic = true,
                SupportEmail = "support@brightleaf.example",
            },
        };
    }
}
