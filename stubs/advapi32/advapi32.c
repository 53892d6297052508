/*
 * Stand-in for Windows' sign-in calls that Auth.cs imports from advapi32.dll and kernel32.dll.
 * Built as libadvapi32.so and libkernel32.so beside OPCNETLink.exe, where Mono looks for them.
 * LogonUserA checks this machine's local accounts (shadow passwords, so it needs root); the token
 * it hands back is the account's uid, which is what Mono's WindowsIdentity takes.
 */
#include <crypt.h>
#include <pwd.h>
#include <shadow.h>
#include <stdint.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

int LogonUserA(const char *user, const char *domain, const char *password,
               int logonType, int logonProvider, intptr_t *token)
{
    char host[256] = "";
    struct passwd *account = getpwnam(user);
    struct spwd *shadow = getspnam(user);
    const char *hash;

    gethostname(host, sizeof host - 1);
    /* "." is the local account database, as is this machine's own name. */
    if (strcmp(domain, ".") != 0 && strcasecmp(domain, host) != 0)
        return 0;
    if (account == NULL || shadow == NULL)
        return 0;
    hash = crypt(password, shadow->sp_pwdp);
    if (hash == NULL || strcmp(hash, shadow->sp_pwdp) != 0)
        return 0;
    *token = account->pw_uid;
    return 1;
}

int DuplicateToken(intptr_t token, int impersonationLevel, intptr_t *newToken)
{
    *newToken = token;
    return 1;
}

/* Returns the thread to the process's own identity: its real uid. */
int RevertToSelf(void)
{
    return seteuid(getuid()) == 0;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}
