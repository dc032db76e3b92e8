/* Stand-in for Windows' user32.dll and dwmapi.dll, which don't exist under Mono on Linux.
 * It is not Windows: it exports the functions the program imports and answers as Windows
 * would when all goes well (success, no key held, no foreground window), so the program's
 * own code runs. The build compiles it into libuser32.so and libdwmapi.so beside the exe. */
#include <stdint.h>

typedef void *HWND;

int RegisterHotKey(HWND hwnd, int id, unsigned mods, unsigned vk) { return 1; }
int UnregisterHotKey(HWND hwnd, int id) { return 1; }
HWND GetForegroundWindow(void) { return 0; }
unsigned GetClipboardSequenceNumber(void) { return 1; }
short GetAsyncKeyState(int vk) { return 0; }
unsigned SendInput(unsigned n, void *inputs, int size) { return n; }
int SetForegroundWindow(HWND hwnd) { return 1; }
int BringWindowToTop(HWND hwnd) { return 1; }
int IsIconic(HWND hwnd) { return 0; }
int ShowWindow(HWND hwnd, int cmd) { return 1; }
unsigned GetWindowThreadProcessId(HWND hwnd, unsigned *pid) { if (pid) *pid = 0; return 0; }
int AttachThreadInput(unsigned a, unsigned b, int attach) { return 1; }

/* dwmapi */
int DwmSetWindowAttribute(HWND hwnd, unsigned attr, const void *value, unsigned size) { return 0; }
