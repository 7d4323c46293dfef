/* Stand-in for the Windows API that InstallerDB's Common declares from kernel32.dll. */
#include <stdint.h>

int CloseHandle(intptr_t handle)
{
    return 1;
}
