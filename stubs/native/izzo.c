/* Stand-in for the "izzo" native window plugin that UnityTitleBar imports. There is no OS window
   here: each call says on the console what it was asked to do to the window. */
#include <stdio.h>

static void say(const char *what)
{
    printf("[izzo] %s\n", what);
    fflush(stdout);
}

void MinimizeWindow(void) { say("minimize window"); }
void MaximizeWindow(void) { say("maximize window"); }
void RestoreWindow(void) { say("restore window"); }
