/* Stand-in for the native library PIC32UBL.dll and for the device behind it. */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define SIZE 0x100000

typedef struct
{
    unsigned char image[SIZE], flash[SIZE];
    int lo, hi, connected, value, maximum, command, wait;
    Window hwnd;
} Bootloader;

static unsigned short crc(unsigned char *data, int lo, int hi)
{
    unsigned short c = 0;
    for (int k; lo < hi; lo++)
        for (c ^= data[lo] << 8, k = 0; k < 8; k++)
            c = c & 0x8000 ? c << 1 ^ 0x1021 : c << 1;
    return c;
}

static void *run(void *arg)
{
    Bootloader *b = arg;
    Display *display = XOpenDisplay(NULL);
    XEvent e = { .xclient = { ClientMessage, .window = b->hwnd, .format = 32, .data.l = { b->hwnd, 0x0401 } } };
    if (!b->connected)
    {
        usleep(b->wait * 1000);
        e.xclient.data.l[1] = 0x0402;
    }
    else if (b->command == 2)
        memset(b->flash, 0xFF, SIZE);
    else if (b->command == 3)
        for (b->value = 0, b->maximum = b->hi - b->lo; b->value < b->maximum; b->value++)
            b->flash[b->lo + b->value] &= b->image[b->lo + b->value];
    else if (b->command == 4)
        e.xclient.data.l[3] = crc(b->flash, b->lo, b->hi);
    b->connected = b->connected && b->command != 5;
    e.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    XSendEvent(display, b->hwnd, False, 0, &e);
    XCloseDisplay(display);
    return NULL;
}

Bootloader *CreateBootloader(void)
{
    return calloc(1, sizeof(Bootloader));
}

void DestroyBootloader(Bootloader *b)
{
    free(b);
}

void GetProgress(Bootloader *b, int *value, int *maximum)
{
    *value = b->value;
    *maximum = b->maximum;
}

void SendCommand(Bootloader *b, unsigned char command, unsigned short retries, unsigned short delay)
{
    pthread_t thread;
    b->command = command;
    b->wait = (retries + 1) * delay;
    pthread_create(&thread, NULL, run, b);
    pthread_detach(thread);
}

unsigned char LoadHexFile(Bootloader *b, unsigned short *fileName)
{
    char path[4096] = { 0 };
    unsigned char r[260];
    int i, n, sum, end = 0;
    unsigned byte, base = 0;
    FILE *f;
    for (i = 0; i < 4095 && fileName[i]; i++)
        path[i] = fileName[i];
    if (!(f = fopen(path, "r")))
        return 0;
    memset(b->image, 0xFF, SIZE);
    b->lo = b->hi = 0;
    while (!end && fscanf(f, " :%2x", &byte) == 1)
    {
        for (n = 1, sum = r[0] = byte; n < r[0] + 5 && fscanf(f, "%2x", &byte) == 1; n++)
            sum += r[n] = byte;
        if (n < r[0] + 5 || sum & 0xFF)
            break;
        for (i = 0; r[3] == 0 && i < r[0]; i++)
        {
            int a = (base + (r[1] << 8 | r[2]) + i) & (SIZE - 1);
            b->image[a] = r[4 + i];
            b->lo = b->hi == 0 || a < b->lo ? a : b->lo;
            b->hi = a >= b->hi ? a + 1 : b->hi;
        }
        end = r[3] == 1;
        base = r[3] == 4 ? (unsigned)r[4] << 24 | r[5] << 16 : base;
    }
    fclose(f);
    return end;
}

unsigned short CalculateFlashCrc(Bootloader *b)
{
    return crc(b->image, b->lo, b->hi);
}

unsigned char OpenPort(Bootloader *b, unsigned char portType, unsigned comport, unsigned baud, unsigned short vid,
                       unsigned short pid, unsigned short port, unsigned long long ip, void *hwnd)
{
    b->hwnd = (Window)hwnd;
    return b->connected = 1;
}

void ClosePort(Bootloader *b, int portType)
{
    b->connected = 0;
}
