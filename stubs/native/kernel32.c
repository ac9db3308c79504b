/*
 * Stand-in for the one function of Windows' kernel32.dll that Utilities imports, GetDiskFreeSpaceEx,
 * written for this project so its code can run on Linux: it answers from the file system with statvfs.
 * Built as kernel32.dll beside the assemblies, where Mono finds it.
 */
#include <stdint.h>
#include <sys/statvfs.h>

int GetDiskFreeSpaceEx(const char *directoryName, uint64_t *freeBytesAvailable, uint64_t *totalNumberOfBytes, uint64_t *totalNumberOfFreeBytes)
{
    struct statvfs s;
    if (directoryName == 0 || statvfs(directoryName, &s) != 0)
    {
        return 0;
    }
    *freeBytesAvailable = (uint64_t)s.f_bavail * s.f_frsize;
    *totalNumberOfBytes = (uint64_t)s.f_blocks * s.f_frsize;
    *totalNumberOfFreeBytes = (uint64_t)s.f_bfree * s.f_frsize;
    return 1;
}
