/* Stand-in for the Windows kernel32 library, which Linux lacks. It exports LoadLibrary alone,
 * the one kernel32 call the library makes on this host. */
#include <stddef.h>

/* This host loads no Windows library, so every load fails and UacTools.SupportsUacReally()
 * answers false, as on a system without UAC. */
void *LoadLibrary(const void *fileName)
{
    (void)fileName;
    return NULL;
}
