/* A stand-in for the functions that Checkout.cs imports from user32.dll and kernel32.dll, and no
   others, for a host with no Win32 windows. The non-Windows build compiles it into user32.dll.so
   and kernel32.dll.so beside the program, where .NET looks for user32.dll and kernel32.dll.
   Strings are UTF-16 and MSG and WNDCLASSEX have the layouts that Checkout.cs declares. The screen
   is 1920x1080 and windows are not drawn: ShowWindow prints a line with the title, position and
   size, and from then on this stand-in's user closes the window (posts WM_CLOSE) when a line, or
   the end, arrives on standard input. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef intptr_t (*WNDPROC)(void *window, uint32_t message, intptr_t wParam, intptr_t lParam);

typedef struct {
    uint32_t cbSize, style;
    WNDPROC lpfnWndProc;
    int32_t cbClsExtra, cbWndExtra;
    void *hInstance, *hIcon, *hCursor, *hbrBackground;
    const WCHAR *lpszMenuName, *lpszClassName;
    void *hIconSm;
} WNDCLASSEXW;

typedef struct {
    void *hwnd;
    uint32_t message;
    intptr_t wParam, lParam;
    uint32_t time;
    int32_t ptX, ptY;
} MSG;

typedef struct { int32_t left, top, right, bottom; } RECT;

typedef struct Class { WCHAR *name; WNDPROC procedure; struct Class *next; } Class;
typedef struct { Class *class; char *title; int x, y, width, height, visible, destroyed; } Window;
typedef struct Message { MSG message; struct Message *next; } Message;

enum { WM_DESTROY = 0x0002, WM_CLOSE = 0x0010, WM_QUIT = 0x0012, SM_CXSCREEN = 0, SM_CYSCREEN = 1 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;
static Message *first, *last;
static Class *classes;
static uint16_t atoms = 0xC000;
static int module, cursor;

static size_t length(const WCHAR *text) {
    size_t count = 0;
    while (text[count]) count++;
    return count;
}

static char *utf8(const WCHAR *text) {
    size_t count = text ? length(text) : 0;
    unsigned char *out = malloc(count * 3 + 1), *end = out;
    for (size_t i = 0; i < count; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < count && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            *end++ = c;
        } else if (c < 0x800) {
            *end++ = 0xC0 | c >> 6;
            *end++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *end++ = 0xE0 | c >> 12;
            *end++ = 0x80 | (c >> 6 & 0x3F);
            *end++ = 0x80 | (c & 0x3F);
        } else {
            *end++ = 0xF0 | c >> 18;
            *end++ = 0x80 | (c >> 12 & 0x3F);
            *end++ = 0x80 | (c >> 6 & 0x3F);
            *end++ = 0x80 | (c & 0x3F);
        }
    }
    *end = 0;
    return (char *)out;
}

static void post(void *window, uint32_t message, intptr_t wParam, intptr_t lParam) {
    Message *item = calloc(1, sizeof *item);
    item->message = (MSG){ .hwnd = window, .message = message, .wParam = wParam, .lParam = lParam };
    pthread_mutex_lock(&lock);
    if (last) last->next = item; else first = item;
    last = item;
    pthread_cond_signal(&arrived);
    pthread_mutex_unlock(&lock);
}

uint16_t RegisterClassExW(const WNDCLASSEXW *windowClass) {
    if (!windowClass || windowClass->cbSize != sizeof *windowClass || !windowClass->lpszClassName) return 0;
    Class *class = calloc(1, sizeof *class);
    size_t size = (length(windowClass->lpszClassName) + 1) * sizeof(WCHAR);
    class->name = memcpy(malloc(size), windowClass->lpszClassName, size);
    class->procedure = windowClass->lpfnWndProc;
    class->next = classes;
    classes = class;
    return atoms++;
}

void *CreateWindowExW(uint32_t exStyle, const WCHAR *className, const WCHAR *windowName, uint32_t style,
                      int x, int y, int width, int height, void *parent, void *menu, void *instance, void *param) {
    Class *class = classes;
    while (class && !(length(class->name) == length(className)
                      && !memcmp(class->name, className, length(className) * sizeof(WCHAR))))
        class = class->next;
    if (!class) return NULL;
    Window *window = calloc(1, sizeof *window);
    *window = (Window){ .class = class, .title = utf8(windowName), .x = x, .y = y, .width = width, .height = height };
    return window;
}

int SetWindowTextW(Window *window, const WCHAR *text) {
    if (!window || window->destroyed) return 0;
    free(window->title);
    window->title = utf8(text);
    return 1;
}

intptr_t DefWindowProcW(void *window, uint32_t message, intptr_t wParam, intptr_t lParam) {
    return 0;
}

/* Waits for the next message; 0 for WM_QUIT. */
int GetMessageW(MSG *message, void *window, uint32_t min, uint32_t max) {
    pthread_mutex_lock(&lock);
    while (!first) pthread_cond_wait(&arrived, &lock);
    Message *item = first;
    first = item->next;
    if (!first) last = NULL;
    pthread_mutex_unlock(&lock);
    *message = item->message;
    free(item);
    return message->message != WM_QUIT;
}

/* No keyboard here, so there is never a key message to translate. */
int TranslateMessage(const MSG *message) {
    return 0;
}

intptr_t DispatchMessageW(const MSG *message) {
    Window *window = message->hwnd;
    if (!window || window->destroyed) return 0;
    return window->class->procedure(window, message->message, message->wParam, message->lParam);
}

int PostMessageW(Window *window, uint32_t message, intptr_t wParam, intptr_t lParam) {
    if (window && window->destroyed) return 0;
    post(window, message, wParam, lParam);
    return 1;
}

void PostQuitMessage(int exitCode) {
    post(NULL, WM_QUIT, exitCode, 0);
}

int DestroyWindow(Window *window) {
    if (!window || window->destroyed) return 0;
    window->class->procedure(window, WM_DESTROY, 0, 0);
    window->destroyed = 1;
    return 1;
}

/* The user: a line, or the end of input, closes the window. */
static void *user(void *window) {
    int c;
    while ((c = getchar()) != EOF && c != '\n') {}
    PostMessageW(window, WM_CLOSE, 0, 0);
    return NULL;
}

int ShowWindow(Window *window, int command) {
    if (!window || window->destroyed) return 0;
    int was = window->visible;
    window->visible = command != 0;
    if (window->visible && !was) {
        printf("window \"%s\" shown at %d,%d, %dx%d; press Enter to close it\n",
               window->title, window->x, window->y, window->width, window->height);
        fflush(stdout);
        pthread_t thread;
        if (!pthread_create(&thread, NULL, user, window)) pthread_detach(thread);
    }
    return was;
}

int SetForegroundWindow(Window *window) {
    return window && !window->destroyed;
}

void *GetForegroundWindow(void) {
    return NULL;
}

int GetWindowRect(Window *window, RECT *rect) {
    if (!window || window->destroyed) return 0;
    *rect = (RECT){ window->x, window->y, window->x + window->width, window->y + window->height };
    return 1;
}

int GetClientRect(Window *window, RECT *rect) {
    if (!window || window->destroyed) return 0;
    *rect = (RECT){ 0, 0, window->width, window->height };
    return 1;
}

int GetSystemMetrics(int index) {
    return index == SM_CXSCREEN ? 1920 : index == SM_CYSCREEN ? 1080 : 0;
}

void *LoadCursorW(void *instance, const WCHAR *name) {
    return &cursor;
}

/* kernel32.dll: the program's own module. */
void *GetModuleHandleW(const WCHAR *moduleName) {
    return moduleName ? NULL : &module;
}
