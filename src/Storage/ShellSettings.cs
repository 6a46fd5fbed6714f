using System;

namespace DorriRo.Storage
{
    /// <summary>
    /// Настройки браузера (settings.json). DNS-настройки читаются при создании окружения WebView2.
    /// </summary>
    public class ShellSettings
    {
        private const string FileName = "settings.json";

        /// <summary>
        /// "system", "cloudflare", "google" or "custom".
        /// </summary>
        public string DnsMode { get; set; } = "system";

        /// <summary>
        /// The DNS-over-HTTPS template used by the "custom" mode.
        /// </summary>
        public string DnsCustomTemplate { get; set; } = "";

        public static ShellSettings Load() => JsonFile.Read<ShellSettings>(FileName);

        public void Save() => JsonFile.Write(FileName, this);

        /// <summary>
        /// Chromium arguments that turn DNS-over-HTTPS on with the mode's template. An empty
        /// result means the system resolver: the "system" mode, an unknown mode or a "custom"
        /// mode with no template.
        /// </summary>
        public string BuildDnsOverHttpsArguments()
        {
            string template = DnsMode switch
            {
                "cloudflare" => "https://cloudflare-dns.com/dns-query",
                "google" => "https://dns.google/dns-query",
                "custom" => DnsCustomTemplate?.Trim() ?? "",
                _ => ""
            };
            if (template.Length == 0)
                return "";
            // Fallback/false keeps every lookup on DNS-over-HTTPS (Chromium's "secure" mode).
            return "--enable-features=DnsOverHttps<DoHTrial --force-fieldtrials=DoHTrial/Group1 " +
                   "--force-fieldtrial-params=DoHTrial.Group1:Fallback/false/Templates/" +
                   Uri.EscapeDataString(template);
        }
    }
}
