/* Stand-in for Windows' device manager (setupapi.dll, cfgmgr32.dll): a plain
 * stand-in that lets Fix_HDA run on Linux under Mono. Only the functions that
 * Program.cs calls. The devices are a text table named by SETUPAPI_DEVICES,
 * one device a line, fields split by spaces:
 *   class-GUID status problem hardware-IDs
 * status: decimal DN_ flags (8 = DN_STARTED, 1024 = DN_HAS_PROBLEM) or "removed";
 * problem: decimal; hardware IDs: split by ';', or '-' for none.
 * Lines starting with '#' are comments. The table is written back after each change.
 * Devnode 1 is the root; the device on line i (from 0) is devnode i + 2.
 * Each call sets errno to its Win32 error code (0 on success), which is what
 * Mono's Marshal.GetLastWin32Error reads. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define CR_SUCCESS 0
#define CR_INVALID_DEVNODE 5
#define CR_NO_SUCH_DEVNODE 13
#define CR_FAILURE 19
#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7
#define DIF_PROPERTYCHANGE 0x12
#define DICS_ENABLE 1
#define DICS_DISABLE 2
#define DN_STARTED 8
#define DN_HAS_PROBLEM 1024
#define CM_PROB_DISABLED 22
#define ROOT_DEVINST 1
#define MAX_LINES 256
#define INVALID_HANDLE_VALUE ((void *)-1)

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize, InstallFunction; uint32_t StateChange, Scope, HwProfile; } SP_PROPCHANGE_PARAMS;

typedef struct {
    char text[1024];  /* the whole line, for a comment */
    int is_device, removed, status, problem;
    char guid_text[64], ids[960];
    GUID guid;
} Line;

typedef struct {
    int count;
    int line[MAX_LINES];
    uint32_t state_change[MAX_LINES];  /* kept DIF_PROPERTYCHANGE state change, 0 for none */
} DeviceSet;

static Line table[MAX_LINES];
static int table_lines = -1;

static int fail(int error, int result)
{
    errno = error;
    return result;
}

static int load_table(void)
{
    const char *path = getenv("SETUPAPI_DEVICES");
    FILE *f;
    char status[32];
    if (table_lines >= 0) return 1;
    if (!path || !(f = fopen(path, "r"))) {
        fprintf(stderr, "setupapi stand-in: cannot read the device table SETUPAPI_DEVICES=%s\n", path ? path : "");
        return 0;
    }
    table_lines = 0;
    while (table_lines < MAX_LINES && fgets(table[table_lines].text, sizeof table[0].text, f)) {
        Line *l = &table[table_lines++];
        l->text[strcspn(l->text, "\r\n")] = 0;
        if (l->text[0] == '#' || sscanf(l->text, "%63s %31s %d %959s", l->guid_text, status, &l->problem, l->ids) != 4) continue;
        l->is_device = 1;
        l->removed = strcmp(status, "removed") == 0;
        l->status = atoi(status);
        sscanf(l->guid_text + (l->guid_text[0] == '{'), "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx",
               &l->guid.Data1, &l->guid.Data2, &l->guid.Data3, &l->guid.Data4[0], &l->guid.Data4[1],
               &l->guid.Data4[2], &l->guid.Data4[3], &l->guid.Data4[4], &l->guid.Data4[5], &l->guid.Data4[6], &l->guid.Data4[7]);
    }
    fclose(f);
    return 1;
}

static void save_table(void)
{
    FILE *f = fopen(getenv("SETUPAPI_DEVICES"), "w");
    int i;
    if (!f) return;
    for (i = 0; i < table_lines; i++) {
        Line *l = &table[i];
        if (!l->is_device)
            fprintf(f, "%s\n", l->text);
        else if (l->removed)
            fprintf(f, "%s removed %d %s\n", l->guid_text, l->problem, l->ids);
        else
            fprintf(f, "%s %d %d %s\n", l->guid_text, l->status, l->problem, l->ids);
    }
    fclose(f);
}

static Line *find_device(uint32_t devInst)
{
    if (devInst < 2 || devInst - 2 >= (uint32_t)table_lines || !table[devInst - 2].is_device) return NULL;
    return &table[devInst - 2];
}

/* the member of the set that holds this devnode, or -1 */
static int find_member(DeviceSet *set, const SP_DEVINFO_DATA *data)
{
    int i;
    for (i = 0; i < set->count; i++)
        if ((uint32_t)set->line[i] + 2 == data->DevInst) return i;
    return -1;
}

