/* Stand-in for the OVD Enterprise Desktop Client (ovd-edc.exe), which this machine lacks:
   a native program that stays running until it is ended, as the client does. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
