/* Native stand-in of the few Windows calls (kernel32.dll, shell32.dll) the launcher makes, for Mono on Linux; App.config maps both names to this libwinapi.so. */
#include <fcntl.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

static const GUID FolderDesktop = { 0xB4BFCC3A, 0xDB2C, 0x424C, { 0xB0, 0x29, 0x7F, 0xE9, 0x9A, 0x87, 0xC6, 0x41 } };
static const GUID FolderPrograms = { 0xA77F5D77, 0x2E2B, 0x44C3, { 0xA6, 0xA2, 0xAB, 0xA6, 0x01, 0x05, 0x4A, 0x51 } };

#define E_FAIL ((int)0x80004005)

/* ---- kernel32 ---- */

/* -10/-11/-12 are stdin/stdout/stderr: a handle exists while that descriptor is open. */
void *GetStdHandle(int n)
{
    int fd;
    if (n == -10) fd = 0;
    else if (n == -11) fd = 1;
    else if (n == -12) fd = 2;
    else return (void *)(intptr_t)-1;   /* INVALID_HANDLE_VALUE */
    return fcntl(fd, F_GETFD) != -1 ? (void *)(intptr_t)(fd + 1) : NULL;
}

/* There is no console to attach to. */
int AttachConsole(int pid)
{
    (void)pid;
    return 0;
}

/* ---- shell32 ---- */