void *SetupDiGetClassDevsW(const GUID *ClassGuid, const uint16_t *Enumerator, void *parent, uint32_t flags)
{
    DeviceSet *set;
    int i;
    if (!load_table()) return (void *)(intptr_t)fail(ERROR_FILE_NOT_FOUND, -1);
    set = calloc(1, sizeof *set);
    for (i = 0; i < table_lines; i++)
        if (table[i].is_device && !table[i].removed) set->line[set->count++] = i;
    errno = 0;
    return set;
}

int SetupDiEnumDeviceInfo(DeviceSet *set, uint32_t memberIndex, SP_DEVINFO_DATA *data)
{
    if (memberIndex >= (uint32_t)set->count) return fail(ERROR_NO_MORE_ITEMS, 0);
    data->ClassGuid = table[set->line[memberIndex]].guid;
    data->DevInst = set->line[memberIndex] + 2;
    return fail(0, 1);
}

int SetupDiGetDeviceRegistryPropertyW(DeviceSet *set, SP_DEVINFO_DATA *data, uint32_t property,
                                      uint32_t *regDataType, uint8_t *buffer, uint32_t bufferSize, uint32_t *requiredSize)
{
    Line *l = find_device(data->DevInst);
    uint32_t length, size, i;
    if (!l) return fail(ERROR_NO_SUCH_DEVINST, 0);
    if (property != SPDRP_HARDWAREID || strcmp(l->ids, "-") == 0) return fail(ERROR_INVALID_DATA, 0);
    /* REG_MULTI_SZ in UTF-16LE: each ID ends in a 0, and one more 0 ends the list */
    length = strlen(l->ids);
    size = (length + 2) * 2;
    *regDataType = REG_MULTI_SZ;
    *requiredSize = size;
    if (size > bufferSize) return fail(ERROR_INSUFFICIENT_BUFFER, 0);
    memset(buffer, 0, size);
    for (i = 0; i < length; i++)
        buffer[2 * i] = l->ids[i] == ';' ? 0 : l->ids[i];
    return fail(0, 1);
}

int SetupDiSetClassInstallParams(DeviceSet *set, SP_DEVINFO_DATA *data, SP_PROPCHANGE_PARAMS *params, uint32_t size)
{
    int member = find_member(set, data);
    if (member < 0) return fail(ERROR_NO_SUCH_DEVINST, 0);
    if (params->InstallFunction == DIF_PROPERTYCHANGE) set->state_change[member] = params->StateChange;
    return fail(0, 1);
}

int SetupDiChangeState(DeviceSet *set, SP_DEVINFO_DATA *data)
{
    int member = find_member(set, data);
    Line *l;
    if (member < 0) return fail(ERROR_NO_SUCH_DEVINST, 0);
    l = &table[set->line[member]];
    if (set->state_change[member] == DICS_DISABLE) {
        l->status = DN_HAS_PROBLEM;
        l->problem = CM_PROB_DISABLED;
    } else if (set->state_change[member] == DICS_ENABLE) {
        l->status = DN_STARTED;
        l->problem = 0;
    }
    save_table();
    return fail(0, 1);
}

int SetupDiRemoveDevice(DeviceSet *set, SP_DEVINFO_DATA *data)
{
    int member = find_member(set, data);
    if (member < 0) return fail(ERROR_NO_SUCH_DEVINST, 0);
    table[set->line[member]].removed = 1;
    save_table();
    return fail(0, 1);
}

int SetupDiDestroyDeviceInfoList(DeviceSet *set)
{
    if (set == INVALID_HANDLE_VALUE) return fail(ERROR_INVALID_HANDLE, 0);
    free(set);
    return fail(0, 1);
}

int CM_Get_DevNode_Status(int *status, int *problem, uint32_t devInst, int flags)
{
    Line *l = find_device(devInst);
    if (!l || l->removed) return fail(0, CR_NO_SUCH_DEVNODE);
    *status = l->status;
    *problem = l->problem;
    return fail(0, CR_SUCCESS);
}

uint32_t CM_Locate_DevNode(uint32_t *devInst, const char *deviceID, uint32_t flags)
{
    if (!load_table()) return CR_FAILURE;
    if (deviceID) return CR_NO_SUCH_DEVNODE;
    *devInst = ROOT_DEVINST;
    return CR_SUCCESS;
}

/* re-enumerating the root installs every removed device again */
uint32_t CM_Reenumerate_DevNode(uint32_t devInst, uint32_t flags)
{
    int i;
    if (devInst != ROOT_DEVINST) return fail(0, CR_INVALID_DEVNODE);
    for (i = 0; i < table_lines; i++)
        if (table[i].is_device && table[i].removed) {
            table[i].removed = 0;
            table[i].status = DN_STARTED;
            table[i].problem = 0;
        }
    save_table();
    return fail(0, CR_SUCCESS);
}
