/*
 * Stand-in for Windows' winhttp.dll: the four functions that AutoProxy imports.
 * The current user's IE proxy settings come from environment variables:
 *   WINHTTP_AUTO_DETECT      "1" turns auto-detection on
 *   WINHTTP_AUTO_CONFIG_URL  the auto-config (PAC) URL
 *   WINHTTP_PROXY            the proxy
 *   WINHTTP_PROXY_BYPASS     the bypass list
 * No PAC script is evaluated: for options that carry an auto-config URL, WinHttpGetProxyForUrl
 * answers the proxy list in WINHTTP_PAC_PROXY (for example "p1:8080;p2:8080"), and fails otherwise.
 * Strings are returned as UTF-16 in malloc'd memory, which Marshal.FreeHGlobal frees under Mono.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define AUTOPROXY_CONFIG_URL 2
#define ACCESS_TYPE_NAMED_PROXY 3

typedef struct
{
    int32_t autoDetect;
    uint16_t *autoConfigUrl;
    uint16_t *proxy;
    uint16_t *proxyBypass;
} ie_proxy_config;

typedef struct
{
    uint32_t flags;
    uint32_t autoDetectFlags;
    const uint16_t *autoConfigUrl;
    void *reserved;
    uint32_t reservedFlags;
    int32_t autoLogonIfChallenged;
} autoproxy_options;

typedef struct
{
    uint32_t accessType;
    uint16_t *proxy;
    uint16_t *proxyBypass;
} proxy_info;

/* The variable's value as a malloc'd UTF-16 string (ASCII text), or NULL when it is unset or empty. */
static uint16_t *env_utf16(const char *name)
{
    const char *value = getenv(name);
    if (value == NULL || *value == '\0')
    {
        return NULL;
    }
    size_t length = strlen(value);
    uint16_t *result = malloc((length + 1) * sizeof(uint16_t));
    for (size_t i = 0; i <= length; i++)
    {
        result[i] = (unsigned char)value[i];
    }
    return result;
}

void *WinHttpOpen(const uint16_t *userAgent, int32_t accessType, const uint16_t *proxyName, const uint16_t *proxyBypass, int32_t flags)
{
    return malloc(1);
}

int32_t WinHttpCloseHandle(void *session)
{
    free(session);
    return 1;
}

int32_t WinHttpGetIEProxyConfigForCurrentUser(ie_proxy_config *config)
{
    const char *autoDetect = getenv("WINHTTP_AUTO_DETECT");
    config->autoDetect = autoDetect != NULL && strcmp(autoDetect, "1") == 0;
    config->autoConfigUrl = env_utf16("WINHTTP_AUTO_CONFIG_URL");
    config->proxy = env_utf16("WINHTTP_PROXY");
    config->proxyBypass = env_utf16("WINHTTP_PROXY_BYPASS");
    return 1;
}

int32_t WinHttpGetProxyForUrl(void *session, const uint16_t *url, const autoproxy_options *options, proxy_info *info)
{
    memset(info, 0, sizeof(*info));
    if (session == NULL || !(options->flags & AUTOPROXY_CONFIG_URL) || options->autoConfigUrl == NULL)
    {
        return 0;
    }
    info->proxy = env_utf16("WINHTTP_PAC_PROXY");
    if (info->proxy == NULL)
    {
        return 0;
    }
    info->accessType = ACCESS_TYPE_NAMED_PROXY;
    return 1;
}
