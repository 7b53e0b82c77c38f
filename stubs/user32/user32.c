/* Stand-in for FindWindow of user32.dll on Linux, built to libuser32.so beside TaltaVio.exe:
 * returns the X11 window whose title is the given name, searched from the root window, or 0. */
#include <X11/Xlib.h>
#include <string.h>

static int IgnoreError(Display *display, XErrorEvent *error)
{
    /* a window may close while the tree is read */
    return 0;
}

static Window Search(Display *display, Window window, const char *name)
{
    Window found = 0, root, parent, *children = NULL;
    unsigned int count, i;
    char *title = NULL;

    if (XFetchName(display, window, &title) && title) {
        if (strcmp(title, name) == 0)
            found = window;
        XFree(title);
    }
    if (!found && XQueryTree(display, window, &root, &parent, &children, &count)) {
        for (i = 0; i < count && !found; i++)
            found = Search(display, children[i], name);
        if (children)
            XFree(children);
    }
    return found;
}

void *FindWindow(const char *className, const char *windowName)
{
    Display *display = XOpenDisplay(NULL);
    XErrorHandler previous;
    Window found;

    if (!display)
        return 0;
    previous = XSetErrorHandler(IgnoreError);
    found = windowName ? Search(display, DefaultRootWindow(display), windowName) : 0;
    XSync(display, False);
    XSetErrorHandler(previous);
    XCloseDisplay(display);
    return (void *)found;
}
