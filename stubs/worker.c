/* Stand-in for the program that RunExe watches: it runs until it is killed. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
