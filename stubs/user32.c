/* Stand-in for the two user32.dll calls that Program makes, for Mono on Linux, where there is no
   user32. Built into libuser32.so beside TelveTix.exe, where Mono looks for "user32.dll". */
#include <stdint.h>

/* A registered message number in 0xC000..0xFFFF, computed from the UTF-16 name, so the same name
   always gives the same number. */
uint32_t RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t hash = 2166136261u;
    while (*name) hash = (hash ^ *name++) * 16777619u;
    return 0xC000u + hash % 0x4000u;
}

/* There is no other window to reach here: nothing is delivered. */
int PostMessage(void *window, uint32_t message, void *wparam, void *lparam)
{
    return 0;
}
