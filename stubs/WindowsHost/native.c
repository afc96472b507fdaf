/*
 * Stand-in for the Windows host's native entries that src/ calls, built into libuser32.so,
 * libadvapi32.so, libKernel32.so and libmpr.so:
 * - ExitWindowsEx records the request (a line "ExitWindowsEx flags reason" appended to the file that
 *   WINDOWS_HOST_LOG names, else standard error) and never powers off; it needs the privilege, so root.
 * - OpenProcessToken, LookupPrivilegeValue and AdjustTokenPrivileges: a privilege is assigned to root only.
 * - LogonUser and WNetAddConnection2 check the accounts and shares listed in the file that WINDOWS_HOST
 *   names, one a line:
 *       account DOMAIN\user password      (DOMAIN "." for a local account)
 *       share \\server\name
 *   with Windows' error codes: 1326 bad account or password, 67 unknown share, 1219 a share already
 *   connected under another user. Connections last until WNetCancelConnection2 or the process ends.
 * The last error is kept in errno, where Mono reads it for SetLastError.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_BAD_NET_NAME 67
#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define ERROR_PRIVILEGE_NOT_HELD 1314
#define ERROR_LOGON_FAILURE 1326
#define ERROR_SESSION_CREDENTIAL_CONFLICT 1219
#define ERROR_NOT_CONNECTED 2250
#define MAX_CONNECTIONS 64

typedef struct
{
    int32_t dwScope, dwType, dwDisplayType, dwUsage;
    const char *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCE;

static struct { char share[256]; char user[256]; } connections[MAX_CONNECTIONS];

static int fail(int error)
{
    errno = error;
    return 0;
}

/* Is there a line "<kind> <first> [<second>]" in the host file? A NULL second is not compared. */
static int listed(const char *kind, const char *first, const char *second)
{
    const char *path = getenv("WINDOWS_HOST");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[1024], k[64], f[512], s[512];
    int found = 0;
    while (file && !found && fgets(line, sizeof line, file))
    {
        s[0] = '\0';
        if (sscanf(line, "%63s %511s %511s", k, f, s) >= 2 && strcmp(k, kind) == 0 &&
            strcasecmp(f, first) == 0 && (second == NULL || strcmp(s, second) == 0))
            found = 1;
    }
    if (file)
        fclose(file);
    return found;
}

/* "user" and ".\user" are local accounts; "DOMAIN\user" is split. */
static int valid_account(const char *domain, const char *user, const char *password)
{
    char account[512];
    const char *slash = user ? strchr(user, '\\') : NULL;
    if (!user || !*user)
        return 0;
    if (slash)
        snprintf(account, sizeof account, "%s", user);
    else
        snprintf(account, sizeof account, "%s\\%s", domain && *domain ? domain : ".", user);
    return listed("account", account, password ? password : "");
}

int ExitWindowsEx(uint32_t flags, uint32_t reason)
{
    const char *path = getenv("WINDOWS_HOST_LOG");
    FILE *log;
    if (geteuid() != 0)
        return fail(ERROR_PRIVILEGE_NOT_HELD);
    log = path ? fopen(path, "a") : stderr;
    if (!log)
        return fail(errno);
    fprintf(log, "ExitWindowsEx %u %u\n", flags, reason);
    if (log != stderr)
        fclose(log);
    errno = 0;
    return 1;
}

int CloseHandle(void *handle)
{
    return handle != NULL;
}

int OpenProcessToken(void *process, uint32_t access, void **token)
{
    *token = (void *)(intptr_t)getpid();
    errno = 0;
    return 1;
}

int LookupPrivilegeValue(const char *system, const char *name, int64_t *luid)
{
    size_t length = name ? strlen(name) : 0;
    if (length < 12 || strncmp(name, "Se", 2) != 0 || strcmp(name + length - 9, "Privilege") != 0)
        return fail(ERROR_NO_SUCH_PRIVILEGE);
    *luid = (int64_t)length;
    errno = 0;
    return 1;
}

/* As on Windows, it succeeds without assigning the privilege and says so in the last error. */
int AdjustTokenPrivileges(void *token, int disableAll, void *newState, uint32_t length, void *previous, uint32_t *returnLength)
{
    errno = geteuid() == 0 ? 0 : ERROR_NOT_ALL_ASSIGNED;
    return 1;
}

int LogonUser(const char *user, const char *domain, const char *password, uint32_t type, uint32_t provider, void **token)
{
    if (!valid_account(domain, user, password))
        return fail(ERROR_LOGON_FAILURE);
    *token = (void *)1;
    errno = 0;
    return 1;
}

uint32_t WNetAddConnection2(NETRESOURCE *resource, const char *password, const char *user, uint32_t flags)
{
    int i, free_slot = -1;
    if (!resource->lpRemoteName || !listed("share", resource->lpRemoteName, NULL))
        return ERROR_BAD_NET_NAME;
    if (!valid_account(NULL, user, password))
        return ERROR_LOGON_FAILURE;
    for (i = 0; i < MAX_CONNECTIONS; i++)
    {
        if (connections[i].share[0] == '\0')
            free_slot = free_slot < 0 ? i : free_slot;
        else if (strcasecmp(connections[i].share, resource->lpRemoteName) == 0)
            return strcasecmp(connections[i].user, user) == 0 ? 0 : ERROR_SESSION_CREDENTIAL_CONFLICT;
    }
    if (free_slot >= 0)
    {
        snprintf(connections[free_slot].share, sizeof connections[free_slot].share, "%s", resource->lpRemoteName);
        snprintf(connections[free_slot].user, sizeof connections[free_slot].user, "%s", user);
    }
    return 0;
}

uint32_t WNetCancelConnection2(const char *name, uint32_t flags, int force)
{
    int i;
    for (i = 0; i < MAX_CONNECTIONS; i++)
    {
        if (connections[i].share[0] != '\0' && strcasecmp(connections[i].share, name) == 0)
        {
            connections[i].share[0] = '\0';
            return 0;
        }
    }
    return ERROR_NOT_CONNECTED;
}
