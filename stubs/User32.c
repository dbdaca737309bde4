/* Stand-in for Windows' User32.dll under Mono, which has no Win32 system menu: the two calls that
 * About_System_Menu makes succeed and do nothing, so the window starts. Built into libUser32.so. */
#include <stdint.h>

intptr_t GetSystemMenu(intptr_t hWnd, int bRevert)
{
    return hWnd;
}

int AppendMenu(intptr_t hMenu, int uFlags, int uIDNewItem, const char *lpNewItem)
{
    return 1;
}
