/*
 * Stand-in for the Windows desktop calls of user32.dll and kernel32.dll that the client makes,
 * answered over the X server in $DISPLAY: the top-level X windows are the windows, _NET_WM_PID
 * is the owning process, WM_NAME the title and WM_TRANSIENT_FOR the owner. Not part of the
 * product. Built into libuser32.so, found as user32.dll through LD_LIBRARY_PATH and loaded with
 * LD_PRELOAD, because Mono looks up kernel32.dll in its own process.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef int (*EnumWindowsProc)(uintptr_t hwnd, intptr_t lparam);

typedef struct
{
    uint32_t cbSize;
    uintptr_t hwnd;
    uint32_t dwFlags;
    uint32_t uCount;
    uint32_t dwTimeout;
} FLASHWINFO;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int (*previous)(Display *, XErrorEvent *);
static int failed;

static int swallow(Display *d, XErrorEvent *e)
{
    (void)d;
    (void)e;
    failed = 1;
    return 0;
}

/* Opens the connection once and catches X errors until leave(); the previous handler comes back
   there, because Mono's own X code shares the process. */
static Display *enter(void)
{
    pthread_mutex_lock(&lock);
    if (display == NULL)
        display = XOpenDisplay(NULL);
    if (display == NULL)
    {
        pthread_mutex_unlock(&lock);
        return NULL;
    }
    failed = 0;
    previous = XSetErrorHandler(swallow);
    return display;
}

static uintptr_t leave(uintptr_t result)
{
    XSync(display, False);
    XSetErrorHandler(previous);
    if (failed)
        result = 0;
    pthread_mutex_unlock(&lock);
    return result;
}

static int exists(Display *d, Window w, XWindowAttributes *attributes)
{
    return w != 0 && XGetWindowAttributes(d, w, attributes) != 0;
}

static int viewable(Display *d, Window w)
{
    XWindowAttributes attributes;
    return exists(d, w, &attributes) && attributes.map_state == IsViewable;
}

static unsigned long cardinal(Display *d, Window w, const char *name)
{
    Atom type;
    int format;
    unsigned long count, after, value = 0;
    unsigned char *data = NULL;
    if (XGetWindowProperty(d, w, XInternAtom(d, name, False), 0, 1, False, XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data != NULL)
    {
        if (count == 1 && format == 32)
            value = *(unsigned long *)data;
        XFree(data);
    }
    return value;
}

/* Under a window manager a top-level window sits inside its frame: the client is the window
   below that carries WM_STATE. */
static Window client_of(Display *d, Window w, int depth)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(d, w, XInternAtom(d, "WM_STATE", False), 0, 0, False, AnyPropertyType, &type, &format, &count, &after, &data) == Success && type != None)
    {
        if (data != NULL)
            XFree(data);
        return w;
    }
    if (data != NULL)
        XFree(data);
    Window root, parent, *children = NULL, found = 0;
    unsigned int n = 0;
    if (depth > 0 && XQueryTree(d, w, &root, &parent, &children, &n))
        for (unsigned int i = 0; i < n && found == 0; i++)
            found = client_of(d, children[i], depth - 1);
    if (children != NULL)
        XFree(children);
    return found;
}

int EnumWindows(EnumWindowsProc callback, intptr_t lparam)
{
    Display *d = enter();
    if (d == NULL)
        return 0;
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count);
    for (unsigned int i = 0; i < count; i++)
    {
        Window client = client_of(d, children[i], 2);
        if (client != 0)
            children[i] = client;
    }
    leave(1);
    /* The callback runs without the lock, since it calls back into this library. */
    for (unsigned int i = 0; i < count; i++)
        if (!callback(children[i], lparam))
            break;
    if (children != NULL)
        XFree(children);
    return 1;
}

int IsWindowVisible(uintptr_t hwnd)
{
    Display *d = enter();
    if (d == NULL)
        return 0;
    return leave(viewable(d, hwnd));
}

int IsWindow(uintptr_t hwnd)
{
    Display *d = enter();
    if (d == NULL)
        return 0;
    XWindowAttributes attributes;
    return leave(exists(d, hwnd, &attributes));
}

/* CharSet.Unicode: Mono hands over a UTF-16 buffer of count units. */
int GetWindowTextW(uintptr_t hwnd, uint16_t *text, int count)
{
    if (text == NULL || count <= 0)
        return 0;
    text[0] = 0;
    Display *d = enter();
    if (d == NULL)
        return 0;
    char *name = NULL;
    int length = 0;
    if (hwnd != 0 && XFetchName(d, hwnd, &name) && name != NULL)
    {
        const unsigned char *p = (const unsigned char *)name;
        while (*p && length < count - 1)
        {
            uint32_t c = *p++;
            if (c >= 0xC0)
            {
                int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
                c &= 0x3F >> more;
                while (more-- > 0 && (*p & 0xC0) == 0x80)
                    c = (c << 6) | (*p++ & 0x3F);
            }
            if (c >= 0x10000)
            {
                if (length + 2 > count - 1)
                    break;
                c -= 0x10000;
                text[length++] = (uint16_t)(0xD800 + (c >> 10));
                text[length++] = (uint16_t)(0xDC00 + (c & 0x3FF));
            }
            else
                text[length++] = (uint16_t)c;
        }
        text[length] = 0;
        XFree(name);
    }
    return leave(length);
}

