/* Stand-in for Windows Installer's msi.dll, not the real one: the functions MSIService calls, over a
 * product store in plain files, one a product, in the folder msi/ of the working folder. A product's
 * file has Name=Value lines: ProductCode, ProductName, ProductVersion, AssignmentType, UpgradeCode,
 * PackageMissing=yes where its installer package is gone, and a line Component=CODE<tab>KEYPATH for
 * each component, its key path a file or a registry path such as 02:\SOFTWARE\...\Value. A file
 * without a ProductCode is a corrupt registration: an enumeration that reaches it fails (1610).
 * Strings are UTF-8, but for the functions declared with CharSet.Unicode (UTF-16). */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define STORE "msi"
#define MAX_PRODUCTS 256
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_MORE_DATA 234
#define ERROR_BAD_CONFIGURATION 1610
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define ERROR_INSTALL_SOURCE_ABSENT 1612
#define INSTALLSTATE_ABSENT 2
#define INSTALLSTATE_LOCAL 3
#define INSTALLSTATE_UNKNOWN (-1)
#define INSTALLSTATE_MOREDATA (-3)

static int ui_level = 1; /* INSTALLUILEVEL_DEFAULT */

static int by_name(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

/* the store's products, each its file's text, in the order of their file names */
static int load_products(char *files[], char *texts[])
{
    DIR *dir = opendir(STORE);
    struct dirent *entry;
    int count = 0;
    if (!dir)
        return 0;
    while ((entry = readdir(dir)) && count < MAX_PRODUCTS)
        if (entry->d_name[0] != '.')
            files[count++] = strdup(entry->d_name);
    closedir(dir);
    qsort(files, count, sizeof *files, by_name);
    for (int i = 0; i < count; i++) {
        char path[4096];
        snprintf(path, sizeof path, STORE "/%s", files[i]);
        FILE *f = fopen(path, "rb");
        long size = 0;
        if (f && fseek(f, 0, SEEK_END) == 0)
            size = ftell(f), rewind(f);
        texts[i] = calloc(1, size + 1);
        if (f) {
            size = fread(texts[i], 1, size, f);
            fclose(f);
        }
    }
    return count;
}

static void free_products(char *files[], char *texts[], int count)
{
    for (int i = 0; i < count; i++)
        free(files[i]), free(texts[i]);
}

/* the n-th line of text that starts with key=, its value copied to out; 0 when there is none */
static int field(const char *text, const char *key, int n, char *out, size_t size)
{
    size_t length = strlen(key);
    for (const char *line = text; *line; line = strchr(line, '\n') ? strchr(line, '\n') + 1 : line + strlen(line)) {
        if (strncmp(line, key, length) != 0 || line[length] != '=' || n-- > 0)
            continue;
        const char *value = line + length + 1;
        size_t end = strcspn(value, "\r\n");
        snprintf(out, size, "%.*s", (int)end, value);
        return 1;
    }
    return 0;
}

/* a product's component: its code, and its key path when path is given */
static int component(const char *text, int n, char *code, char *path)
{
    char line[4096];
    if (!field(text, "Component", n, line, sizeof line))
        return 0;
    char *tab = strchr(line, '\t');
    if (tab)
        *tab = 0;
    snprintf(code, 64, "%s", line);
    if (path)
        snprintf(path, 4096, "%s", tab ? tab + 1 : "");
    return 1;
}

static int has_component(const char *text, const char *code)
{
    char other[64];
    for (int n = 0; component(text, n, other, NULL); n++)
        if (strcasecmp(other, code) == 0)
            return 1;
    return 0;
}

static int find_product(char *texts[], int count, const char *product)
{
    char code[64];
    for (int i = 0; i < count; i++)
        if (field(texts[i], "ProductCode", 0, code, sizeof code) && strcasecmp(code, product) == 0)
            return i;
    return -1;
}

static void from_utf16(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide && wide[i] && i + 1 < size; i++)
        out[i] = (char)wide[i];
    out[i] = 0;
}

static void to_utf16(const char *text, uint16_t *wide)
{
    size_t i = 0;
    for (; text[i]; i++)
        wide[i] = (unsigned char)text[i];
    wide[i] = 0;
}

/* the answer of an enumeration: the index-th product for which match() holds */
static int enum_products(int index, int (*match)(const char *text, const char *arg), const char *arg, char *code)
{
    char *files[MAX_PRODUCTS], *texts[MAX_PRODUCTS], own[64];
    int count = load_products(files, texts), result = ERROR_NO_MORE_ITEMS;
    for (int i = 0; i < count && result == ERROR_NO_MORE_ITEMS; i++)
        if (!field(texts[i], "ProductCode", 0, own, sizeof own))
            result = ERROR_BAD_CONFIGURATION;
        else if (match(texts[i], arg) && index-- == 0)
            result = 0, snprintf(code, 39, "%s", own);
    free_products(files, texts, count);
    return result;
}

