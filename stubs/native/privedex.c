/* Stand-in for the "privedex" native window plugin that DragWindow imports. There is no OS window
   here: it says on the console what it was asked to do to the window. */
#include <stdio.h>

void StartWindowDrag(void)
{
    printf("[privedex] start window drag\n");
    fflush(stdout);
}
