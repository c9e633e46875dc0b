/* Stand-in for a running Windows Installer process (msiexec) that RennoNix (001) waits for.
 * Mono names a process after its executable, so this is a binary: it lives for the given
 * number of seconds (default 5), then exits. */
#include <stdlib.h>
#include <unistd.h>

int main(int argc, char **argv) { sleep(argc > 1 ? atoi(argv[1]) : 5); return 0; }
