/* Stand-in for kernel32.dll on a machine without Windows (built into libkernel32.so, which Mono
   loads beside the add-in for DllImport("kernel32.dll") through dllmap.config). It exports only
   what the add-in calls: global memory for the clipboard fallback (GlobalAlloc/Lock/Unlock/Free),
   and GetModuleHandleW / GetCurrentThreadId for the keyboard hook. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>

#define GMEM_ZEROINIT 0x0040

/* An HGLOBAL points at this header; the data follows it. */
typedef struct global_block {
    size_t size;
    int locks;
    long long data[];
} global_block;

intptr_t GlobalAlloc(uint32_t flags, uintptr_t bytes)
{
    global_block *b = malloc(sizeof(global_block) + bytes);
    if (!b) return 0;
    b->size = bytes;
    b->locks = 0;
    if (flags & GMEM_ZEROINIT) memset(b->data, 0, bytes);
    return (intptr_t)b;
}

void *GlobalLock(intptr_t mem)
{
    global_block *b = (global_block *)mem;
    if (!b) return NULL;
    __atomic_add_fetch(&b->locks, 1, __ATOMIC_SEQ_CST);
    return b->data;
}

/* Nonzero while the block is still locked, like Windows. */
int GlobalUnlock(intptr_t mem)
{
    global_block *b = (global_block *)mem;
    if (!b) return 0;
    int left = __atomic_sub_fetch(&b->locks, 1, __ATOMIC_SEQ_CST);
    if (left < 0) { __atomic_store_n(&b->locks, 0, __ATOMIC_SEQ_CST); return 0; }
    return left > 0;
}

/* NULL on success. */
intptr_t GlobalFree(intptr_t mem)
{
    free((void *)mem);
    return 0;
}

/* Only the calling program's own module (name NULL) is known here. */
intptr_t GetModuleHandleW(const uint16_t *name)
{
    if (name) return 0;
    return (intptr_t)dlopen(NULL, RTLD_LAZY);
}

/* The same id user32's thread queues use. */
uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}
