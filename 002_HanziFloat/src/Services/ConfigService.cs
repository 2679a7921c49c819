using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using HanziFloat.Models;

namespace HanziFloat.Services;

/// <summary>
/// Owns the per-installer settings file, the trial dates (in config and in a registry copy) and the
/// license key shared with sibling installers. Every write failure is swallowed, so callers never
/// see I/O errors.
/// </summary>
public class ConfigService
{
    private readonly string _configFilePath;
    private Config _config = new();

    public bool IsFirstLaunch { get; private set; }

    /// <summary>True when the effective license key currently passes verification
    /// (no network, ever -- see LicenseKey.Validate).</summary>
    public bool IsActivated =>
        ValidateLicenseKey(EffectiveLicenseKey, out _, out _) == LicenseKeyStatus.Valid;

    // A license entered in one installer carries over to the next through the
    // shared license file (AppPaths.SharedLicenseFile).

    /// <summary>
    /// The license key to apply: this installer's own key, or -- if that is
    /// missing/invalid/expired -- one shared with another installer (see
    /// <see cref="AppPaths.SharedLicenseFile"/>). When both exist and are valid, this
    /// installer wins.
    /// </summary>
    private string EffectiveLicenseKey
    {
        get
        {
            // The own key is checked first, so a valid key of this installer always wins over a
            // valid shared one.
            if (ValidateLicenseKey(_config.LicenseKey, out _, out _) == LicenseKeyStatus.Valid)
                return _config.LicenseKey;

            var shared = ReadSharedLicenseKey();
            if (!string.IsNullOrEmpty(shared) &&
                ValidateLicenseKey(shared, out _, out _) == LicenseKeyStatus.Valid)
                return shared;

            // When neither key is valid, this falls back to the own key so that validation
            // messages describe it rather than the shared one.
            return _config.LicenseKey;
        }
    }

