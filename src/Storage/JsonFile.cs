using System;
using System.IO;
using System.Text.Json;

namespace DorriRo.Storage
{
    /// <summary>
    /// One JSON file under ApplicationData/Lanmeza, beside the browser's Profile folder.
    /// </summary>
    internal static class JsonFile
    {
        private static string PathOf(string fileName) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanmeza", fileName);

        /// <summary>
        /// A missing or unreadable file gives a new, empty value.
        /// </summary>
        public static T Read<T>(string fileName) where T : new()
        {
            try
            {
                return JsonSerializer.Deserialize<T>(File.ReadAllText(PathOf(fileName))) ?? new T();
            }
            catch
            {
                return new T();
            }
        }

        public static void Write<T>(string fileName, T value)
        {
            string path = PathOf(fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(value));
        }
    }
}
