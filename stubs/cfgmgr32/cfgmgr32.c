/*
 * Stand-in for Windows' Configuration Manager (cfgmgr32.dll), for running the Devices library on
 * Linux. It exports the functions that NativeMethods binds, under their Windows names, and
 * answers Windows' CR values from a device table that it loads on the first call from the file
 * named by CFGMGR32_DEVICES (see README.md). Removals change the table for the rest of the process.
 * Devnode handles are table indexes plus one.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

enum { CR_SUCCESS = 0x0, CR_NO_SUCH_DEVNODE = 0xD, CR_REMOVE_VETOED = 0x17, CR_BUFFER_SMALL = 0x1A, CR_NO_SUCH_VALUE = 0x25 };
enum { DEVPROP_TYPE_EMPTY = 0x0, DEVPROP_TYPE_UINT32 = 0x7, DEVPROP_TYPE_GUID = 0xD, DEVPROP_TYPE_STRING = 0x12 };

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { GUID fmtid; uint32_t pid; } DEVPROPKEY;

static const DEVPROPKEY DEVPKEY_NAME = {{0xb725f130, 0x47ef, 0x101a, {0xa5, 0xf1, 0x02, 0x60, 0x8c, 0x9e, 0xeb, 0xac}}, 10};
static const DEVPROPKEY DEVPKEY_Device_InstanceId = {{0x78c34fc8, 0x104a, 0x4aca, {0x9e, 0xa4, 0x52, 0x4d, 0x52, 0x99, 0x6e, 0x57}}, 256};
static const DEVPROPKEY DEVPKEY_Device_ClassGuid = {{0xa45c254e, 0xdf1c, 0x4efd, {0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0}}, 10};
static const DEVPROPKEY DEVPKEY_Device_Capabilities = {{0xa45c254e, 0xdf1c, 0x4efd, {0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0}}, 17};

#define MAX 256
#define COPY(to, from) snprintf(to, sizeof to, "%s", from)

typedef struct { char id[200], name[200], veto_name[200]; int parent, has_class, vetoed, veto_type, removed; GUID cls; uint32_t caps; } Device;
typedef struct { GUID cls; char name[200]; } Class;
typedef struct { int device; GUID cls; char path[300]; } Interface;

static Device devices[MAX];
static Class classes[MAX];
static Interface interfaces[MAX];
static int ndevices = -1, nclasses, ninterfaces;
static char list[65536];

static int parse_guid(const char *s, GUID *g)
{
    uint8_t *b = g->Data4;
    return sscanf(s, "{%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx}", &g->Data1, &g->Data2, &g->Data3,
                  &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) == 11;
}

/* The present device with this instance ID, regardless of case, or -1. */
static int find(const char *id)
{
    for (int i = 0; i < ndevices; i++)
        if (!devices[i].removed && !strcasecmp(devices[i].id, id))
            return i;
    return -1;
}

static void load(void)
{
    if (ndevices >= 0)
        return;
    ndevices = 0;
    const char *path = getenv("CFGMGR32_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file)
        return;
    char line[1024], *f[6];
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#')
            continue;
        int n = 1;
        f[0] = line;
        for (char *s = line; *s && n < 6; s++)
            if (*s == '|')
                *s = 0, f[n++] = s + 1;
        int d = n > 1 ? find(f[1]) : -1;
        if (!strcmp(f[0], "class") && n >= 3 && nclasses < MAX && parse_guid(f[1], &classes[nclasses].cls)) {
            COPY(classes[nclasses++].name, f[2]);
        } else if (!strcmp(f[0], "device") && n >= 6 && ndevices < MAX) {
            Device *dev = &devices[ndevices++];
            COPY(dev->id, f[1]);
            dev->parent = find(f[2]);
            dev->has_class = parse_guid(f[3], &dev->cls);
            COPY(dev->name, f[4]);
            dev->caps = strtoul(f[5], NULL, 16);
        } else if (!strcmp(f[0], "veto") && n >= 4 && d >= 0) {
            devices[d].vetoed = 1;
            devices[d].veto_type = atoi(f[2]);
            COPY(devices[d].veto_name, f[3]);
        } else if (!strcmp(f[0], "interface") && n >= 4 && d >= 0 && ninterfaces < MAX && parse_guid(f[2], &interfaces[ninterfaces].cls)) {
            interfaces[ninterfaces].device = d;
            COPY(interfaces[ninterfaces++].path, f[3]);
        }
    }
    fclose(file);
}

static Device *dev(intptr_t dn)
{
    load();
    return dn > 0 && dn <= ndevices && !devices[dn - 1].removed ? &devices[dn - 1] : NULL;
}

static void narrow(char *to, size_t size, const uint16_t *from)
{
    size_t i = 0;
    for (; from && from[i] && i + 1 < size; i++)
        to[i] = (char)from[i];
    to[i] = 0;
}

