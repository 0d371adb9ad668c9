/*
 * Stand-in for the Windows C/C++ runtime that src/Module1.cs calls: operator new and delete (as
 * `new` and `delete`), `allocate`, _cexit, and the runtime's fatal error paths. Built by the module's
 * build into libmsvcrt.so; Module1.dll.config maps "msvcrt" to it.
 *
 * The module keeps pointers in 32 bits, as the 32-bit Windows module it was, so every block lies
 * below 4 GiB: each is its own mapping at a low address, with its length kept in front of it.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/mman.h>
#include <unistd.h>

#ifndef MAP_FIXED_NOREPLACE
#define MAP_FIXED_NOREPLACE 0x100000
#endif

#define LOW_START 0x10000000UL
#define LOW_LIMIT 0x100000000UL
#define HEADER 16

static uintptr_t next_address = LOW_START;

void *new(unsigned int size)
{
    size_t page = (size_t) sysconf(_SC_PAGESIZE);
    size_t length = ((size_t) size + HEADER + page - 1) / page * page;
    int wrapped = 0;
    for (;;) {
        uintptr_t at = __atomic_fetch_add(&next_address, length, __ATOMIC_RELAXED);
        if (at + length > LOW_LIMIT) {
            /* The low range is used up once: start again from its bottom, where blocks were freed. */
            if (wrapped++)
                return NULL;
            __atomic_store_n(&next_address, LOW_START, __ATOMIC_RELAXED);
            continue;
        }
        void *block = mmap((void *) at, length, PROT_READ | PROT_WRITE,
                           MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (block == (void *) at) {
            *(size_t *) block = length;
            return (char *) block + HEADER;
        }
        /* A kernel that doesn't know MAP_FIXED_NOREPLACE takes the address as a hint only. */
        if (block != MAP_FAILED)
            munmap(block, length);
    }
}

void *allocate(unsigned int size)
{
    return new(size);
}

void delete(void *ptr)
{
    if (ptr != NULL) {
        char *block = (char *) ptr - HEADER;
        munmap(block, *(size_t *) block);
    }
}

void _cexit(void)
{
    fflush(NULL);
}

void _invalid_parameter_noinfo_noreturn(void)
{
    fputs("An invalid parameter was passed to a C runtime function.\n", stderr);
    abort();
}

void reportAllocationOverflow(void)
{
    fputs("The size of an allocation overflowed.\n", stderr);
    abort();
}
