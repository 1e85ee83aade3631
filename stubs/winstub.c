/* Stand-in for the Windows calls that Mono lacks and that the program makes (see README).
 * Built off Windows into libwinstub.so beside the exe; stubs/App.config maps user32.dll and
 * kernel32's GetSystemPowerStatus here. It feeds the program's own Windows paths from this
 * machine's X server:
 * - raw input: a thread reads X Input 2 raw events on a Display connection of its own and posts
 *   WM_INPUT to the registered window (Mono turns a _SWF_PostMessageAtom ClientMessage into a
 *   posted message) while the X input focus is in that window's top-level window, a left press
 *   and each key press before its button or key message as on Windows; GetRawInputData hands over
 *   the stored report;
 * - the keyboard layout: the layout named in the root window's _XKB_RULES_NAMES for the current
 *   XKB group, and each key's character from its keysym (libxkbcommon names the character);
 * - the power status, read from /sys/class/power_supply. */
#include <X11/XKBlib.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/extensions/XInput2.h>
#include <X11/keysym.h>
#include <ctype.h>
#include <dirent.h>
#include <linux/input-event-codes.h>
#include <math.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <xkbcommon/xkbcommon.h>

typedef unsigned int UINT;
typedef int BOOL;

/* ------------------------------------------------------------------ raw input */

#define RIDEV_REMOVE 0x1
#define RID_INPUT 0x10000003
#define WM_INPUT 0x00FF
#define RI_KEY_BREAK 1
#define RI_KEY_E0 2
#define RI_KEY_E1 4

typedef struct { unsigned short UsagePage, Usage; UINT Flags; void *Target; } RAWINPUTDEVICE;
typedef struct { UINT dwType, dwSize; void *hDevice; uintptr_t wParam; } RAWINPUTHEADER;
typedef struct
{
    unsigned short usFlags;
    union { UINT ulButtons; struct { unsigned short usButtonFlags, usButtonData; }; };
    UINT ulRawButtons;
    int lLastX, lLastY;
    UINT ulExtraInformation;
} RAWMOUSE;
typedef struct { unsigned short MakeCode, Flags, Reserved, VKey; UINT Message, ExtraInformation; } RAWKEYBOARD;
typedef struct { RAWINPUTHEADER header; union { RAWMOUSE mouse; RAWKEYBOARD keyboard; } data; } RAWINPUT;

/* The latest reports, each under the handle that WM_INPUT's lParam carries; a handle whose slot
 * a newer report took is no longer valid, as on Windows. */
#define SLOTS 4096
static struct { uintptr_t handle; RAWINPUT raw; } reports[SLOTS];
static uintptr_t lastHandle;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static pthread_t reader;
static volatile int reading;
static int xiOpcode, wantMouse, wantKeyboard;
static Window target, lastFocus;
static int focusOurs;
static Atom postAtom;
/* Per X device id: 0 not asked yet, 1 relative, 2 absolute. */
static unsigned char deviceModes[256];

/* Keys whose Linux code is not their set-1 make code, by their id in KeyTable (+0x100 for E0). */
static const unsigned short OtherKeys[][2] = {
    { KEY_KPENTER, 0x11C }, { KEY_RIGHTCTRL, 0x11D }, { KEY_KPSLASH, 0x135 }, { KEY_SYSRQ, 0x137 },
    { KEY_RIGHTALT, 0x138 }, { KEY_HOME, 0x147 }, { KEY_UP, 0x148 }, { KEY_PAGEUP, 0x149 },
    { KEY_LEFT, 0x14B }, { KEY_RIGHT, 0x14D }, { KEY_END, 0x14F }, { KEY_DOWN, 0x150 },
    { KEY_PAGEDOWN, 0x151 }, { KEY_INSERT, 0x152 }, { KEY_DELETE, 0x153 }, { KEY_LEFTMETA, 0x15B },
    { KEY_RIGHTMETA, 0x15C }, { KEY_COMPOSE, 0x15D }, { KEY_F24, 0x76 },
    { KEY_MUTE, 0x120 }, { KEY_VOLUMEDOWN, 0x12E }, { KEY_VOLUMEUP, 0x130 }, { KEY_PLAYPAUSE, 0x122 },
    { KEY_STOPCD, 0x124 }, { KEY_PREVIOUSSONG, 0x110 }, { KEY_NEXTSONG, 0x119 }, { KEY_MEDIA, 0x16D },
    { KEY_MAIL, 0x16C }, { KEY_CALC, 0x121 }, { KEY_COMPUTER, 0x16B }, { KEY_HOMEPAGE, 0x132 },
    { KEY_SEARCH, 0x165 }, { KEY_BOOKMARKS, 0x166 }, { KEY_REFRESH, 0x167 }, { KEY_STOP, 0x168 },
    { KEY_FORWARD, 0x169 }, { KEY_BACK, 0x16A }, { KEY_SLEEP, 0x15F },
};

