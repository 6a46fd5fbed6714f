namespace DorriRo.Storage
{
    /// <summary>
    /// Timestamp is in Unix milliseconds.
    /// </summary>
    public record HistoryEntry(string Url, string Title, long Timestamp);

    /// <summary>
    /// История посещений, сохраняемая в history.json при каждом изменении.
    /// </summary>
    public class HistoryStore : JsonListStore<HistoryEntry>
    {
        private HistoryStore() : base("history.json")
        {
        }

        public static HistoryStore Load() => new();

        public void Clear()
        {
            _entries.Clear();
            Save();
        }
    }
}
