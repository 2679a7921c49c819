namespace HanziFloat.Models;

/// <summary>
/// One dialogue line or key phrase as the window shows it, with the scene and category it
/// came from.
/// </summary>
public class DialogueLine
{
    public int Id { get; set; }

    public string Target { get; set; } = string.Empty;

    public string Speaker { get; set; } = string.Empty;

    public string English { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string SceneTitle { get; set; } = string.Empty;

    /// <summary>Path of the recording relative to Data, or null when the line has none.</summary>
    public string? AudioPath { get; set; }
}
