/* Stand-in for Windows' wtsapi32.dll, built as libwtsapi32.so for Mono (not used on Windows).
 * Only WTSQuerySessionInformation, which the service's timer pass calls first: no session here has a
 * logged-on user, so every session answers true with an empty user and domain name, as the
 * services session (0) does on Windows, and the service takes its machine path. */
#include <stdint.h>

static char empty[1] = "";

int WTSQuerySessionInformation(void *server, int sessionId, int infoClass, char **buffer, uint32_t *bytesReturned)
{
    (void)server; (void)sessionId; (void)infoClass;
    *buffer = empty;
    *bytesReturned = 1;
    return 1;
}
