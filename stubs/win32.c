/*
 * Stand-in for the Win32 functions that SamlAuthWB calls in kernel32.dll, user32.dll and wininet.dll,
 * which this machine does not have. Built as bin/libwin32.so, preloaded for kernel32.dll (Mono maps
 * kernel32.dll onto the process itself) and linked as bin/libuser32.so and bin/libwininet.so.
 * The URL cache is a text file, one entry name a line, at $WININET_URL_CACHE.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct {
    uint32_t dwStructSize;
    WCHAR *lpszSourceUrlName, *lpszLocalFileName;
    uint32_t CacheEntryType, dwUseCount, dwHitRate, dwSizeLow, dwSizeHigh;
    FILETIME LastModifiedTime, ExpireTime, LastAccessTime, LastSyncTime;
    WCHAR *lpHeaderInfo;
    uint32_t dwHeaderInfoSize;
    WCHAR *lpszFileExtension;
    uint32_t dwExemptDelta;
} INTERNET_CACHE_ENTRY_INFOW;

typedef struct { char **names; int count, next; } FIND_HANDLE;

/* Converts between UTF-8 and UTF-16; the result is allocated and ends in a zero of its own width. */
static char *convert(const char *to, const char *from, const char *text, size_t length)
{
    size_t size = length * 2 + 4, left = size - 2;
    char *result = calloc(1, size), *out = result, *in = (char *)text;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &in, &length, &out, &left);
    iconv_close(cd);
    return result;
}

static char *from_wide(const WCHAR *text)
{
    size_t length = 0;
    while (text[length])
        length++;
    return convert("UTF-8", "UTF-16LE", (const char *)text, length * 2);
}

uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_BOOTTIME, &now);
    return (uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}

void OutputDebugStringW(const WCHAR *text)
{
    char *line = from_wide(text);
    fputs(line, stderr);
    free(line);
}

void *FindWindowExW(void *parent, void *after, const WCHAR *class_name, const WCHAR *window_name)
{
    return NULL; /* the stand-in desktop has no Win32 dialog windows */
}

static char **read_cache(int *count)
{
    const char *path = getenv("WININET_URL_CACHE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char **names = NULL, line[4096];
    *count = 0;
    while (file && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0]) {
            names = realloc(names, sizeof(char *) * (*count + 1));
            names[(*count)++] = strdup(line);
        }
    }
    if (file)
        fclose(file);
    return names;
}

/* Fills the entry the handle is at, or tells the size it needs; the name is held behind the structure. */
static int fill_entry(FIND_HANDLE *handle, INTERNET_CACHE_ENTRY_INFOW *entry, uint32_t *size)
{
    if (handle->next >= handle->count) {
        *size = sizeof(INTERNET_CACHE_ENTRY_INFOW);
        return 0;
    }
    const char *name = handle->names[handle->next];
    WCHAR *wide = (WCHAR *)convert("UTF-16LE", "UTF-8", name, strlen(name));
    size_t length = 0;
    while (wide[length])
        length++;
    uint32_t needed = sizeof(INTERNET_CACHE_ENTRY_INFOW) + (length + 1) * sizeof(WCHAR);
    int filled = entry != NULL && *size >= needed;
    if (filled) {
        memset(entry, 0, sizeof *entry);
        entry->dwStructSize = sizeof *entry;
        entry->lpszSourceUrlName = (WCHAR *)(entry + 1);
        memcpy(entry->lpszSourceUrlName, wide, (length + 1) * sizeof(WCHAR));
        handle->next++;
    }
    *size = needed;
    free(wide);
    return filled;
}

int FindCloseUrlCache(FIND_HANDLE *handle)
{
    for (int i = 0; i < handle->count; i++)
        free(handle->names[i]);
    free(handle->names);
    free(handle);
    return 1;
}

void *FindFirstUrlCacheEntryW(const WCHAR *pattern, INTERNET_CACHE_ENTRY_INFOW *entry, uint32_t *size)
{
    FIND_HANDLE *handle = calloc(1, sizeof *handle);
    char *prefix = from_wide(pattern), **names = read_cache(&handle->count);
    handle->names = names;
    int matched = 0;
    for (int i = 0; i < handle->count; i++) {
        if (strncasecmp(names[i], prefix, strlen(prefix)) == 0)
            names[matched++] = names[i];
        else
            free(names[i]);
    }
    handle->count = matched;
    free(prefix);
    if (fill_entry(handle, entry, size))
        return handle;
    FindCloseUrlCache(handle);
    return NULL;
}

int FindNextUrlCacheEntryW(FIND_HANDLE *handle, INTERNET_CACHE_ENTRY_INFOW *entry, uint32_t *size)
{
    return fill_entry(handle, entry, size);
}

int DeleteUrlCacheEntryW(const WCHAR *url)
{
    int count, found = 0;
    char *name = from_wide(url), **names = read_cache(&count);
    const char *path = getenv("WININET_URL_CACHE");
    FILE *file = path ? fopen(path, "w") : NULL;
    for (int i = 0; i < count; i++) {
        if (strcasecmp(names[i], name) == 0)
            found = 1;
        else if (file)
            fprintf(file, "%s\n", names[i]);
        free(names[i]);
    }
    if (file)
        fclose(file);
    free(names);
    free(name);
    return found;
}
