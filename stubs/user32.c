/* Stand-in for Windows' user32.dll (input and windows) on machines without Windows, built as
   libuser32.so beside RalroRia.exe. SendInput prints each INPUT record on stderr, tracks the
   cursor from relative moves and whether the left button is held, and returns the count.
   GetCursorPos and GetAsyncKeyState(VK_LBUTTON) answer from that; there are no windows, so the
   window functions answer 0. Only the functions the desktop app imports. */
#include <stdint.h>
#include <stdio.h>

typedef struct { int32_t dx, dy, mouseData; uint32_t flags, time; uintptr_t extraInfo; } MOUSEINPUT;
typedef struct { uint16_t virtualKey, scanCode; uint32_t flags, time; uintptr_t extraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mouse; KEYBDINPUT keyboard; } data; } INPUT;
typedef struct { int32_t x, y; } POINT;

static POINT cursor;
static int leftHeld;

uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) return 0;
    for (uint32_t i = 0; i < count; i++) {
        if (inputs[i].type == 0) {
            const MOUSEINPUT *m = &inputs[i].data.mouse;
            if (m->flags & 0x0001) { cursor.x += m->dx; cursor.y += m->dy; }
            if (m->flags & 0x0002) leftHeld = 1;
            if (m->flags & 0x0004) leftHeld = 0;
            fprintf(stderr, "SendInput mouse dx=%d dy=%d data=%d flags=0x%04x\n", m->dx, m->dy, m->mouseData, m->flags);
        } else if (inputs[i].type == 1) {
            const KEYBDINPUT *k = &inputs[i].data.keyboard;
            fprintf(stderr, "SendInput keyboard vk=0x%02x scan=U+%04X flags=0x%04x\n", k->virtualKey, k->scanCode, k->flags);
        } else {
            fprintf(stderr, "SendInput type=%u\n", inputs[i].type);
        }
    }
    return count;
}

int GetCursorPos(POINT *point) { *point = cursor; return 1; }
int16_t GetAsyncKeyState(int key) { return key == 1 && leftHeld ? (int16_t)0x8000 : 0; }
void *GetForegroundWindow(void) { return 0; }
void *WindowFromPoint(POINT point) { (void)point; return 0; }
void *GetAncestor(void *window, uint32_t flags) { (void)window; (void)flags; return 0; }
uint32_t GetWindowThreadProcessId(void *window, int32_t *process) { (void)window; if (process) *process = 0; return 0; }
void *OpenInputDesktop(uint32_t flags, int inherit, uint32_t access) { (void)flags; (void)inherit; (void)access; return (void *)1; }
int CloseDesktop(void *desktop) { (void)desktop; return 1; }
