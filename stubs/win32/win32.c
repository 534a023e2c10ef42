/*
 * Stand-in for the Windows kernel32 and user32 functions that ReadOrbit3 calls, for Mono on Linux.
 * Built by src/ReadOrbit3.csproj into libwin32.so beside ReadOrbit3.exe; src/App.config maps
 * kernel32.dll and user32 onto it where the OS is not Windows.
 *
 * GetPrivateProfileString and WritePrivateProfileString read and write the ini file for real,
 * "\" separating folders as on Windows. RegisterWindowMessage gives the same number for the same
 * name. PostMessage is a plain stand-in: under Mono there is no window system to broadcast to
 * across processes, so nothing is posted.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static FILE *ini_open(const char *path, const char *mode)
{
    char unix_path[4096];
    size_t i;

    for (i = 0; path[i] != '\0' && i < sizeof(unix_path) - 1; i++)
        unix_path[i] = path[i] == '\\' ? '/' : path[i];
    unix_path[i] = '\0';
    return fopen(unix_path, mode);
}

/* Trims the blanks around s in place and returns its start. */
static char *trim(char *s)
{
    char *end;

    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/* Gives the section name of a "[name]" line, or NULL. */
static char *section_of(char *line)
{
    char *s = trim(line), *end;

    if (*s != '[' || (end = strchr(s, ']')) == NULL)
        return NULL;
    *end = '\0';
    return trim(s + 1);
}

/* Gives the value of a "key=value" line whose key is key, or NULL. */
static char *value_of(char *line, const char *key)
{
    char *eq = strchr(line, '=');

    if (eq == NULL)
        return NULL;
    *eq = '\0';
    if (strcasecmp(trim(line), key) != 0)
        return NULL;
    return trim(eq + 1);
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer,
                            int size, const char *path)
{
    char line[1024], *name, *value;
    const char *found = def != NULL ? def : "";
    char copy[1024];
    int in_section = 0, n;
    FILE *f = ini_open(path, "r");

    while (f != NULL && fgets(line, sizeof(line), f) != NULL) {
        if ((name = section_of(strcpy(copy, line))) != NULL)
            in_section = strcasecmp(name, section) == 0;
        else if (in_section && (value = value_of(line, key)) != NULL) {
            found = value;
            break;
        }
    }
    if (size <= 0) {
        n = 0;
    } else {
        n = (int)strlen(found);
        if (n > size - 1)
            n = size - 1;
        memcpy(buffer, found, n);
        buffer[n] = '\0';
    }
    if (f != NULL)
        fclose(f);
    return n;
}

static char *read_all(const char *path)
{
    FILE *f = ini_open(path, "rb");
    char *text;
    long length;

    if (f == NULL)
        return calloc(1, 1);
    fseek(f, 0, SEEK_END);
    length = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = calloc(length + 1, 1);
    if (text != NULL && fread(text, 1, length, f) != (size_t)length)
        text[0] = '\0';
    fclose(f);
    return text;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char *text = read_all(path), *line, *next, *name, *trimmed, copy[1024];
    char *start = NULL, *end = NULL; /* the text that the key line replaces, or where it goes */
    int in_section = 0, found_section;
    FILE *f;

    if (text == NULL)
        return 0;
    for (line = text; *line != '\0'; line = next) {
        next = strchr(line, '\n');
        next = next != NULL ? next + 1 : line + strlen(line);
        snprintf(copy, sizeof(copy), "%.*s", (int)(next - line), line);
        if ((name = section_of(copy)) != NULL) {
            if (in_section)
                break;
            if ((in_section = strcasecmp(name, section) == 0))
                start = end = next;
        } else if (in_section && *(trimmed = trim(copy)) != '\0') {
            /* The key goes after the last line of its section, before the blank lines. */
            start = value_of(trimmed, key) != NULL ? line : next;
            end = next;
            if (start == line)
                break;
        }
    }
    if ((f = ini_open(path, "wb")) == NULL) {
        free(text);
        return 0;
    }
    found_section = start != NULL;
    if (!found_section)
        start = end = text + strlen(text);
    fwrite(text, 1, start - text, f);
    if (start > text && start[-1] != '\n')
        fputs("\n", f);
    if (!found_section)
        fprintf(f, "[%s]\n", section);
    fprintf(f, "%s=%s\n", key, value);
    fputs(end, f);
    free(text);
    return fclose(f) == 0;
}

int RegisterWindowMessage(const char *message)
{
    unsigned int hash = 5381;

    while (*message != '\0')
        hash = hash * 33 + (unsigned char)*message++;
    return 0xC000 + (int)(hash % 0x4000);
}

int PostMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    (void)hwnd;
    (void)msg;
    (void)wparam;
    (void)lparam;
    return 0;
}
