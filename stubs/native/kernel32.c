/*
 * Stand-in for Windows' kernel32.dll: GetNamedPipeServerProcessId, which NativeMethods imports.
 * Under Mono a named pipe is a Unix socket and its handle the socket descriptor, so the server's
 * process id is the peer's, read with SO_PEERCRED.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/socket.h>

int32_t GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *serverProcessId)
{
    struct ucred credentials;
    socklen_t length = sizeof(credentials);
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &credentials, &length) != 0)
    {
        return 0;
    }
    *serverProcessId = (uint32_t)credentials.pid;
    return 1;
}
