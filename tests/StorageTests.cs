/*
 * Drives each store through its JSON file: one instance writes, and a new Load checks the result,
 * so assertions see what reached disk rather than the in-memory list. The tests cover adding,
 * removing and clearing, download updates, the fallback for a corrupt file, and how the DNS
 * settings become Chromium arguments.
 */
using System;
using System.IO;
using System.Linq;
using DorriRo.Storage;
using Xunit;

namespace DorriRo.Tests
{
    /// <summary>
    /// Each test gets its own ApplicationData folder (XDG_CONFIG_HOME on Linux), so a fresh
    /// Load() reads only what the test wrote.
    /// </summary>
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// A new uniquely named folder is made for every test, since xUnit creates a new instance
        /// for each test.
        /// </summary>
        private readonly string _configHome = Directory.CreateTempSubdirectory("dorriro-tests-").FullName;

        /// <summary>
        /// This must run before any Load, because the file path is worked out again on every read
        /// and write.
        /// </summary>
        public StorageTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);

        public void Dispose() => Directory.Delete(_configHome, recursive: true);

        [Fact]
        public void BookmarksPersistUntilRemoved()
        {
            // Add saves at once, so even a discarded instance leaves the entry on disk.
            BookmarksStore.Load().Add(new BookmarkEntry("https://example.com/", "Example"));

            var store = BookmarksStore.Load();
            Assert.True(store.Contains("https://example.com/"));
            Assert.Equal("Example", Assert.Single(store.All()).Title);

            store.Remove("https://example.com/");
            Assert.False(BookmarksStore.Load().Contains("https://example.com/"));
        }

        [Fact]
        public void HistoryIsListedAndClearedForGood()
        {
            var history = HistoryStore.Load();
            history.Add(new HistoryEntry("https://a.example/", "A", 1000));
            history.Add(new HistoryEntry("https://b.example/", "B", 2000));

            // Entries come back in insertion order, and nothing sorts them by Timestamp.
            Assert.Equal(new[] { "https://a.example/", "https://b.example/" },
                HistoryStore.Load().All().Select(h => h.Url));

            // Clearing through the first instance rewrites the file with an empty list.
            history.Clear();
            Assert.Empty(HistoryStore.Load().All());
        }

        [Fact]
        public void DownloadKeepsProgressStateAndPath()
        {
            var downloads = DownloadsStore.Load();
            downloads.Add(new DownloadEntry("d1", "file.zip", "/tmp/file.zip", "https://example.com/file.zip",
                null, 0, "InProgress", 1000));
            // TotalBytes goes from null to 100 and ReceivedBytes from 0 to 50, and the rename then
            // takes FileName renamed.zip from the new path.
            downloads.UpdateProgress("d1", 50, 100);
            downloads.UpdateState("d1", "Completed");
            downloads.UpdateFilePath("d1", Path.Combine("saved", "renamed.zip"));

            var entry = DownloadsStore.Load().Find("d1");
            // Record equality compares every field, so this also shows that Id, Url and Timestamp
            // are unchanged.
            Assert.Equal(new DownloadEntry("d1", "renamed.zip", Path.Combine("saved", "renamed.zip"),
                "https://example.com/file.zip", 100, 50, "Completed", 1000), entry);
            Assert.Null(downloads.Find("missing"));

            downloads.Add(new DownloadEntry("d2", "b.zip", "/tmp/b.zip", "https://example.com/b.zip", 1, 1, "Completed", 2000));
            downloads.Remove("d1");
            Assert.Equal("d2", Assert.Single(DownloadsStore.Load().All()).Id);

            downloads.Clear();
            Assert.Empty(DownloadsStore.Load().All());
        }

        [Fact]
        public void UnreadableFileGivesEmptyStore()
        {
            Directory.CreateDirectory(Path.Combine(_configHome, "Lanmeza"));
            // Invalid JSON makes the read throw inside JsonFile, which falls back to an empty
            // list.
            File.WriteAllText(Path.Combine(_configHome, "Lanmeza", "bookmarks.json"), "{ not json");

            Assert.Empty(BookmarksStore.Load().All());
        }

        [Fact]
        public void DnsSettingsSurviveSaveAndGiveArgumentsOnlyForDoh()
        {
            // There is no settings.json yet, so the defaults apply.
            Assert.Equal("system", ShellSettings.Load().DnsMode);
            Assert.Equal("", ShellSettings.Load().BuildDnsOverHttpsArguments());

            // An empty custom template counts as the system resolver.
            var settings = new ShellSettings { DnsMode = "custom", DnsCustomTemplate = "" };
            settings.Save();
            Assert.Equal("custom", ShellSettings.Load().DnsMode);
            Assert.Equal("", ShellSettings.Load().BuildDnsOverHttpsArguments());

            settings.DnsCustomTemplate = "https://doh.example/dns-query";
            settings.Save();
            // Uri.EscapeDataString turns ':' into %3A and '/' into %2F.
            Assert.Contains("Templates/https%3A%2F%2Fdoh.example%2Fdns-query", ShellSettings.Load().BuildDnsOverHttpsArguments());

            // Not saved, because the arguments depend only on the instance's current properties.
            settings.DnsMode = "cloudflare";
            Assert.Contains("Templates/https%3A%2F%2Fcloudflare-dns.com%2Fdns-query", settings.BuildDnsOverHttpsArguments());
        }
    }
}
