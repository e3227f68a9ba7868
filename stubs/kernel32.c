/* Stand-in for Windows' kernel32 (libkernel32.so): GetTickCount64, milliseconds of the monotonic clock. */
#include <stdint.h>
#include <time.h>

uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}
