/* Stand-in for the Windows Wtsapi32.dll functions the extension calls:
 * WTSQuerySessionInformation (class WTSSessionInfoEx only) and WTSFreeMemory.
 * The session is locked while $STANDIN_HOME/device/session_locked exists. */
#include "standin.h"
#include <stdint.h>
#include <pwd.h>
#include <stddef.h>
#include <time.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_SUPPORTED 50
#define ERROR_NOT_ENOUGH_MEMORY 8
#define WTS_CURRENT_SESSION 0xFFFFFFFFu
#define CONSOLE_SESSION 1u
#define WTSSessionInfoEx 25
#define WTSActive 0
#define WTS_SESSIONSTATE_LOCK 0
#define WTS_SESSIONSTATE_UNLOCK 1

/* WTSINFOEX with WTSINFOEX_LEVEL1_A, laid out as Mono marshals the extension's declaration
 * of it (CheckLockScreenStatusMessageHandler.WTSInfoExResponse): the entry point without
 * suffix is the ANSI one and the names are ANSI (ByValTStr, default CharSet); its
 * LargeInteger is [StructLayout(Explicit, Size = 8)] without Pack, which Mono aligns to
 * 1 byte, so nothing is padded. (Windows aligns LARGE_INTEGER to 8: Data at 8,
 * SessionFlags at 16, the times at 96, 160 bytes in all.) */
typedef struct __attribute__((packed)) {
    uint32_t SessionId;
    int32_t SessionState;
    int32_t SessionFlags;
    char WinStationName[33];
    char UserName[21];
    char DomainName[18];
    int64_t LogonTime, ConnectTime, DisconnectTime, LastInputTime, CurrentTime;
    uint32_t IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames;
    uint32_t IncomingCompressedBytes, OutgoingCompressedBytes;
} WTSINFOEX_LEVEL1_A;

typedef struct __attribute__((packed)) {
    uint32_t Level;
    union __attribute__((packed)) {
        WTSINFOEX_LEVEL1_A WTSInfoExLevel1;
    } Data;
} WTSINFOEXA;

/* Windows FILETIME: 100 ns units since 1601-01-01. */
static int64_t filetime(time_t sec, long nsec)
{
    return ((int64_t)sec + 11644473600LL) * 10000000LL + nsec / 100;
}

static void copy_name(char *dst, size_t size, const char *src)
{
    snprintf(dst, size, "%s", src ? src : "");
}

BOOL WTSQuerySessionInformation(void *hServer, uint32_t sessionId, int infoClass,
                                void **ppBuffer, uint32_t *pBytesReturned)
{
    (void)hServer;
    if (!ppBuffer || !pBytesReturned ||
        (sessionId != WTS_CURRENT_SESSION && sessionId != CONSOLE_SESSION)) {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    if (infoClass != WTSSessionInfoEx) {
        errno = ERROR_NOT_SUPPORTED;
        return FALSE;
    }
    WTSINFOEXA *info = calloc(1, sizeof *info);
    if (!info) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return FALSE;
    }
    WTSINFOEX_LEVEL1_A *l1 = &info->Data.WTSInfoExLevel1;
    info->Level = 1;
    l1->SessionId = CONSOLE_SESSION;
    l1->SessionState = WTSActive;
    l1->SessionFlags = standin_exists("session_locked") ? WTS_SESSIONSTATE_LOCK : WTS_SESSIONSTATE_UNLOCK;
    copy_name(l1->WinStationName, sizeof l1->WinStationName, "Console");
    const char *user = getenv("USER");
    struct passwd *pw = user ? NULL : getpwuid(geteuid());
    copy_name(l1->UserName, sizeof l1->UserName, user ? user : pw ? pw->pw_name : "");
    char host[256] = "";
    gethostname(host, sizeof host - 1);
    copy_name(l1->DomainName, sizeof l1->DomainName, host);

    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    l1->CurrentTime = filetime(now.tv_sec, now.tv_nsec);
    char path[PATH_MAX];
    struct stat st;
    if (standin_device_path(path, sizeof path, "last_input", 0) == 0 && stat(path, &st) == 0)
        l1->LastInputTime = filetime(st.st_mtim.tv_sec, st.st_mtim.tv_nsec);

    *ppBuffer = info;
    *pBytesReturned = sizeof *info;
    return TRUE;
}

void WTSFreeMemory(void *pMemory)
{
    free(pMemory);
}

_Static_assert(sizeof(WTSINFOEXA) == 152, "WTSINFOEXA layout");
_Static_assert(offsetof(WTSINFOEXA, Data.WTSInfoExLevel1.SessionFlags) == 12, "SessionFlags offset");
_Static_assert(offsetof(WTSINFOEXA, Data.WTSInfoExLevel1.CurrentTime) == 120, "CurrentTime offset");
