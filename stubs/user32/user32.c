/*
 * Stand-in for Windows' user32.dll: the two calls the Outlook add-in makes to reach the sync
 * client's window in another process, FindWindow and SendMessage, done over X11. Mono loads it as
 * libuser32.so from the add-in's folder. Mono's Form.Handle is the single child of the X window
 * whose WM_NAME is the form's Text, and Mono hands a ClientMessage of type _SWF_PostMessageAtom
 * (l[0] = handle, l[1] = msg, l[2] = wParam, l[3] = lParam) to that form's WndProc.
 * Both processes must use the same DISPLAY.
 */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

static Display *display;

static Display *OpenDisplay(void)
{
    if (!display)
        display = XOpenDisplay(NULL);
    return display;
}

/* Windows may vanish while they are looked at; their errors are ignored. */
static int IgnoreError(Display *d, XErrorEvent *e)
{
    return 0;
}

static Window FindTitled(Display *d, Window w, const char *title)
{
    XTextProperty name;
    Window root, parent, *children = NULL, found = 0;
    unsigned int count, i;

    if (XGetWMName(d, w, &name))
    {
        int match = name.value && name.nitems == strlen(title) && memcmp(name.value, title, name.nitems) == 0;
        XFree(name.value);
        if (match)
            return w;
    }
    if (!XQueryTree(d, w, &root, &parent, &children, &count))
        return 0;
    for (i = 0; i < count && !found; i++)
        found = FindTitled(d, children[i], title);
    if (children)
        XFree(children);
    return found;
}

/* Returns the single child of the first window titled lpWindowName, or 0. The class is not used. */
int FindWindow(const char *lpClassName, const char *lpWindowName)
{
    Display *d = OpenDisplay();
    Window w, root, parent, *children = NULL, result = 0;
    unsigned int count;
    int (*old)(Display *, XErrorEvent *);

    if (!d || !lpWindowName)
        return 0;
    old = XSetErrorHandler(IgnoreError);
    w = FindTitled(d, DefaultRootWindow(d), lpWindowName);
    if (w && XQueryTree(d, w, &root, &parent, &children, &count) && count == 1)
        result = children[0];
    if (children)
        XFree(children);
    XSync(d, False);
    XSetErrorHandler(old);
    return (int)result;
}

/* Posts msg to the window; a zero handle does nothing. Always returns 0. */
int SendMessage(intptr_t hWnd, int msg, intptr_t wParam, intptr_t lParam)
{
    Display *d = OpenDisplay();
    XEvent e;
    int (*old)(Display *, XErrorEvent *);

    if (!d || !hWnd)
        return 0;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = (Window)hWnd;
    e.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = hWnd;
    e.xclient.data.l[1] = msg;
    e.xclient.data.l[2] = wParam;
    e.xclient.data.l[3] = lParam;
    old = XSetErrorHandler(IgnoreError);
    XSendEvent(d, (Window)hWnd, False, NoEventMask, &e);
    XSync(d, False);
    XSetErrorHandler(old);
    return 0;
}
