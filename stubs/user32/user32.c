/* Stand-in for Windows' user32.dll (and kernel32's GetCurrentThreadId) under Mono on Linux:
   exactly the calls that MouseGate P/Invokes. There is no Win32 hook chain here: Mono's own
   message loop hands messages to MouseGate's IMessageFilter, so the hook is only a handle. */
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

void *SetWindowsHookEx(int type, void *callback, void *module, uint32_t thread) { return (void *)1; }
void *CallNextHookEx(void *hook, int code, void *message, void *data) { return 0; }
int UnhookWindowsHookEx(void *hook) { return 1; }
/* Without a window tree, a window is its own root (GA_ROOT). */
void *GetAncestor(void *window, uint32_t flags) { return window; }
void *GetCapture(void) { return 0; }
int ReleaseCapture(void) { return 1; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
