/*
 * Stand-in for Windows' user32.dll on X11, so that RemoteOne runs under Mono: Mono looks up
 * [DllImport("user32.dll")] as libuser32.so. It exports only what src/Native.cs declares and does
 * the work through XTest on $DISPLAY. Build: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXtst
 */
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

static Display *dpy;
static pthread_mutex_t lk = PTHREAD_MUTEX_INITIALIZER;

/* Opened once; calls come from several threads, so each one holds the lock. */
static Display *open_display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

static void button(int b, int press)
{
    XTestFakeButtonEvent(dpy, b, press, CurrentTime);
}

/* Windows virtual-key code to X keysym, for the keys a helper types most. */
static KeySym keysym(unsigned char vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    switch (vk) {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;
    case 0x10: return XK_Shift_L;
    case 0x11: return XK_Control_L;
    case 0x12: return XK_Alt_L;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2E: return XK_Delete;
    }
    return NoSymbol;
}

int SetProcessDPIAware(void)
{
    return 1;
}

int SetCursorPos(int x, int y)
{
    int ok = 0;
    pthread_mutex_lock(&lk);
    if (open_display()) {
        XTestFakeMotionEvent(dpy, -1, x, y, CurrentTime);
        XFlush(dpy);
        ok = 1;
    }
    pthread_mutex_unlock(&lk);
    return ok;
}

/* Only the flags RemoteOne sends: the three buttons' down and up, and the wheel. */
void mouse_event(unsigned int flags, int dx, int dy, int data, void *extra)
{
    pthread_mutex_lock(&lk);
    if (open_display()) {
        if (flags & 0x0002) button(1, True);
        if (flags & 0x0004) button(1, False);
        if (flags & 0x0008) button(3, True);
        if (flags & 0x0010) button(3, False);
        if (flags & 0x0020) button(2, True);
        if (flags & 0x0040) button(2, False);
        if ((flags & 0x0800) && data != 0) {
            int b = data > 0 ? 4 : 5;
            button(b, True);
            button(b, False);
        }
        XFlush(dpy);
    }
    pthread_mutex_unlock(&lk);
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, void *extra)
{
    pthread_mutex_lock(&lk);
    KeySym ks = keysym(vk);
    if (open_display() && ks != NoSymbol) {
        KeyCode kc = XKeysymToKeycode(dpy, ks);
        if (kc) {
            XTestFakeKeyEvent(dpy, kc, !(flags & 0x0002), CurrentTime);
            XFlush(dpy);
        }
    }
    pthread_mutex_unlock(&lk);
}
