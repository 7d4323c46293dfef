/* Stand-in for the Windows API that InstallerDB's Common declares from kernel32.dll. A process
 * handle is a pid (see advapi32.c). */
#include <stdint.h>
#include <sys/types.h>
#include <sys/wait.h>

static intptr_t waited_process;
static unsigned waited_exit_code;

int CloseHandle(intptr_t handle)
{
    return 1;
}

unsigned WaitForSingleObject(intptr_t handle, unsigned milliseconds)
{
    int status;
    if (waitpid((pid_t)handle, &status, 0) != (pid_t)handle)
        return 0xFFFFFFFF; /* WAIT_FAILED */
    waited_process = handle;
    waited_exit_code = WIFEXITED(status) ? WEXITSTATUS(status) : 128 + WTERMSIG(status);
    return 0; /* WAIT_OBJECT_0 */
}

int GetExitCodeProcess(intptr_t handle, unsigned *exitCode)
{
    if (handle != waited_process)
        return 0;
    *exitCode = waited_exit_code;
    return 1;
}
