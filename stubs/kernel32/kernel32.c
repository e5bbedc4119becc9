/*
 * Stand-in for Windows' KERNEL32.DLL on Linux: the two INI writes that update.exe calls.
 * Built into libkernel32.so and loaded into Mono with LD_PRELOAD (see README.md).
 * INI files are kept in Shift_JIS (code page 932), as update.exe reads them;
 * in a file path, '\' is a separator, as on Windows.
 */
#define _GNU_SOURCE
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* len bytes of in, converted between two encodings and ended by a NUL; NULL on failure */
static char *convert(const char *to, const char *from, const char *in, size_t len, size_t *out_len)
{
    size_t left = len * 3;
    char *out = calloc(left + 1, 1), *dst = out, *src = (char *)in;
    iconv_t cd = iconv_open(to, from);

    if (cd == (iconv_t)-1 || iconv(cd, &src, &len, &dst, &left) == (size_t)-1)
    {
        free(out);
        out = NULL;
    }
    else if (out_len) *out_len = dst - out;
    if (cd != (iconv_t)-1) iconv_close(cd);
    return out;
}

/* the line at s is an entry: with key, that key's; without it, any */
static int is_entry(const char *s, const char *key)
{
    size_t n = key ? strlen(key) : 0;

    if (!key) return s[strcspn(s, "=\n")] == '=';
    if (strncasecmp(s, key, n) != 0) return 0;
    s += n + strspn(s + n, " \t");
    return *s == '=';
}

/*
 * Rewrites the section of file: with key, that key's line is replaced by add;
 * without it, every entry is dropped. What is not replaced is added at the end
 * of the section, or in a new section at the end of the file.
 */
static int write_ini(const char *section, const char *key, const char *add, const char *file)
{
    char *path = strdup(file), *raw = NULL, *text = NULL, *line, *next, *s, *pending = NULL, *buf = NULL, *out_text;
    size_t n = 0, buf_len, out_len, size = strlen(section);
    int in_section = 0, found = 0, done = 0, ok = 0;
    FILE *f;

    for (s = path; *s; s++) if (*s == '\\') *s = '/';

    if ((f = fopen(path, "rb")) != NULL)
    {
        fseek(f, 0, SEEK_END);
        n = ftell(f);
        rewind(f);
        raw = malloc(n + 1);
        n = fread(raw, 1, n, f);
        fclose(f);
    }
    text = convert("UTF-8", "CP932", raw ? raw : "", n, &n);
    f = open_memstream(&buf, &buf_len);

    for (line = text; line && *line; line = next)
    {
        next = line + strcspn(line, "\n");
        if (*next) next++;
        s = line + strspn(line, " \t");

        if (in_section && (*s == '\r' || *s == '\n'))
        {
            if (!pending) pending = line;
            continue;
        }
        if (in_section && *s == '[')
        {
            if (!done) fputs(add, f);
            done = 1;
        }
        if (pending) fwrite(pending, 1, line - pending, f);
        pending = NULL;

        if (*s == '[')
        {
            in_section = strncasecmp(s + 1, section, size) == 0 && s[size + 1] == ']';
            found |= in_section;
        }
        else if (in_section && !done && is_entry(s, key))
        {
            if (key) fputs(add, f);
            done = key != NULL;
            continue;
        }
        fwrite(line, 1, next - line, f);
        if (next[-1] != '\n') fputs("\r\n", f);
    }
    if (!found) fprintf(f, "[%s]\r\n", section);
    if (!done) fputs(add, f);
    if (pending) fputs(pending, f);
    fclose(f);

    if (text && (out_text = convert("CP932", "UTF-8", buf, buf_len, &out_len)) != NULL)
    {
        if ((f = fopen(path, "wb")) != NULL)
        {
            ok = fwrite(out_text, 1, out_len, f) == out_len;
            ok &= fclose(f) == 0;
        }
        free(out_text);
    }
    free(path);
    free(raw);
    free(text);
    free(buf);
    return ok;
}

unsigned int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char *add;
    int ok;

    if (asprintf(&add, "%s=%s\r\n", key, value) < 0) return 0;
    ok = write_ini(section, key, add, file);
    free(add);
    return ok;
}

/* UTF-16 text of n code units, as UTF-8 */
static char *from_utf16(const uint16_t *s, size_t n, size_t *len)
{
    return convert("UTF-8", "UTF-16LE", (const char *)s, n * 2, len);
}

static size_t length16(const uint16_t *s)
{
    size_t n = 0;

    while (s[n]) n++;
    return n;
}

/* data: "key=value" entries, each ended by a NUL, the list ended by an empty entry */
unsigned int WritePrivateProfileSection(const uint16_t *section, const uint16_t *data, const uint16_t *file)
{
    size_t n = 0, len = 0, i;
    char *name = from_utf16(section, length16(section), NULL), *path = from_utf16(file, length16(file), NULL);
    char *list, *add, *p;
    int ok = 0;

    while (data[n] || (n > 0 && data[n + 1])) n++;
    list = from_utf16(data, n ? n + 1 : 0, &len);
    p = add = malloc(len * 2 + 1);
    for (i = 0; list && i < len; i++)
    {
        if (list[i]) *p++ = list[i];
        else *p++ = '\r', *p++ = '\n';
    }
    *p = '\0';

    if (name && path && list) ok = write_ini(name, NULL, add, path);
    free(name);
    free(path);
    free(list);
    free(add);
    return ok;
}
