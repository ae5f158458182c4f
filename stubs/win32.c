/* Stand-in for the user32.dll and dwmapi.dll calls of src/toieba/Native.cs,
 * for the net48 build under Mono (built as libuser32.so and libdwmapi.so).
 * RegisterHotKey keeps a table of registered combinations: one already
 * registered fails, as on Windows, until it is unregistered. The foreground
 * window is the one last set. Nothing here touches the X server. */
#include <stdint.h>

#define MOD_NOREPEAT 0x4000u
#define MAX_HOTKEYS 64

static struct { intptr_t hwnd; int id; unsigned mods, vk, used; } hotkeys[MAX_HOTKEYS];
static intptr_t foreground;

int RegisterHotKey(intptr_t hwnd, int id, unsigned mods, unsigned vk)
{
    int i, free_slot = -1;
    mods &= ~MOD_NOREPEAT;
    for (i = 0; i < MAX_HOTKEYS; i++) {
        if (!hotkeys[i].used) {
            if (free_slot < 0)
                free_slot = i;
        } else if ((hotkeys[i].hwnd == hwnd && hotkeys[i].id == id)
                   || (hotkeys[i].mods == mods && hotkeys[i].vk == vk)) {
            return 0;
        }
    }
    if (free_slot < 0)
        return 0;
    hotkeys[free_slot].hwnd = hwnd;
    hotkeys[free_slot].id = id;
    hotkeys[free_slot].mods = mods;
    hotkeys[free_slot].vk = vk;
    hotkeys[free_slot].used = 1;
    return 1;
}

int UnregisterHotKey(intptr_t hwnd, int id)
{
    int i;
    for (i = 0; i < MAX_HOTKEYS; i++) {
        if (hotkeys[i].used && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            hotkeys[i].used = 0;
            return 1;
        }
    }
    return 0;
}

int SetForegroundWindow(intptr_t hwnd)
{
    foreground = hwnd;
    return 1;
}

intptr_t GetForegroundWindow(void)
{
    return foreground;
}

int DwmSetWindowAttribute(intptr_t hwnd, int attr, const int *value, int size)
{
    return 0;
}
