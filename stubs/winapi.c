/*
 * Stand-in for the Windows API entry points that ScreenInk imports from user32.dll, gdi32.dll and
 * dwmapi.dll, for running under Mono where those libraries do not exist. ScreenInk.exe.config maps
 * the three DLL names to this library. Each call does the plainest thing that lets the program run:
 * nothing is drawn on a real screen by UpdateLayeredWindow and no pen is ever reported.
 */
#include <stdint.h>
#include <stdlib.h>

/* libgdiplus: under Mono, Bitmap.GetHbitmap hands back a libgdiplus image as the HBITMAP. */
extern int GdipDisposeImage(void *image);

typedef struct { void *selected; } Dc;
typedef struct { void *window; int index, value; } Long;
static Long *longs;
static size_t count, room;

int SetProcessDpiAwarenessContext(void *context) { return 1; }
int UpdateLayeredWindow(void *hwnd, void *dst, void *pos, void *size, void *src, void *origin, int key, void *blend, int flags) { return 1; }
int SetWindowDisplayAffinity(void *hwnd, uint32_t affinity) { return 1; }
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *hwnd, int msg, void *w, void *l) { return 0; }
int DwmFlush(void) { return 0; }

/* No pen: the input source is "unavailable" (0), and no pen information exists. */
int GetCurrentInputMessageSource(int32_t source[2]) { source[0] = source[1] = 0; return 1; }
int GetPointerPenInfo(uint32_t id, void *data) { return 0; }

static Long *Find(void *window, int index)
{
	for (size_t i = 0; i < count; i++)
		if (longs[i].window == window && longs[i].index == index) return &longs[i];
	return 0;
}
int GetWindowLong(void *window, int index) { Long *l = Find(window, index); return l ? l->value : 0; }
int SetWindowLong(void *window, int index, int value)
{
	Long *l = Find(window, index);
	if (!l)
	{
		if (count == room) { room = room ? 2 * room : 16; longs = realloc(longs, room * sizeof(Long)); }
		l = &longs[count++];
		*l = (Long){ window, index, 0 };
	}
	int previous = l->value;
	l->value = value;
	return previous;
}

void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(Dc)); }
void *SelectObject(void *dc, void *object) { void *previous = ((Dc *)dc)->selected; ((Dc *)dc)->selected = object; return previous; }
int DeleteDC(void *dc) { free(dc); return 1; }
int DeleteObject(void *object) { return object && GdipDisposeImage(object) == 0; }
