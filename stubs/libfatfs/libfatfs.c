/*
 * Stand-in for the native libfatfs.dll that src/libfatfs.cs binds: a small FAT12/16/32 writer
 * working on a RAM buffer, with only the calls that src/Program.cs makes. Results are FatFs's
 * FRESULT numbers: 0 success, 5 no path, 6 invalid name, 7 denied (volume or directory full),
 * 8 exists, 14 volume too small to format.
 */
#include <stdint.h>
#include <string.h>
#include <time.h>

#define SECTOR 512
#define FR_NO_PATH 5
#define FR_INVALID_NAME 6
#define FR_DENIED 7
#define FR_EXIST 8
#define FR_MKFS_ABORTED 14

/* Volume state, kept in the memory given to f_mount */
typedef struct
{
    uint8_t *buf;
    uint32_t nsect, spc, csize, fatbits, fatstart, fatsz, rootstart, rootents, datastart;
    uint32_t nclust, rootclus, next;
} FATFS;

/* Open-file state, kept in the descriptor memory given to f_open */
typedef struct
{
    uint8_t *dirent;
    uint32_t first, last, size;
} FIL;

static uint8_t *ramBuffer;
static uint64_t ramSize;
static FATFS *fs;

static void st16(uint8_t *p, uint32_t v) { p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); }
static void st32(uint8_t *p, uint32_t v) { st16(p, v); st16(p + 2, v >> 16); }
static uint32_t ld16(const uint8_t *p) { return p[0] | (uint32_t)p[1] << 8; }

static uint32_t eoc(void) { return fs->fatbits == 12 ? 0xFFF : fs->fatbits == 16 ? 0xFFFF : 0x0FFFFFFF; }
static uint8_t *cluster(uint32_t c) { return fs->buf + (fs->datastart + (c - 2) * fs->spc) * SECTOR; }

static uint32_t get_fat(uint32_t c)
{
    uint8_t *fat = fs->buf + fs->fatstart * SECTOR;
    if (fs->fatbits == 12)
        return (c & 1) ? ld16(fat + c + c / 2) >> 4 : ld16(fat + c + c / 2) & 0xFFF;
    if (fs->fatbits == 16)
        return ld16(fat + c * 2);
    return (ld16(fat + c * 4) | ld16(fat + c * 4 + 2) << 16) & 0x0FFFFFFF;
}

static void set_fat(uint32_t c, uint32_t v)
{
    for (uint32_t i = 0; i < 2; i++)
    {
        uint8_t *fat = fs->buf + (fs->fatstart + i * fs->fatsz) * SECTOR;
        if (fs->fatbits == 12)
        {
            uint8_t *p = fat + c + c / 2;
            st16(p, (c & 1) ? (ld16(p) & 0x000F) | v << 4 : (ld16(p) & 0xF000) | v);
        }
        else if (fs->fatbits == 16)
            st16(fat + c * 2, v);
        else
            st32(fat + c * 4, v);
    }
}

/* Takes a free cluster, clears it and marks it as the end of a chain; 0 when none is left */
static uint32_t alloc_cluster(void)
{
    for (uint32_t c = fs->next; c < fs->nclust + 2; c++)
    {
        if (get_fat(c) == 0)
        {
            fs->next = c + 1;
            set_fat(c, eoc());
            memset(cluster(c), 0, fs->csize);
            if (fs->fatbits == 32) /* FSInfo: free count and next free, as clusters 2 to c are taken */
            {
                st32(fs->buf + SECTOR + 488, fs->nclust + 1 - c);
                st32(fs->buf + SECTOR + 492, c + 1);
            }
            return c;
        }
    }
    return 0;
}

/* Entry idx of the directory starting at clus (0: the FAT12/16 root). Past the end it is NULL,
   or with grow a new cluster is chained to a subdirectory. */
static uint8_t *dir_entry(uint32_t clus, uint32_t idx, int grow)
{
    uint32_t per = fs->csize / 32, c = clus, n;

    if (clus == 0)
        return idx < fs->rootents ? fs->buf + fs->rootstart * SECTOR + idx * 32 : NULL;
    for (uint32_t i = 0; i < idx / per; i++)
    {
        n = get_fat(c);
        if (n >= (eoc() & ~7u))
        {
            if (!grow || (n = alloc_cluster()) == 0)
                return NULL;
            set_fat(c, n);
        }
        c = n;
    }
    return cluster(c) + (idx % per) * 32;
}

