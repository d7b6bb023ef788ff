/* Stand-in for Windows' kernel32.dll as BootstrapperCore calls it: LocalFree of the block that
 * the shell32 stand-in's CommandLineToArgvW returns. */
#include <stdlib.h>

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}