    /// <summary>
    /// A missing file, a read error or malformed JSON all yield null, so a broken shared file
    /// counts as no key. Whitespace-only keys are also returned as null.
    /// </summary>
    private static string? ReadSharedLicenseKey()
    {
        try
        {
            var file = AppPaths.SharedLicenseFile;
            if (!File.Exists(file)) return null;
            var shared = JsonSerializer.Deserialize<SharedLicense>(File.ReadAllText(file));
            return string.IsNullOrWhiteSpace(shared?.LicenseKey) ? null : shared.LicenseKey;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Best effort: if the write fails, activation in this installer still holds and only the
    /// sharing is lost. Callers pass the normalized key so the ordinal comparison in
    /// SyncSharedLicense matches it.
    /// </summary>
    private static void WriteSharedLicenseKey(string normalizedKey)
    {
        try
        {
            var file = AppPaths.SharedLicenseFile;
            var dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var shared = new SharedLicense
            {
                LicenseKey = normalizedKey,
                ActivatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture)
            };
            File.WriteAllText(file, JsonSerializer.Serialize(shared,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Keeps the per-installer config and the shared license file from drifting
    /// apart: a valid own key is copied to the shared file, and when this
    /// installer has no usable license but the shared file does, it adopts it.
    /// </summary>
    private void SyncSharedLicense()
    {
        if (ValidateLicenseKey(_config.LicenseKey, out _, out _) == LicenseKeyStatus.Valid)
        {
            // Don't overwrite an already-correct shared file (would rewrite it on
            // every launch otherwise) -- only sync when missing or out of date.
            if (!string.Equals(ReadSharedLicenseKey(), _config.LicenseKey, StringComparison.Ordinal))
                WriteSharedLicenseKey(_config.LicenseKey);
            return;
        }

        // With the own key missing or invalid, the shared key is adopted only if it validates for
        // this language and date. An invalid shared key changes nothing.
        var shared = ReadSharedLicenseKey();
        if (string.IsNullOrEmpty(shared) ||
            ValidateLicenseKey(shared, out _, out _) != LicenseKeyStatus.Valid)
            return;

        _config.LicenseKey = shared;
        _config.IsActivated = true;
        _config.LicenseActivatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);
        SaveConfig();
    }

    /// <summary>
    /// Order matters. The config must be loaded before the trial dates are read from it, and
    /// license sync runs last so that its SaveConfig writes the already-corrected trial dates.
    /// </summary>
    public ConfigService()
    {
        _configFilePath = AppPaths.ConfigFile;
        LoadOrCreateConfig();
        EnsureTrialState();
        SyncSharedLicense();
    }

    public void SaveWindowPosition(double left, double top)
    {
        _config.WindowLeft = left;
        _config.WindowTop = top;
        SaveConfig();
    }

    public void GetWindowPosition(out double left, out double top)
    {
        left = _config.WindowLeft;
        top = _config.WindowTop;
    }

    public void SaveAutoPlayState(bool isAutoPlay)
    {
        _config.IsAutoPlay = isAutoPlay;
        SaveConfig();
    }

    /// <summary>The shared settings object, so other services can read/update
    /// fields alongside the license.</summary>
    public Config GetConfig() => _config;

    /// <summary>Persists <see cref="Config"/> as it currently stands.</summary>
    public void SaveConfigPublic() => SaveConfig();

    // ---- Trial + license key -------------------------------------------

    public int RemainingTrialDays
    {
        get
        {
            if (IsActivated) return -1;   // unlimited
            // Example: an anchor three days ago gives 7 - 3 = 4 days left, and one ten days ago
            // gives -3, which is clamped to 0. The -1 returned when activated is not a count.
            var elapsed = (DateTime.Today - TrialAnchor).Days;
            return Math.Max(0, 7 - elapsed);
        }
    }

    /// <summary>True once the free trial has run out AND no valid key is entered.</summary>
    public bool IsTrialExpired => !IsActivated && RemainingTrialDays <= 0;

    // ---- Trial clock integrity + key description ------------------------

    // The trial must not be resettable just by deleting %APPDATA% or rewinding
    // the system clock. We keep the *earliest* known install date, mirrored in
    // the registry (survives %APPDATA% wipes) and in config.json.
    private static readonly string TrialAnchorRegistryPath = @"Software\" + AppPaths.StorageName;

    public DateTime TrialAnchor
    {
        get
        {
            var fromConfig = TryParseDate(_config.FirstLaunchDate);
            var fromRegistry = ReadRegistryDate();
            // The earlier of the two copies wins, so wiping either store can only keep or shorten
            // the trial. EnsureTrialState has normally written both copies before this runs.
            if (fromConfig == null && fromRegistry == null) return DateTime.Today;
            if (fromConfig == null) return fromRegistry!.Value;
            if (fromRegistry == null) return fromConfig.Value;
            return fromConfig.Value <= fromRegistry.Value ? fromConfig.Value : fromRegistry.Value;
        }
    }

    public string LicenseDescription =>
        ValidateLicenseKey(EffectiveLicenseKey, out var message, out _) == LicenseKeyStatus.Valid
            ? message
            : string.Empty;

    /// <summary>The last status/description from validating a key (even one that failed).</summary>
    public string LastLicenseMessage { get; private set; } = string.Empty;

    /// <summary>
    /// Validates a typed key. <see cref="LicenseKeyStatus.Valid"/> means it would
    /// be accepted. Always updates <see cref="LastLicenseMessage"/>.
    /// </summary>
    public LicenseKeyStatus ValidateLicenseKey(string? key, out string message, out LicenseKeyInfo info)
    {
        // IsActivated, LicenseDescription and EffectiveLicenseKey all go through here, so merely
        // reading them replaces LastLicenseMessage.
        var status = LicenseKey.Validate(key, LanguagePack.Current.LicensePrefix, AppBuildInfo.LangCode, AppBuildInfo.AppLine,
            DateTime.Today, out info, out message);
        LastLicenseMessage = message;
        return status;
    }

    /// <summary>
    /// Validates and stores a license key. Returns true (and persists) when it
    /// would be accepted. Never touches the network -- expiry is computed from
    /// the verified payload.
    /// </summary>
    public bool Activate(string key)
    {
        if (ValidateLicenseKey(key, out var message, out _) != LicenseKeyStatus.Valid)
            return false;

        // Stored normalized so that the config and the shared file hold one form of the key,
        // however it was typed.
        _config.LicenseKey = LicenseKey.Normalize(key);
        _config.IsActivated = true;
        _config.LicenseActivatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);
        SaveConfig();

        // Share the license with the other installers.
        WriteSharedLicenseKey(_config.LicenseKey);
        LastLicenseMessage = message;
        return true;
    }

    /// <summary>
    /// Keeps the trial usable even if the user deletes %APPDATA%, which would
    /// otherwise reset FirstLaunchDate to today and hand back a fresh trial.
    /// The true install date is mirrored in the Windows registry (separate
    /// storage that survives a %APPDATA% wipe); on startup we take whichever
    /// copy is older so deleting the config cannot roll the clock back.
    /// </summary>
    private void EnsureTrialState()
    {
        var today = DateTime.Today;

        var inConfig = TryParseDate(_config.FirstLaunchDate);
        var inRegistry = ReadRegistryDate();

        DateTime anchor;
        if (inConfig == null && inRegistry == null)
            anchor = today;
        else if (inConfig == null)
            anchor = inRegistry!.Value;
        else if (inRegistry == null)
            anchor = inConfig.Value;
        else
            anchor = inConfig.Value <= inRegistry.Value ? inConfig.Value : inRegistry.Value;

        // Clock-skew floor: when the system clock has been set back before the
        // last run we saw, move the anchor back by the same amount so rewinding
        // the clock cannot manufacture fresh trial days.
        var seenLast = TryParseDate(_config.LastRunDate);
        // Example: last run on the 10th with the clock now on the 5th moves the anchor back 5
        // days, so those 5 days are not regained.
        if (seenLast != null && today < seenLast.Value)
            anchor = anchor.AddDays(-(seenLast.Value - today).Days);

        bool changed = false;
        var anchorText = anchor.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        if (_config.FirstLaunchDate != anchorText)
        {
            _config.FirstLaunchDate = anchorText;
            changed = true;
        }
        // LastRunDate only moves forward, so a run with a rewound clock keeps the later date as
        // the floor.
        if (seenLast == null || today > seenLast.Value)
        {
            _config.LastRunDate = today.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);
            changed = true;
        }

        // Written on every launch, so a deleted registry value is restored from the config copy.
        WriteRegistryDate(anchor);
        if (changed)
            SaveConfig();
    }

    // ---- tiny date + registry helpers ---------------------------------

    private static DateTime? TryParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only the exact invariant yyyy-MM-dd form is accepted. Anything else reads as no date
        // instead of throwing.
        return DateTime.TryParseExact(text, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)
            ? d
            : null;
    }

    private static DateTime? ReadRegistryDate()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(TrialAnchorRegistryPath);
            return TryParseDate(key?.GetValue("firstLaunch") as string);
        }
        catch { return null; }
    }

    private static void WriteRegistryDate(DateTime first)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(TrialAnchorRegistryPath);
            key?.SetValue("firstLaunch", first.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { /* registry unavailable: config copy still applies */ }
    }

    /// <summary>
    /// An unreadable, malformed or JSON-null file is treated like a missing one: defaults replace
    /// it and IsFirstLaunch becomes true.
    /// </summary>
    private void LoadOrCreateConfig()
    {
        if (File.Exists(_configFilePath))
        {
            try
            {
                var jsonString = File.ReadAllText(_configFilePath);
                var config = JsonSerializer.Deserialize<Config>(jsonString);
                if (config != null)
                {
                    _config = config;
                    return;
                }
            }
            catch (Exception)
            {
            }
        }

        CreateDefaultConfig();
        IsFirstLaunch = true;
    }

    private void CreateDefaultConfig()
    {
        // Trial dates are left unset here, and EnsureTrialState fills them in right after.
        _config = new Config
        {
            CurrentIndex = 0,
            WindowLeft = 0,
            WindowTop = 0,
            IsAutoPlay = true,
            AutoPlayInterval = 5
        };
        SaveConfig();
    }

    /// <summary>
    /// Serializes the whole Config each time and creates the directory on the first save. Failures
    /// are silent, so settings may not persist.
    /// </summary>
    private void SaveConfig()
    {
        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            var jsonString = JsonSerializer.Serialize(_config, options);

            var directory = Path.GetDirectoryName(_configFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(_configFilePath, jsonString);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Shared license record, mirrored across installers (see
    /// <see cref="AppPaths.SharedLicenseFile"/>).
    /// </summary>
    private sealed class SharedLicense
    {
        [JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("activatedAt")]
        public string ActivatedAt { get; set; } = string.Empty;
    }
}
