/*
 * Runs a tabbed WPF browser window in which each tab's WebView2 shares one environment and profile
 * folder. Every resource request passes through a native blocking filter, and history, bookmarks
 * and downloads are kept in stores. Local pages in a www folder talk to the host through JSON web
 * messages. OpenNewTabAsync registers a tab, awaits the shared environment, wires the event
 * handlers in ConfigureCoreWebView2 and only then navigates. Handlers from background tabs consult
 * _active so that only the shown tab writes to the address bar. Incognito windows get a temporary
 * profile and no history store, and the profile folder is deleted once the closed window's browser
 * process exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using DorriRo.Interop;
using DorriRo.Storage;

namespace DorriRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// CamelCase naming turns record properties such as Timestamp into "timestamp" in every
        /// payload posted to the local pages.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Both BuildLocalUrl and IsLocalPage derive from this folder, so web messages are handled
        /// only from pages whose full path lies inside it.
        /// </summary>
        private readonly string _wwwRoot = Path.Combine(AppContext.BaseDirectory, "www");
        private readonly LanmezaShield _shield = new();
        private readonly List<BrowserTab> _tabs = new();
        /// <summary>
        /// Case-insensitive, so "Example.com" and "example.com" count as one host. The set lives
        /// only in memory for this window and only feeds "suggest" replies.
        /// </summary>
        private readonly HashSet<string> _visitedHosts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bookmarks and downloads are loaded for incognito windows too; only history is skipped.
        /// </summary>
        private readonly BookmarksStore _bookmarks = BookmarksStore.Load();
        private readonly DownloadsStore _downloads = DownloadsStore.Load();
        /// <summary>
        /// Null in incognito windows, and every use below checks for null or uses ?. so incognito
        /// visits are never written.
        /// </summary>
        private readonly HistoryStore _history;
        private readonly bool _isIncognito;

        /// <summary>
        /// Read on every request in WebResourceRequested, so toggling it through the button or a
        /// "set_shield_enabled" message applies to the next request without a reload.
        /// </summary>
        private bool _shieldEnabled = true;
        /// <summary>
        /// When false, DownloadStarting returns before the save dialog and the file goes to
        /// WebView2's default path.
        /// </summary>
        private bool _confirmDownloads = true;
        /// <summary>
        /// Assigned only after CreateAsync finishes. The Closed handler treats null as a sign that
        /// no browser process was started for this window.
        /// </summary>
        private CoreWebView2Environment _environment;
        /// <summary>
        /// The environment's creation, started by the first tab and awaited by every tab, so tabs
        /// opened before it finishes share one environment and one profile folder.
        /// </summary>
        private System.Threading.Tasks.Task<CoreWebView2Environment> _environmentCreation;
        /// <summary>
        /// This is set only for incognito windows and is deleted once the closed window's browser
        /// process has exited.
        /// </summary>
        private string _incognitoProfileFolder;
        /// <summary>
        /// The tab whose WebView is currently in PageHost. It is assigned only in ShowTab and stays
        /// null until the first tab is shown.
        /// </summary>
        private BrowserTab _active;

        /// <summary>
        /// Recomputed on each access so that incognito windows always get the "?incognito=1" query.
        /// </summary>
        private string HomeUrl => BuildLocalUrl("home.html");

        public MainWindow() : this(incognito: false)
        {
        }

        /// <summary>
        /// InitializeComponent must run first because the lines after it touch named XAML elements
        /// such as IncognitoBar and BtnShield.
        /// </summary>
        public MainWindow(bool incognito)
        {
            InitializeComponent();
            _isIncognito = incognito;
            // Incognito windows keep no history store, so NavigationCompleted and the history
            // messages see null.
            _history = incognito ? null : HistoryStore.Load();

            if (_isIncognito)
            {
                Title = "DorriRo — Инкогнито";
                IncognitoBar.Visibility = Visibility.Visible;
            }

            // The first tab is opened only once the window is loaded and has a window handle for
            // the WebView to attach to.
            Loaded += async (_, _) => await OpenNewTabAsync(HomeUrl);

            // The shield button is dimmed to 0.4 opacity when the native filter is unavailable.
            // The same 1.0/0.4 rule is reapplied in Shield_Click and in "set_shield_enabled".
            BtnShield.Opacity = _shield.IsAvailable ? 1.0 : 0.4;
            BtnShield.ToolTip = _shield.IsAvailable
                ? "Lanmeza Shield: блокировка рекламы/трекеров включена"
                : "lanmeza_shield.dll не найдена рядом с exe — блокировка недоступна (см. adblocker/README.md)";

            PreviewKeyDown += MainWindow_PreviewKeyDown;
            // Closing the window removes the throwaway incognito profile. Its browser process holds
            // the profile's files until it exits, which it does once the window's WebViews are
            // closed, so the folder is deleted after that.
            Closed += (_, _) =>
            {
                // If the environment was never created, including when the window closes before
                // creation finishes, no browser process has to exit and cleanup runs at once. For
                // normal windows the folder is null, so cleanup returns immediately.
                if (_isIncognito && _environment != null)
                {
                    // The exit handler is attached before the WebViews are disposed so the exit
                    // event cannot fire before anyone listens.
                    _environment.BrowserProcessExited += (_, _) => CleanupIncognitoProfile();
                    // Disposing every tab's WebView releases the browser process so it can exit
                    // and unlock the profile files.
                    _tabs.ForEach(t => t.WebView.Dispose());
                }
                else
                    CleanupIncognitoProfile();
            };
        }

        private string BuildLocalUrl(string fileName)
        {
            var baseUrl = new Uri(Path.Combine(_wwwRoot, fileName)).AbsoluteUri;
            // The query flag lets the local pages detect that they run in an incognito window.
            return _isIncognito ? baseUrl + "?incognito=1" : baseUrl;
        }

        private void CleanupIncognitoProfile()
        {
            // Null for normal windows and for incognito windows whose environment was never
            // requested.
            if (_incognitoProfileFolder == null)
                return;
            try
            {
                // Errors such as locked files or an already removed folder are swallowed, and the
                // folder then stays in the temp directory.
                Directory.Delete(_incognitoProfileFolder, recursive: true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the cached environment if one exists. Otherwise it picks the profile folder,
        /// applies the DNS-over-HTTPS arguments from ShellSettings and creates the environment.
        /// Callers go through _environmentCreation so that creation starts only once per window.
        /// </summary>
        private async System.Threading.Tasks.Task<CoreWebView2Environment> GetOrCreateEnvironmentAsync()
        {
            if (_environment != null)
                return _environment;

            string folder;
            if (_isIncognito)
            {
                // A fresh GUID folder gives each incognito window an empty profile that no other
                // window shares. It is deleted after the window closes.
                folder = Path.Combine(Path.GetTempPath(), "LanmezaIncognito_" + Guid.NewGuid().ToString("N"));
                _incognitoProfileFolder = folder;
            }
            else
            {
                // Normal windows use one persistent profile under the roaming AppData folder, so
                // cookies and cache survive restarts.
                folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Lanmeza", "Profile");
            }

            Directory.CreateDirectory(folder);

            // DNS settings are read only here, so a later "dns_settings_changed" message affects
            // only environments created after it.
            var settings = ShellSettings.Load();
            var options = new CoreWebView2EnvironmentOptions();
            string dnsArgs = settings.BuildDnsOverHttpsArguments();
            // An empty argument string means no extra browser arguments are passed.
            if (!string.IsNullOrEmpty(dnsArgs))
                options.AdditionalBrowserArguments = dnsArgs;

            // A null browser folder makes WebView2 use the installed runtime, and the profile data
            // goes into the chosen folder.
            _environment = await CoreWebView2Environment.CreateAsync(null, folder, options);
            return _environment;
        }

        /// <summary>
        /// async void because WPF click handlers must return void.
        /// </summary>
        private async void NewTab_Click(object sender, RoutedEventArgs e)
        {
            await OpenNewTabAsync(HomeUrl);
        }

        private async System.Threading.Tasks.Task OpenNewTabAsync(string url)
        {
            // A dark background (RGB 13, 17, 23) is painted in the control before any page
            // renders.
            var webView = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 13, 17, 23) };
            var tabHeader = new TabItem { Header = "Новая вкладка" };
            // PendingUrl lets ShowTab fill the address bar before the WebView has a Source.
            var tab = new BrowserTab(tabHeader, webView, url);
            // The tab is registered, selected and its WebView hosted before the await, so it
            // appears while the environment starts: a WPF WebView2 initializes only once it has a
            // window handle.
            _tabs.Add(tab);
            // The tab must already be in _tabs here, because Tabs_SelectionChanged looks headers
            // up in _tabs and would ignore an unknown one.
            Tabs.Items.Add(tabHeader);
            Tabs.SelectedItem = tabHeader;

            // With ??= the first tab starts environment creation and every later tab awaits the
            // same task instead of creating a second environment.
            var env = await (_environmentCreation ??= GetOrCreateEnvironmentAsync());
            await webView.EnsureCoreWebView2Async(env);

            // Handlers are wired before the first navigation so the initial page's title, source
            // and history events are caught.
            ConfigureCoreWebView2(tab);
            // A tab selected while this one initialized stays shown.
            if (tab == _active)
                ShowTab(tab);
            // Setting Source last means navigation begins only after the handlers and the tab
            // display are in place.
            webView.Source = new Uri(url);
        }

        private void ConfigureCoreWebView2(BrowserTab tab)
        {
            var core = tab.WebView.CoreWebView2;

            // The "*" filter with context All sends every request of every type (documents,
            // scripts, images, XHR) through WebResourceRequested.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, args) =>
            {
                // Both conditions are checked per request, so nothing is blocked while the shield
                // is off or the native filter is missing.
                if (!_shieldEnabled || !_shield.IsAvailable)
                    return;
                string url = args.Request.Uri;
                if (_shield.ShouldBlock(url))
                {
                    // Assigning a response replaces the network request, so the page receives a
                    // 403 with no body and no headers.
                    args.Response = core.Environment.CreateWebResourceResponse(null, 403, "Blocked by Lanmeza Shield", "");
                }
            };

            core.NavigationStarting += (_, args) =>
            {
                // Only the active tab writes to the shared address bar; navigations in background
                // tabs leave it untouched.
                if (tab == _active)
                    AddressBar.Text = FriendlyUrl(args.Uri);
            };

            // SourceChanged срабатывает при любом изменении текущего URL, включая history.pushState (SPA-навигация)
            core.SourceChanged += (_, _) =>
            {
                if (tab == _active)
                {
                    // A null Source falls back to an empty string, which FriendlyUrl returns
                    // unchanged.
                    AddressBar.Text = FriendlyUrl(tab.WebView.Source?.ToString() ?? "");
                    UpdateStarButton();
                }
                // This also runs for background tabs, but UpdateNavButtons reads _active, so the
                // buttons still reflect the shown tab.
                UpdateNavButtons();
                // Hosts from every tab, active or not, feed the suggestion set.
                TrackVisitedHost(tab.WebView.Source);
            };

            core.HistoryChanged += (_, _) =>
            {
                if (tab == _active)
                    UpdateNavButtons();
            };

            core.DownloadStarting += (_, args) =>
            {
                var operation = args.DownloadOperation;
                // The random id ties this store entry to the progress and state callbacks that
                // fire later.
                string id = Guid.NewGuid().ToString("N");
                // The entry is stored right away as "InProgress" with 0 bytes and a null total
                // when the size is unknown. A cancelled save dialog removes it again.
                _downloads.Add(new DownloadEntry(
                    id,
                    Path.GetFileName(args.ResultFilePath),
                    args.ResultFilePath,
                    operation.Uri,
                    operation.TotalBytesToReceive is { } total ? (long?)total : null,
                    0,
                    "InProgress",
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));

                // Each progress event writes the received byte count, and refreshes the total in
                // case it became known after the download started.
                operation.BytesReceivedChanged += (_, __) =>
                    _downloads.UpdateProgress(id, operation.BytesReceived,
                        operation.TotalBytesToReceive is { } t ? (long?)t : null);

                operation.StateChanged += (_, __) =>
                {
                    // Any state other than Completed or Interrupted maps back to "InProgress", so
                    // the store only ever holds these three strings.
                    string state = operation.State switch
                    {
                        CoreWebView2DownloadState.Completed => "Completed",
                        CoreWebView2DownloadState.Interrupted => "Failed",
                        _ => "InProgress"
                    };
                    _downloads.UpdateState(id, state);
                };

                // With confirmation off, the download keeps WebView2's default ResultFilePath.
                if (!_confirmDownloads)
                    return;

                // ResultFilePath по умолчанию указывает на %Downloads%/<имя>, мы даём пользователю выбрать путь
                var deferral = args.GetDeferral();
                // The deferral holds the download until Complete is called. The finally block
                // completes it even if the dialog throws, so the download never stays pending.
                try
                {
                    var dialog = new Microsoft.Win32.SaveFileDialog
                    {
                        FileName = Path.GetFileName(args.ResultFilePath),
                        InitialDirectory = Path.GetDirectoryName(args.ResultFilePath)
                    };
                    if (dialog.ShowDialog() == true)
                    {
                        // Changing ResultFilePath before the deferral completes redirects the
                        // file. The store gets the same path so the open-file and open-folder
                        // commands find it.
                        args.ResultFilePath = dialog.FileName;
                        _downloads.UpdateFilePath(id, dialog.FileName);
                    }
                    else
                    {
                        // Cancelling drops both the download and the entry already added to the
                        // store.
                        args.Cancel = true;
                        _downloads.Remove(id);
                    }
                }
                finally
                {
                    deferral.Complete();
                }
            };

            core.DocumentTitleChanged += (_, _) =>
            {
                string title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "Новая вкладка" : core.DocumentTitle;
                // Titles longer than 24 characters are cut to 24 plus an ellipsis; a 30-character
                // title becomes 25 characters.
                tab.Header.Header = title.Length > 24 ? title.Substring(0, 24) + "…" : title;
            };

            core.NavigationCompleted += (_, _) =>
            {
                // Incognito windows have no history store and record nothing.
                if (_history == null)
                    return;
                var uri = tab.WebView.Source;
                if (uri == null || (uri.Scheme != "http" && uri.Scheme != "https"))
                    return;
                // The title is the one present at completion and may be empty.
                _history.Add(new HistoryEntry(uri.ToString(), core.DocumentTitle, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            };

            core.WebMessageReceived += (_, args) =>
            {
                // Messages from any page outside the www folder are dropped without a reply.
                if (IsLocalPage(args.Source))
                    HandleWebMessage(core, args.WebMessageAsJson);
            };
        }

        /// <summary>
        /// The URI must be an absolute, non-UNC file URI. Both paths are normalized with
        /// GetFullPath so ".." segments cannot step out. The trailing separator means a root of
        /// C:\app\www\ does not match a sibling folder such as C:\app\www2\x.html.
        /// </summary>
        private bool IsLocalPage(string source)
        {
            if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || !uri.IsFile || uri.IsUnc)
                return false;
            try
            {
                string root = Path.GetFullPath(_wwwRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string page = Path.GetFullPath(uri.LocalPath);
                return page.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Malformed or over-long paths make GetFullPath throw; they count as not local.
                return false;
            }
        }

        /// <summary>
        /// Parses the message, switches on its "type" and, for queries, posts a JSON reply back to
        /// the same CoreWebView2. Unknown types fall through the switch and are ignored.
        /// </summary>
        private void HandleWebMessage(CoreWebView2 core, string messageJson)
        {
            JsonDocument doc;
            string type;
            try
            {
                doc = JsonDocument.Parse(messageJson);
                // A missing or null "type" becomes an empty string, which matches no case.
                type = doc.RootElement.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
            }
            catch
            {
                // Невалидный JSON от страницы — игнорируем
                return;
            }

            switch (type)
            {
                case "suggest":
                {
                    string q = doc.RootElement.GetProperty("q").GetString() ?? "";
                    // Returns at most 5 hosts containing q, in the set's enumeration order. An
                    // empty q matches every host, so the first 5 are returned.
                    string[] matches = _visitedHosts
                        .Where(h => h.Contains(q, StringComparison.OrdinalIgnoreCase))
                        .Take(5)
                        .ToArray();
                    // The reply echoes q so the page can match it to the query that produced it.
                    string payload = JsonSerializer.Serialize(new { type = "suggest_result", q, hosts = matches }, JsonOpts);
                    core.PostWebMessageAsJson(payload);
                    break;
                }
                case "get_history":
                    // In incognito windows this is an empty list; otherwise entries are sent
                    // newest first.
                    var historyEntries = _history?.All() ?? Enumerable.Empty<HistoryEntry>();
                    string historyPayload = JsonSerializer.Serialize(
                        new { type = "history_result", entries = historyEntries.OrderByDescending(h => h.Timestamp).ToArray() }, JsonOpts);
                    core.PostWebMessageAsJson(historyPayload);
                    break;

                case "clear_history":
                    // Does nothing in incognito windows.
                    _history?.Clear();
                    break;

                case "get_bookmarks":
                    string bookmarksPayload = JsonSerializer.Serialize(
                        new { type = "bookmarks_result", entries = _bookmarks.All().ToArray() }, JsonOpts);
                    core.PostWebMessageAsJson(bookmarksPayload);
                    break;

                case "get_downloads":
                    string downloadsPayload = JsonSerializer.Serialize(
                        new { type = "downloads_result", entries = _downloads.All().OrderByDescending(d => d.Timestamp).ToArray() }, JsonOpts);
                    core.PostWebMessageAsJson(downloadsPayload);
                    break;

                case "remove_download":
                {
                    // The "id" property is required, and an unknown id is handed to the store as
                    // is.
                    string id = doc.RootElement.GetProperty("id").GetString() ?? "";
                    _downloads.Remove(id);
                    break;
                }

                case "clear_downloads":
                    _downloads.Clear();
                    break;

                case "open_download_file":
                {
                    string id = doc.RootElement.GetProperty("id").GetString() ?? "";
                    // An unknown id and a file missing on disk show the same message.
                    var entry = _downloads.Find(id);
                    if (entry == null)
                    {
                        MessageBox.Show("Файл не найден — возможно, был перемещён или удалён.",
                            "DorriRo");
                        break;
                    }
                    if (!File.Exists(entry.FilePath))
                    {
                        MessageBox.Show("Файл не найден — возможно, был перемещён или удалён.",
                            "DorriRo");
                        break;
                    }

                    // Открываем через стандартную ОС-ассоциацию (.zip → проводник, .exe → запуск,
                    // .pdf → Adobe и т.п.). Это и есть то, что пользователь ожидает, нажав «открыть файл».
                    try
                    {
                        var psi = new System.Diagnostics.ProcessStartInfo(entry.FilePath)
                        {
                            UseShellExecute = true
                        };
                        System.Diagnostics.Process.Start(psi);
                    }
                    catch (Exception ex)
                    {
                        // Failures from the shell, such as a file type with no associated program,
                        // are shown to the user.
                        MessageBox.Show("Не удалось открыть файл:\n" + ex.Message, "DorriRo");
                    }
                    break;
                }

                case "open_download_folder":
                {
                    string id = doc.RootElement.GetProperty("id").GetString() ?? "";
                    var entry = _downloads.Find(id);
                    if (entry is null)
                        break;

                    try
                    {
                        // "/select," opens Explorer on the containing folder with the file
                        // highlighted, and the quotes keep paths with spaces intact. An unknown id
                        // or a launch failure does nothing.
                        var psi = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = "/select,\"" + entry.FilePath + "\"",
                            UseShellExecute = true
                        };
                        System.Diagnostics.Process.Start(psi);
                    }
                    catch
                    {
                    }
                    break;
                }

                case "remove_bookmark":
                {
                    string url = doc.RootElement.GetProperty("url").GetString() ?? "";
                    _bookmarks.Remove(url);
                    // The star is refreshed only when the removed bookmark is the page in the
                    // active tab.
                    if (_active?.WebView.Source?.ToString() == url)
                        UpdateStarButton();
                    break;
                }

                case "dns_settings_changed":
                {
                    var settings = ShellSettings.Load();
                    // Missing fields fall back to "system" mode and an empty custom template.
                    settings.DnsMode = doc.RootElement.TryGetProperty("dnsMode", out var m) ? m.GetString() ?? "system" : "system";
                    settings.DnsCustomTemplate = doc.RootElement.TryGetProperty("dnsCustomTemplate", out var c) ? c.GetString() ?? "" : "";
                    settings.Save();
                    // Применится только при следующем создании браузерного процесса WebView2 (Environment ещё живёт).
                    break;
                }

                case "set_shield_enabled":
                    if (doc.RootElement.TryGetProperty("enabled", out var en))
                    {
                        // The same opacity rule as in Shield_Click keeps the button dim whenever
                        // the native filter is unavailable.
                        _shieldEnabled = en.GetBoolean();
                        BtnShield.Opacity = _shieldEnabled && _shield.IsAvailable ? 1.0 : 0.4;
                    }
                    break;

                case "set_confirm_downloads":
                    if (doc.RootElement.TryGetProperty("enabled", out var cd))
                        _confirmDownloads = cd.GetBoolean();
                    break;

                case "open_incognito":
                    // Opens the window on this window's dispatcher thread, where WPF windows must
                    // be created.
                    Dispatcher.Invoke(OpenIncognitoWindow);
                    break;
            }
        }

        /// <summary>
        /// Each call builds a separate window with its own new temporary profile. Construction
        /// errors are shown in a message box and not rethrown.
        /// </summary>
        private void OpenIncognitoWindow()
        {
            try
            {
                var incognito = new MainWindow(incognito: true);
                incognito.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Не удалось открыть окно инкогнито:\n\n" + ex.GetType().Name + ": " + ex.Message,
                    "DorriRo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// PageHost holds exactly one WebView at a time; the other tabs' WebViews stay in _tabs but
        /// leave the visual tree. The address bar falls back to PendingUrl while the tab has no
        /// Source yet.
        /// </summary>
        private void ShowTab(BrowserTab tab)
        {
            PageHost.Children.Clear();
            PageHost.Children.Add(tab.WebView);
            _active = tab;
            AddressBar.Text = FriendlyUrl(tab.WebView.Source?.ToString() ?? tab.PendingUrl);
            UpdateNavButtons();
            UpdateStarButton();
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Tabs.SelectedItem is TabItem tabItem)
            {
                // Headers map to tabs by reference, and a selection that matches no tab changes
                // nothing.
                var tab = _tabs.FirstOrDefault(t => t.Header == tabItem);
                if (tab != null)
                    ShowTab(tab);
            }
        }

        private void CloseTab_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the TabItem it closes; TryHandleShortcut reuses this by
            // building a Button with that Tag.
            if (sender is not Button button || button.Tag is not TabItem tabItem)
                return;

            var tab = _tabs.FirstOrDefault(t => t.Header == tabItem);
            if (tab == null)
                return;

            _tabs.Remove(tab);
            Tabs.Items.Remove(tabItem);
            // The tab is removed from both lists before disposal, so no later lookup finds a
            // disposed WebView.
            tab.WebView.Dispose();

            // Closing the last tab closes the window, which triggers the Closed cleanup. Otherwise
            // the last tab in the list is selected, not the neighbour of the closed one.
            if (_tabs.Count == 0)
                Close();
            else
                Tabs.SelectedItem = _tabs[^1].Header;
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (_active?.WebView.CanGoBack == true)
                _active.WebView.GoBack();
        }

        private void Forward_Click(object sender, RoutedEventArgs e)
        {
            if (_active?.WebView.CanGoForward == true)
                _active.WebView.GoForward();
        }

        private void Reload_Click(object sender, RoutedEventArgs e)
        {
            _active?.WebView.Reload();
        }

        private void Home_Click(object sender, RoutedEventArgs e)
        {
            if (_active != null)
                _active.WebView.Source = new Uri(HomeUrl);
        }

        private void Shield_Click(object sender, RoutedEventArgs e)
        {
            _shieldEnabled = !_shieldEnabled;
            BtnShield.Opacity = _shieldEnabled && _shield.IsAvailable ? 1.0 : 0.4;
        }

        private void Incognito_Click(object sender, RoutedEventArgs e)
        {
            OpenIncognitoWindow();
        }

        private void Star_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to bookmark before the first navigation.
            if (_active?.WebView.Source == null)
                return;

            string url = _active.WebView.Source.ToString();
            if (url.StartsWith("file://"))
                return;

            if (_bookmarks.Contains(url))
                _bookmarks.Remove(url);
            else
                _bookmarks.Add(new BookmarkEntry(url, _active.WebView.CoreWebView2?.DocumentTitle ?? url));

            UpdateStarButton();
        }

        private void UpdateStarButton()
        {
            string url = _active?.WebView.Source?.ToString();
            // The star is empty whenever there is no active tab or no Source.
            bool bookmarked = url != null && _bookmarks.Contains(url);
            BtnStar.Content = bookmarked ? "★" : "☆";
        }

        private void AddressBar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || _active == null)
                return;

            Navigate(_active, AddressBar.Text.Trim());
        }

        private void Navigate(BrowserTab tab, string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return;

            string url;
            if (input.StartsWith("http://") || input.StartsWith("https://") || input.StartsWith("file://"))
                url = input;
            else if (input.Contains('.') && !input.Contains(' '))
                url = "https://" + input;
            else
                url = "https://www.google.com/search?q=" + Uri.EscapeDataString(input);

            tab.WebView.Source = new Uri(url);
        }

        private void UpdateNavButtons()
        {
            // Both buttons are disabled when there is no active tab.
            BtnBack.IsEnabled = _active?.WebView.CanGoBack == true;
            BtnForward.IsEnabled = _active?.WebView.CanGoForward == true;
        }

        private void TrackVisitedHost(Uri uri)
        {
            // StartsWith("http") accepts both http and https and rejects file.
            if (uri == null || !uri.Scheme.StartsWith("http"))
                return;
            _visitedHosts.Add(uri.Host);
        }

        /// <summary>
        /// Превращает file://-URL внутренних страниц обратно в короткую читаемую подпись в адресной строке.
        /// </summary>
        private static string FriendlyUrl(string url)
        {
            if (!url.StartsWith("file://"))
                return url;
            if (url.Contains("settings.html")) return "lanmeza://settings";
            if (url.Contains("ai_panel.html")) return "lanmeza://ai";
            if (url.Contains("history.html")) return "lanmeza://history";
            if (url.Contains("bookmarks.html")) return "lanmeza://bookmarks";
            if (url.Contains("downloads.html")) return "lanmeza://downloads";
            return "lanmeza://home";
        }

        /// <summary>
        /// Единственное место, где обрабатываются ВСЕ горячие клавиши в обоих режимах.
        /// Перехватывает события на уровне окна (PreviewKeyDown).
        /// </summary>
        /// <returns>true — клавиша обработана нами, передавать дальше не надо.</returns>
        private bool TryHandleShortcut(Key key, ModifierKeys mods)
        {
            // Modifiers must match exactly, so Ctrl+Alt+T is not Ctrl+T and Ctrl+Shift+T matches
            // neither case.
            bool ctrl = mods == ModifierKeys.Control;
            bool ctrlShift = mods == (ModifierKeys.Control | ModifierKeys.Shift);

            if (ctrlShift && key == Key.N)
            {
                // Ctrl+Shift+N — новое окно в инкогнито, независимо от того, в каком окне нажата
                OpenIncognitoWindow();
                return true;
            }

            // The tab task is not awaited here, and the tab opens in this window so it shares this
            // window's environment.
            if (ctrl && key == Key.T)
            {
                // Ctrl+T — новая вкладка (в инкогнито — тоже новая вкладка, но обязательно тем же профилем)
                OpenNewTabAsync(HomeUrl);
                return true;
            }

            if (ctrl && key == Key.W && _active != null)
            {
                // Ctrl+W — закрыть текущую вкладку
                var fakeSender = new Button { Tag = _active.Header };
                // Closing through CloseTab_Click keeps the same removal, disposal and next-tab
                // selection as the tab's close button.
                CloseTab_Click(fakeSender, new RoutedEventArgs());
                return true;
            }

            if (ctrl && key == Key.D)
            {
                // Ctrl+D — добавить/убрать текущую страницу из закладок
                Star_Click(this, new RoutedEventArgs());
                return true;
            }

            if (ctrl && key == Key.H)
            {
                // Ctrl+H — открыть историю в текущей вкладке
                if (_active != null)
                    _active.WebView.Source = new Uri(BuildLocalUrl("history.html"));
                return true;
            }

            if (ctrl && key == Key.J)
            {
                // Ctrl+J — открыть загрузки в текущей вкладке
                if (_active != null)
                    _active.WebView.Source = new Uri(BuildLocalUrl("downloads.html"));
                return true;
            }

            if (ctrl && key == Key.L)
            {
                // Ctrl+L — фокус в адресную строку и выделить весь текст
                AddressBar.Focus();
                AddressBar.SelectAll();
                return true;
            }

            if (ctrl && key == Key.R)
            {
                // Ctrl+R — перезагрузить страницу
                _active?.WebView.Reload();
                return true;
            }

            // F5 is matched with any modifiers held.
            if (key == Key.F5)
            {
                // F5 — перезагрузить страницу (без Ctrl)
                _active?.WebView.Reload();
                return true;
            }

            // Returning false lets the key reach the focused control.
            return false;
        }

        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the event handled stops the shortcut from also reaching the focused element,
            // such as the address bar.
            if (TryHandleShortcut(e.Key, Keyboard.Modifiers))
                e.Handled = true;
        }
    }
}