/* RAWKEYBOARD for an X keycode; 0 for a key without a set-1 code. */
static int keyReport(int keycode, int release, RAWKEYBOARD *k)
{
    int code = keycode - 8, id = -1;
    size_t i;
    k->Flags = release ? RI_KEY_BREAK : 0;
    if (code == KEY_PAUSE) { k->MakeCode = 0x1D; k->Flags |= RI_KEY_E1; k->VKey = 0x13; return 1; }
    if (code == KEY_NUMLOCK) k->VKey = 0x90;
    if (code >= KEY_ESC && code <= KEY_F12) id = code;
    else if (code >= KEY_F13 && code <= KEY_F23) id = 0x64 + code - KEY_F13;
    for (i = 0; id < 0 && i < sizeof OtherKeys / sizeof OtherKeys[0]; i++)
        if (OtherKeys[i][0] == code) id = OtherKeys[i][1];
    if (id < 0) return 0;
    k->MakeCode = id & 0xFF;
    if (id & 0x100) k->Flags |= RI_KEY_E0;
    return 1;
}

/* Whether the device's X valuator is absolute, as for a tablet or a VM pointer. */
static int absolute(Display *d, int device)
{
    int n, i;
    unsigned char *mode = &deviceModes[device & 0xFF];
    XIDeviceInfo *info;
    if (*mode) return *mode == 2;
    info = XIQueryDevice(d, device, &n);
    *mode = 1;
    for (i = 0; info && i < info->num_classes; i++)
        if (info->classes[i]->type == XIValuatorClass && ((XIValuatorClassInfo *)info->classes[i])->number == 0
            && ((XIValuatorClassInfo *)info->classes[i])->mode == XIModeAbsolute) *mode = 2;
    if (info) XIFreeDeviceInfo(info);
    return *mode == 2;
}

/* RAWINPUT for an X raw event; 0 for one that the registered devices don't report. */
static int report(Display *d, int type, XIRawEvent *e, RAWINPUT *r)
{
    double *v = e->raw_values;
    int i, moved = 0;
    memset(r, 0, sizeof *r);
    if (type == XI_RawKeyPress || type == XI_RawKeyRelease)
    {
        if (!wantKeyboard || !keyReport(e->detail, type == XI_RawKeyRelease, &r->data.keyboard)) return 0;
        r->header.dwType = 1;
        r->header.dwSize = sizeof r->header + sizeof(RAWKEYBOARD);
        return 1;
    }
    if (!wantMouse) return 0;
    if (type == XI_RawMotion)
    {
        /* Valuators 0 and 1 are dx and dy; the values hold only those the mask sets. */
        for (i = 0; i < 2 && i < e->valuators.mask_len * 8; i++)
            if (XIMaskIsSet(e->valuators.mask, i))
            {
                moved = 1;
                *(i ? &r->data.mouse.lLastY : &r->data.mouse.lLastX) = (int)lround(*v++);
            }
        if (!moved) return 0;
        r->data.mouse.usFlags = absolute(d, e->sourceid);
    }
    else if (e->detail == 1) r->data.mouse.usButtonFlags = type == XI_RawButtonPress ? 1 : 2;
    else return 0;
    r->header.dwSize = sizeof r->header + sizeof(RAWMOUSE);
    return 1;
}

/* The window's parent; 0 for a top-level window, whose parent is the root. */
static Window parentOf(Display *d, Window w)
{
    Window root, parent = 0, *kids;
    unsigned int n;
    if (!XQueryTree(d, w, &root, &parent, &kids, &n)) return 0;
    if (kids) XFree(kids);
    return parent == root ? 0 : parent;
}

/* Whether the X input focus is in the target's top-level window: the focus window is the target
 * or one of its ancestors below the root. Asked again only when the focus window changes. */