static uint32_t give(uint32_t *type, uint32_t t, void *buf, uint32_t *size, const void *value, uint32_t need)
{
    *type = t;
    if (!buf || *size < need) {
        *size = need;
        return CR_BUFFER_SMALL;
    }
    memcpy(buf, value, need);
    *size = need;
    return CR_SUCCESS;
}

static uint32_t give_string(uint32_t *type, void *buf, uint32_t *size, const char *s)
{
    uint16_t wide[300];
    uint32_t n = 0;
    do
        wide[n] = (unsigned char)s[n];
    while (s[n++]);
    return give(type, DEVPROP_TYPE_STRING, buf, size, wide, n * sizeof *wide);
}

static uint32_t give_keys(DEVPROPKEY *keys, uint32_t *count, const DEVPROPKEY **have, uint32_t n)
{
    if (*count < n || (n && !keys)) {
        *count = n;
        return CR_BUFFER_SMALL;
    }
    for (uint32_t i = 0; i < n; i++)
        keys[i] = *have[i];
    *count = n;
    return CR_SUCCESS;
}

static int same_key(const DEVPROPKEY *a, const DEVPROPKEY *b)
{
    return !memcmp(a, b, sizeof *a);
}

/* Appends a string to the multi-string in list; len and the result count characters. */
static uint32_t list_add(uint32_t len, const char *s)
{
    size_t n = strlen(s) + 1;
    if (len + n < sizeof list) {
        memcpy(list + len, s, n);
        len += n;
    }
    return len;
}

/* Ends the multi-string in list; returns its length in characters, final NUL included. */
static uint32_t list_end(uint32_t len)
{
    list[len] = 0;
    return len + 1;
}

static uint32_t give_list(uint32_t chars, uint16_t *buf, uint32_t len)
{
    if (!buf || len < chars)
        return CR_BUFFER_SMALL;
    for (uint32_t i = 0; i < chars; i++)
        buf[i] = (unsigned char)list[i];
    return CR_SUCCESS;
}

uint32_t CM_Locate_DevNodeW(intptr_t *dn, const uint16_t *id, uint32_t flags)
{
    char text[200];
    load();
    narrow(text, sizeof text, id);
    int i = find(text);
    if (i < 0)
        return CR_NO_SUCH_DEVNODE;
    *dn = i + 1;
    return CR_SUCCESS;
}

/* The first present device from index from on whose parent is parent. */
static uint32_t walk(intptr_t *dn, int parent, int from)
{
    for (int i = from; i < ndevices; i++)
        if (!devices[i].removed && devices[i].parent == parent) {
            *dn = i + 1;
            return CR_SUCCESS;
        }
    return CR_NO_SUCH_DEVNODE;
}

uint32_t CM_Get_Child(intptr_t *child, intptr_t dn, uint32_t flags)
{
    return dev(dn) ? walk(child, dn - 1, dn) : CR_NO_SUCH_DEVNODE;
}

uint32_t CM_Get_Sibling(intptr_t *sibling, intptr_t dn, uint32_t flags)
{
    Device *d = dev(dn);
    return d ? walk(sibling, d->parent, dn) : CR_NO_SUCH_DEVNODE;
}

uint32_t CM_Get_Parent(intptr_t *parent, intptr_t dn, uint32_t flags)
{
    Device *d = dev(dn);
    if (!d || d->parent < 0)
        return CR_NO_SUCH_DEVNODE;
    *parent = d->parent + 1;
    return CR_SUCCESS;
}

uint32_t CM_Get_DevNode_PropertyW(intptr_t dn, const DEVPROPKEY *key, uint32_t *type, void *buf, uint32_t *size, uint32_t flags)
{
    Device *d = dev(dn);
    *type = DEVPROP_TYPE_EMPTY;
    if (!d)
        return CR_NO_SUCH_DEVNODE;
    if (same_key(key, &DEVPKEY_Device_InstanceId))
        return give_string(type, buf, size, d->id);
    if (same_key(key, &DEVPKEY_NAME) && d->name[0])
        return give_string(type, buf, size, d->name);
    if (same_key(key, &DEVPKEY_Device_ClassGuid) && d->has_class)
        return give(type, DEVPROP_TYPE_GUID, buf, size, &d->cls, sizeof d->cls);
    if (same_key(key, &DEVPKEY_Device_Capabilities))
        return give(type, DEVPROP_TYPE_UINT32, buf, size, &d->caps, sizeof d->caps);
    return CR_NO_SUCH_VALUE;
}

