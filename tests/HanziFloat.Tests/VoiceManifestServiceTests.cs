/*
 * Checks VoiceManifestService.Load and the lookups it builds from a manifest JSON array. The first
 * test covers an entry with a blank path, a repeated source id and a repeated text. The second
 * test shows that a missing or malformed file gives an empty index instead of throwing.
 */
using HanziFloat.Services;
using Xunit;

namespace HanziFloat.Tests;

public class VoiceManifestServiceTests
{
    [Fact]
    public void Load_DropsEntriesWithoutPath_KeepsTheFirstId_AndHandsOutTextsInOrder()
    {
        var manifest = TestData.Write("repeat-manifest.json", """
            [ { "source": "vocab", "sourceId": "1", "text": "Hallo", "file": "b.mp3", "path": "audio/first.mp3" },
              { "source": "vocab", "sourceId": "1", "text": "Hallo", "file": "a.mp3", "path": "audio/second.mp3" },
              { "source": "vocab", "sourceId": "2", "text": "Tschüss", "file": "c.mp3", "path": " " } ]
            """);

        var voices = VoiceManifestService.Load(manifest);

        // The entry whose path is a single space is dropped, which leaves two entries.
        Assert.Equal(2, voices.Count);
        // Both kept entries share id 1, and the first entry in the manifest keeps it.
        Assert.Equal("audio/first.mp3", voices.GetBySourceId(VoiceManifestService.SourceVocab, "1"));
        Assert.Null(voices.GetBySourceId(VoiceManifestService.SourceVocab, "2"));
        Assert.Null(voices.TakeByText(VoiceManifestService.SourceVocab, "Tschüss"));
        // a.mp3 comes back before b.mp3, although b.mp3 is first in the manifest.
        Assert.Equal(new[] { "a.mp3", "b.mp3" }, voices.GetEntries(VoiceManifestService.SourceVocab).Select(e => e.File));

        // Each TakeByText call hands out the next unused path for that text in manifest order, and
        // returns null once both have been taken.
        Assert.Equal("audio/first.mp3", voices.TakeByText(VoiceManifestService.SourceVocab, "Hallo"));
        Assert.Equal("audio/second.mp3", voices.TakeByText(VoiceManifestService.SourceVocab, "Hallo"));
        Assert.Null(voices.TakeByText(VoiceManifestService.SourceVocab, "Hallo"));
    }

    [Fact]
    public void MissingOrMalformedManifest_GivesAnEmptyIndex()
    {
        var malformed = TestData.Write("malformed-manifest.json", "[ { \"source\": ");

        Assert.Equal(0, VoiceManifestService.Load("no-such-manifest.json").Count);
        Assert.Equal(0, VoiceManifestService.Load(malformed).Count);
    }
}
