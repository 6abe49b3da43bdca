/* Stand-in for Windows' user32.dll: built as libuser32.so and found through LD_LIBRARY_PATH.
   It answers as a desktop where no window has focus and no remote-app windows exist. */
#include <stddef.h>

void *GetForegroundWindow(void) { return NULL; }

/* The shell hook's search for remote-app windows (RAIL_WINDOW) finds none. */
void *FindWindowEx(void *parent, void *childAfter, const char *className, const char *windowName) { return NULL; }

/* The keep-alive's walk over the top-level windows: there are none, so the callback is never called. */
int EnumWindows(void *enumProc, void *lParam) { return 1; }