static int any_product(const char *text, const char *arg) { (void)text; (void)arg; return 1; }

static int of_upgrade_code(const char *text, const char *upgrade_code)
{
    char code[64];
    return field(text, "UpgradeCode", 0, code, sizeof code) && strcasecmp(code, upgrade_code) == 0;
}

int MsiEnumProducts(int index, char *product)
{
    return enum_products(index, any_product, NULL, product);
}

int MsiEnumRelatedProducts(const uint16_t *upgrade_code, int reserved, int index, uint16_t *product)
{
    char upgrade[64], code[64];
    (void)reserved;
    from_utf16(upgrade_code, upgrade, sizeof upgrade);
    int result = enum_products(index, of_upgrade_code, upgrade, code);
    if (result == 0)
        to_utf16(code, product);
    return result;
}

int MsiEnumClients(const char *component_code, int index, char *product)
{
    return enum_products(index, has_component, component_code, product);
}

int MsiGetProductInfo(const uint16_t *product, const uint16_t *property, uint16_t *value, int *size)
{
    char *files[MAX_PRODUCTS], *texts[MAX_PRODUCTS], code[64], name[256], text[4096];
    int count = load_products(files, texts), result = 0;
    from_utf16(product, code, sizeof code);
    from_utf16(property, name, sizeof name);
    int i = find_product(texts, count, code);
    if (i < 0)
        result = ERROR_UNKNOWN_PRODUCT;
    else if (strcmp(name, "Component") == 0 || !field(texts[i], name, 0, text, sizeof text))
        result = ERROR_UNKNOWN_PROPERTY;
    else if (!value || *size <= (int)strlen(text))
        result = ERROR_MORE_DATA;
    else
        to_utf16(text, value);
    if (result == 0 || result == ERROR_MORE_DATA)
        *size = (int)strlen(text);
    free_products(files, texts, count);
    return result;
}

int MsiEnumComponents(int index, char *component_code)
{
    char *files[MAX_PRODUCTS], *texts[MAX_PRODUCTS], code[64];
    int count = load_products(files, texts), result = ERROR_NO_MORE_ITEMS;
    for (int i = 0; i < count && result != 0; i++)
        for (int n = 0; result != 0 && component(texts[i], n, code, NULL); n++) {
            int seen = 0;
            for (int j = 0; j < i && !seen; j++)
                seen = has_component(texts[j], code);
            if (!seen && index-- == 0) {
                strcpy(component_code, code);
                result = 0;
            }
        }
    free_products(files, texts, count);
    return result;
}

int MsiGetComponentPath(const char *product, const char *component_code, char *path, int *size)
{
    char *files[MAX_PRODUCTS], *texts[MAX_PRODUCTS], code[64], key_path[4096];
    int count = load_products(files, texts), state = INSTALLSTATE_UNKNOWN;
    int i = find_product(texts, count, product);
    for (int n = 0; i >= 0 && state == INSTALLSTATE_UNKNOWN && component(texts[i], n, code, key_path); n++) {
        if (strcasecmp(code, component_code) != 0)
            continue;
        state = *size <= (int)strlen(key_path) ? INSTALLSTATE_MOREDATA : INSTALLSTATE_LOCAL;
        if (state == INSTALLSTATE_LOCAL)
            strcpy(path, key_path);
        *size = (int)strlen(key_path);
    }
    free_products(files, texts, count);
    return state;
}

int MsiSetInternalUI(int level, void **window)
{
    int previous = ui_level;
    (void)window;
    if (level != 0)
        ui_level = level;
    return previous;
}

/* removing a product deletes its component files that no other product is a client of */
int MsiConfigureProduct(const char *product, int level, int state)
{
    char *files[MAX_PRODUCTS], *texts[MAX_PRODUCTS], code[64], key_path[4096], missing[16], path[4096];
    int count = load_products(files, texts), result = 0;
    int i = find_product(texts, count, product);
    (void)level;
    if (i < 0)
        result = ERROR_UNKNOWN_PRODUCT;
    else if (field(texts[i], "PackageMissing", 0, missing, sizeof missing) && strcasecmp(missing, "yes") == 0)
        result = ERROR_INSTALL_SOURCE_ABSENT;
    else if (state == INSTALLSTATE_ABSENT) {
        for (int n = 0; component(texts[i], n, code, key_path); n++) {
            int shared = 0;
            for (int j = 0; j < count && !shared; j++)
                shared = j != i && has_component(texts[j], code);
            if (!shared && key_path[0] && key_path[1] == ':')
                unlink(key_path);
        }
        snprintf(path, sizeof path, STORE "/%s", files[i]);
        unlink(path);
    }
    free_products(files, texts, count);
    return result;
}