static int focused(Display *d)
{
    Window focus, w;
    int revert;
    XGetInputFocus(d, &focus, &revert);
    if (focus == lastFocus) return focusOurs;
    lastFocus = focus;
    focusOurs = 0;
    for (w = target; w && !focusOurs; w = parentOf(d, w)) focusOurs = w == focus;
    return focusOurs;
}

static void post(Display *d, const RAWINPUT *r)
{
    XEvent e;
    uintptr_t h;
    pthread_mutex_lock(&lock);
    h = ++lastHandle;
    reports[h % SLOTS].handle = h;
    reports[h % SLOTS].raw = *r;
    pthread_mutex_unlock(&lock);
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = target;
    e.xclient.message_type = postAtom;
    e.xclient.format = 32;
    e.xclient.data.l[0] = (long)target;
    e.xclient.data.l[1] = WM_INPUT;
    e.xclient.data.l[3] = (long)h;
    XSendEvent(d, target, False, 0, &e);
    XFlush(d);
}

static void *readRaw(void *arg)
{
    Display *d = arg;
    struct pollfd p = { ConnectionNumber(d), POLLIN, 0 };
    XEvent e;
    RAWINPUT r;
    while (reading)
    {
        if (!XPending(d)) { poll(&p, 1, 100); continue; }
        XNextEvent(d, &e);
        /* The left press or key press that a grab held back goes on to the window after its WM_INPUT. */
        if (e.type == ButtonPress || e.type == KeyPress)
        {
            XAllowEvents(d, e.type == KeyPress ? ReplayKeyboard : ReplayPointer, CurrentTime);
            XFlush(d);
            continue;
        }
        if (e.xcookie.type != GenericEvent || e.xcookie.extension != xiOpcode || !XGetEventData(d, &e.xcookie)) continue;
        if (report(d, e.xcookie.evtype, e.xcookie.data, &r) && focused(d)) post(d, &r);
        XFreeEventData(d, &e.xcookie);
    }
    XCloseDisplay(d);
    return NULL;
}

/* Registers the mouse (usage 2) and the keyboard (usage 6) for the target window, or removes
 * them with RIDEV_REMOVE; fails where the X server has no X Input 2. */
BOOL RegisterRawInputDevices(const RAWINPUTDEVICE *devices, UINT count, UINT size)
{
    unsigned char bits[XIMaskLen(XI_LASTEVENT)] = { 0 };
    XIEventMask mask = { XIAllMasterDevices, sizeof bits, bits };
    int event, error, major = 2, minor = 2;
    Display *d;
    Window top, parent;
    UINT i;
    if (size != sizeof *devices) return 0;
    if (reading) { reading = 0; pthread_join(reader, NULL); }
    for (i = 0; i < count; i++)
    {
        int add = !(devices[i].Flags & RIDEV_REMOVE);
        if (devices[i].UsagePage != 1) continue;
        if (devices[i].Usage == 2) wantMouse = add;
        if (devices[i].Usage == 6) wantKeyboard = add;
        if (add) target = (Window)devices[i].Target;
    }
    lastFocus = focusOurs = 0;
    memset(deviceModes, 0, sizeof deviceModes);
    if (!wantMouse && !wantKeyboard) return 1;
    if (!(d = XOpenDisplay(NULL))) return 0;
    if (!XQueryExtension(d, "XInputExtension", &xiOpcode, &event, &error) || XIQueryVersion(d, &major, &minor) != Success)
    {
        XCloseDisplay(d);
        return 0;
    }
    postAtom = XInternAtom(d, "_SWF_PostMessageAtom", False);
    XISetMask(bits, XI_RawMotion);
    XISetMask(bits, XI_RawButtonPress);
    XISetMask(bits, XI_RawButtonRelease);
    XISetMask(bits, XI_RawKeyPress);
    XISetMask(bits, XI_RawKeyRelease);
    XISelectEvents(d, DefaultRootWindow(d), &mask, 1);
    /* On Windows, WM_INPUT comes before the button or key message of the same press. X hands both
     * out at once, so passive grabs hold the left press and each key press back until its report
     * is posted. A key grab takes effect where the focus is in the grab window, so it is on the
     * target's top-level window, which holds the focus. */
    if (wantMouse)
        XGrabButton(d, Button1, AnyModifier, target, True, ButtonPressMask | ButtonReleaseMask, GrabModeSync, GrabModeAsync, None, None);
    if (wantKeyboard)
    {
        for (top = target; (parent = parentOf(d, top)); top = parent) {}
        XGrabKey(d, AnyKey, AnyModifier, top, True, GrabModeAsync, GrabModeSync);
    }
    XFlush(d);
    reading = 1;
    if (pthread_create(&reader, NULL, readRaw, d) == 0) return 1;
    reading = 0;
    XCloseDisplay(d);
    return 0;
}

