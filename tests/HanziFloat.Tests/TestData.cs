namespace HanziFloat.Tests;

/// <summary>Writes a test's own file into Data/ beside the test assembly, where the services look.</summary>
internal static class TestData
{
    public static string Write(string fileName, string json)
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "Data");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, fileName), json);
        return fileName;
    }

    public static bool Exists(string? relativePath) =>
        relativePath != null && File.Exists(Path.Combine(AppContext.BaseDirectory, "Data", relativePath));
}
