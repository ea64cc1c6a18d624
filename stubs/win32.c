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
#include <stdint.h>
#include <string.h>

/* UTF-16 path (CharSet.Unicode) to UTF-8 for dlopen */
void *LoadLibraryEx(const uint16_t *path, void *file, uint32_t flags)
{
    char buf[4096];
    size_t n = 0;
    (void)file; (void)flags;
    for (; *path && n + 4 < sizeof buf; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
        if (c < 0x80) buf[n++] = (char)c;
        else if (c < 0x800) { buf[n++] = (char)(0xC0 | c >> 6); buf[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            buf[n++] = (char)(0xE0 | c >> 12); buf[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            buf[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            buf[n++] = (char)(0xF0 | c >> 18); buf[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            buf[n++] = (char)(0x80 | (c >> 6 & 0x3F)); buf[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    buf[n] = 0;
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
