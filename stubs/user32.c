/* Stand-in for the Win32 popup menu (user32.dll), a part of the Windows host that is not here.
 * Built into libuser32.so beside the exe, where Mono looks for "user32.dll"; it holds just the
 * functions NativeMenu calls. TrackPopupMenuEx prints the menu on the terminal the program runs
 * in, one item a line with its command id, and reads the chosen id as a line from standard input:
 * an empty line, end of input, or an unknown or grayed id returns 0. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define MF_GRAYED 0x0001u
#define MF_CHECKED 0x0008u
#define MF_POPUP 0x0010u
#define MF_SEPARATOR 0x0800u

typedef struct Menu Menu;
typedef struct { unsigned flags; uintptr_t id; char *text; } Item;
struct Menu { Item *items; int count; uintptr_t fallback; };

typedef struct { int x, y; } POINT;

/* UTF-16 from the marshaller to UTF-8 for the terminal. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

intptr_t CreatePopupMenu(void) { return (intptr_t)calloc(1, sizeof(Menu)); }

int AppendMenuW(intptr_t menu, unsigned flags, uintptr_t id, const uint16_t *text)
{
    Menu *m = (Menu *)menu;
    m->items = realloc(m->items, sizeof(Item) * (m->count + 1));
    m->items[m->count++] = (Item){ flags, id, (flags & MF_SEPARATOR) ? NULL : utf8(text) };
    return 1;
}

int DestroyMenu(intptr_t menu)
{
    Menu *m = (Menu *)menu;
    for (int i = 0; i < m->count; i++) {
        if (m->items[i].flags & MF_POPUP) DestroyMenu((intptr_t)m->items[i].id);
        free(m->items[i].text);
    }
    free(m->items);
    free(m);
    return 1;
}

int SetMenuDefaultItem(intptr_t menu, unsigned item, unsigned byPosition)
{
    ((Menu *)menu)->fallback = byPosition ? ((Menu *)menu)->items[item].id : item;
    return 1;
}

/* Prints the menu, submenu items indented under theirs; "(grayed)" items cannot be chosen. */
static void print(const Menu *m, int depth)
{
    for (int i = 0; i < m->count; i++) {
        const Item *it = &m->items[i];
        if (it->flags & MF_SEPARATOR) { printf("%*s      ----------\n", depth * 4, ""); continue; }
        if (it->flags & MF_POPUP) printf("%*s      %s >\n", depth * 4, "", it->text);
        else printf("%*s%4u  %s %s%s%s\n", depth * 4, "", (unsigned)it->id, (it->flags & MF_CHECKED) ? "[x]" : "[ ]",
                    it->text, it->id == m->fallback ? "  (default)" : "", (it->flags & MF_GRAYED) ? "  (grayed)" : "");
        if (it->flags & MF_POPUP) print((const Menu *)it->id, depth + 1);
    }
}

/* The id of a choosable command item, else 0. */
static int find(const Menu *m, unsigned long id)
{
    for (int i = 0; i < m->count; i++) {
        const Item *it = &m->items[i];
        if (it->flags & MF_SEPARATOR) continue;
        if (it->flags & MF_POPUP) { if (find((const Menu *)it->id, id)) return (int)id; }
        else if (it->id == id) return (it->flags & MF_GRAYED) ? 0 : (int)id;
    }
    return 0;
}

int TrackPopupMenuEx(intptr_t menu, unsigned flags, int x, int y, intptr_t hwnd, intptr_t params)
{
    (void)flags; (void)x; (void)y; (void)hwnd; (void)params;
    printf("\n");
    print((const Menu *)menu, 0);
    printf("menu> ");
    fflush(stdout);
    char line[64];
    if (!fgets(line, sizeof line, stdin)) { printf("\n"); return 0; }
    char *end;
    unsigned long id = strtoul(line, &end, 10);
    return end == line ? 0 : find((const Menu *)menu, id);
}

int GetCursorPos(POINT *point) { point->x = point->y = 0; return 1; }

int SetForegroundWindow(intptr_t hwnd) { (void)hwnd; return 1; }

int PostMessage(intptr_t hwnd, int msg, intptr_t wParam, intptr_t lParam) { (void)hwnd; (void)msg; (void)wParam; (void)lParam; return 1; }
