/* Shared helpers of the native stand-ins (stand-ins for Windows system DLLs and
 * the Reaver device DLLs): the device state folder $STANDIN_HOME/device
 * (default $HOME/.standin/device) and small file helpers. */
#ifndef STANDIN_H
#define STANDIN_H

#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <locale.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
#define TRUE 1
#define FALSE 0

/* mkdir -p for every folder in path (the last component included). */
static inline int standin_mkdirs(const char *path)
{
    char buf[PATH_MAX];
    if (snprintf(buf, sizeof buf, "%s", path) >= (int)sizeof buf)
        return -1;
    for (char *p = buf + 1; ; p++) {
        if (*p == '/' || *p == '\0') {
            char c = *p;
            *p = '\0';
            if (mkdir(buf, 0777) != 0 && errno != EEXIST)
                return -1;
            if (c == '\0')
                return 0;
            *p = c;
        }
    }
}

/* Path of a file in the device folder, read from the environment at each call;
 * create makes the folder. Returns 0 on success. */
static inline int standin_device_path(char *out, size_t size, const char *name, int create)
{
    char dir[PATH_MAX];
    const char *home = getenv("STANDIN_HOME");
    int n;
    if (home && *home)
        n = snprintf(dir, sizeof dir, "%s/device", home);
    else
        n = snprintf(dir, sizeof dir, "%s/.standin/device", getenv("HOME") ? getenv("HOME") : "");
    if (n < 0 || n >= (int)sizeof dir)
        return -1;
    if (create && standin_mkdirs(dir) != 0)
        return -1;
    n = snprintf(out, size, "%s/%s", dir, name);
    return (n < 0 || (size_t)n >= size) ? -1 : 0;
}

static inline int standin_exists(const char *name)
{
    char path[PATH_MAX];
    return standin_device_path(path, sizeof path, name, 0) == 0 && access(path, F_OK) == 0;
}

/* Reads a whole small file into buf (NUL terminated). Returns length or -1. */
static inline int standin_read(const char *name, char *buf, size_t size)
{
    char path[PATH_MAX];
    if (standin_device_path(path, sizeof path, name, 0) != 0)
        return -1;
    FILE *f = fopen(path, "r");
    if (!f)
        return -1;
    size_t n = fread(buf, 1, size - 1, f);
    int err = ferror(f);
    fclose(f);
    if (err)
        return -1;
    buf[n] = '\0';
    return (int)n;
}

/* Replaces a file's content at once (write to a temporary file, then rename). */
static inline int standin_write(const char *name, const char *text)
{
    char path[PATH_MAX], tmp[PATH_MAX + 32];
    if (standin_device_path(path, sizeof path, name, 1) != 0)
        return -1;
    snprintf(tmp, sizeof tmp, "%s.%ld.tmp", path, (long)getpid());
    FILE *f = fopen(tmp, "w");
    if (!f)
        return -1;
    int bad = fputs(text, f) < 0;
    bad |= fclose(f) != 0;
    if (bad || rename(tmp, path) != 0) {
        unlink(tmp);
        return -1;
    }
    return 0;
}

/* Number parsing and printing independent of the process locale. */
static inline locale_t standin_c_locale(void)
{
    static locale_t c;
    if (!c)
        c = newlocale(LC_ALL_MASK, "C", (locale_t)0);
    return c;
}

#endif
