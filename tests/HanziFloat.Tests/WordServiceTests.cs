using HanziFloat.Services;
using Xunit;

namespace HanziFloat.Tests;

public class WordServiceTests
{
    /// <summary>The shipped vocabulary, under the names that the vocabulary edition joins.</summary>
    private static WordService Shipped()
    {
        var german = LanguagePack.For("de");
        return new WordService(german.VocabFile, german.ManifestFile);
    }

    [Fact]
    public void ShippedVocab_GivesTheWordsInFileOrder_WithTheirRecordings()
    {
        var service = Shipped();
        var words = Enumerable.Range(0, service.TotalCount).Select(service.GetWordByIndex).ToList();

        Assert.Equal("de", service.Language);
        Assert.Equal(new[] { "Hallo", "Danke", "Tschüss", "das Brot", "der Apfel", "das Wasser" }, words.Select(w => w.Chinese));
        Assert.Equal(("HAH-loh", "hello", "interjection", "Basics"), (words[0].Pinyin, words[0].English, words[0].PartOfSpeech, words[0].Category));
        Assert.Equal(("dahs VAH-ser", "water", "noun", "Food"), (words[5].Pinyin, words[5].English, words[5].PartOfSpeech, words[5].Category));
        // A word with ipa and no phonetic shows the ipa; a blank english shows the "chinese" meaning.
        Assert.Equal("tʃʏs", words[2].Pinyin);
        Assert.Equal("谢谢", words[1].English);

        // "der Apfel" has no recording, so "das Wasser" after it no longer matches by position
        // and is found by its text.
        Assert.Equal(
            new[] { "audio/vocab_1_01.mp3", "audio/vocab_1_02.mp3", "audio/vocab_1_03.mp3", "audio/vocab_2_01.mp3", null, "audio/vocab_2_03.mp3" },
            words.Select(w => w.AudioPath));
        Assert.All(words.Where(w => w.AudioPath != null), w => Assert.True(TestData.Exists(w.AudioPath)));
    }

    [Fact]
    public void Categories_PutAllFirst_FilterIgnoringCase_AndIndexesWrap()
    {
        var service = Shipped();

        Assert.Equal(new[] { "All", "Basics", "Food" }, service.GetAllCategories());

        service.FilterByCategory("food");
        Assert.Equal(3, service.TotalCount);
        Assert.Equal("das Wasser", service.GetWordByIndex(-1).Chinese);
        Assert.Equal("das Brot", service.GetWordByIndex(3).Chinese);

        service.FilterByCategory("Drinks");
        Assert.Equal(6, service.TotalCount);
        Assert.Equal("Hallo", service.GetWordByIndex(0).Chinese);
    }

    [Fact]
    public void MissingVocabFile_ServesOnlyThePlaceholder()
    {
        var service = new WordService("no-such-vocab.json", "no-such-manifest.json");

        Assert.Equal(0, service.TotalCount);
        Assert.Contains("no data loaded", service.GetWordByIndex(5).English);
        Assert.Equal(new[] { "All" }, service.GetAllCategories());
    }
}
