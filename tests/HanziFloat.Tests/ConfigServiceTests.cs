/*
 * Checks ConfigService against files written into a temporary application-data folder. It covers
 * licence-key refusal, the seven-day trial and its clock anchor, the saved window position and
 * auto-play setting, and the fallback when a config file is broken. The constructor creates the
 * folder, points XDG_CONFIG_HOME at it and sets LanguagePack.Current before any service is built,
 * so AppPaths resolve inside that folder. Each test writes any file it needs before it constructs
 * the service, and Dispose removes the whole folder.
 */
using System.Globalization;
using HanziFloat.Services;
using Xunit;

namespace HanziFloat.Tests;

/// <summary>
/// Each test points the application-data folder (XDG_CONFIG_HOME on Linux) at a new temp folder.
/// The tests of this class run one after another, so they never share that variable.
/// </summary>
public class ConfigServiceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own GUID folder and starts
    /// with no config or licence file.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "hanzifloat-tests-" + Guid.NewGuid().ToString("N"));

    public ConfigServiceTests()
    {
        // GetFolderPath returns "" for a folder that does not exist, so it is created first.
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
        // The tests treat DE keys as this build's language and FR keys as another language.
        LanguagePack.Current = LanguagePack.For(AppBuildInfo.LangCode);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Uses invariant culture so the digits do not depend on the machine's locale. For example,
    /// Day(-10) is the date ten days before today.
    /// </summary>
    private static string Day(int offset) =>
        DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static void WriteFile(string path, string json)
    {
        // The parent folder does not exist yet in a fresh temp root, so it is created before the
        // write.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }

    [Fact]
    public void Activate_RefusesEveryKey_AndStaysInTrial()
    {
        var service = new ConfigService();

        // An empty key and a too-short key are both refused with the "looks incomplete" message.
        Assert.False(service.Activate(""));
        Assert.Contains("looks incomplete", service.LastLicenseMessage);
        Assert.False(service.Activate("DE1-ABCD"));
        Assert.Contains("looks incomplete", service.LastLicenseMessage);

        // Activate only returns false, so ValidateLicenseKey is called to see that FR1 is refused
        // as WrongLanguage.
        Assert.False(service.Activate("FR1-0123-4567-89AB-CDEF"));
        Assert.Equal(LicenseKeyStatus.WrongLanguage, service.ValidateLicenseKey("FR1-0123-4567-89AB-CDEF", out _, out _));
        // A well-formed key of this language is refused because this build has no secret.
        Assert.Equal(LicenseKeyStatus.NotConfigured, service.ValidateLicenseKey("de1-0123-4567-89ab-cdef", out var message, out _));
        // The lower-case key reached NotConfigured, so it passed the format and language checks;
        // case does not matter there.
        Assert.Contains("not configured", message);
        Assert.False(service.Activate("DE1-0123-4567-89AB-CDEF"));
        // DE2 has the full length, but its prefix is refused as Unsupported.
        Assert.False(service.Activate("DE2-0123-4567-89AB-CDEF"));
        Assert.Contains("Unsupported", service.LastLicenseMessage);

        Assert.False(service.IsActivated);
        // A second service reading the same folder is not activated either, so no refused key was
        // stored.
        Assert.False(new ConfigService().IsActivated);
    }

    [Fact]
    public void KeyInTheSharedLicenseFile_IsNotAdopted()
    {
        // A key in the shared licence file is neither activated nor copied into the service's own
        // config.
        WriteFile(AppPaths.SharedLicenseFile, """{ "licenseKey": "DE10123456789ABCDEF" }""");

        var service = new ConfigService();

        Assert.False(service.IsActivated);
        Assert.Equal(7, service.RemainingTrialDays);
        Assert.Equal(string.Empty, service.GetConfig().LicenseKey);
    }

    [Fact]
    public void NewConfig_StartsASevenDayTrial()
    {
        var service = new ConfigService();

        Assert.True(service.IsFirstLaunch);
        Assert.Equal(7, service.RemainingTrialDays);
        Assert.False(service.IsTrialExpired);
        Assert.Equal(Day(0), service.GetConfig().FirstLaunchDate);
    }

    [Fact]
    public void TrialStartedTenDaysAgo_IsExpired()
    {
        // The trial began ten days ago and the last run was yesterday, so the clock was not turned
        // back. The remaining days stop at 0 rather than going to -3.
        WriteFile(AppPaths.ConfigFile, $$"""{ "firstLaunchDate": "{{Day(-10)}}", "lastRunDate": "{{Day(-1)}}" }""");

        var service = new ConfigService();

        Assert.False(service.IsFirstLaunch);
        Assert.Equal(0, service.RemainingTrialDays);
        Assert.True(service.IsTrialExpired);
    }

    [Fact]
    public void ClockSetBeforeTheLastRun_MovesTheAnchorBack()
    {
        // The last run date lies three days after today, so the clock looks turned back by 3 days.
        // The anchor moves from Day(-1) back by those 3 days to Day(-4), which leaves 7 - 4 = 3
        // trial days.
        WriteFile(AppPaths.ConfigFile, $$"""{ "firstLaunchDate": "{{Day(-1)}}", "lastRunDate": "{{Day(3)}}" }""");

        var service = new ConfigService();

        Assert.Equal(DateTime.Today.AddDays(-4), service.TrialAnchor);
        Assert.Equal(3, service.RemainingTrialDays);
        // The later run date stays the floor for the next launch.
        Assert.Equal(Day(3), service.GetConfig().LastRunDate);
    }

    [Fact]
    public void PositionAndAutoPlay_AreReadBackByANewService()
    {
        var first = new ConfigService();
        first.SaveWindowPosition(120.5, 48);
        first.SaveAutoPlayState(false);

        var second = new ConfigService();
        second.GetWindowPosition(out var left, out var top);

        // The first service wrote a config file, so the second one is not a first launch.
        Assert.False(second.IsFirstLaunch);
        Assert.Equal((120.5, 48.0), (left, top));
        Assert.False(second.GetConfig().IsAutoPlay);
    }

    [Fact]
    public void MalformedConfig_GivesTheDefaults()
    {
        // Truncated JSON. The service falls back to the defaults: a first launch, auto-play on,
        // WindowLeft 0 and a fresh seven-day trial.
        WriteFile(AppPaths.ConfigFile, "{ \"windowLeft\": 300, ");

        var service = new ConfigService();

        Assert.True(service.IsFirstLaunch);
        Assert.True(service.GetConfig().IsAutoPlay);
        Assert.Equal(0, service.GetConfig().WindowLeft);
        Assert.Equal(7, service.RemainingTrialDays);
    }
}
