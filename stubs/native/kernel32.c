/*
 * Stand-in for kernel32's FreeConsole, which Mono on Linux lacks (EntryPointNotFoundException):
 * mapped in for kernel32.dll by the migrator's SSCEToSQLiteMigrator.exe.config. It detaches the
 * process from its terminal the plain way: standard input, output and error go to /dev/null.
 */
#include <fcntl.h>
#include <unistd.h>

int FreeConsole(void)
{
    int null = open("/dev/null", O_RDWR);
    if (null < 0)
    {
        return 0; /* FALSE */
    }
    dup2(null, 0);
    dup2(null, 1);
    dup2(null, 2);
    close(null);
    return 1; /* TRUE */
}