UINT GetRawInputData(void *raw, UINT command, void *data, UINT *size, UINT headerSize)
{
    uintptr_t h = (uintptr_t)raw;
    UINT n = (UINT)-1;
    if (command != RID_INPUT || headerSize != sizeof(RAWINPUTHEADER)) return n;
    pthread_mutex_lock(&lock);
    if (h && reports[h % SLOTS].handle == h)
    {
        RAWINPUT *r = &reports[h % SLOTS].raw;
        if (!data) { *size = r->header.dwSize; n = 0; }
        else if (*size >= r->header.dwSize) memcpy(data, r, n = r->header.dwSize);
    }
    pthread_mutex_unlock(&lock);
    return n;
}

/* ------------------------------------------------------------------ keyboard layout */

/* The connection whose keyboard map the layout calls read: opened anew by each
 * GetKeyboardLayout, so that a layout switched since is seen. */
static Display *keys;
static int keysGroup;

/* Windows LANGIDs of XKB layouts; any other layout is US English, as Windows' default. */
static const struct { const char *layout; unsigned short lang; } Langs[] = {
    { "us", 0x0409 }, { "gb", 0x0809 }, { "ie", 0x1809 }, { "de", 0x0407 }, { "ch", 0x0807 },
    { "at", 0x0C07 }, { "fr", 0x040C }, { "be", 0x080C }, { "es", 0x0C0A }, { "it", 0x0410 },
    { "nl", 0x0413 }, { "pt", 0x0816 }, { "br", 0x0416 }, { "se", 0x041D }, { "dk", 0x0406 },
    { "no", 0x0414 }, { "fi", 0x040B }, { "is", 0x040F }, { "ee", 0x0425 }, { "lv", 0x0426 },
    { "lt", 0x0427 }, { "cz", 0x0405 }, { "sk", 0x041B }, { "hu", 0x040E }, { "si", 0x0424 },
    { "hr", 0x041A }, { "rs", 0x241A }, { "ba", 0x141A }, { "ro", 0x0418 }, { "gr", 0x0408 },
    { "tr", 0x041F }, { "mt", 0x043A },
};

/* The LANGID of the group's layout in the root window's _XKB_RULES_NAMES: rules, model, then the
 * layouts, one a group ("us,de"). */
static unsigned short language(int group)
{
    Atom type;
    int format;
    unsigned long n, after;
    unsigned char *p = NULL;
    char *s, *end;
    size_t i, len;
    unsigned short lang = 0x0409;
    if (XGetWindowProperty(keys, DefaultRootWindow(keys), XInternAtom(keys, "_XKB_RULES_NAMES", False), 0, 1024,
                           False, XA_STRING, &type, &format, &n, &after, &p) != Success || !p) return lang;
    s = (char *)p;
    end = s + n;
    for (i = 0; i < 2 && s < end; i++) s += strlen(s) + 1;
    for (; group > 0 && s < end && (s = strchr(s, ',')); group--) s++;
    if (s && s < end)
    {
        len = strcspn(s, ",");
        for (i = 0; i < sizeof Langs / sizeof Langs[0]; i++)
            if (strlen(Langs[i].layout) == len && strncmp(s, Langs[i].layout, len) == 0) lang = Langs[i].lang;
    }
    XFree(p);
    return lang;
}

void *GetKeyboardLayout(UINT thread)
{
    XkbStateRec state;
    uintptr_t lang = 0x0409;
    if (keys) XCloseDisplay(keys);
    if ((keys = XOpenDisplay(NULL)))
    {
        keysGroup = XkbGetState(keys, XkbUseCoreKbd, &state) == Success ? state.group : 0;
        lang = language(keysGroup);
    }
    return (void *)(lang << 16 | lang);
}

/* The key's keysym without modifiers in the layout that GetKeyboardLayout found. */
static KeySym keysym(UINT scan)
{
    return keys ? XkbKeycodeToKeysym(keys, scan + 8, keysGroup, 0) : NoSymbol;
}