uint32_t GetWindowThreadProcessId(uintptr_t hwnd, uint32_t *process)
{
    Display *d = enter();
    if (d == NULL)
        return 0;
    unsigned long pid = hwnd != 0 ? cardinal(d, hwnd, "_NET_WM_PID") : 0;
    pid = leave(pid);
    if (process != NULL)
        *process = (uint32_t)pid;
    /* A window's thread is taken to be its process's main thread, whose id is the pid. */
    return (uint32_t)pid;
}

/* GWL_EXSTYLE: windows that bypass the window manager (menus, tips) count as tool windows. */
int32_t GetWindowLong(uintptr_t hwnd, int index)
{
    Display *d = enter();
    if (d == NULL)
        return 0;
    XWindowAttributes attributes;
    int style = index == -20 && exists(d, hwnd, &attributes) && attributes.override_redirect ? 0x80 : 0;
    return leave(style);
}

uintptr_t GetWindow(uintptr_t hwnd, uint32_t command)
{
    Display *d = enter();
    if (d == NULL)
        return 0;
    Window owner = 0;
    if (command == 4 && hwnd != 0)
        XGetTransientForHint(d, hwnd, &owner);
    return leave(owner);
}

/* A window answers when the X server still knows it. */
intptr_t SendMessageTimeout(uintptr_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam, uint32_t flags, uint32_t timeout, intptr_t *result)
{
    (void)msg;
    (void)wparam;
    (void)lparam;
    (void)flags;
    (void)timeout;
    if (result != NULL)
        *result = 0;
    return IsWindow(hwnd);
}

/* The top-level window that holds the input focus. */
uintptr_t GetForegroundWindow(void)
{
    Display *d = enter();
    if (d == NULL)
        return 0;
    Window focus = 0, root = DefaultRootWindow(d), parent, *children;
    unsigned int count;
    int revert;
    XGetInputFocus(d, &focus, &revert);
    while (focus != 0 && focus != PointerRoot && focus != root)
    {
        if (!XQueryTree(d, focus, &root, &parent, &children, &count))
        {
            focus = 0;
            break;
        }
        if (children != NULL)
            XFree(children);
        if (parent == root)
            break;
        focus = parent;
    }
    if (focus == PointerRoot || focus == root)
        focus = 0;
    else if (focus != 0 && client_of(d, focus, 2) != 0)
        focus = client_of(d, focus, 2);
    return leave(focus);
}

int SetForegroundWindow(uintptr_t hwnd)
{
    Display *d = enter();
    if (d == NULL)
        return 0;
    int ok = viewable(d, hwnd);
    if (ok)
    {
        XRaiseWindow(d, hwnd);
        XSetInputFocus(d, hwnd, RevertToParent, CurrentTime);
    }
    return leave(ok);
}

int AttachThreadInput(uint32_t attach, uint32_t attachTo, int on)
{
    /* X has no per-thread input queues to join. */
    (void)on;
    return attach != 0 && attachTo != 0;
}

/* SW_HIDE (0) unmaps; every other command maps the window. Returns whether it was visible. */
int ShowWindow(uintptr_t hwnd, int command)
{
    Display *d = enter();
    if (d == NULL)
        return 0;
    XWindowAttributes attributes;
    int was = exists(d, hwnd, &attributes) && attributes.map_state != IsUnmapped;
    if (command == 0)
        XUnmapWindow(d, hwnd);
    else
        XMapWindow(d, hwnd);
    return leave(was);
}

/* Flashing is the urgency hint; FLASHW_STOP (0) clears it. */
int FlashWindowEx(FLASHWINFO *info)
{
    if (info == NULL)
        return 0;
    Display *d = enter();
    if (d == NULL)
        return 0;
    XWMHints *hints = XGetWMHints(d, info->hwnd);
    XWMHints fresh;
    memset(&fresh, 0, sizeof fresh);
    XWMHints *use = hints != NULL ? hints : &fresh;
    int was = (use->flags & XUrgencyHint) != 0;
    if (info->dwFlags != 0)
        use->flags |= XUrgencyHint;
    else
        use->flags &= ~XUrgencyHint;
    XSetWMHints(d, info->hwnd, use);
    if (hints != NULL)
        XFree(hints);
    leave(1);
    return was;
}

uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_BOOTTIME, &now);
    return (uint64_t)now.tv_sec * 1000 + (uint64_t)now.tv_nsec / 1000000;
}

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}
