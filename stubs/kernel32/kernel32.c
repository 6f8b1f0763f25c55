/* Stand-in, on Linux, for the one kernel32 call that the tray makes: GetNamedPipeServerSessionId.
 * A .NET named pipe is a Unix socket there, and the handle is its descriptor; the pipe server's
 * user id stands for its session, so a server run by root counts as session 0. */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/socket.h>

int GetNamedPipeServerSessionId(intptr_t pipe, uint32_t *serverSessionId)
{
    struct ucred cred;
    socklen_t length = sizeof cred;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &cred, &length) != 0)
        return 0;
    *serverSessionId = cred.uid;
    return 1;
}
