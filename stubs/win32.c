/* Stand-in for the Windows window manager (user32, gdi32 and kernel32) over X11, used only off
   Windows: src/surface.csproj builds it as user32.dll.so, gdi32.dll.so and kernel32.dll.so. It holds
   only the calls that src/surface.cs reaches. An HWND is an X window id, so a handle made by another
   process names the same window, as it does on Windows. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <strings.h>
#include <unistd.h>

#define WS_VISIBLE 0x10000000
#define SWP_NOZORDER 0x0004
#define SWP_SHOWWINDOW 0x0040
#define GW_HWNDNEXT 2
#define GW_CHILD 5
#define WM_QUIT 0x0012
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_CANNOT_FIND_WND_CLASS 1407

typedef struct { void *hwnd; unsigned message; intptr_t wParam, lParam; unsigned time; int ptX, ptY; } MSG;

typedef struct {
    unsigned cbSize, style;
    void *lpfnWndProc;
    int cbClsExtra, cbWndExtra;
    void *hInstance, *hIcon, *hCursor, *hbrBackground;
    const uint16_t *lpszMenuName, *lpszClassName;
    void *hIconSm;
} WNDCLASSEXW;

/* A posted thread message, waiting in the queue for the thread it was posted to. */
typedef struct Posted { struct Posted *next; unsigned thread; MSG msg; } Posted;

/* The system class "Static" comes first, with the dialog face colour; registered classes follow. */
static struct { char name[64]; int colour; } classes[64] = { { "Static", 0xF0F0F0 } };
static int count = 1;
static Display *display;
static int failed;
static Posted *queue;
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;

/* An X error fails the call that caused it, where Xlib's default handler would end the process. */
static int fail(Display *d, XErrorEvent *e) { failed = 1; return 0; }

static int open_display(void)
{
    if (!display && (display = XOpenDisplay(NULL))) XSetErrorHandler(fail);
    failed = 0;
    return display != NULL;
}

/* Sends the call's requests and waits until the server has taken them: 0 when one failed. */
static int done(void)
{
    XSync(display, False);
    return !failed;
}

static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide && wide[i] && i + 1 < size; i++) out[i] = (char) wide[i];
    out[i] = 0;
}

void *CreateSolidBrush(int colour)
{
    int *brush = malloc(sizeof *brush);
    if (brush) *brush = colour;
    return brush;
}

uint16_t RegisterClassExW(const WNDCLASSEXW *cls)
{
    if (cls->cbSize != sizeof *cls || count == 64) return 0;
    narrow(cls->lpszClassName, classes[count].name, sizeof classes[count].name);
    classes[count].colour = cls->hbrBackground ? *(int *) cls->hbrBackground : 0xF0F0F0;
    return (uint16_t) (0xC000 + count++);
}

void *CreateWindowExW(int exStyle, const uint16_t *className, const uint16_t *windowName, int style,
    int x, int y, int width, int height, void *parent, void *menu, void *instance, void *param)
{
    char name[64];
    int i;
    narrow(className, name, sizeof name);
    for (i = count - 1; i >= 0 && strcasecmp(classes[i].name, name); i--);
    if (i < 0) { errno = ERROR_CANNOT_FIND_WND_CLASS; return NULL; }
    if (!open_display()) return NULL;
    /* A COLORREF is 0x00BBGGRR. */
    XColor colour = { .red = (classes[i].colour & 0xFF) * 257, .green = (classes[i].colour >> 8 & 0xFF) * 257,
        .blue = (classes[i].colour >> 16 & 0xFF) * 257 };
    XAllocColor(display, DefaultColormap(display, DefaultScreen(display)), &colour);
    Window window = XCreateSimpleWindow(display, (Window) parent, x, y, width, height, 0, 0, colour.pixel);
    if (style & WS_VISIBLE) XMapWindow(display, window);
    if (!done()) { errno = ERROR_INVALID_WINDOW_HANDLE; return NULL; }
    return (void *) window;
}

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned flags)
{
    if (!open_display()) return 0;
    XMoveResizeWindow(display, (Window) hwnd, x, y, cx, cy);
    if (flags & SWP_SHOWWINDOW) XMapWindow(display, (Window) hwnd);
    /* Only HWND_TOP is passed as the window to follow. */
    if (!(flags & SWP_NOZORDER)) XRaiseWindow(display, (Window) hwnd);
    return done();
}

/* X lists children from the bottom up, Win32 walks them from the top down. */
void *GetWindow(void *hwnd, unsigned cmd)
{
    Window root, parent, *children = NULL, found = 0;
    unsigned n, i;
    if (!open_display()) return NULL;
    if (cmd == GW_CHILD && XQueryTree(display, (Window) hwnd, &root, &parent, &children, &n) && n)
        found = children[n - 1];
    if (cmd == GW_HWNDNEXT && XQueryTree(display, (Window) hwnd, &root, &parent, &children, &n)) {
        if (children) XFree(children);
        children = NULL;
        if (XQueryTree(display, parent, &root, &parent, &children, &n))
            for (i = 1; i < n; i++) if (children[i] == (Window) hwnd) found = children[i - 1];
    }
    if (children) XFree(children);
    return (void *) found;
}

int DestroyWindow(void *hwnd)
{
    if (!open_display()) return 0;
    XDestroyWindow(display, (Window) hwnd);
    return done();
}

/* Only the running program itself, NULL, is asked for. */
void *GetModuleHandleW(const uint16_t *name)
{
    return dlopen(NULL, RTLD_LAZY);
}

unsigned GetCurrentThreadId(void)
{
    return (unsigned) gettid();
}

int PostThreadMessageW(unsigned thread, unsigned message, intptr_t w, intptr_t l)
{
    Posted *posted = calloc(1, sizeof *posted), **end;
    if (!posted) return 0;
    posted->thread = thread;
    posted->msg.message = message;
    posted->msg.wParam = w;
    posted->msg.lParam = l;
    pthread_mutex_lock(&gate);
    for (end = &queue; *end; end = &(*end)->next);
    *end = posted;
    pthread_cond_broadcast(&arrived);
    pthread_mutex_unlock(&gate);
    return 1;
}

/* Blocks until a message is posted to the calling thread; 0 for WM_QUIT. */
int GetMessageW(MSG *msg, void *hwnd, unsigned min, unsigned max)
{
    unsigned self = GetCurrentThreadId();
    Posted **at, *posted;
    pthread_mutex_lock(&gate);
    for (;;) {
        for (at = &queue; *at && (*at)->thread != self; at = &(*at)->next);
        if (*at) break;
        pthread_cond_wait(&arrived, &gate);
    }
    posted = *at;
    *at = posted->next;
    pthread_mutex_unlock(&gate);
    *msg = posted->msg;
    free(posted);
    return msg->message != WM_QUIT;
}
