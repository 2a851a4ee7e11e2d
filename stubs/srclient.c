/* Stand-in for the Windows host: srclient.dll, the System Restore client library.
   SRRemoveRestorePoint removes restore point n, the file restorepoints/<n> of the stand-in
   machine in $STUB_MACHINE. */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define ERROR_INVALID_DATA 13

int SRRemoveRestorePoint(int dwRPNum)
{
    char path[4096];
    const char *machine = getenv("STUB_MACHINE");
    if (machine == NULL || snprintf(path, sizeof path, "%s/restorepoints/%d", machine, dwRPNum) >= (int)sizeof path)
        return ERROR_INVALID_DATA;
    return unlink(path) == 0 ? 0 : ERROR_INVALID_DATA;
}
