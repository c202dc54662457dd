/* UTF-16 strings, as Mono passes them for CharSet.Unicode, for the Windows stand-ins in stubs/. */
#include <stddef.h>
#include <stdint.h>

typedef uint16_t wchar16;

/* UTF-16 from Mono's CharSet.Unicode marshalling to UTF-8. */
static inline void narrow(const wchar16 *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16 for Mono; fails when the text does not fit in size units with its terminator. */
static inline int widen(const char *in, wchar16 *out, size_t size)
{
    size_t n = 0;
    for (const unsigned char *p = (const unsigned char *)in; *p;) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = c << 6 | (*p++ & 0x3F);
        if (n + (c >= 0x10000 ? 2 : 1) >= size) return 0;
        if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 | c >> 10; out[n++] = 0xDC00 | (c & 0x3FF); }
        else out[n++] = c;
    }
    out[n] = 0;
    return 1;
}
