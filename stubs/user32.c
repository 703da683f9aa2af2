/* Stand-in for user32.dll's GetClientRect, which Mono on Linux does not have.
 * Under Mono's X11 driver a Control's Handle is its X window: the client rectangle is that
 * window's size, with left and top 0. */
#include <X11/Xlib.h>

typedef struct { int left, top, right, bottom; } RECT;

static int ignore_error(Display *display, XErrorEvent *error)
{
	return 0;
}

int GetClientRect(unsigned long hWnd, RECT *lpRect)
{
	XWindowAttributes attributes;
	Display *display = XOpenDisplay(NULL);
	int (*previous)(Display *, XErrorEvent *);
	int ok;

	if (display == NULL)
		return 0;
	previous = XSetErrorHandler(ignore_error);
	ok = XGetWindowAttributes(display, (Window)hWnd, &attributes);
	XSetErrorHandler(previous);
	XCloseDisplay(display);
	if (!ok)
		return 0;
	lpRect->left = lpRect->top = 0;
	lpRect->right = attributes.width;
	lpRect->bottom = attributes.height;
	return 1;
}
