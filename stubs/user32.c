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
int SetForegroundWindow(HWND hwnd) { return 1; }
int BringWindowToTop(HWND hwnd) { return 1; }
int IsIconic(HWND hwnd) { return 0; }
int ShowWindow(HWND hwnd, int cmd) { return 1; }
unsigned GetWindowThreadProcessId(HWND hwnd, unsigned *pid) { if (pid) *pid = 0; return 0; }
int AttachThreadInput(unsigned a, unsigned b, int attach) { return 1; }

/* The stand-in's keyboard. Windows never calls a low-level keyboard hook here, so
 * SetWindowsHookEx keeps the procedure it was given, and StandInKey delivers a key event to it as
 * Windows would (its answer: non-zero when the hook took the key). The keys it delivered stay held
 * for GetAsyncKeyState until their key-up. ToUnicodeEx gives the letters of a US layout. */
typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);
typedef struct { unsigned vk, scan, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
static HOOKPROC keyboard;
static unsigned char held[256];

void *SetWindowsHookExW(int id, HOOKPROC proc, void *mod, unsigned thread) { if (id == 13) keyboard = proc; return (void *)(intptr_t)id; }
int UnhookWindowsHookEx(void *hook) { if ((intptr_t)hook == 13) keyboard = 0; return 1; }
intptr_t CallNextHookEx(void *hook, int code, uintptr_t w, intptr_t l) { return 0; }
intptr_t StandInKey(unsigned vk, int up, uintptr_t extra)
{
    KBDLLHOOKSTRUCT k = { vk, 0, up ? 0x80 : 0, 0, extra };
    held[vk & 255] = !up;
    return keyboard ? keyboard(0, up ? 0x101 : 0x100, (intptr_t)&k) : 0;
}
/* SendInput: as on Windows, injected keys pass the low-level hook (flag LLKHF_INJECTED) and are
 * held until their key-up; the program in front is not here, so nothing more happens to them. */
typedef struct { uint16_t vk, scan; unsigned flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { int dx, dy; unsigned data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { unsigned type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
unsigned SendInput(unsigned n, INPUT *inputs, int size)
{
    if (size != sizeof(INPUT)) return 0;
    for (unsigned i = 0; i < n; i++)
    {
        if (inputs[i].type != 1) continue;
        KEYBDINPUT *ki = &inputs[i].u.ki;
        int up = (ki->flags & 2) != 0;
        KBDLLHOOKSTRUCT k = { ki->vk, ki->scan, (up ? 0x80 : 0) | 0x10, ki->time, ki->extra };
        if (!(ki->flags & 4)) held[ki->vk & 255] = !up; /* KEYEVENTF_UNICODE: no key is held */
        if (keyboard) keyboard(0, up ? 0x101 : 0x100, (intptr_t)&k);
    }
    return n;
}
short GetAsyncKeyState(int vk) { return held[vk & 255] ? (short)0x8000 : 0; }
short GetKeyState(int vk) { return 0; }
void *GetKeyboardLayout(unsigned thread) { return 0; }
int ToUnicodeEx(unsigned vk, unsigned scan, const unsigned char *state, uint16_t *buf, int n, unsigned flags, void *hkl)
{
    if (vk < 'A' || vk > 'Z' || n < 1) return 0;
    buf[0] = (state[0x10] & 0x80) ? vk : vk + 32; /* Shift for capitals */
    return 1;
}
int GetGUIThreadInfo(unsigned thread, void *info) { return 0; } /* no caret known: the mouse */
int ClientToScreen(HWND hwnd, void *point) { return 1; }

/* dwmapi */
int DwmSetWindowAttribute(HWND hwnd, unsigned attr, const void *value, unsigned size) { return 0; }
