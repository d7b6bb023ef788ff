/* Stand-in for Windows' shell32.dll as BootstrapperCore calls it (Command.GetCommandLineArgs):
 * CommandLineToArgvW with Windows' rules for quotes and backslashes. The array and its strings
 * are one block, freed with the kernel32 stand-in's LocalFree. */
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t WCHAR;

static int is_blank(WCHAR c) { return c == ' ' || c == '\t'; }

WCHAR **CommandLineToArgvW(const WCHAR *cmdLine, int *numArgs)
{
    size_t len = 0;
    while (cmdLine[len]) len++;

    /* at most len + 1 arguments, and no more characters than the line has */
    WCHAR **argv = malloc((len + 2) * sizeof(WCHAR *) + (2 * len + 2) * sizeof(WCHAR));
    if (!argv) return NULL;
    WCHAR *out = (WCHAR *)(argv + len + 2);
    const WCHAR *p = cmdLine;
    int argc = 0;

    /* the program name: up to the closing quote, or to the first blank; no escapes */
    argv[argc++] = out;
    if (*p == '"') {
        for (p++; *p && *p != '"'; ) *out++ = *p++;
        if (*p) p++;
    } else {
        while (*p && !is_blank(*p)) *out++ = *p++;
    }
    *out++ = 0;

    for (;;) {
        while (is_blank(*p)) p++;
        if (!*p) break;
        argv[argc++] = out;
        int quoted = 0;
        while (*p && (quoted || !is_blank(*p))) {
            if (*p == '\\') {
                size_t n = 0;
                while (*p == '\\') { n++; p++; }
                if (*p == '"') {
                    /* 2n backslashes and a quote: n backslashes, and the quote toggles;
                       2n+1: n backslashes and a literal quote */
                    for (size_t i = 0; i < n / 2; i++) *out++ = '\\';
                    if (n % 2) *out++ = *p++;
                } else {
                    for (size_t i = 0; i < n; i++) *out++ = '\\';
                }
            } else if (*p == '"') {
                if (quoted && p[1] == '"') { *out++ = '"'; p += 2; }
                else { quoted = !quoted; p++; }
            } else {
                *out++ = *p++;
            }
        }
        *out++ = 0;
    }
    argv[argc] = NULL;
    *numArgs = argc;
    return argv;
}
