/*
 * Checks how DialogueService flattens a dialogue file and a voice manifest into lines numbered
 * from 0. Each line carries its speaker, English text, scene title, category and recording path.
 * The first test reads the shipped dialogue edition. The second writes small files of its own to
 * fix how a blank turn and a missing title are handled.
 */
using HanziFloat.Services;
using Xunit;

namespace HanziFloat.Tests;

public class DialogueServiceTests
{
    [Fact]
    public void ShippedDialogues_GiveEachLineItsSpeakerSceneAndRecording()
    {
        // The dialogue edition's names; its manifest has a name of its own in the test output.
        var service = new DialogueService("german-dialogs.json", "manifest_de_dialogs.json");
        // Collects every line from index 0 to TotalCount - 1. In this list the cafe scene's turns
        // come before its key phrase, and the station scene comes later.
        var lines = Enumerable.Range(0, service.TotalCount).Select(service.GetLineByIndex).ToList();

        Assert.Equal("de", service.Language);
        Assert.Equal(7, lines.Count);
        Assert.Equal(("waiter", "Good afternoon! What would you like?", "Ordering a coffee", "Café"),
            (lines[0].Speaker, lines[0].English, lines[0].SceneTitle, lines[0].Category));
        Assert.Equal(("conductor", "At the station", "Travel"), (lines[5].Speaker, lines[5].SceneTitle, lines[5].Category));

        // Lines take their recording from "<sceneId>.<n>", key phrases (no speaker) from their text.
        Assert.Equal("audio/dialogs_cafe-1_2.mp3", lines[1].AudioPath);
        // A key phrase's Speaker is an empty string, not null.
        Assert.Equal(("Die Rechnung, bitte.", "", "audio/dialogs_cafe-1_key1.mp3"), (lines[3].Target, lines[3].Speaker, lines[3].AudioPath));
        Assert.Equal("audio/dialogs_station-1_key1.mp3", lines[6].AudioPath);
        // Every recording path, for turns and key phrases alike, must exist in the test data.
        Assert.All(lines, l => Assert.True(TestData.Exists(l.AudioPath)));
    }

    [Fact]
    public void BlankLine_IsSkipped_WithoutShiftingTheNumbering()
    {
        // The middle turn's target is a single space, so it counts as blank.
        var dialogues = TestData.Write("blank-line-dialogs.json", """
            { "language": "de", "categories": [ { "category": "Test", "scenes": [ { "sceneId": "s1",
              "dialogue": [ { "speaker": "a", "target": "Eins" }, { "speaker": "b", "target": " " }, { "speaker": "a", "target": "Zwei" } ] } ] } ] }
            """);
        var manifest = TestData.Write("blank-line-manifest.json", """
            [ { "source": "dialogs", "sourceId": "s1.1", "path": "audio/one.mp3" },
              { "source": "dialogs", "sourceId": "s1.2", "path": "audio/two.mp3" },
              { "source": "dialogs", "sourceId": "s1.3", "path": "audio/three.mp3" } ]
            """);

        var service = new DialogueService(dialogues, manifest);

        // There are three turns and one is blank, so two lines remain.
        Assert.Equal(2, service.TotalCount);
        Assert.Equal(("Zwei", "audio/two.mp3"), (service.GetLineByIndex(1).Target, service.GetLineByIndex(1).AudioPath));
        // With no title, the scene is shown under its category's name.
        Assert.Equal("Test", service.GetLineByIndex(0).SceneTitle);
    }
}
