using System;
using System.IO;

namespace DorriRo.Storage
{
    /// <summary>
    /// State is "InProgress", "Completed" or "Failed"; Timestamp is in Unix milliseconds.
    /// TotalBytes is null while the size is unknown.
    /// </summary>
    public record DownloadEntry(string Id, string FileName, string FilePath, string Url,
        long? TotalBytes, long ReceivedBytes, string State, long Timestamp);

    /// <summary>
    /// Загрузки, сохраняемые в downloads.json при каждом изменении. Записи ищутся по Id.
    /// </summary>
    public class DownloadsStore : JsonListStore<DownloadEntry>
    {
        private DownloadsStore() : base("downloads.json")
        {
        }

        public static DownloadsStore Load() => new();

        public void UpdateProgress(string id, long received, long? total) =>
            Update(id, d => d with { ReceivedBytes = received, TotalBytes = total });

        public void UpdateState(string id, string state) => Update(id, d => d with { State = state });

        /// <summary>
        /// The file name follows the new path.
        /// </summary>
        public void UpdateFilePath(string id, string path) =>
            Update(id, d => d with { FilePath = path, FileName = Path.GetFileName(path) });

        public void Remove(string id)
        {
            _entries.RemoveAll(d => d.Id == id);
            Save();
        }

        public void Clear()
        {
            _entries.Clear();
            Save();
        }

        /// <summary>
        /// Returns null when there is no entry with this id.
        /// </summary>
        public DownloadEntry Find(string id) => _entries.Find(d => d.Id == id);

        private void Update(string id, Func<DownloadEntry, DownloadEntry> change)
        {
            int index = _entries.FindIndex(d => d.Id == id);
            // An id that was removed meanwhile (a cancelled save) is ignored.
            if (index < 0)
                return;
            _entries[index] = change(_entries[index]);
            Save();
        }
    }
}
