/* Stand-in for the Windows API that InstallerDB's Common declares from advapi32.dll. A token is
 * the local account's uid; sign-in is not rebuilt, so LogonUser checks no password. */
#include <pwd.h>
#include <grp.h>
#include <stdint.h>
#include <stddef.h>
#include <errno.h>
#include <ftw.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct
{
    intptr_t hProcess;
    intptr_t hThread;
    int dwProcessId;
    int dwThreadId;
} PROCESS_INFORMATION;

int LogonUser(const char *user, const char *domain, const char *password, int type, int provider, intptr_t *token)
{
    struct passwd *account = getpwnam(user);
    *token = 0;
    if (account == NULL)
    {
        errno = 1326; /* ERROR_LOGON_FAILURE */
        return 0;
    }
    *token = account->pw_uid;
    return 1;
}

int DuplicateTokenEx(intptr_t token, unsigned access, void *attributes, int level, int type, intptr_t *duplicate)
{
    *duplicate = token;
    return 1;
}

static int OpenToEveryAccount(const char *path, const struct stat *status, int type)
{
    chmod(path, status->st_mode | (type == FTW_D ? 0777 : 0666));
    return 0;
}

/* Runs the command line with /bin/sh -c in the given folder, as the token's account. The
 * process handle is its pid. Windows lets the installing administrator write HKLM, so the Mono
 * registry (MONO_REGISTRY_PATH) is first opened to every account. */
int CreateProcessAsUser(intptr_t token, const char *application, const char *commandLine, void *processAttributes, void *threadAttributes, int inheritHandles, unsigned flags, void *environment, const char *directory, void *startupInfo, PROCESS_INFORMATION *information)
{
    struct passwd *account = getpwuid((uid_t)token);
    gid_t group = account != NULL ? account->pw_gid : (gid_t)token;
    pid_t pid;
    if (getenv("MONO_REGISTRY_PATH") != NULL)
        ftw(getenv("MONO_REGISTRY_PATH"), OpenToEveryAccount, 16);
    pid = fork();
    if (pid < 0)
        return 0;
    if (pid == 0)
    {
        if ((directory != NULL && chdir(directory) != 0) || setgroups(0, NULL) != 0 || setgid(group) != 0 || setuid((uid_t)token) != 0)
            _exit(127);
        execl("/bin/sh", "sh", "-c", commandLine, (char *)NULL);
        _exit(127);
    }
    information->hProcess = information->hThread = pid;
    information->dwProcessId = information->dwThreadId = pid;
    return 1;
}
