/* Stand-in for Windows' user32.dll: built as libuser32.so and found through LD_LIBRARY_PATH.
   It answers as a desktop where no window has focus and no remote-app windows exist. */
#include <stddef.h>

void *GetForegroundWindow(void) { return NULL; }