/* One path name into its 11-byte directory form, upper case */
static int make_name(const char *p, size_t len, uint8_t *name)
{
    size_t i, n = 0, ext = 0;

    memset(name, ' ', 11);
    for (i = 0; i < len; i++)
    {
        uint8_t ch = (uint8_t)p[i];
        if (ch == '.' && !ext && n > 0)
        {
            ext = 1;
            n = 8;
            continue;
        }
        if (ch < 0x20 || strchr("\"*+,./:;<=>?[]|", ch) || n >= (ext ? 11u : 8u))
            return FR_INVALID_NAME;
        name[n++] = (ch >= 'a' && ch <= 'z') ? ch - 32 : ch;
    }
    if (n == 0)
        return FR_INVALID_NAME;
    if (name[0] == 0xE5)
        name[0] = 0x05;
    return 0;
}

/* Follows the path to the directory that holds its last name. On success *dir is that
   directory, name its 11-byte form and *idx the entry with that name, else the first free one;
   *found tells which. */
static int follow(const char *path, uint32_t *dir, uint8_t *name, uint32_t *idx, int *found)
{
    const char *end;
    uint8_t *e;
    int res;

    *dir = fs->fatbits == 32 ? fs->rootclus : 0;
    for (;;)
    {
        end = path + strcspn(path, "\\/");
        if ((res = make_name(path, (size_t)(end - path), name)) != 0)
            return res;
        *found = 0;
        for (*idx = 0; (e = dir_entry(*dir, *idx, 0)) != NULL && e[0] != 0; (*idx)++)
        {
            if (!(e[11] & 0x08) && memcmp(e, name, 11) == 0)
            {
                *found = 1;
                break;
            }
        }
        if (*end == 0)
            return 0;
        if (!*found || !(e[11] & 0x10))
            return FR_NO_PATH;
        *dir = ld16(e + 26) | ld16(e + 20) << 16;
        path = end + 1;
    }
}

static void fill_entry(uint8_t *e, const uint8_t *name, uint8_t attr, uint32_t clus)
{
    time_t now = time(NULL);
    struct tm *t = localtime(&now);
    uint32_t date = (uint32_t)((t->tm_year - 80) << 9 | (t->tm_mon + 1) << 5 | t->tm_mday);
    uint32_t tim = (uint32_t)(t->tm_hour << 11 | t->tm_min << 5 | t->tm_sec / 2);

    memset(e, 0, 32);
    memcpy(e, name, 11);
    e[11] = attr;
    st16(e + 14, tim);
    st16(e + 16, date);
    st16(e + 18, date);
    st16(e + 20, clus >> 16);
    st16(e + 22, tim);
    st16(e + 24, date);
    st16(e + 26, clus);
}

/* A new entry for the path's last name, in a free slot of its directory */
static int new_entry(const char *path, uint8_t **entry, uint32_t *dir, uint8_t *name)
{
    uint32_t idx;
    int found, res = follow(path, dir, name, &idx, &found);

    if (res != 0)
        return res;
    if (found)
        return FR_EXIST;
    *entry = dir_entry(*dir, idx, 1);
    return *entry ? 0 : FR_DENIED;
}

int f_setrambuffer(uint8_t *buffer, uint64_t size)
{
    ramBuffer = buffer;
    ramSize = size;
    return 0;
}

int f_mount(uint8_t drive, void *mem)
{
    (void)drive;
    fs = (FATFS *)mem;
    memset(fs, 0, sizeof(FATFS));
    fs->buf = ramBuffer;
    fs->nsect = (uint32_t)(ramSize / SECTOR);
    return 0;
}

/* Formats the whole buffer as one volume with no partition table; au is the cluster size in
   bytes */
