/* Stand-in for the Windows loader calls that ExtIOBridge makes through kernel32: LoadLibrary,
   GetProcAddress and SetDllDirectory, on dlopen/dlsym. Built into bin/libkernel32.so, beside the
   exe, where Mono finds it under the name kernel32. SetDllDirectory does nothing: on Linux a
   plug-in's own dependencies load through the library search path (LD_LIBRARY_PATH, rpath). */
#include <dlfcn.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

/* Mono passes CharSet.Unicode strings as UTF-16; dlopen wants UTF-8. */
static char *utf8(const unsigned short *w) {
  size_t n = 0;
  while (w[n]) n++;
  char *s = malloc(n * 3 + 1), *o = s;
  for (size_t i = 0; i < n; i++) {
    unsigned c = w[i];
    if (c >= 0xd800 && c < 0xdc00 && w[i + 1] >= 0xdc00 && w[i + 1] < 0xe000)
      c = 0x10000 + ((c - 0xd800) << 10) + (w[++i] - 0xdc00);
    if (c < 0x80) *o++ = c;
    else if (c < 0x800) { *o++ = 0xc0 | c >> 6; *o++ = 0x80 | (c & 0x3f); }
    else if (c < 0x10000) {
      *o++ = 0xe0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3f); *o++ = 0x80 | (c & 0x3f);
    } else {
      *o++ = 0xf0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3f);
      *o++ = 0x80 | (c >> 6 & 0x3f); *o++ = 0x80 | (c & 0x3f);
    }
  }
  *o = 0;
  return s;
}

/* On failure errno carries the Win32 code that Marshal.GetLastWin32Error reads, as Windows sets
   it: ERROR_MOD_NOT_FOUND (126) when the file can't be read, else ERROR_BAD_EXE_FORMAT (193).
   dlerror, which says why, goes to standard error. */
void *LoadLibrary(const unsigned short *name) {
  char *path = utf8(name);
  void *h = dlopen(path, RTLD_NOW);
  if (!h) {
    const char *why = dlerror();
    errno = access(path, R_OK) == 0 ? 193 : 126;
    fprintf(stderr, "[loader] %s\n", why);
  }
  free(path);
  return h;
}

void *GetProcAddress(void *h, const char *name) { return dlsym(h, name); }

int SetDllDirectory(const unsigned short *name) { (void)name; return 1; }
