/* Stand-in for the Windows user32.dll functions the extension calls: LockWorkStation,
 * RegisterHotKey / UnregisterHotKey, RegisterPowerSettingNotification,
 * SetForegroundWindow and GetLastInputInfo.
 * State in $STANDIN_HOME/device/: session_locked (the session is locked while it exists),
 * hotkeys (one registration a line: "<window> <id> <modifiers> <vk>"),
 * last_input (its modification time is the time of the last input). */
#include "standin.h"
#include <stdint.h>
#include <sys/file.h>
#include <time.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_HOTKEY_ALREADY_REGISTERED 1409
#define ERROR_HOTKEY_NOT_REGISTERED 1419
#define MOD_NOREPEAT 0x4000u

BOOL LockWorkStation(void)
{
    char path[PATH_MAX];
    if (standin_device_path(path, sizeof path, "session_locked", 1) != 0)
        return FALSE;
    int fd = open(path, O_WRONLY | O_CREAT, 0666);
    if (fd < 0)
        return FALSE;
    close(fd);
    return TRUE;
}

/* Rewrites the hotkeys file under an exclusive lock: drops the line of (hwnd, id) and,
 * when add is set, appends the new registration unless another registration holds the
 * same modifiers and key. Returns 0 or a Windows error code. */
static int update_hotkeys(uintptr_t hwnd, int id, int add, unsigned mods, unsigned vk)
{
    char path[PATH_MAX];
    if (standin_device_path(path, sizeof path, "hotkeys", 1) != 0)
        return errno ? errno : EINVAL;
    int fd = open(path, O_RDWR | O_CREAT, 0666);
    if (fd < 0)
        return errno;
    if (flock(fd, LOCK_EX) != 0) {
        int e = errno;
        close(fd);
        return e;
    }
    FILE *f = fdopen(fd, "r+");
    if (!f) {
        int e = errno;
        close(fd);
        return e;
    }
    char *kept = NULL;
    size_t kept_len = 0;
    FILE *out = open_memstream(&kept, &kept_len);
    if (!out) {
        int e = errno;
        fclose(f);
        return e;
    }
    char line[256];
    int found = 0, result = 0;
    while (fgets(line, sizeof line, f)) {
        char *p = line, *end;
        unsigned long long w = strtoull(p, &end, 0), num[3];
        if (end == p)
            continue;
        int n = 0;
        for (p = end; n < 3; p = end, n++) {
            num[n] = strtoull(p, &end, 0);
            if (end == p)
                break;
        }
        if (n < 3)
            continue;
        int i = (int)num[0];
        unsigned m = (unsigned)num[1], k = (unsigned)num[2];
        if (w == hwnd && i == id) {
            found = 1;
            continue;
        }
        if (add && (m & ~MOD_NOREPEAT) == (mods & ~MOD_NOREPEAT) && k == vk)
            result = ERROR_HOTKEY_ALREADY_REGISTERED;
        fprintf(out, "0x%llx %d 0x%x 0x%x\n", w, i, m, k);
    }
    if (!add && !found)
        result = ERROR_HOTKEY_NOT_REGISTERED;
    if (add && !result)
        fprintf(out, "0x%llx %d 0x%x 0x%x\n", (unsigned long long)hwnd, id, mods, vk);
    fclose(out);
    if (!result) {
        rewind(f);
        if (ftruncate(fd, 0) != 0 || fwrite(kept, 1, kept_len, f) != kept_len || fflush(f) != 0)
            result = errno ? errno : EIO;
    }
    free(kept);
    fclose(f); /* also releases the lock */
    return result;
}

BOOL RegisterHotKey(void *hWnd, int id, unsigned fsModifiers, unsigned vk)
{
    int err = update_hotkeys((uintptr_t)hWnd, id, 1, fsModifiers, vk);
    errno = err; /* read back as Marshal.GetLastWin32Error() */
    return err == 0;
}

BOOL UnregisterHotKey(void *hWnd, int id)
{
    int err = update_hotkeys((uintptr_t)hWnd, id, 0, 0, 0);
    errno = err;
    return err == 0;
}

/* The handle only has to be unique and non-null; no notification is ever sent here. */
void *RegisterPowerSettingNotification(void *hRecipient, const void *powerSettingGuid, int flags)
{
    static uintptr_t next;
    (void)flags;
    if (!hRecipient || !powerSettingGuid) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    return (void *)(__atomic_add_fetch(&next, 1, __ATOMIC_RELAXED) << 4);
}

BOOL SetForegroundWindow(void *hWnd)
{
    (void)hWnd;
    return TRUE;
}

typedef struct {
    uint32_t cbSize;
    uint32_t dwTime;
} LASTINPUTINFO;

/* dwTime on the clock of Environment.TickCount, which Mono reads from CLOCK_MONOTONIC_COARSE
 * (milliseconds since boot, up to a few ms behind CLOCK_MONOTONIC); on the same clock a
 * last input of "now" is never later than a TickCount read afterwards. */
BOOL GetLastInputInfo(LASTINPUTINFO *plii)
{
    if (!plii || plii->cbSize != sizeof(LASTINPUTINFO)) {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    struct timespec mono, real;
#ifdef CLOCK_MONOTONIC_COARSE
    if (clock_gettime(CLOCK_MONOTONIC_COARSE, &mono) != 0)
#endif
        clock_gettime(CLOCK_MONOTONIC, &mono);
    clock_gettime(CLOCK_REALTIME, &real);
    int64_t now = (int64_t)mono.tv_sec * 1000 + mono.tv_nsec / 1000000;
    int64_t last = 0; /* system start */
    char path[PATH_MAX];
    struct stat st;
    if (standin_device_path(path, sizeof path, "last_input", 0) == 0 && stat(path, &st) == 0) {
        int64_t age = ((int64_t)real.tv_sec - st.st_mtim.tv_sec) * 1000
                    + ((int64_t)real.tv_nsec - st.st_mtim.tv_nsec) / 1000000;
        last = now - age;
        if (last < 0)
            last = 0;
        if (last > now)
            last = now;
    }
    plii->dwTime = (uint32_t)last;
    return TRUE;
}
