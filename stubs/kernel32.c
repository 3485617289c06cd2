/* Stand-in for kernel32.dll's two INI functions, which Linux does not have. The launcher declares them with
   CharSet.Unicode, so Mono passes UTF-16 strings; the INI file itself is read and written as UTF-8 text.
   Section and key names match ignoring case, as in Windows. Built by src/Launcher.csproj into libkernel32.so. */
#include <ctype.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Converts length bytes of text between two encodings; the result ends with two zero bytes. */
static char *convert(const char *to, const char *from, const char *text, size_t length, size_t *size)
{
    iconv_t code = iconv_open(to, from); size_t room = length * 2 + 2, left = room;
    char *result = calloc(room + 2, 1), *in = (char *)text, *out = result;
    iconv(code, &in, &length, &out, &left); iconv_close(code);
    if (size) *size = room - left;
    return result;
}

static char *narrow(const uint16_t *text)
{
    size_t length = 0; while (text && text[length]) length++;
    return convert("UTF-8", "UTF-16LE", (const char *)text, length * 2, NULL);
}

static char *load(const char *path)
{
    FILE *file = fopen(path, "rb"); if (!file) return calloc(1, 1);
    fseek(file, 0, SEEK_END); long length = ftell(file); rewind(file);
    char *text = calloc(length + 1, 1); length = fread(text, 1, length, file); fclose(file);
    return text;
}

static void trim(const char **start, const char **stop)
{
    while (*start < *stop && isspace((unsigned char)**start)) ++*start;
    while (*stop > *start && isspace((unsigned char)(*stop)[-1])) --*stop;
}

/* Compares the trimmed text from start to stop with name, ignoring case. */
static int same(const char *start, const char *stop, const char *name)
{
    trim(&start, &stop);
    return strlen(name) == (size_t)(stop - start) && strncasecmp(start, name, stop - start) == 0;
}

/* Finds key in section: when it is there, *value and *end bound its value and 1 is returned. Otherwise *end
   is where the key goes, after the section's last line, or NULL when there is no such section. */
static int find(const char *text, const char *section, const char *key, const char **value, const char **end)
{
    int inside = 0; *end = NULL;
    for (const char *line = text; *line; )
    {
        const char *next = strchr(line, '\n'); next = next ? next + 1 : line + strlen(line);
        const char *start = line, *stop = next; trim(&start, &stop);
        const char *mark = memchr(start, *start == '[' ? ']' : '=', stop - start);
        if (*start == '[') inside = mark && same(start + 1, mark, section);
        else if (inside && mark && same(start, mark, key))
        {
            *value = mark + 1; *end = stop; trim(value, end); return 1;
        }
        if (inside && stop > start) *end = next;
        line = next;
    }
    return 0;
}

uint32_t GetPrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *fallback, uint16_t *buffer, uint32_t size, const uint16_t *path)
{
    char *file = narrow(path), *text = load(file), *name = narrow(section), *entry = narrow(key), *value = narrow(fallback);
    const char *start, *end; size_t bytes;
    if (find(text, name, entry, &start, &end)) { free(value); value = strndup(start, end - start); }
    uint16_t *wide = (uint16_t *)convert("UTF-16LE", "UTF-8", value, strlen(value), &bytes);
    uint32_t count = 0;
    if (size > 0) { count = bytes / 2 < size - 1 ? bytes / 2 : size - 1; memcpy(buffer, wide, count * 2); buffer[count] = 0; }
    free(wide); free(value); free(entry); free(name); free(text); free(file);
    return count;
}

int WritePrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *value, const uint16_t *path)
{
    char *file = narrow(path), *text = load(file), *name = narrow(section), *entry = narrow(key), *data = narrow(value);
    const char *start, *end; int found = find(text, name, entry, &start, &end);
    size_t head = found ? (size_t)(start - text) : end ? (size_t)(end - text) : strlen(text);
    const char *rest = found ? end : text + head, *gap = head > 0 && text[head - 1] != '\n' ? "\n" : "";
    FILE *output = fopen(file, "wb"); int ok = output != NULL;
    if (ok && found) ok = fprintf(output, "%.*s%s%s", (int)head, text, data, rest) >= 0;
    else if (ok && end) ok = fprintf(output, "%.*s%s%s=%s\n%s", (int)head, text, gap, entry, data, rest) >= 0;
    else if (ok) ok = fprintf(output, "%s%s[%s]\n%s=%s\n", text, gap, name, entry, data) >= 0;
    if (output && fclose(output) != 0) ok = 0;
    free(data); free(entry); free(name); free(text); free(file);
    return ok;
}
