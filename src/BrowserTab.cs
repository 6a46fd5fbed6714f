using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace DorriRo
{
    /// <summary>
    /// Состояние одной вкладки браузера: ссылка на сам WebView2 и на заголовок TabItem.
    /// </summary>
    public class BrowserTab
    {
        public TabItem Header { get; }
        public WebView2 WebView { get; }
        /// <summary>
        /// URL the tab was opened with. The address bar shows it until the WebView reports a
        /// Source.
        /// </summary>
        public string PendingUrl { get; set; }

        public BrowserTab(TabItem header, WebView2 webView, string pendingUrl)
        {
            Header = header;
            WebView = webView;
            PendingUrl = pendingUrl;
        }
    }
}
