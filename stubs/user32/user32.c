/*
 * Stand-in for Windows' user32 and the game client's window, for running WinMsg on Linux under
 * Mono. It is not part of WinMsg: it only lets the program's notices be delivered and seen.
 *
 * One client window exists when USER32_STUB_CLASS and USER32_STUB_TITLE are set: FindWindowEx
 * finds it by exactly that class and title. SendMessage with WM_COPYDATA to it appends one line
 * per notice to the file USER32_STUB_OUT names: the MsgTypeFlag, MsgSize and the payload as
 * UTF-8 (the process id as a number).
 *
 * Build: make -C stubs/user32 (libuser32.so and libUser32.so, the names Mono looks up).
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WM_COPYDATA 0x4A
#define MSG_PROCESS_ID 0 /* MsgTypeFlag.MSG_PROCESS_ID in src/MsgTypeFlag.cs */
#define CLIENT_WINDOW ((void *)1)

typedef struct {
    void *dwData;
    int32_t cbData;
    void *lpData;
} COPYDATASTRUCT;

typedef struct {
    int32_t MsgSize;
    int32_t MsgTypeFlag;
    unsigned char MessageBuffer[2044];
} ShWinMessage;

void *FindWindowEx(void *parent, void *child, const char *strclass, const char *strname)
{
    const char *cls = getenv("USER32_STUB_CLASS"), *title = getenv("USER32_STUB_TITLE");
    if (cls && title && strclass && strname && !strcmp(cls, strclass) && !strcmp(title, strname))
        return CLIENT_WINDOW;
    return NULL;
}

int SendMessage(void *hwnd, int wMsg, int wParam, void *lParam)
{
    const char *path = getenv("USER32_STUB_OUT");
    if (hwnd != CLIENT_WINDOW || wMsg != WM_COPYDATA || !path)
        return 0;
    ShWinMessage *msg = ((COPYDATASTRUCT *)lParam)->lpData;
    FILE *out = fopen(path, "a");
    if (!out)
        return 0;
    size_t len = msg->MsgSize - 4;
    if (len > sizeof msg->MessageBuffer)
        len = sizeof msg->MessageBuffer;
    if (msg->MsgTypeFlag == MSG_PROCESS_ID) {
        int32_t id;
        memcpy(&id, msg->MessageBuffer, sizeof id);
        fprintf(out, "%d %d %d\n", msg->MsgTypeFlag, msg->MsgSize, id);
    } else {
        char text[sizeof msg->MessageBuffer * 2], *in = (char *)msg->MessageBuffer, *to = text;
        size_t left = sizeof text;
        iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
        iconv(cd, &in, &len, &to, &left);
        iconv_close(cd);
        fprintf(out, "%d %d %.*s\n", msg->MsgTypeFlag, msg->MsgSize, (int)(to - text), text);
    }
    fclose(out);
    return 1;
}
