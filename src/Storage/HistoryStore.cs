using System.Collections.Generic;

namespace DorriRo.Storage
{
    /// <summary>
    /// Timestamp is in Unix milliseconds.
    /// </summary>
    public record HistoryEntry(string Url, string Title, long Timestamp);

    /// <summary>
    /// История посещений, сохраняемая в history.json при каждом изменении.
    /// </summary>
    public class HistoryStore
    {
        private const string FileName = "history.json";
        private readonly List<HistoryEntry> _entries;

        private HistoryStore(List<HistoryEntry> entries) => _entries = entries;

        public static HistoryStore Load() => new(JsonFile.Read<List<HistoryEntry>>(FileName));

        public void Add(HistoryEntry entry)
        {
            _entries.Add(entry);
            JsonFile.Write(FileName, _entries);
        }

        public IReadOnlyList<HistoryEntry> All() => _entries.ToArray();

        public void Clear()
        {
            _entries.Clear();
            JsonFile.Write(FileName, _entries);
        }
    }
}
