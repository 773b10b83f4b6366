/* Stand-in for the Windows user32 functions that the program calls, built by the build into
 * libuser32.dll.so. There are no windows here to find; raising a window always succeeds. */
#include <stddef.h>

void *FindWindowA(const char *className, const char *windowName)
{
    return NULL;
}

int SetWindowPos(void *window, void *insertAfter, int x, int y, int width, int height, int flags)
{
    return 1;
}
