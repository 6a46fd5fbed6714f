using System.Collections.Generic;

namespace DorriRo.Storage
{
    /// <summary>
    /// A list of entries kept in one JSON file, read when the store is created and written on
    /// every change.
    /// </summary>
    public abstract class JsonListStore<T>
    {
        private readonly string _fileName;
        protected readonly List<T> _entries;

        protected JsonListStore(string fileName)
        {
            _fileName = fileName;
            _entries = JsonFile.Read<List<T>>(fileName);
        }

        public void Add(T entry)
        {
            _entries.Add(entry);
            Save();
        }

        public IReadOnlyList<T> All() => _entries.ToArray();

        protected void Save() => JsonFile.Write(_fileName, _entries);
    }
}
