/* Stand-in for Windows' kernel32: the three calls of DllLoadUtilsWindows, over dlopen, dlsym and
   dlclose. Built as libkernel32.so, where Mono looks for "kernel32". */
#include <dlfcn.h>

void *LoadLibrary(const char *fileName) { return dlopen(fileName, RTLD_NOW | RTLD_GLOBAL); }

void *GetProcAddress(void *handle, const char *name) { return dlsym(handle, name); }

int FreeLibrary(void *handle) { return dlclose(handle) == 0; }
