/* Stand-in for the Windows kernel32.dll functions FipsProbe64 calls, for Linux/Mono (mapped by the
   dllmap in FipsProbe64.exe.config). LoadLibrary and GetProcAddress are dlopen and dlsym; the two
   DLL search-policy calls are accepted, as dlopen of the full path FipsProbe64 passes searches no
   directory they could change. Mono keeps errno as the last Win32 error (SetLastError = true). */
#include <dlfcn.h>
#include <errno.h>
#include <stddef.h>
#include <stdint.h>

#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127

/* CharSet.Auto: Mono on Linux passes the path as a UTF-8 (ANSI) string. */
void *LoadLibrary(const char *path)
{
    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    if (module == NULL) errno = ERROR_MOD_NOT_FOUND;
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    void *proc = dlsym(module, name);
    if (proc == NULL) errno = ERROR_PROC_NOT_FOUND;
    return proc;
}

/* BOOL results are 32-bit. */
int32_t SetDefaultDllDirectories(uint32_t flags)
{
    return 1;
}

/* CharSet.Unicode: a UTF-16 string. */
int32_t SetDllDirectory(const uint16_t *path)
{
    return 1;
}
