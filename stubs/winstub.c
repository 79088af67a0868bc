/* Stand-in for the Windows functions that DoExitWin calls (kernel32, advapi32, user32),
   for running under Mono: IxriVex.exe.config maps those DLLs to this library.
   ExitWindowsEx prints the request it got and reports success; it shuts nothing down. */
#include <stdio.h>

void *GetCurrentProcess(void) { return (void *)-1; }

int OpenProcessToken(void *process, int access, void **token) { *token = process; return 1; }

int LookupPrivilegeValue(const char *host, const char *name, long long *luid) { return 1; }

int AdjustTokenPrivileges(void *token, int disable, void *state, int length, void *previous, void *returned) { return 1; }

int ExitWindowsEx(int flags, int reason)
{
    printf("ExitWindowsEx: %s (flags 0x%X)\n",
           (flags & 0x8) ? "power off" : (flags & 0x2) ? "restart" : (flags & 0x1) ? "shut down" : "log off", flags);
    fflush(stdout);
    return 1;
}
