/* Stand-in for the Windows clipboard, global memory and GDI calls of BelsaTra's copy job (user32,
 * kernel32, gdi32), which Linux lacks. Each format put on the clipboard is written to a file named
 * after it in $BELSATRA_CLIPBOARD_DIR (default: <temp>/belsatra-clipboard); bitmaps and device
 * contexts are only modelled by their size. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

enum { MEMORY = 1, BITMAP, DC };
#define MAX_FORMATS 64

/* Every handle this library gives out; memory blocks keep their bytes after the header. */
typedef struct Object
{
    struct Object *next;
    int kind, width, height;
    unsigned int size;
    struct Object *selected;
} Object;

static Object *objects;
static char *formats[MAX_FORMATS];
static int formatCount;

static Object *create(int kind, unsigned int size)
{
    Object *o = calloc(1, sizeof(Object) + size);
    if (o)
    {
        o->kind = kind;
        o->size = size;
        o->next = objects;
        objects = o;
    }
    return o;
}

/* The object behind a handle when this library made it with that kind, else NULL (GDI+ handles). */
static Object *find(void *handle, int kind)
{
    Object *o;
    for (o = objects; o; o = o->next)
        if (o == handle && o->kind == kind)
            return o;
    return NULL;
}

static const char *clipboard_dir(char *buffer, size_t size)
{
    const char *dir = getenv("BELSATRA_CLIPBOARD_DIR");
    const char *tmp = getenv("TMPDIR");
    if (dir && *dir)
        snprintf(buffer, size, "%s", dir);
    else
        snprintf(buffer, size, "%s/belsatra-clipboard", tmp && *tmp ? tmp : "/tmp");
    mkdir(buffer, 0777);
    return buffer;
}

int OpenClipboard(void *owner) { return 1; }

int CloseClipboard(void) { return 1; }

int EmptyClipboard(void)
{
    char dir[4096], path[8192];
    DIR *d = opendir(clipboard_dir(dir, sizeof dir));
    struct dirent *e;
    if (!d)
        return 0;
    while ((e = readdir(d)) != NULL)
    {
        if (strcmp(e->d_name, ".") && strcmp(e->d_name, ".."))
        {
            snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
            unlink(path);
        }
    }
    closedir(d);
    return 1;
}

unsigned int RegisterClipboardFormatA(const char *name)
{
    int i;
    for (i = 0; i < formatCount; i++)
        if (strcmp(formats[i], name) == 0)
            return 0xC000u + i;
    if (formatCount == MAX_FORMATS)
        return 0;
    formats[formatCount] = strdup(name);
    return 0xC000u + formatCount++;
}

void *SetClipboardData(unsigned int format, void *handle)
{
    char dir[4096], path[8192], name[64];
    const char *formatName = name;
    Object *o;
    FILE *f;
    if (format == 1) formatName = "CF_TEXT";
    else if (format == 2) formatName = "CF_BITMAP";
    else if (format == 13) formatName = "CF_UNICODETEXT";
    else if (format >= 0xC000u && format < 0xC000u + formatCount) formatName = formats[format - 0xC000u];
    else snprintf(name, sizeof name, "CF_%u", format);
    o = find(handle, format == 2 ? BITMAP : MEMORY);
    if (!o)
        return NULL;
    snprintf(path, sizeof path, "%s/%s", clipboard_dir(dir, sizeof dir), formatName);
    f = fopen(path, "wb");
    if (!f)
        return NULL;
    if (o->kind == BITMAP)
        fprintf(f, "%dx%d\n", o->width, o->height);
    else
        fwrite(o + 1, 1, o->size, f);
    fclose(f);
    return handle;
}

void *GlobalAlloc(unsigned int flags, unsigned int bytes) { return create(MEMORY, bytes); }

void *GlobalLock(void *handle)
{
    Object *o = find(handle, MEMORY);
    return o ? o + 1 : NULL;
}

int GlobalUnlock(void *handle) { return find(handle, MEMORY) != NULL; }

void *CreateCompatibleDC(void *hdc) { return create(DC, 0); }

void *CreateCompatibleBitmap(void *hdc, int width, int height)
{
    Object *o = create(BITMAP, 0);
    if (o)
    {
        o->width = width;
        o->height = height;
    }
    return o;
}

/* Only this library's device contexts keep a selection; other handles are accepted and ignored. */
void *SelectObject(void *hdc, void *object)
{
    Object *dc = find(hdc, DC), *previous;
    if (!dc)
        return NULL;
    previous = dc->selected;
    dc->selected = find(object, BITMAP);
    return previous;
}

/* The model holds no pixels: a copy succeeds when the target DC holds a bitmap. */
int BitBlt(void *hdc, int x, int y, int width, int height, void *source, int x1, int y1, unsigned int rop)
{
    Object *dc = find(hdc, DC);
    return dc && dc->selected;
}

/* Frees an object that this library made with that kind; other handles are refused. */
static int destroy(void *handle, int kind)
{
    Object **p, *o;
    for (p = &objects; *p; p = &(*p)->next)
    {
        if (*p == handle && (*p)->kind == kind)
        {
            o = *p;
            *p = o->next;
            free(o);
            return 1;
        }
    }
    return 0;
}

int DeleteDC(void *hdc) { return destroy(hdc, DC); }

int DeleteObject(void *object) { return destroy(object, BITMAP); }
