/*
 * Stand-in for KERNEL32's EncodePointer and DecodePointer, which src/Module1.cs calls. Built by the
 * module's build into libkernel32.so; Module1.dll.config maps "KERNEL32.dll" to it.
 *
 * A pointer is encoded by combining it with a secret drawn once per process, so the stored value
 * differs from the pointer and decoding gives the pointer back.
 */
#include <stdint.h>
#include <sys/random.h>
#include <time.h>
#include <unistd.h>

static uintptr_t secret;

__attribute__((constructor)) static void draw_secret(void)
{
    if (getrandom(&secret, sizeof secret, 0) != sizeof secret)
        secret = (uintptr_t) time(NULL) * 2654435761u ^ (uintptr_t) getpid();
    secret |= 1;
}

void *EncodePointer(void *ptr)
{
    return (void *) ((uintptr_t) ptr ^ secret);
}

void *DecodePointer(void *ptr)
{
    return (void *) ((uintptr_t) ptr ^ secret);
}
