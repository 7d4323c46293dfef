/* Stand-in for the Windows API that InstallerDB's Common declares from advapi32.dll. A token is
 * the local account's uid; sign-in is not rebuilt, so LogonUser checks no password. */
#include <pwd.h>
#include <stdint.h>
#include <errno.h>
#include <stddef.h>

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