int f_mkfs(uint8_t drive, uint8_t sfd, uint32_t au)
{
    static const uint32_t limit[] = { 4085, 65525, 0x0FFFFFF5 };
    uint8_t *b = fs->buf;
    uint32_t rsv, avail, t;

    (void)drive;
    (void)sfd;
    fs->spc = au / SECTOR;
    fs->csize = fs->spc * SECTOR;
    for (t = 0; t < 3; t++)
    {
        fs->fatbits = t == 0 ? 12 : t == 1 ? 16 : 32;
        rsv = t == 2 ? 32 : 1;
        fs->rootents = t == 2 ? 0 : 512;
        if (fs->nsect < rsv + fs->rootents / 16 + 2 + fs->spc)
            return FR_MKFS_ABORTED;
        avail = fs->nsect - rsv - fs->rootents / 16;
        fs->fatsz = (uint32_t)(((uint64_t)avail / fs->spc + 2) * fs->fatbits / 8 / SECTOR + 1);
        fs->nclust = avail < 2 * fs->fatsz + fs->spc ? 0 : (avail - 2 * fs->fatsz) / fs->spc;
        if (fs->nclust < limit[t])
            break;
    }
    if (t == 3 || fs->nclust == 0 || (t > 0 && fs->nclust < limit[t - 1]))
        return FR_MKFS_ABORTED;

    fs->fatstart = rsv;
    fs->rootstart = rsv + 2 * fs->fatsz;
    fs->datastart = fs->rootstart + fs->rootents / 16;
    fs->rootclus = 2;
    fs->next = 2;
    memset(b, 0, (size_t)fs->datastart * SECTOR);

    memcpy(b, "\xEB\xFE\x90MSDOS5.0", 11);
    st16(b + 11, SECTOR);
    b[13] = (uint8_t)fs->spc;
    st16(b + 14, rsv);
    b[16] = 2;
    st16(b + 17, fs->rootents);
    if (fs->nsect < 0x10000)
        st16(b + 19, fs->nsect);
    else
        st32(b + 32, fs->nsect);
    b[21] = 0xF8;
    st16(b + 24, 63);
    st16(b + 26, 255);
    t = fs->fatbits == 32 ? 28 : 0; /* FAT32 moves the extended BPB 28 bytes on */
    if (t)
    {
        st32(b + 36, fs->fatsz);
        st32(b + 44, fs->rootclus);
        st16(b + 48, 1);
        st16(b + 50, 6);
    }
    else
        st16(b + 22, fs->fatsz);
    b[36 + t] = 0x80;
    b[38 + t] = 0x29;
    st32(b + 39 + t, (uint32_t)time(NULL));
    memcpy(b + 43 + t, fs->fatbits == 12 ? "NO NAME    FAT12   " : fs->fatbits == 16 ? "NO NAME    FAT16   " : "NO NAME    FAT32   ", 19);
    st16(b + 510, 0xAA55);

    set_fat(0, eoc() & ~7u);
    set_fat(1, eoc());
    if (fs->fatbits == 32)
    {
        uint8_t *info = b + SECTOR;
        st32(info, 0x41615252);
        st32(info + 484, 0x61417272);
        st32(info + 508, 0xAA550000);
        alloc_cluster();
        memcpy(b + 6 * SECTOR, b, 2 * SECTOR);
    }
    return 0;
}

int f_mkdir(const char *path)
{
    uint8_t name[11], *e;
    uint32_t dir, c;
    int res = new_entry(path, &e, &dir, name);

    if (res != 0)
        return res;
    if ((c = alloc_cluster()) == 0)
        return FR_DENIED;
    fill_entry(cluster(c), (const uint8_t *)".          ", 0x10, c);
    fill_entry(cluster(c) + 32, (const uint8_t *)"..         ", 0x10, dir == fs->rootclus && fs->fatbits == 32 ? 0 : dir);
    fill_entry(e, name, 0x10, c);
    return 0;
}

/* Opens a new file for writing: the mode Program passes, 0x06, is create-new and write */
int f_open(void *desc, const char *path, uint8_t mode)
{
    FIL *fp = (FIL *)desc;
    uint8_t name[11];
    uint32_t dir;
    int res = new_entry(path, &fp->dirent, &dir, name);

    (void)mode;
    if (res != 0)
        return res;
    fill_entry(fp->dirent, name, 0x20, 0);
    fp->first = fp->last = fp->size = 0;
    return 0;
}

/* Appends to the file, chaining a free cluster each time the last one is full */
int f_write(void *desc, const void *buffer, uint32_t count, uint32_t *written)
{
    FIL *fp = (FIL *)desc;
    const uint8_t *src = buffer;
    uint32_t c, n, off;

    *written = 0;
    while (*written < count)
    {
        off = fp->size % fs->csize;
        if (off == 0)
        {
            if ((c = alloc_cluster()) == 0)
                return FR_DENIED;
            if (fp->first == 0)
                fp->first = c;
            else
                set_fat(fp->last, c);
            fp->last = c;
        }
        n = fs->csize - off < count - *written ? fs->csize - off : count - *written;
        memcpy(cluster(fp->last) + off, src + *written, n);
        fp->size += n;
        *written += n;
    }
    return 0;
}

int f_close(void *desc)
{
    FIL *fp = (FIL *)desc;

    st16(fp->dirent + 20, fp->first >> 16);
    st16(fp->dirent + 26, fp->first);
    st32(fp->dirent + 28, fp->size);
    return 0;
}
