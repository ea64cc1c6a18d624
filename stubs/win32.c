/*
 * Stand-in for the few Windows system calls that SGScanner makes and Mono lacks. It is built
 * twice, as libkernel32.so and libuser32.so, which Mono loads for DllImport("kernel32") and
 * DllImport("user32") through LD_LIBRARY_PATH.
 *
 * kernel32: LoadLibraryEx opens the library with dlopen, GetProcAddress looks the export up with
 * dlsym and, where the decorated name is missing, tries the plain one (___apiInit@4 -> apiInit).
 * user32: SendMessage does nothing and returns 0 (MainForm.SetCue sets cue banners with it).
 */
#include <dlfcn.h>
#include <iconv.h>
#include <stdint.h>
#include <string.h>

/* UTF-16 path (CharSet.Unicode) to UTF-8 for dlopen */
void *LoadLibraryEx(const uint16_t *path, void *file, uint32_t flags)
{
    char buf[4096];
    size_t len = 0;
    (void)file; (void)flags;
    while (path[len]) len++;
    char *in = (char *)path, *out = buf;
    size_t inleft = len * 2, outleft = sizeof buf - 1;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &inleft, &out, &outleft);
    iconv_close(cd);
    *out = 0;
    return dlopen(buf, RTLD_NOW | RTLD_LOCAL);
}

void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags)
{
    return LoadLibraryEx(path, file, flags);
}

void *GetProcAddress(void *module, const char *name)
{
    char plain[256];
    void *p = dlsym(module, name);
    if (p) return p;
    /* stdcall decoration: leading underscores and the trailing @nn */
    while (*name == '_') name++;
    strncpy(plain, name, sizeof plain - 1);
    plain[sizeof plain - 1] = 0;
    char *at = strrchr(plain, '@');
    if (at) *at = 0;
    return dlsym(module, plain);
}

intptr_t SendMessage(void *window, int msg, intptr_t w, const void *l)
{
    (void)window; (void)msg; (void)w; (void)l;
    return 0;
}

intptr_t SendMessageW(void *window, int msg, intptr_t w, const void *l)
{
    return SendMessage(window, msg, w, l);
}
