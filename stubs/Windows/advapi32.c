/* Stand-in for Windows' advapi32.dll, not the real one: RegOpenKeyEx, RegQueryValueExA and
 * RegCloseKey, as RegistryService calls them, over Mono's registry files: a folder a key (Mono keeps
 * their names in lower case), its values in values.xml. HKLM, HKCR and HKU are under
 * MONO_REGISTRY_PATH, HKCU under $HOME/.mono/registry. A key's handle, pointer-sized as Windows'
 * HKEY, points to its folder's path. Strings are UTF-8. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234

static const char *hive_folder(uint32_t hive)
{
    switch (hive) {
    case 0x80000000: return "ClassesRoot";
    case 0x80000001: return "CurrentUser";
    case 0x80000002: return "LocalMachine";
    case 0x80000003: return "Users";
    }
    return NULL;
}

int RegOpenKeyEx(uint32_t hive, const char *sub_key, int options, int desired, char **result)
{
    const char *folder = hive_folder(hive), *store = getenv("MONO_REGISTRY_PATH"), *home = getenv("HOME");
    char path[4096];
    struct stat info;
    (void)options;
    (void)desired;
    if (!folder)
        return ERROR_INVALID_HANDLE;
    if (hive == 0x80000001)
        snprintf(path, sizeof path, "%s/.mono/registry/%s/", home ? home : "", folder);
    else
        snprintf(path, sizeof path, "%s/%s/", store ? store : "/etc/mono/registry", folder);
    size_t length = strlen(path);
    for (const char *c = sub_key; *c && length + 1 < sizeof path; c++)
        path[length++] = *c == '\\' ? '/' : (char)tolower((unsigned char)*c);
    path[length] = 0;
    if (stat(path, &info) != 0 || !S_ISDIR(info.st_mode))
        return ERROR_FILE_NOT_FOUND;
    *result = strdup(path);
    return 0;
}

int RegCloseKey(char *key)
{
    if (!key)
        return ERROR_INVALID_HANDLE;
    free(key);
    return 0;
}

/* text with XML's entities undone, in place */
static char *unescape(char *text)
{
    static const char *entities[][2] = { { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" }, { "&amp;", "&" } };
    char *out = text;
    for (char *in = text; *in;) {
        size_t e = 0;
        while (e < 5 && strncmp(in, entities[e][0], strlen(entities[e][0])) != 0)
            e++;
        *out++ = e < 5 ? entities[e][1][0] : *in;
        in += e < 5 ? strlen(entities[e][0]) : 1;
    }
    *out = 0;
    return text;
}

static size_t base64_decode(const char *text, unsigned char *out)
{
    static const char alphabet[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    size_t length = 0;
    uint32_t bits = 0;
    int count = 0;
    for (; *text && *text != '='; text++) {
        const char *digit = strchr(alphabet, *text);
        if (!digit)
            continue;
        bits = bits << 6 | (uint32_t)(digit - alphabet);
        if ((count += 6) >= 8)
            out[length++] = (unsigned char)(bits >> (count -= 8));
    }
    return length;
}

/* a value's data as Windows gives it, and its type: 1 string, 2 expand string, 3 binary,
 * 4 DWORD, 7 multi-string, 11 QWORD */
static size_t value_data(const char *type, char *text, unsigned char *data, int *kind)
{
    size_t length = 0;
    if (strcmp(type, "int") == 0 || strcmp(type, "qword") == 0) {
        int size = type[0] == 'i' ? 4 : 8;
        uint64_t number = (uint64_t)strtoll(text, NULL, 10);
        for (; (int)length < size; length++)
            data[length] = (unsigned char)(number >> (8 * length));
        *kind = size == 4 ? 4 : 11;
    } else if (strcmp(type, "bytearray") == 0) {
        length = base64_decode(text, data);
        *kind = 3;
    } else if (strcmp(type, "string-array") == 0) {
        for (char *s = strstr(text, "<string>"); s; s = strstr(s, "<string>")) {
            char *end = strstr(s += 8, "</string>");
            if (!end)
                break;
            *end = 0;
            length += strlen(strcpy((char *)data + length, unescape(s))) + 1;
            s = end + 1;
        }
        data[length++] = 0;
        *kind = 7;
    } else {
        length = strlen(strcpy((char *)data, unescape(text))) + 1;
        *kind = strcmp(type, "expand") == 0 ? 2 : 1;
    }
    return length;
}

int RegQueryValueExA(const char *key, const char *value_name, int reserved, int *type, char *data, int *size)
{
    char path[4200], *xml;
    long file_size = 0;
    int result = ERROR_FILE_NOT_FOUND;
    (void)reserved;
    if (!key)
        return ERROR_INVALID_HANDLE;
    snprintf(path, sizeof path, "%s/values.xml", key);
    FILE *f = fopen(path, "rb");
    if (!f)
        return ERROR_FILE_NOT_FOUND;
    if (fseek(f, 0, SEEK_END) == 0)
        file_size = ftell(f), rewind(f);
    xml = calloc(1, file_size + 1);
    file_size = (long)fread(xml, 1, file_size, f);
    fclose(f);
    for (char *value = strstr(xml, "<value name=\""); value && result == ERROR_FILE_NOT_FOUND; value = strstr(value, "<value name=\"")) {
        char *name = value + 13, *name_end = strchr(name, '"'), *kind, *kind_end, *text, *text_end;
        if (!name_end || !(kind = strstr(name_end, "type=\"")) || !(kind_end = strchr(kind += 6, '"')))
            break;
        *name_end = *kind_end = 0;
        value = kind_end + 1;
        if (strcasecmp(unescape(name), value_name ? value_name : "") != 0)
            continue;
        text = strchr(value, '>');
        text_end = text && text[-1] != '/' ? strstr(text, "</value>") : NULL;
        if (text_end)
            *text_end = 0;
        unsigned char *bytes = malloc(file_size + 16);
        size_t length = value_data(kind, text_end ? text + 1 : (char *)"", bytes, type);
        result = !data || *size < (int)length ? ERROR_MORE_DATA : 0;
        if (result == 0)
            memcpy(data, bytes, length);
        *size = (int)length;
        free(bytes);
    }
    free(xml);
    return result;
}
