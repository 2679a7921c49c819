/*
 * Loads a JSON list of voice entries and indexes it three ways, so callers can find the audio path
 * for a word or dialog line. Load is the only way to get an instance, and a missing file, an empty
 * list or any exception yields an empty but usable index. Callers can look entries up by source
 * and id, where the first entry wins. They can list them per source, sorted by file name. They can
 * also claim them by source and text, where each call consumes one path, so repeated identical
 * texts receive successive recordings in manifest order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HanziFloat.Models;

namespace HanziFloat.Services
{
    /// <summary>
    /// 读取所有语言工具共用的同格式的语音清单（清单文件名由各入口传入）：
    /// 清单中含有每条目的语音项（英语单词、中文单词、对话原句），
    /// 为加载后的每个单词/对话原句提供合成语音的相对路径。
    /// </summary>
    public class VoiceManifestService
    {
        public const string SourceDialogs = "dialogs";
        public const string SourceVocab = "vocab";

        /// <summary>
        /// Every entry with a non-blank Path, in manifest order; it backs Count and GetEntries.
        /// </summary>
        private readonly List<VoiceEntry> _entries = new();
        /// <summary>
        /// Keyed by "source|sourceId" and compared case-insensitively, so ids that differ only in
        /// case collide and the first one is kept.
        /// </summary>
        private readonly Dictionary<string, string> _bySourceId = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by "source|text" and compared ordinally, so text matching is case-sensitive; each
        /// queue holds paths in manifest order and is drained by TakeByText.
        /// </summary>
        private readonly Dictionary<string, Queue<string>> _textQueues = new(StringComparer.Ordinal);

        private VoiceManifestService()
        {
        }

        public int Count => _entries.Count;

        /// <summary>按 manifestFileName（如 manifest_en.json）先在 Data 目录下查找，再向上回退三级。找不到时返回空索引。</summary>
        public static VoiceManifestService Load(string manifestFileName)
        {
            var service = new VoiceManifestService();
            // Every error, including malformed JSON, is swallowed, so callers always get an
            // instance; Count tells whether anything was loaded.
            try
            {
                var path = ResolveManifestPath(manifestFileName);
                if (path == null || !File.Exists(path))
                {
                    return service;
                }

                var json = File.ReadAllText(path);
                var list = JsonSerializer.Deserialize<List<VoiceEntry>>(json);
                if (list == null || list.Count == 0)
                {
                    return service;
                }

                service.BuildIndex(list);
            }
            catch (Exception)
            {
            }

            return service;
        }

        private void BuildIndex(List<VoiceEntry> list)
        {
            foreach (var e in list)
            {
                // Entries without a path are left out of all three indexes, so no lookup ever
                // returns a blank path.
                if (string.IsNullOrWhiteSpace(e.Path))
                {
                    continue;
                }

                _entries.Add(e);

                var idKey = Key(e.Source, e.SourceId);
                // The ContainsKey check keeps the first path for a duplicate id; later entries
                // with that id are still reachable through their text or through GetEntries.
                if (!string.IsNullOrEmpty(e.SourceId) && !_bySourceId.ContainsKey(idKey))
                {
                    _bySourceId[idKey] = e.Path;
                }

                if (!string.IsNullOrWhiteSpace(e.Text))
                {
                    // The text is used untrimmed, so "Haus" and "Haus " go into different queues.
                    var textKey = Key(e.Source, e.Text);
                    if (!_textQueues.TryGetValue(textKey, out var queue))
                    {
                        queue = new Queue<string>();
                        _textQueues[textKey] = queue;
                    }

                    queue.Enqueue(e.Path);
                }
            }
        }

        /// <summary>向上三级回退（用于开发/调试运行）。</summary>
        private static string? ResolveManifestPath(string fileName)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var candidate = Path.Combine(baseDir, "Data", fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }

            // Climbs three directories up from the executable folder and looks in Data there; only
            // a path that exists is returned, made absolute.
            var fallback = Path.Combine(baseDir, "..", "..", "..", "Data", fileName);
            return File.Exists(fallback) ? Path.GetFullPath(fallback) : null;
        }

        /// <summary>按条目唯一标识查找语音（最优匹配）。</summary>
        public string? GetBySourceId(string source, string? sourceId)
        {
            // A null or empty id returns null rather than looking up the bare "source|" key.
            if (string.IsNullOrEmpty(sourceId)) return null;
            return _bySourceId.TryGetValue(Key(source, sourceId), out var path) ? path : null;
        }

        /// <summary>取出某来源的全部（非空路径）语音条目，按文件名排序。</summary>
        public List<VoiceEntry> GetEntries(string source)
        {
            // Source is compared case-insensitively; the ordinal sort by File is the order
            // WordService relies on when it matches entries to words by position.
            return _entries
                .Where(e => string.Equals(e.Source, source, StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.File, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>按触发文本依次认领语音。</summary>
        public string? TakeByText(string source, string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var key = Key(source, text);
            // Dequeue makes each claim permanent: if a text appears twice in the manifest, the
            // first two calls return its two paths and a third returns null.
            if (_textQueues.TryGetValue(key, out var queue) && queue.Count > 0)
            {
                return queue.Dequeue();
            }

            return null;
        }

        /// <summary>
        /// A null source becomes empty and a null value adds nothing, so ("vocab", "Haus") gives
        /// "vocab|Haus".
        /// </summary>
        private static string Key(string? source, string? value) => $"{source ?? string.Empty}|{value}";
    }
}
