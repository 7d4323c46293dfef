/* Stand-in for the Windows API that InstallerDB's Common declares from user32.dll: there are no
 * windows to hide. */
#include <stdint.h>

int ShowWindow(intptr_t window, int command)
{
    return 1;
}
