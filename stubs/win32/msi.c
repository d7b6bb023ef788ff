/* Stand-in for Windows Installer (msi.dll) as the DTF library calls it: a Windows Installer on
 * which no product is installed. Related products are none, features are unknown, and an install
 * fails: the package can't be opened, or, where the file exists, it is not one this stand-in can
 * install. */
#include <stdint.h>
#include <stdio.h>

typedef uint16_t WCHAR;

#define ERROR_SUCCESS 0
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_INSTALL_PACKAGE_INVALID 1620
#define INSTALLSTATE_UNKNOWN (-1)

static unsigned int uiLevel = 1; /* INSTALLUILEVEL_DEFAULT */

unsigned int MsiEnumRelatedProductsW(const WCHAR *upgradeCode, unsigned int reserved, unsigned int index, WCHAR *productCode)
{
    return ERROR_NO_MORE_ITEMS;
}

int MsiQueryFeatureStateW(const WCHAR *product, const WCHAR *feature)
{
    return INSTALLSTATE_UNKNOWN;
}

unsigned int MsiQueryFeatureStateExW(const WCHAR *product, const WCHAR *userSid, unsigned int context, const WCHAR *feature, int *state)
{
    *state = INSTALLSTATE_UNKNOWN;
    return ERROR_UNKNOWN_PRODUCT;
}

unsigned int MsiSetInternalUI(unsigned int level, void *window)
{
    unsigned int previous = uiLevel;
    uiLevel = level;
    return previous;
}

unsigned int MsiEnableLogW(unsigned int logMode, const WCHAR *logFile, unsigned int attributes)
{
    return ERROR_SUCCESS;
}

unsigned int MsiInstallProductW(const WCHAR *packagePath, const WCHAR *commandLine)
{
    char path[4096];
    size_t i = 0;
    /* UTF-16 to UTF-8, for the characters of the basic plane */
    for (; packagePath && *packagePath && i < sizeof(path) - 4; packagePath++) {
        WCHAR c = *packagePath;
        if (c < 0x80) path[i++] = (char)c;
        else if (c < 0x800) { path[i++] = 0xC0 | (c >> 6); path[i++] = 0x80 | (c & 0x3F); }
        else { path[i++] = 0xE0 | (c >> 12); path[i++] = 0x80 | ((c >> 6) & 0x3F); path[i++] = 0x80 | (c & 0x3F); }
    }
    path[i] = 0;

    FILE *package = fopen(path, "rb");
    if (!package) return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    fclose(package);
    return ERROR_INSTALL_PACKAGE_INVALID;
}

unsigned int MsiCloseHandle(int handle)
{
    return ERROR_SUCCESS;
}

int MsiGetLastErrorRecord(void)
{
    return 0;
}
