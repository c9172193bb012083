/*
 * Stand-in for the Windows API that the scanner helper (004) and the image receiver (003)
 * import from User32 and Kernel32, for running them under Mono, which maps the DLL names
 * here through the dllmap in each exe's config file.
 * - GetPrivateProfileString / GetPrivateProfileInt read INI files.
 * - FindWindow / GetWindowText answer with the windows that the ScanSnap Home stand-in
 *   (stubs/ScanSnapHome) shows: one "class<TAB>title" line each in $TMPDIR/ScanSnapHome.windows;
 *   a window's handle is its line number.
 * - MessageBox writes its caption and text to stderr.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

/* Copies the value of key in section of the INI file into out; returns 1 when found. */
static int read_ini_value(const char *section, const char *key, const char *file, char *out, size_t size)
{
    char line[4096];
    int in_section = 0, found = 0;
    FILE *f = fopen(file, "r");
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *s = trim(line), *eq;
        if (*s == '[') {
            char *close = strchr(s, ']');
            if (close) *close = '\0';
            in_section = strcasecmp(trim(s + 1), section) == 0;
        } else if (in_section && (eq = strchr(s, '=')) != NULL) {
            *eq = '\0';
            if (strcasecmp(trim(s), key) == 0) {
                snprintf(out, size, "%s", trim(eq + 1));
                found = 1;
            }
        }
    }
    fclose(f);
    return found;
}

int GetPrivateProfileString(const char *app, const char *key, const char *def, char *buf, unsigned int size, const char *file)
{
    if (size == 0) return 0;
    if (!read_ini_value(app, key, file, buf, size)) snprintf(buf, size, "%s", def ? def : "");
    return (int)strlen(buf);
}

unsigned int GetPrivateProfileInt(const char *app, const char *key, int def, const char *file)
{
    char value[64];
    if (!read_ini_value(app, key, file, value, sizeof value) || !isdigit((unsigned char)value[0]) && value[0] != '-')
        return (unsigned int)def;
    return (unsigned int)strtol(value, NULL, 10);
}

static FILE *open_windows(void)
{
    char path[4096];
    const char *tmp = getenv("TMPDIR");
    snprintf(path, sizeof path, "%s/ScanSnapHome.windows", tmp && *tmp ? tmp : "/tmp");
    return fopen(path, "r");
}

/* Finds the window line number (from 1) for class and title, either of which may be NULL; 0 when none. */
static long find_window(const char *cls, const char *title, long handle, char *title_out, size_t size)
{
    char line[1024];
    long n = 0, found = 0;
    FILE *f = open_windows();
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *tab = strchr(line, '\t');
        n++;
        if (!tab) continue;
        *tab = '\0';
        tab[1 + strcspn(tab + 1, "\r\n")] = '\0';
        if (handle ? n == handle : (!cls || strcmp(cls, line) == 0) && (!title || strcmp(title, tab + 1) == 0)) {
            found = n;
            if (title_out) snprintf(title_out, size, "%s", tab + 1);
        }
    }
    fclose(f);
    return found;
}

void *FindWindow(const char *cls, const char *title)
{
    return (void *)find_window(cls, title, 0, NULL, 0);
}

int GetWindowText(void *hwnd, char *buf, int max)
{
    if (max <= 0) return 0;
    buf[0] = '\0';
    if (!hwnd || !find_window(NULL, NULL, (long)hwnd, buf, (size_t)max)) return 0;
    return (int)strlen(buf);
}

int MessageBox(void *hwnd, const char *text, const char *caption, unsigned int type)
{
    fprintf(stderr, "%s: %s\n", caption ? caption : "", text ? text : "");
    fflush(stderr);
    return 1; /* IDOK */
}
