/* Stand-in for the Win32 memory entry points that the Memória em espera page and Game Mode's memory step call
 * (RealMemoryCleaner), mapped by <dllentry> lines in the Core library's .config. Memory comes from /proc/meminfo:
 * the page cache (Active(file) + Inactive(file)) is the standby list, so "available" is free plus page cache.
 * Purging the standby list drops the page cache (/proc/sys/vm/drop_caches) where this process may; the privilege
 * it needs is held when the process has CAP_SYS_ADMIN. Errors go to errno, which Mono reads as the last error. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    uint32_t length, memory_load;
    uint64_t total_phys, avail_phys, total_page_file, avail_page_file, total_virtual, avail_virtual, avail_ext_virtual;
} MemoryStatusEx;

typedef struct __attribute__((packed)) { uint32_t count; int64_t luid; uint32_t attributes; } TokenPrivileges;

static uint64_t meminfo(const char *key)
{
    char line[256];
    unsigned long long kb = 0;
    size_t n = strlen(key);
    FILE *f = fopen("/proc/meminfo", "r");
    while (f && fgets(line, sizeof line, f))
        if (strncmp(line, key, n) == 0 && line[n] == ':') { sscanf(line + n + 1, "%llu", &kb); break; }
    if (f) fclose(f);
    return kb * 1024;
}

int GlobalMemoryStatusEx(MemoryStatusEx *s)
{
    uint64_t total = meminfo("MemTotal");
    if (total == 0) { errno = 31; return 0; } /* ERROR_GEN_FAILURE */
    uint64_t avail = meminfo("MemFree") + meminfo("Active(file)") + meminfo("Inactive(file)");
    s->memory_load = (uint32_t)((total - avail) * 100 / total);
    s->total_phys = total;
    s->avail_phys = avail;
    s->total_page_file = total + meminfo("SwapTotal");
    s->avail_page_file = avail + meminfo("SwapFree");
    errno = 0;
    return 1;
}

int NtSetSystemInformation(int info_class, const int *info, int length)
{
    if (info_class != 80 || length != sizeof(int) || *info != 4) return (int)0xC0000003; /* STATUS_INVALID_INFO_CLASS */
    FILE *f = fopen("/proc/sys/vm/drop_caches", "w");
    int ok = f && fputs("1\n", f) >= 0;
    if (f && fclose(f) != 0) ok = 0;
    return ok ? 0 : (int)0xC0000022; /* STATUS_ACCESS_DENIED */
}

intptr_t GetCurrentProcess(void) { return -1; }

int CloseHandle(intptr_t handle) { errno = 0; return 1; }

int OpenProcessToken(intptr_t process, uint32_t access, intptr_t *token)
{
    *token = getpid();
    errno = 0;
    return 1;
}

int LookupPrivilegeValueW(const uint16_t *system, const uint16_t *name, int64_t *luid)
{
    static const char want[] = "SeProfileSingleProcessPrivilege";
    for (size_t i = 0; i < sizeof want; i++)
        if (name[i] != (uint16_t)want[i]) { errno = 1313; return 0; } /* ERROR_NO_SUCH_PRIVILEGE */
    *luid = 13; /* SE_PROF_SINGLE_PROCESS_PRIVILEGE */
    errno = 0;
    return 1;
}

int AdjustTokenPrivileges(intptr_t token, int disable_all, const TokenPrivileges *state, int length, void *previous, void *return_length)
{
    char line[256];
    unsigned long long caps = 0;
    FILE *f = fopen("/proc/self/status", "r");
    while (f && fgets(line, sizeof line, f))
        if (sscanf(line, "CapEff: %llx", &caps) == 1) break;
    if (f) fclose(f);
    errno = caps >> 21 & 1 ? 0 : 1300; /* CAP_SYS_ADMIN, else ERROR_NOT_ALL_ASSIGNED */
    return 1;
}
