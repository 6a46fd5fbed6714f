/*
 * Bookmarks stored as URL and title records in bookmarks.json. Load reads the file once, and Add
 * and Remove rewrite it through the shared list store.
 */
using System.Linq;

namespace DorriRo.Storage
{
    public record BookmarkEntry(string Url, string Title);

    /// <summary>
    /// Закладки, сохраняемые в bookmarks.json при каждом изменении.
    /// </summary>
    public class BookmarksStore : JsonListStore<BookmarkEntry>
    {
        private BookmarksStore() : base("bookmarks.json")
        {
        }

        public static BookmarksStore Load() => new();

        public bool Contains(string url) => _entries.Any(b => b.Url == url);

        public void Remove(string url)
        {
            // Every entry with this exact URL is dropped, because Add does not stop duplicates.
            _entries.RemoveAll(b => b.Url == url);
            Save();
        }
    }
}
