/*
 * Stand-in for the two INI functions of Windows' kernel32 that src/IniFile.cs calls,
 * GetPrivateProfileString and WritePrivateProfileString, so that NorraDex runs under Mono.
 * The build compiles it into libkernel32.so beside NorraDex.exe. The last error is errno,
 * which Mono hands to Marshal.GetLastWin32Error. Like Windows' last error it is kept for each
 * thread: GetPrivateProfileString sets 0 when it finds the key and 2 (ERROR_FILE_NOT_FOUND)
 * when the file, section or key is missing; WritePrivateProfileString sets it only when it
 * fails, so a write that succeeds leaves the last error of the call before it.
 */
#include <ctype.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_FILE_NOT_FOUND 2

static __thread int last_error;

/* Where a key stands in the file, or where it would go. */
struct spot {
    const char *section_end;  /* start of the line after the section's last non-blank line */
    const char *key, *key_end; /* the key's line, trimmed, or NULL */
    const char *value, *value_end;
};

/* The file's text, empty for a missing file, with Windows' backslashes turned into slashes
   in its name. */
static char *load(const char *path, char **file, long *len)
{
    char *text, *c;
    FILE *f;

    *file = strdup(path);
    for (c = *file; *c; c++)
        if (*c == '\\')
            *c = '/';
    *len = 0;
    f = fopen(*file, "rb");
    if (!f)
        return calloc(1, 1);
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = malloc(*len + 1);
    *len = (long)fread(text, 1, *len, f);
    fclose(f);
    return text;
}

static void trim(const char **b, const char **e)
{
    while (*b < *e && isspace((unsigned char)**b))
        (*b)++;
    while (*e > *b && isspace((unsigned char)(*e)[-1]))
        (*e)--;
}

static int same(const char *b, const char *e, const char *name)
{
    const char *n = name, *n_end = name + strlen(name);

    trim(&b, &e);
    trim(&n, &n_end);
    return e - b == n_end - n && strncasecmp(b, n, e - b) == 0;
}

static struct spot find(const char *text, long len, const char *section, const char *key)
{
    struct spot s = { NULL, NULL, NULL, NULL, NULL };
    const char *line, *end = text + len, *eol, *b, *e, *c;
    int inside = 0;

    for (line = text; line < end; line = eol < end ? eol + 1 : end) {
        eol = memchr(line, '\n', end - line);
        if (!eol)
            eol = end;
        b = line;
        e = eol;
        trim(&b, &e);
        if (b == e)
            continue;
        if (*b == '[') {
            if (s.section_end)
                break;
            c = memchr(b, ']', e - b);
            inside = c && same(b + 1, c, section);
        } else if (inside) {
            c = memchr(b, '=', e - b);
            if (c && same(b, c, key)) {
                s.key = b;
                s.key_end = e;
                s.value = c + 1;
                s.value_end = e;
                trim(&s.value, &s.value_end);
                break;
            }
        }
        if (inside)
            s.section_end = eol < end ? eol + 1 : end;
    }
    return s;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *path)
{
    char *file;
    long len;
    char *text = load(path, &file, &len);
    struct spot s = find(text, len, section, key);
    const char *value = def, *value_end = def + strlen(def);
    long n;

    if (s.key) {
        value = s.value;
        value_end = s.value_end;
    }
    n = value_end - value;
    if (n > size - 1)
        n = size - 1;
    memcpy(buffer, value, n);
    buffer[n] = '\0';
    free(text);
    free(file);
    errno = last_error = s.key ? 0 : ERROR_FILE_NOT_FOUND;
    return (int)n;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value,
                              const char *path)
{
    char *file;
    long len;
    char *text = load(path, &file, &len);
    struct spot s = find(text, len, section, key);
    const char *from, *to;
    FILE *f;

    if (s.key) {
        from = s.key;
        to = s.key_end;
    } else {
        from = to = s.section_end ? s.section_end : text + len;
    }
    f = fopen(file, "wb");
    if (!f) {
        last_error = errno;
        free(text);
        free(file);
        return 0;
    }
    fwrite(text, 1, from - text, f);
    if (!s.key && from > text && from[-1] != '\n')
        fputs("\r\n", f);
    if (!s.section_end)
        fprintf(f, "[%s]\r\n", section);
    fprintf(f, s.key ? "%s=%s" : "%s=%s\r\n", key, value);
    fwrite(to, 1, text + len - to, f);
    fclose(f);
    free(text);
    free(file);
    errno = last_error;
    return 1;
}
