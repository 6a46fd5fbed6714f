/* Lanmeza Shield: tells DorriRo whether a request goes to a known ad or tracker host. */
#include <ctype.h>
#include <stddef.h>
#include <string.h>

#ifdef _WIN32
#define LANMEZA_EXPORT __declspec(dllexport)
#else
#define LANMEZA_EXPORT
#endif

/* Common ad and tracker domains; each one blocks its subdomains too. */
static const char *const blocked_domains[] = {
    "doubleclick.net",
    "googlesyndication.com",
    "googleadservices.com",
    "google-analytics.com",
    "googletagmanager.com",
    "googletagservices.com",
    "adservice.google.com",
    "amazon-adsystem.com",
    "adnxs.com",
    "criteo.com",
    "criteo.net",
    "taboola.com",
    "outbrain.com",
    "scorecardresearch.com",
    "quantserve.com",
    "moatads.com",
    "pubmatic.com",
    "rubiconproject.com",
    "openx.net",
    "adsrvr.org",
    "hotjar.com",
    "mc.yandex.ru",
    "an.yandex.ru",
    "adfox.ru",
    "top-fwz1.mail.ru",
};

/* Copies the URL's host, lower-cased, into host; returns its length (0 when there is none). */
static size_t extract_host(const char *url, char *host, size_t size)
{
    const char *start = strstr(url, "://");
    const char *end;
    const char *at;
    size_t length = 0;

    start = start ? start + 3 : url;
    end = start + strcspn(start, "/?#");
    /* User info stands before the last '@' of the authority. */
    for (at = start; at < end; at++)
        if (*at == '@')
            start = at + 1;
    while (start < end && *start != ':' && length + 1 < size)
        host[length++] = (char)tolower((unsigned char)*start++);
    if (start < end && *start != ':')
        return 0; /* longer than any host */
    while (length > 0 && host[length - 1] == '.')
        length--;
    host[length] = '\0';
    return length;
}

/* Returns 1 when the request to url should be blocked, 0 otherwise. */
LANMEZA_EXPORT int lanmeza_should_block(const char *url)
{
    char host[256];
    size_t length;
    size_t i;

    if (url == NULL || (length = extract_host(url, host, sizeof host)) == 0)
        return 0;
    for (i = 0; i < sizeof blocked_domains / sizeof blocked_domains[0]; i++) {
        size_t domain_length = strlen(blocked_domains[i]);
        /* The domain itself, or a subdomain: the match starts on a label boundary. */
        if (length >= domain_length
            && strcmp(host + length - domain_length, blocked_domains[i]) == 0
            && (length == domain_length || host[length - domain_length - 1] == '.'))
            return 1;
    }
    return 0;
}
