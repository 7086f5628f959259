/*
 * Stand-in for the Windows shell's notification area and the kernel32 / user32 / shell32 calls
 * that GalneTia's NotificationAreaRefresh and NotificationContext make. Mono sends those DLLs here
 * (see GalneTia.exe.config).
 *
 * The icons of the main tray and of the overflow area come from the text file that
 * GALNETIA_NOTIFICATION_AREA names, one icon a line: "tray|overflow <owner window> <icon id> <1 if
 * the owner window still exists, else 0>". No file: an empty notification area. NIM_DELETE removes
 * an icon and rewrites the file.
 *
 * As on Windows, VirtualFreeEx with MEM_RELEASE takes a size of 0 and fails on any other;
 * RemoteBuffersHeld tells the tests how many buffers the shell's process still holds.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { SHELL_TRAY = 0x10, TRAY_NOTIFY, SYS_PAGER, TRAY_TOOLBAR, OVERFLOW = 0x20, OVERFLOW_TOOLBAR };
#define TB_GETBUTTON 0x417
#define TB_BUTTONCOUNT 0x418
#define NIM_DELETE 2
#define MEM_RELEASE 0x8000
#define MAX_ICONS 256

#pragma pack(push, 1)
typedef struct { int32_t iBitmap, idCommand; uint8_t fsState, fsStyle, bReserved[2]; int32_t dwData, iString; } TBBUTTON32;
typedef struct { intptr_t hWnd; uint32_t uID, uCallbackMessage; int32_t Reserved1[2], Reserved2[3]; intptr_t hIcon; } TRAYDATA;
#pragma pack(pop)
typedef struct { int32_t cbSize; intptr_t hWnd; uint32_t uID; } NOTIFYICONDATA_HEAD;

typedef struct { int toolbar; intptr_t hwnd; uint32_t id; int alive, deleted; } Icon;
static Icon icons[MAX_ICONS];
static int icon_count;
static void *remote_buffer;
static int remote_buffers;

static void load_icons(void)
{
    const char *path = getenv("GALNETIA_NOTIFICATION_AREA");
    FILE *f = path ? fopen(path, "r") : NULL;
    char kind[16];
    long hwnd;
    icon_count = 0;
    while (f && icon_count < MAX_ICONS) {
        Icon *icon = &icons[icon_count];
        if (fscanf(f, "%15s %ld %u %d", kind, &hwnd, &icon->id, &icon->alive) != 4)
            break;
        icon->toolbar = strcmp(kind, "overflow") == 0 ? OVERFLOW_TOOLBAR : TRAY_TOOLBAR;
        icon->hwnd = (intptr_t)hwnd;
        icon->deleted = 0;
        icon_count++;
    }
    if (f)
        fclose(f);
}

static void save_icons(void)
{
    const char *path = getenv("GALNETIA_NOTIFICATION_AREA");
    FILE *f = path ? fopen(path, "w") : NULL;
    for (int i = 0; f && i < icon_count; i++)
        if (!icons[i].deleted)
            fprintf(f, "%s %ld %u %d\n", icons[i].toolbar == OVERFLOW_TOOLBAR ? "overflow" : "tray",
                    (long)icons[i].hwnd, icons[i].id, icons[i].alive);
    if (f)
        fclose(f);
}

/* The index-th icon still shown on a toolbar, as its place in icons[], or -1. */
static int find_button(intptr_t toolbar, int index)
{
    for (int i = 0; i < icon_count; i++)
        if (icons[i].toolbar == toolbar && !icons[i].deleted && index-- == 0)
            return i;
    return -1;
}

intptr_t FindWindow(const char *className, const char *windowName)
{
    load_icons();
    if (className && strcmp(className, "Shell_TrayWnd") == 0)
        return SHELL_TRAY;
    if (className && strcmp(className, "NotifyIconOverflowWindow") == 0)
        return OVERFLOW;
    return 0;
}

intptr_t FindWindowEx(intptr_t parent, intptr_t childAfter, const char *className, const char *windowName)
{
    static const struct { intptr_t parent; const char *className; intptr_t child; } windows[] = {
        { SHELL_TRAY, "TrayNotifyWnd", TRAY_NOTIFY }, { TRAY_NOTIFY, "SysPager", SYS_PAGER },
        { SYS_PAGER, "ToolbarWindow32", TRAY_TOOLBAR }, { OVERFLOW, "ToolbarWindow32", OVERFLOW_TOOLBAR } };
    for (size_t i = 0; className && i < sizeof windows / sizeof windows[0]; i++)
        if (windows[i].parent == parent && strcmp(windows[i].className, className) == 0)
            return windows[i].child;
    return 0;
}

int GetWindowThreadProcessId(intptr_t hwnd, uint32_t *processId)
{
    *processId = (uint32_t)getpid();
    return 1;
}

intptr_t OpenProcess(int access, int inherit, uint32_t processId) { return 1; }
int CloseHandle(intptr_t handle) { return 1; }
intptr_t GetConsoleWindow(void) { return 0; }
int FreeConsole(void) { return 1; }

void *VirtualAllocEx(intptr_t process, void *address, int size, uint32_t allocationType, uint32_t protect)
{
    remote_buffers++;
    return remote_buffer = calloc(1, size);
}

int VirtualFreeEx(intptr_t process, void *address, int size, uint32_t freeType)
{
    if (freeType == MEM_RELEASE && size != 0)
        return 0;
    if (address == remote_buffer)
        remote_buffer = NULL;
    free(address);
    remote_buffers--;
    return 1;
}

int RemoteBuffersHeld(void) { return remote_buffers; }

intptr_t SendMessage(intptr_t hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    if (msg == TB_BUTTONCOUNT) {
        int count = 0;
        while (find_button(hwnd, count) >= 0)
            count++;
        return count;
    }
    if (msg == TB_GETBUTTON) {
        int i = find_button(hwnd, (int)wParam);
        if (i < 0 || (void *)lParam != remote_buffer)
            return 0;
        TBBUTTON32 button = { (int32_t)wParam, (int32_t)wParam, 4, 0, { 0, 0 }, i + 1, 0 };
        memcpy(remote_buffer, &button, sizeof button);
        return 1;
    }
    return 0;
}

/* Reads the toolbar buffer, or the tray record of an icon: its dwData is the icon's number. */
int ReadProcessMemory(intptr_t process, intptr_t base, void *buffer, int size, int *read)
{
    *read = 0;
    if (remote_buffer && (void *)base == remote_buffer && size <= (int)sizeof(TBBUTTON32)) {
        memcpy(buffer, remote_buffer, size);
    } else if (base >= 1 && base <= icon_count && size <= (int)sizeof(TRAYDATA)) {
        TRAYDATA data = { icons[base - 1].hwnd, icons[base - 1].id, 0x400, { 0, 0 }, { 0, 0, 0 }, 0 };
        memcpy(buffer, &data, size);
    } else {
        return 0;
    }
    *read = size;
    return 1;
}

int GetClassName(intptr_t hwnd, char *className, int maxCount)
{
    for (int i = 0; i < icon_count; i++)
        if (icons[i].hwnd == hwnd && icons[i].alive)
            return snprintf(className, maxCount, "IconOwnerWindow");
    return 0;
}

int Shell_NotifyIcon(uint32_t message, NOTIFYICONDATA_HEAD *data)
{
    for (int i = 0; message == NIM_DELETE && i < icon_count; i++)
        if (!icons[i].deleted && icons[i].hwnd == data->hWnd && icons[i].id == data->uID) {
            icons[i].deleted = 1;
            save_icons();
            return 1;
        }
    return 0;
}
