/* Stand-in for NetMod, the main application that nmtask restarts, which is not in this repo.
   Built natively as NetMod.exe so that its process is named NetMod; it stays running until ended. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