/* UTF-8 -> UTF-16 in memory from malloc, which Mono's Marshal.FreeCoTaskMem (g_free = free) releases. */
static uint16_t *utf8_to_utf16(const char *s)
{
    size_t n = strlen(s), o = 0;
    uint16_t *w = malloc((n + 1) * sizeof(uint16_t));
    const unsigned char *p = (const unsigned char *)s;
    if (!w) return NULL;
    while (*p) {
        uint32_t c = *p++;
        int more = 0;
        if (c >= 0xF0) { c &= 0x07; more = 3; }
        else if (c >= 0xE0) { c &= 0x0F; more = 2; }
        else if (c >= 0xC0) { c &= 0x1F; more = 1; }
        else if (c >= 0x80) c = 0xFFFD;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (more >= 0) c = 0xFFFD;   /* sequence cut short */
        if (c >= 0x10000) {
            c -= 0x10000;
            w[o++] = (uint16_t)(0xD800 | (c >> 10));
            w[o++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else w[o++] = (uint16_t)c;
    }
    w[o] = 0;
    return w;
}

/* UTF-16 -> UTF-8 (malloc), for opening a file named by the caller. */
static char *utf16_to_utf8(const uint16_t *w)
{
    size_t n = 0, o = 0;
    char *s;
    while (w[n]) n++;
    s = malloc(n * 3 + 1);
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000) c = 0xFFFD;
        if (c < 0x80) s[o++] = (char)c;
        else if (c < 0x800) { s[o++] = (char)(0xC0 | (c >> 6)); s[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            s[o++] = (char)(0xE0 | (c >> 12)); s[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            s[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            s[o++] = (char)(0xF0 | (c >> 18)); s[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            s[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); s[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    s[o] = 0;
    return s;
}

/* Desktop -> $HOME/Desktop, Programs -> $HOME/.local/share/applications; the folder is not created. */
int SHGetKnownFolderPath(const GUID *rfid, unsigned flags, void *token, uint16_t **ppszPath)
{
    const char *home, *sub;
    char *path;
    (void)flags; (void)token;
    if (!ppszPath) return E_FAIL;
    *ppszPath = NULL;
    if (!rfid) return E_FAIL;
    if (memcmp(rfid, &FolderDesktop, sizeof(GUID)) == 0) sub = "/Desktop";
    else if (memcmp(rfid, &FolderPrograms, sizeof(GUID)) == 0) sub = "/.local/share/applications";
    else return E_FAIL;
    home = getenv("HOME");
    if (!home || !*home) {
        struct passwd *pw = getpwuid(getuid());
        home = pw ? pw->pw_dir : NULL;
    }
    if (!home || !*home) return E_FAIL;
    path = malloc(strlen(home) + strlen(sub) + 1);
    if (!path) return E_FAIL;
    strcpy(path, home);
    strcat(path, sub);
    *ppszPath = utf8_to_utf16(path);
    free(path);
    return *ppszPath ? 0 : E_FAIL;
}

static int read_at(FILE *f, long off, void *buf, size_t n)
{
    return fseek(f, off, SEEK_SET) == 0 && fread(buf, 1, n, f) == n;
}

static uint32_t u16(const uint8_t *p) { return p[0] | (p[1] << 8); }
static uint32_t u32(const uint8_t *p) { return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24); }

/* The number of icon groups (RT_GROUP_ICON) in a PE file's resources; 0 on any failure. */
static unsigned count_icon_groups(FILE *f)
{
    uint8_t b[64];
    uint32_t pe, nsec, optsize, magic, ndirs, rva, base = 0, nent;
    long opt, dirs, sec;
    unsigned i;
    int found = 0;

    if (!read_at(f, 0, b, 64) || b[0] != 'M' || b[1] != 'Z') return 0;
    pe = u32(b + 0x3C);
    if (!read_at(f, pe, b, 24) || memcmp(b, "PE\0\0", 4) != 0) return 0;
    nsec = u16(b + 6);
    optsize = u16(b + 20);
    opt = (long)pe + 24;
    if (!read_at(f, opt, b, 2)) return 0;
    magic = u16(b);
    /* NumberOfRvaAndSizes (followed by the data directories) sits at 92 in PE32, 108 in PE32+. */
    if (magic == 0x10B) dirs = opt + 92;
    else if (magic == 0x20B) dirs = opt + 108;
    else return 0;
    if (!read_at(f, dirs, b, 4)) return 0;
    ndirs = u32(b);
    /* Entry 2 is the resource directory: RVA and size. */
    if (ndirs < 3 || !read_at(f, dirs + 4 + 2 * 8, b, 8)) return 0;
    rva = u32(b);
    if (rva == 0 || u32(b + 4) == 0) return 0;

    /* Find the section holding the resource directory to turn its RVA into a file offset. */
    sec = opt + (long)optsize;
    for (i = 0; i < nsec; i++) {
        uint32_t va, vsize, rawsize, raw;
        if (!read_at(f, sec + 40L * i, b, 40)) return 0;
        vsize = u32(b + 8); va = u32(b + 12); rawsize = u32(b + 16); raw = u32(b + 20);
        if (vsize < rawsize) vsize = rawsize;
        if (rva >= va && rva < va + vsize) { base = raw + (rva - va); found = 1; break; }
    }
    if (!found) return 0;

    /* Root directory: named entries then id entries, 8 bytes each; type 14 is RT_GROUP_ICON. */
    if (!read_at(f, base, b, 16)) return 0;
    nent = u16(b + 12) + u16(b + 14);
    for (i = 0; i < nent; i++) {
        uint32_t name, data;
        if (!read_at(f, base + 16 + 8L * i, b, 8)) return 0;
        name = u32(b); data = u32(b + 4);
        if (name == 14) {
            if (!(data & 0x80000000u)) return 0;   /* must be a subdirectory */
            if (!read_at(f, base + (data & 0x7FFFFFFFu), b, 16)) return 0;
            return u16(b + 12) + u16(b + 14);
        }
    }
    return 0;
}

/* Only index -1 (how many icons the file holds) is supported; no icon handles are made. */
unsigned ExtractIconExW(const uint16_t *file, int index, void **large, void **small, unsigned n)
{
    char *name;
    FILE *f;
    unsigned r;
    (void)large; (void)small; (void)n;
    if (index != -1 || !file) return 0;
    name = utf16_to_utf8(file);
    if (!name) return 0;
    f = fopen(name, "rb");
    free(name);
    if (!f) return 0;
    r = count_icon_groups(f);
    fclose(f);
    return r;
}
