/* Stand-in for Windows' kernel32 loader calls, written for this project: LoadLibrary,
   GetProcAddress and FreeLibrary on dlopen, dlsym and dlclose, so that J2534Native loads a
   pass-thru driver under Mono. Like Windows, it counts loads, and FreeLibrary of a handle that
   is not loaded answers FALSE. */
#include <dlfcn.h>
#include <stddef.h>

#define MAX_MODULES 32

static void *modules[MAX_MODULES];
static int loads[MAX_MODULES];

static int find(void *module)
{
    for (int i = 0; i < MAX_MODULES; i++)
        if (module != NULL && modules[i] == module && loads[i] > 0) return i;
    return -1;
}

void *LoadLibrary(const char *lpFileName)
{
    void *module = dlopen(lpFileName, RTLD_NOW);
    if (module == NULL) return NULL;
    int i = find(module);
    for (int j = 0; i < 0 && j < MAX_MODULES; j++)
        if (loads[j] == 0) i = j;
    if (i < 0) { dlclose(module); return NULL; }
    modules[i] = module;
    loads[i]++;
    return module;
}

void *GetProcAddress(void *hModule, const char *lpProcName)
{
    return find(hModule) < 0 ? NULL : dlsym(hModule, lpProcName);
}

int FreeLibrary(void *hModule)
{
    int i = find(hModule);
    if (i < 0) return 0;
    loads[i]--;
    dlclose(hModule);
    return 1;
}
