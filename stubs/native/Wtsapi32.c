/*
 * Stand-in for Windows' Wtsapi32.dll: the two functions that NativeMethods imports.
 * WTSQuerySessionInformation answers WTSUserName with the name of the user running the process
 * (an ANSI string) and WTSSessionId with the session asked for, and fails for other classes.
 * Buffers are malloc'd, and WTSFreeMemory frees them.
 */
#include <pwd.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WTS_SESSION_ID 4
#define WTS_USER_NAME 5

int32_t WTSQuerySessionInformation(void *server, int32_t sessionId, int32_t infoClass, void **buffer, uint32_t *bytesReturned)
{
    if (infoClass == WTS_USER_NAME)
    {
        struct passwd *user = getpwuid(geteuid());
        if (user == NULL)
        {
            return 0;
        }
        *buffer = strdup(user->pw_name);
        *bytesReturned = strlen(user->pw_name) + 1;
        return 1;
    }
    if (infoClass == WTS_SESSION_ID)
    {
        int32_t *id = malloc(sizeof(int32_t));
        *id = sessionId;
        *buffer = id;
        *bytesReturned = sizeof(int32_t);
        return 1;
    }
    return 0;
}

void WTSFreeMemory(void *pointer)
{
    free(pointer);
}
