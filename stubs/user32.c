/* Stand-in for Windows' user32.dll, used only off Windows: Mono loads it as libuser32.so beside
   Desktop.exe. It holds just the four functions that Desktop.cs imports. Under Xvfb there is no window
   manager, so the DPI is 96, no window is ever zoomed and mouse tracking has nothing to do. */
#include <stdint.h>
#include <X11/Xlib.h>

unsigned int GetDpiForWindow(void *window) { return 96; }
int IsZoomed(void *window) { return 0; }
int TrackMouseEvent(void *track) { return 1; }

/* WM_SYSCOMMAND with SC_CLOSE asks the form's top-level window to close, as a window manager does
   for its close box, so the form closes as a user's close. Under Mono the handle is the X11 client
   window, whose parent is the top-level window. Other commands have nothing to act on here. */
intptr_t SendMessage(void *window, int message, intptr_t command, intptr_t unused) {
  if (message != 0x112 || (command & 0xFFF0) != 0xF060) return 0;
  Display *display = XOpenDisplay(NULL);
  if (!display) return 0;
  Window root, parent, *children;
  unsigned int count;
  if (XQueryTree(display, (Window)window, &root, &parent, &children, &count)) {
    if (children) XFree(children);
    XEvent close = { 0 };
    close.xclient.type = ClientMessage;
    close.xclient.window = parent;
    close.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
    close.xclient.format = 32;
    close.xclient.data.l[0] = XInternAtom(display, "WM_DELETE_WINDOW", False);
    close.xclient.data.l[1] = CurrentTime;
    XSendEvent(display, parent, False, NoEventMask, &close);
  }
  XCloseDisplay(display);
  return 0;
}
