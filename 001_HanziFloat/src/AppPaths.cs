using System;
using System.IO;

namespace HanziFloat;

/// <summary>
/// Where an edition keeps its files. Each edition has its own settings folder, while the
/// editions of one language share a single licence file.
/// </summary>
public static class AppPaths
{
    /// <summary>The edition's folder name, e.g. "GermanBuddy.vocab" or "GermanBuddy.dialogs".</summary>
    public static string StorageName => LanguagePack.Current.AppName + AppBuildInfo.StorageSuffix;

    private static string AppDataDir => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    public static string ConfigFile => Path.Combine(AppDataDir, StorageName, "config.json");

    /// <summary>
    /// The licence record that every edition of the language reads and writes, so a key entered
    /// in one edition carries over to the others.
    /// </summary>
    public static string SharedLicenseFile => Path.Combine(AppDataDir, LanguagePack.Current.AppName, "license.json");

    /// <summary>A temp folder for the help page, created when it is asked for.</summary>
    public static string HelpTempDir
    {
        get
        {
            var dir = Path.Combine(Path.GetTempPath(), StorageName, "Help");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