/* MAPVK_VSC_TO_VK for the character keys of the main block: the letter or digit of the key's
 * keysym, else the code that the US layout gives the scan code; 0 where the key has no keysym. */
UINT MapVirtualKeyEx(UINT code, UINT mapType, void *hkl)
{
    static const char Us[] = "  1234567890-=  qwertyuiop[]  asdfghjkl;'` \\zxcvbnm,./", Oem[] = ";=,-./`[\\]'";
    static const unsigned char OemVk[] = { 0xBA, 0xBB, 0xBC, 0xBD, 0xBE, 0xBF, 0xC0, 0xDB, 0xDC, 0xDD, 0xDE };
    KeySym k = keysym(code);
    if (mapType != 1 || k == NoSymbol) return 0;
    if (k < 0x80 && isalnum((int)k)) return (UINT)toupper((int)k);
    if (code == 0x56) return 0xE2;
    if (code >= sizeof Us - 1 || Us[code] == ' ') return 0;
    if (isalnum(Us[code])) return (UINT)toupper(Us[code]);
    return OemVk[strchr(Oem, Us[code]) - Oem];
}

/* The character of the key's keysym without modifiers: 1 and the character, -1 and the spacing
 * accent for a dead key, 0 where there is no character. */
int ToUnicodeEx(UINT vk, UINT scan, const unsigned char *state, unsigned short *buf, int size,
                UINT flags, void *hkl)
{
    /* dead_grave to dead_ogonek (0xFE50-0xFE5C). */
    static const unsigned short Accents[] = { 0x60, 0xB4, 0x5E, 0x7E, 0xAF, 0x2D8, 0x2D9, 0xA8, 0x2DA, 0x2DD, 0x2C7, 0xB8, 0x2DB };
    KeySym k = keysym(scan);
    uint32_t c;
    if (size < 1) return 0;
    if (k >= XK_dead_grave && k <= XK_dead_ogonek)
    {
        buf[0] = Accents[k - XK_dead_grave];
        return -1;
    }
    c = xkb_keysym_to_utf32((xkb_keysym_t)k);
    if (c == 0 || c > 0xFFFF) return 0;
    buf[0] = (unsigned short)c;
    return 1;
}

/* ------------------------------------------------------------------ power status */

typedef struct {
    unsigned char ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
    unsigned int BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

/* First line of /sys/class/power_supply/<name>/<file>, or "" when it can't be read. */
static void readLine(const char *name, const char *file, char *out, int size)
{
    char path[512];
    FILE *f;
    out[0] = 0;
    snprintf(path, sizeof path, "/sys/class/power_supply/%s/%s", name, file);
    if (!(f = fopen(path, "r"))) return;
    if (fgets(out, size, f)) out[strcspn(out, "\n")] = 0;
    fclose(f);
}

BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *s)
{
    DIR *dir = opendir("/sys/class/power_supply");
    struct dirent *e;
    char type[64], value[64];
    int percent;
    memset(s, 0, sizeof *s);
    s->ACLineStatus = 255;
    s->BatteryFlag = 128;          /* no system battery */
    s->BatteryLifePercent = 255;
    s->BatteryLifeTime = s->BatteryFullLifeTime = (UINT)-1;
    while (dir && (e = readdir(dir)))
    {
        if (e->d_name[0] == '.') continue;
        readLine(e->d_name, "type", type, sizeof type);
        if (strcmp(type, "Mains") == 0)
        {
            readLine(e->d_name, "online", value, sizeof value);
            s->ACLineStatus = value[0] == '1';
        }
        else if (strcmp(type, "Battery") == 0)
        {
            /* A wireless mouse's or keyboard's own battery (scope Device) is no system battery. */
            readLine(e->d_name, "scope", value, sizeof value);
            if (strcmp(value, "Device") == 0) continue;
            readLine(e->d_name, "capacity", value, sizeof value);
            if (sscanf(value, "%d", &percent) != 1) { s->BatteryFlag = 255; continue; }
            s->BatteryLifePercent = (unsigned char)percent;
            s->BatteryFlag = percent > 66 ? 1 : percent < 5 ? 4 : percent < 33 ? 2 : 0;
            readLine(e->d_name, "status", value, sizeof value);
            if (strcmp(value, "Charging") == 0) s->BatteryFlag |= 8;
        }
    }
    if (dir) closedir(dir);
    return 1;
}
