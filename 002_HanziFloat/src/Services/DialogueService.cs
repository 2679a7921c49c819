using System.IO;
using System.Text.Json;
using HanziFloat.Models;

namespace HanziFloat.Services;

/// <summary>
/// Reads the structured dialogue content (Data/&lt;language&gt;-dialogs.json) into
/// one flat line per scene dialogue line plus each scene's key-phrase table,
/// preserving category, scene and speaker so the UI can render conversations as
/// distinct cards. Per-line MP3 paths are applied separately via VoiceManifestService.
/// </summary>
public class DialogueService
{
    private readonly string _dialogueFileName;
    private readonly string _manifestFileName;
    private List<DialogueLine> _allLines = new();
    private List<DialogueLine> _filteredList = new();

    /// <summary>Number of lines in the current (possibly category-filtered) list.
    /// This is what navigation wraps around — the UI must use it (not a separate
    /// count of all lines) so an ‹index,total› counter and the Next/Prev buttons
    /// never go out of range.</summary>
    public int TotalCount => _filteredList.Count;

    /// <summary>The language tag from the loaded content. Empty if unavailable.</summary>
    public string Language { get; private set; } = string.Empty;

    public DialogueService(string dialogueFileName = "chinese-dialogs.json", string manifestFileName = "manifest_zh.json")
    {
        _dialogueFileName = dialogueFileName;
        _manifestFileName = manifestFileName;
        LoadDialogues();
        _filteredList = new List<DialogueLine>(_allLines);
    }

    /// <summary>
    /// An empty list returns a placeholder line with Id 0 that belongs to no list, so callers never
    /// hit an exception.
    /// </summary>
    public DialogueLine GetLineByIndex(int index)
    {
        if (_filteredList.Count == 0)
        {
            return new DialogueLine
            {
                Id = 0,
                Target = "Bonjour",
                Speaker = "you",
                English = "Hello (no data loaded)",
                Category = "General",
                SceneTitle = "General"
            };
        }

        // Wraps in both directions. With 4 lines, index 5 gives 1, and index -1 gives -1 % 4 = -1,
        // which is shifted to 3.
        int safeIndex = index % _filteredList.Count;
        if (safeIndex < 0) safeIndex += _filteredList.Count;

        return _filteredList[safeIndex];
    }

    /// <summary>Distinct categories present in the loaded content, with "All" first.</summary>
    public List<string> GetAllCategories()
    {
        var categories = new HashSet<string>();
        foreach (var line in _allLines)
        {
            if (!string.IsNullOrWhiteSpace(line.Category))
                categories.Add(line.Category);
        }

        // "All" is inserted after sorting so it stays first. Categories come from every loaded
        // line, not from the current filter.
        var list = categories.OrderBy(c => c).ToList();
        list.Insert(0, "All");
        return list;
    }

    public void FilterByCategory(string category)
    {
        if (string.IsNullOrWhiteSpace(category) || category == "All")
        {
            _filteredList = new List<DialogueLine>(_allLines);
            return;
        }

        // The match is case-insensitive, so the chosen category need not match the stored casing.
        _filteredList = _allLines
            .Where(w => string.Equals(w.Category, category, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Fall back to everything if the category matches nothing (shouldn't happen).
        if (_filteredList.Count == 0)
            _filteredList = new List<DialogueLine>(_allLines);
    }

    private void LoadDialogues()
    {
        try
        {
            // A missing file, empty content or any exception leaves the service without lines, and
            // GetLineByIndex then serves its placeholder. An exception partway through keeps the
            // lines already added.
            var filePath = ResolveDialoguePath();
            if (filePath == null || !File.Exists(filePath))
                return;

            var jsonText = File.ReadAllText(filePath);
            var data = JsonSerializer.Deserialize<DialogueFile>(jsonText);
            if (data == null || data.Categories.Count == 0)
                return;

            Language = data.Language;

            // MP3s are addressed through the manifest by <sceneId>.<index of the
            // line within the scene's dialogue>, so two lines that happen to share
            // wording can't collide.
            var manifest = VoiceManifestService.Load(_manifestFileName);

            // Ids run continuously in file order across all categories, scene lines and key
            // phrases.
            int nextId = 0;
            foreach (var category in data.Categories)
            {
                var categoryName = string.IsNullOrWhiteSpace(category.Category) ? "General" : category.Category;

                foreach (var scene in category.Scenes)
                {
                    var sceneTitle = scene.Title ?? categoryName;

                    int localIndex = 0;
                    foreach (var d in scene.Dialogue)
                    {
                        if (string.IsNullOrWhiteSpace(d.Target))
                            continue;
                        // Counted only for non-blank lines and before use, so the first kept line
                        // is <sceneId>.1 and skipped blanks don't shift later indexes.
                        localIndex++;

                        _allLines.Add(new DialogueLine
                        {
                            Id = nextId++,
                            Target = d.Target,
                            Speaker = d.Speaker ?? string.Empty,
                            English = d.English ?? string.Empty,
                            Category = categoryName,
                            SceneTitle = sceneTitle,
                            AudioPath = manifest.GetBySourceId(VoiceManifestService.SourceDialogs, $"{scene.SceneId}.{localIndex}")
                        });
                    }

                    // Key phrases get no scene-indexed audio and rely on the text-based fallback
                    // below.
                    foreach (var p in scene.KeyPhrases)
                    {
                        if (string.IsNullOrWhiteSpace(p.Target))
                            continue;

                        _allLines.Add(new DialogueLine
                        {
                            Id = nextId++,
                            Target = p.Target,
                            Speaker = string.Empty,
                            English = p.English ?? string.Empty,
                            Category = categoryName,
                            SceneTitle = sceneTitle
                        });
                    }
                }
            }

            // Fallback for anything that didn't resolve deterministically.
            foreach (var line in _allLines)
                line.AudioPath ??= manifest.TakeByText(VoiceManifestService.SourceDialogs, line.Target);
        }
        catch (Exception)
        {
        }
    }

    private string? ResolveDialoguePath()
    {
        // The installed app ships Data/ beside the exe, so the normal case is the
        // first probe. The fallback covers running straight out of the source tree.
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;

        var installed = Path.Combine(baseDir, "Data", _dialogueFileName);
        if (File.Exists(installed))
            return installed;

        // Three levels up from the build output folder reaches the project's Data folder.
        var sourceTree = Path.Combine(baseDir, "..", "..", "..", "Data", _dialogueFileName);
        if (File.Exists(sourceTree))
            return sourceTree;

        // Returns the installed path even when it doesn't exist, and the caller's existence check
        // then ends loading.
        return installed;
    }
}
