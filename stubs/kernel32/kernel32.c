/* Stand-in for the two Windows kernel32.dll calls the kit makes to log its private memory, read from /proc on Linux. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct
{
    uint32_t cb;
    uint32_t PageFaultCount;
    size_t PeakWorkingSetSize;
    size_t WorkingSetSize;
    size_t QuotaPeakPagedPoolUsage;
    size_t QuotaPagedPoolUsage;
    size_t QuotaPeakNonPagedPoolUsage;
    size_t QuotaNonPagedPoolUsage;
    size_t PagefileUsage;
    size_t PeakPagefileUsage;
    size_t PrivateUsage;
} PROCESS_MEMORY_COUNTERS_EX;

/* Windows' pseudo handle for the calling process. */
void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}

/* A "Name:   1234 kB" line of /proc/self/status, in bytes; 0 when absent. */
static size_t status_bytes(const char *name)
{
    char line[256];
    unsigned long kb = 0;
    size_t n = strlen(name);
    FILE *f = fopen("/proc/self/status", "r");
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f))
    {
        if (strncmp(line, name, n) == 0 && line[n] == ':')
        {
            sscanf(line + n + 1, "%lu", &kb);
            break;
        }
    }
    fclose(f);
    return (size_t)kb * 1024;
}

int K32GetProcessMemoryInfo(void *process, PROCESS_MEMORY_COUNTERS_EX *counters, uint32_t size)
{
    if (process != GetCurrentProcess() || !counters || size < sizeof *counters)
        return 0;
    memset(counters, 0, sizeof *counters);
    counters->cb = sizeof *counters;
    counters->WorkingSetSize = status_bytes("VmRSS");
    counters->PeakWorkingSetSize = status_bytes("VmHWM");
    /* Windows' private bytes are the process's own memory: on Linux its anonymous resident pages. */
    counters->PrivateUsage = status_bytes("RssAnon");
    if (counters->PrivateUsage == 0)
        counters->PrivateUsage = counters->WorkingSetSize;
    counters->PagefileUsage = counters->PrivateUsage;
    counters->PeakPagefileUsage = counters->PrivateUsage;
    return 1;
}
