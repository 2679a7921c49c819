/*
 * Plain classes that System.Text.Json fills from the dialogue JSON. The file holds a language tag
 * and its categories, each category holds scenes, and each scene holds its ordered dialogue turns
 * and key phrases. JsonPropertyName ties each property to its camel-case key. Non-nullable strings
 * and lists start empty, so a key missing from the JSON leaves them empty, while Title, Speaker
 * and English stay null when absent.
 */
using System.Text.Json.Serialization;

namespace HanziFloat.Models;

/// <summary>
/// The dialogue file: a language tag and its scenes, grouped by category.
/// </summary>
public class DialogueFile
{
    [JsonPropertyName("language")]
    public string Language { get; set; } = string.Empty;

    [JsonPropertyName("categories")]
    public List<DialogueCategory> Categories { get; set; } = new();
}

public class DialogueCategory
{
    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    [JsonPropertyName("scenes")]
    public List<DialogueScene> Scenes { get; set; } = new();
}

public class DialogueScene
{
    /// <summary>Recordings of the scene's lines are found by "&lt;sceneId&gt;.&lt;n&gt;".</summary>
    [JsonPropertyName("sceneId")]
    public string SceneId { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("dialogue")]
    public List<DialogueTurn> Dialogue { get; set; } = new();

    [JsonPropertyName("keyPhrases")]
    public List<KeyPhrase> KeyPhrases { get; set; } = new();
}

public class DialogueTurn
{
    [JsonPropertyName("speaker")]
    public string? Speaker { get; set; }

    /// <summary>
    /// Target is the line's own text. The dialogue tests show that a Target holding only whitespace
    /// is dropped when lines are built.
    /// </summary>
    [JsonPropertyName("target")]
    public string Target { get; set; } = string.Empty;

    [JsonPropertyName("english")]
    public string? English { get; set; }
}

public class KeyPhrase
{
    [JsonPropertyName("target")]
    public string Target { get; set; } = string.Empty;

    [JsonPropertyName("english")]
    public string? English { get; set; }
}
