/* Stand-in for the Windows calls that Mono lacks and that the program makes (see README).
 * Built off Windows into libwinstub.so beside the exe; stubs/App.config maps user32.dll and
 * kernel32's GetSystemPowerStatus here. This machine has no raw input source and no Windows
 * keyboard layouts: raw input registration fails, the layout is US English with no characters,
 * and the power status is read from /sys/class/power_supply. */
#include <dirent.h>
#include <stdio.h>
#include <string.h>

typedef unsigned int UINT;
typedef int BOOL;

BOOL RegisterRawInputDevices(const void *devices, UINT count, UINT size) { return 0; }

UINT GetRawInputData(void *raw, UINT command, void *data, UINT *size, UINT headerSize) { return (UINT)-1; }

void *GetKeyboardLayout(UINT thread) { return (void *)0x04090409L; }

UINT MapVirtualKeyEx(UINT code, UINT mapType, void *hkl) { return 0; }

int ToUnicodeEx(UINT vk, UINT scan, const unsigned char *state, unsigned short *buf, int size,
                UINT flags, void *hkl) { return 0; }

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
