/* Stand-in for the two Windows Kernel32.dll calls that NetSim.Core's SimulationTimer makes
 * (QueryPerformanceFrequency and QueryPerformanceCounter). Mono maps Kernel32.dll to this
 * library through NetSim.Core.dll.config; the counter is the machine's monotonic clock in
 * 100 ns units, the length ManagedThreadPool assumes for a counter tick. */
#include <time.h>

int QueryPerformanceFrequency(long long *frequency)
{
    *frequency = 10000000LL;
    return 1;
}

int QueryPerformanceCounter(long long *count)
{
    struct timespec ts;
    if (clock_gettime(CLOCK_MONOTONIC, &ts) != 0)
        return 0;
    *count = (long long)ts.tv_sec * 10000000LL + ts.tv_nsec / 100;
    return 1;
}
