/*
 * Loads the vocabulary JSON into a flat list of ChineseWord items, attaches each word's audio path
 * from the voice manifest, and serves the words by index from a category-filtered view. Loading
 * happens once, in the constructor. Any failure leaves the list empty, and GetWordByIndex then
 * returns a fixed placeholder word. FilterByCategory replaces the view, which changes TotalCount
 * and which word each index maps to, so callers should re-read the count after filtering. Indexes
 * wrap around in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HanziFloat.Models;

namespace HanziFloat.Services
{
    public class WordService
    {
        /// <summary>
        /// All loaded words in file order, with Ids numbered from 0; filtering never changes this
        /// list.
        /// </summary>
        private List<ChineseWord> _allWords = new();
        private List<ChineseWord> _filteredList = new();
        private readonly string _vocabFileName;
        private readonly string _manifestFileName;

        /// <summary>
        /// Stays empty unless a file with at least one category was loaded.
        /// </summary>
        public string Language { get; private set; } = string.Empty;
        public int TotalCount => _filteredList.Count;

        public WordService(string vocabFileName = "chinese-vocab.json", string manifestFileName = "manifest_zh.json")
        {
            _vocabFileName = vocabFileName;
            _manifestFileName = manifestFileName;
            LoadWords();
            _filteredList = new List<ChineseWord>(_allWords);
        }

        public ChineseWord GetWordByIndex(int index)
        {
            if (_filteredList.Count == 0)
            {
                return new ChineseWord { Id = 0, Chinese = "你好", Pinyin = "nǐ hǎo", English = "Hello (no data loaded)", PartOfSpeech = "interjection", Category = "General" };
            }

            // The double modulo also wraps negative indexes. With 10 words, -1 gives ((-1 % 10) +
            // 10) % 10 = 9, and 12 gives 2.
            var normalizedIndex = ((index % _filteredList.Count) + _filteredList.Count) % _filteredList.Count;
            return _filteredList[normalizedIndex];
        }

        public List<string> GetAllCategories()
        {
            // The set compares case-sensitively, so "Food" and "food" are listed separately, while
            // FilterByCategory matches either one case-insensitively.
            var set = new HashSet<string>();
            foreach (var w in _allWords)
            {
                if (!string.IsNullOrWhiteSpace(w.Category))
                {
                    set.Add(w.Category);
                }
            }

            var list = set.OrderBy(c => c).ToList();
            list.Insert(0, "All");
            return list;
        }

        public void FilterByCategory(string category)
        {
            if (string.IsNullOrWhiteSpace(category) || category == "All")
            {
                _filteredList = new List<ChineseWord>(_allWords);
                return;
            }

            _filteredList = _allWords.Where(w => string.Equals(w.Category, category, StringComparison.OrdinalIgnoreCase)).ToList();
            // A category with no matches falls back to all words, so the view is empty only when
            // nothing was loaded.
            if (_filteredList.Count == 0)
            {
                _filteredList = new List<ChineseWord>(_allWords);
            }
        }

        private void LoadWords()
        {
            try
            {
                var vocabPath = ResolveVocabPath();
                if (vocabPath == null || !File.Exists(vocabPath))
                {
                    return;
                }

                var json = File.ReadAllText(vocabPath);
                var vocab = JsonSerializer.Deserialize<VocabFile>(json);
                // A file with no categories leaves Language empty and loads no words.
                if (vocab == null || vocab.Categories.Count == 0)
                {
                    return;
                }

                Language = vocab.Language;

                // 按语音清单为词条对应语音
                var voiceIndex = VoiceManifestService.Load(_manifestFileName);
                // Vocab entries are grouped by SourceId, each group keeping GetEntries' file-name
                // order; entries without a SourceId can be reached only through TakeByText.
                var wordEntriesBySource = voiceIndex.GetEntries(VoiceManifestService.SourceVocab)
                    .Where(e => e.SourceId != null)
                    .GroupBy(e => e.SourceId)
                    .ToDictionary(g => g.Key, g => g.ToList());

                var wordId = 0;
                var sourceCounter = 0;
                foreach (var category in vocab.Categories)
                {
                    // Categories are numbered from 1, including ones without words, so SourceId
                    // "2" always belongs to the second category in the file.
                    sourceCounter++;
                    var categoryName = string.IsNullOrWhiteSpace(category.Category) ? "General" : category.Category;
                    wordEntriesBySource.TryGetValue(sourceCounter.ToString(), out var manifestEntries);
                    var manifestIndex = 0;
                    foreach (var item in category.Words)
                    {
                        if (string.IsNullOrWhiteSpace(item.Word))
                        {
                            continue;
                        }

                        string? audioPath;
                        // A positional match is used only when the entry at the same position has
                        // exactly the same text; otherwise the word claims the next path queued
                        // for its text, or gets null. A positional match does not dequeue the path
                        // from the text queue.
                        if (manifestEntries != null && manifestIndex < manifestEntries.Count
                            && string.Equals(manifestEntries[manifestIndex].Text, item.Word, StringComparison.Ordinal))
                        {
                            audioPath = manifestEntries[manifestIndex].Path;
                        }
                        else
                        {
                            audioPath = voiceIndex.TakeByText(VoiceManifestService.SourceVocab, item.Word);
                        }

                        // Advances for every non-blank word, matched or not. For the words
                        // ["Haus", "", "Baum"] with entries [Haus, Baum], "Haus" matches position
                        // 0, the blank word is skipped, and "Baum" matches position 1.
                        manifestIndex++;
                        // Pinyin takes Phonetic, then Ipa, then empty; English falls back to the
                        // Chinese meaning when the English text is blank.
                        _allWords.Add(new ChineseWord
                        {
                            Id = wordId++,
                            Chinese = item.Word,
                            Pinyin = item.Phonetic ?? item.Ipa ?? string.Empty,
                            English = !string.IsNullOrWhiteSpace(item.English) ? item.English : (item.ChineseMeaning ?? string.Empty),
                            PartOfSpeech = item.Pos,
                            Category = categoryName,
                            AudioPath = audioPath
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private string? ResolveVocabPath()
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var candidate = Path.Combine(baseDirectory, "Data", _vocabFileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }

            var fallback = Path.Combine(baseDirectory, "..", "..", "..", "Data", _vocabFileName);
            // If neither file exists, the Data candidate is returned, and LoadWords then finds it
            // missing and loads nothing; a found fallback path is not made absolute.
            return File.Exists(fallback) ? fallback : candidate;
        }
    }
}
