using System.Collections.Generic;
using System.Linq;

namespace DorriRo.Storage
{
    public record BookmarkEntry(string Url, string Title);

    /// <summary>
    /// Закладки, сохраняемые в bookmarks.json при каждом изменении.
    /// </summary>
    public class BookmarksStore
    {
        private const string FileName = "bookmarks.json";
        private readonly List<BookmarkEntry> _entries;

        private BookmarksStore(List<BookmarkEntry> entries) => _entries = entries;

        public static BookmarksStore Load() => new(JsonFile.Read<List<BookmarkEntry>>(FileName));

        public bool Contains(string url) => _entries.Any(b => b.Url == url);

        public void Add(BookmarkEntry entry)
        {
            _entries.Add(entry);
            JsonFile.Write(FileName, _entries);
        }

        public void Remove(string url)
        {
            _entries.RemoveAll(b => b.Url == url);
            JsonFile.Write(FileName, _entries);
        }

        public IReadOnlyList<BookmarkEntry> All() => _entries.ToArray();
    }
}
