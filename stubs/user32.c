/* Stand-in for Windows' user32.dll, for running Play Music under Mono on Linux: the five calls of
 * src/Native.cs, built into libuser32.dll.so, which Mono finds through LD_LIBRARY_PATH. There are
 * no global hotkeys, mouse capture or window messages here: each call succeeds and does nothing. */
#include <stdint.h>

int RegisterHotKey(void *hwnd, int id, int modifiers, int vk) { return 1; }
int UnregisterHotKey(void *hwnd, int id) { return 1; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
int SetForegroundWindow(void *hwnd) { return 1; }
