/* Stand-in for the desktop client that starts Updater.exe: it runs until it is closed (SIGTERM).
   stubs/install builds it under the client's file name. It is native so that /proc/PID/exe names it. */
#include <unistd.h>

int main(void) { for (;;) pause(); }