uint32_t CM_Get_DevNode_Property_Keys(intptr_t dn, DEVPROPKEY *keys, uint32_t *count, uint32_t flags)
{
    Device *d = dev(dn);
    const DEVPROPKEY *have[4];
    uint32_t n = 0;
    if (!d)
        return CR_NO_SUCH_DEVNODE;
    have[n++] = &DEVPKEY_Device_InstanceId;
    if (d->name[0])
        have[n++] = &DEVPKEY_NAME;
    if (d->has_class)
        have[n++] = &DEVPKEY_Device_ClassGuid;
    have[n++] = &DEVPKEY_Device_Capabilities;
    return give_keys(keys, count, have, n);
}

/* The present devices of the class that the braced GUID filter names. */
static uint32_t id_list(const uint16_t *filter)
{
    char text[64];
    GUID cls;
    uint32_t len = 0;
    load();
    narrow(text, sizeof text, filter);
    if (parse_guid(text, &cls))
        for (int i = 0; i < ndevices; i++)
            if (!devices[i].removed && devices[i].has_class && !memcmp(&devices[i].cls, &cls, sizeof cls))
                len = list_add(len, devices[i].id);
    return list_end(len);
}

uint32_t CM_Get_Device_ID_List_SizeW(uint32_t *len, const uint16_t *filter, uint32_t flags)
{
    *len = id_list(filter);
    return CR_SUCCESS;
}

uint32_t CM_Get_Device_ID_ListW(const uint16_t *filter, uint16_t *buf, uint32_t len, uint32_t flags)
{
    return give_list(id_list(filter), buf, len);
}

static Class *find_class(const GUID *cls)
{
    load();
    for (int i = 0; i < nclasses; i++)
        if (!memcmp(&classes[i].cls, cls, sizeof *cls))
            return &classes[i];
    return NULL;
}

uint32_t CM_Get_Class_Property_ExW(const GUID *cls, const DEVPROPKEY *key, uint32_t *type, void *buf, uint32_t *size, uint32_t flags, intptr_t machine)
{
    Class *c = find_class(cls);
    *type = DEVPROP_TYPE_EMPTY;
    return c && same_key(key, &DEVPKEY_NAME) ? give_string(type, buf, size, c->name) : CR_NO_SUCH_VALUE;
}

uint32_t CM_Get_Class_Property_Keys_Ex(const GUID *cls, DEVPROPKEY *keys, uint32_t *count, uint32_t flags, intptr_t machine)
{
    const DEVPROPKEY *have[] = {&DEVPKEY_NAME};
    return give_keys(keys, count, have, find_class(cls) ? 1 : 0);
}

/* Whether device c is i or lies under it. */
static int under(int c, int i)
{
    while (c >= 0 && c != i)
        c = devices[c].parent;
    return c == i;
}

/* Removes the device and its subtree, unless it or a present device under it vetoes. */
uint32_t CM_Query_And_Remove_SubTreeW(intptr_t dn, int32_t *veto_type, uint16_t *veto_name, uint32_t length, uint32_t flags)
{
    if (!dev(dn))
        return CR_NO_SUCH_DEVNODE;
    for (int v = dn - 1; v < ndevices; v++)
        if (!devices[v].removed && devices[v].vetoed && under(v, dn - 1)) {
            *veto_type = devices[v].veto_type;
            uint32_t i = 0;
            for (; devices[v].veto_name[i] && i + 1 < length; i++)
                veto_name[i] = (unsigned char)devices[v].veto_name[i];
            if (length)
                veto_name[i] = 0;
            return CR_REMOVE_VETOED;
        }
    for (int c = dn - 1; c < ndevices; c++)
        if (under(c, dn - 1))
            devices[c].removed = 1;
    return CR_SUCCESS;
}

uint32_t CM_Request_Device_EjectW(intptr_t, int32_t *, uint16_t *, uint32_t, uint32_t) __attribute__((alias("CM_Query_And_Remove_SubTreeW")));

/* The device's interface paths of the interface class. */
static uint32_t interface_list(const GUID *cls, const uint16_t *id)
{
    char text[200];
    uint32_t len = 0;
    load();
    narrow(text, sizeof text, id);
    int d = find(text);
    for (int i = 0; d >= 0 && i < ninterfaces; i++)
        if (interfaces[i].device == d && !memcmp(&interfaces[i].cls, cls, sizeof *cls))
            len = list_add(len, interfaces[i].path);
    return list_end(len);
}

uint32_t CM_Get_Device_Interface_List_SizeW(uint32_t *len, const GUID *cls, const uint16_t *id, uint32_t flags)
{
    *len = interface_list(cls, id);
    return CR_SUCCESS;
}

uint32_t CM_Get_Device_Interface_ListW(const GUID *cls, const uint16_t *id, uint16_t *buf, uint32_t len, uint32_t flags)
{
    return give_list(interface_list(cls, id), buf, len);
}
