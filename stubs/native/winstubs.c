/* Stand-in for the Windows DLL entry points (kernel32) that the service's start-up reaches under Mono; mapped by <dllmap> in the calling assembly's .dll.config. */
#include <stdint.h>

/* kernel32 OOBEComplete(PBOOL): a finished machine has completed OOBE. */
int32_t OOBEComplete(int32_t *isOOBEComplete)
{
    if (isOOBEComplete == 0)
        return 0;
    *isOOBEComplete = 1;
    return 1;
}
