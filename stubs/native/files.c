/* Temporary-folder helpers shared by the clustalo.dll and dnaml.dll stand-ins. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "files.h"

/* Makes a fresh folder from a mkdtemp template; returns 0 on success. */
int make_dir(char *dir)
{
    return mkdtemp(dir) == NULL;
}

void remove_dir(const char *dir)
{
    char cmd[256];
    snprintf(cmd, sizeof cmd, "rm -rf '%s'", dir);
    system(cmd);
}

/* Writes text to dir/name; returns 0 on success. */
int write_file(const char *dir, const char *name, const char *text)
{
    char path[256];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *f = fopen(path, "w");
    if (f == NULL) return 1;
    fputs(text, f);
    return fclose(f) != 0;
}

/* Copies dir/name into buf, at most len - 1 characters and a terminating zero; returns 0 when
   the file could be read. */
int read_file(const char *dir, const char *name, char *buf, int len)
{
    char path[256];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *f = fopen(path, "r");
    if (f == NULL) return 1;
    size_t n = len > 0 ? fread(buf, 1, len - 1, f) : 0;
    if (len > 0) buf[n] = '\0';
    fclose(f);
    return 0;
}
