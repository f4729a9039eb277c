/* Stand-in for the Windows shell (shell32.dll), which these machines lack. It serves the two
   calls control imports: ExtractIconEx counts the icons a file holds from its bytes, and
   SHChangeNotify, which tells Explorer to refresh its icons, does nothing, there being no
   Explorer here. */
#include <stdio.h>
#include <stdint.h>

/* the little-endian number of n bytes at off, 0 where the file has no such bytes */
static uint32_t num(FILE *f, long off, int n) {
    unsigned char b[4] = {0};
    uint32_t v = 0;
    if (fseek(f, off, SEEK_SET) != 0 || fread(b, 1, n, f) != (size_t)n) return 0;
    while (n--) v = v << 8 | b[n];
    return v;
}

/* an .ico gives the count in its header, a PE file its RT_GROUP_ICON resources */
static int countIcons(FILE *f) {
    uint32_t pe, opt, dirs, rva, res = 0, sub, i, entries;
    if (num(f, 0, 2) == 0 && num(f, 2, 2) == 1) return (int)num(f, 4, 2);
    if (num(f, 0, 2) != 0x5A4D) return 0;
    pe = num(f, 0x3C, 4);
    if (num(f, pe, 4) != 0x4550) return 0;
    opt = pe + 24;
    /* the data directories follow the optional header's fields, longer in PE32+ */
    dirs = opt + (num(f, opt, 2) == 0x20B ? 112 : 96);
    if (num(f, dirs - 4, 4) < 3 || (rva = num(f, dirs + 16, 4)) == 0) return 0;
    /* find the section that holds the resource directory */
    for (i = 0; i < num(f, pe + 6, 2); i++) {
        long s = opt + num(f, pe + 20, 2) + 40 * i;
        uint32_t va = num(f, s + 12, 4), size = num(f, s + 8, 4), raw = num(f, s + 16, 4);
        if (rva >= va && rva < va + (size > raw ? size : raw)) res = rva - va + num(f, s + 20, 4);
    }
    if (res == 0) return 0;
    entries = num(f, res + 12, 2) + num(f, res + 14, 2);
    for (i = 0; i < entries; i++) {
        uint32_t id = num(f, res + 16 + 8 * i, 4), to = num(f, res + 20 + 8 * i, 4);
        if (id != 14 || !(to & 0x80000000)) continue;
        sub = res + (to & 0x7FFFFFFF);
        return (int)(num(f, sub + 12, 2) + num(f, sub + 14, 2));
    }
    return 0;
}

/* control asks with null arrays and n = 0, which answers how many icons the file holds */
int ExtractIconEx(const char *file, int index, void **large, void **small, int n) {
    FILE *f = fopen(file, "rb");
    int count;
    if (!f) return 0;
    count = countIcons(f);
    fclose(f);
    return count;
}

void SHChangeNotify(int event, int flags, const void *item1, void *item2) {
}
