/* Stand-in for the Windows libraries that MT4Bridge's Module1 imports (msvcr90.dll, kernel32.dll),
   built as libmsvcr90.so and libkernel32.so for Mono: only the functions that are called.
   strlen comes from libc, which this library links. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

/* Copies up to count characters and the terminator when they fit in size; else leaves an empty
   string. */
int strncpy_s(char *dest, unsigned size, const char *src, unsigned count)
{
    size_t n;
    if (dest == NULL || size == 0)
        return EINVAL;
    if (src == NULL) {
        dest[0] = '\0';
        return EINVAL;
    }
    n = strnlen(src, count);
    if (n >= size) {
        dest[0] = '\0';
        return ERANGE;
    }
    memcpy(dest, src, n);
    dest[n] = '\0';
    return 0;
}

/* The process already has its terminal. */
int AllocConsole(void)
{
    return 1;
}

void _cexit(void)
{
    fflush(NULL);
}

/* Pointers are encoded by XOR with a per-process value. */
static uintptr_t cookie(void)
{
    return (uintptr_t)0x5A3C96E1u ^ ((uintptr_t)getpid() << 12);
}

void *_encode_pointer(void *p)
{
    return (void *)((uintptr_t)p ^ cookie());
}

void *_decode_pointer(void *p)
{
    return (void *)((uintptr_t)p ^ cookie());
}
