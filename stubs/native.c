/* Plain stand-ins for Windows' user32.dll FindWindow and kernel32.dll CreateMutex and for the Skype
   hook library SkypeWinHk.dll (StartHook, StopHook), none of which exist off Windows.
   mceSkypeListener.dll.config maps the three DLL names to this library. */
#include <stdio.h>

void *FindWindow(const char *className, const char *windowName)
{
    return NULL; /* no Skype window here */
}

int CreateMutex(void *attributes, int initialOwner, const char *name)
{
    return 1;
}

void *StartHook(void *target, void *app)
{
    fprintf(stderr, "StartHook: window %p, app %p\n", target, app);
    return NULL;
}

void *StopHook(void)
{
    fprintf(stderr, "StopHook\n");
    return NULL;
}
