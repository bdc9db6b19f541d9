/*
 * Stand-in for the Windows DLLs the two programs call through P/Invoke on this Linux machine
 * (kernel32.dll events, advapi32.dll registry notification, fusion.dll GAC enumeration), mapped to
 * this library by <dllmap ... os="!windows"/> in each program's config. The registry is Mono's own
 * LocalMachine store (MONO_REGISTRY_PATH, else /etc/mono/registry); the GAC is Mono's GAC
 * (each MONO_GAC_PREFIX entry's lib/mono/gac, then /usr/lib/mono/gac).
 */
#include <ctype.h>
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 258
#define INFINITE -1
#define ERROR_FILE_NOT_FOUND 2
#define S_OK 0
#define S_FALSE 1
#define E_INVALIDARG 0x80070057
#define E_OUTOFMEMORY 0x8007000E
#define E_NOT_SUFFICIENT_BUFFER 0x8007007A

/* ---- kernel32: events ---- */
typedef struct { int signaled; int manual; } event_t;
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_cond = PTHREAD_COND_INITIALIZER;

void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
    event_t *ev = calloc(1, sizeof(event_t));
    ev->manual = manualReset;
    ev->signaled = initialState;
    return ev;
}

int SetEvent(void *handle)
{
    if (!handle) return 0;
    pthread_mutex_lock(&g_lock);
    ((event_t *)handle)->signaled = 1;
    pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
    return 1;
}

/* waits for any of the events (the code never waits for all) */
int WaitForMultipleObjects(int count, void **handles, int waitAll, int timeout)
{
    struct timespec deadline;
    int result = WAIT_TIMEOUT, i;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += timeout / 1000;
    deadline.tv_nsec += (long)(timeout % 1000) * 1000000;
    if (deadline.tv_nsec >= 1000000000) { deadline.tv_sec++; deadline.tv_nsec -= 1000000000; }
    pthread_mutex_lock(&g_lock);
    for (;;) {
        for (i = 0; i < count; i++) {
            event_t *ev = handles[i];
            if (ev->signaled) { if (!ev->manual) ev->signaled = 0; result = WAIT_OBJECT_0 + i; goto done; }
        }
        if (timeout == INFINITE) pthread_cond_wait(&g_cond, &g_lock);
        else if (pthread_cond_timedwait(&g_cond, &g_lock, &deadline) != 0) goto done;
    }
done:
    pthread_mutex_unlock(&g_lock);
    return result;
}

/* an event is kept: a registry notification still pending may set it after its handle is closed */
intptr_t CloseHandle(void *handle)
{
    return handle != NULL;
}

/* ---- advapi32: registry keys as folders of Mono's registry store ---- */
typedef struct { char path[4096]; } regkey_t;

intptr_t RegOpenKey(intptr_t hive, const char *subKey, void **result)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    regkey_t *key;
    struct stat st;
    char *out;
    const char *p;
    if ((uint32_t)hive != 0x80000002u) return ERROR_FILE_NOT_FOUND;
    key = calloc(1, sizeof(regkey_t));
    snprintf(key->path, sizeof(key->path), "%s/LocalMachine", root ? root : "/etc/mono/registry");
    out = key->path + strlen(key->path);
    for (p = subKey; *p && out < key->path + sizeof(key->path) - 2; p++) {
        if (*p == '\\') continue;
        if (p == subKey || p[-1] == '\\') *out++ = '/';
        *out++ = tolower((unsigned char)*p);
    }
    *out = 0;
    if (stat(key->path, &st) != 0 || !S_ISDIR(st.st_mode)) { free(key); *result = NULL; return ERROR_FILE_NOT_FOUND; }
    *result = key;
    return 0;
}

long RegCloseKey(void *hKey)
{
    free(hKey);
    return 0;
}

typedef struct { int fd; void *event; } notify_t;

static void add_watches(int fd, const char *path, uint32_t mask, int subTree)
{
    DIR *dir;
    struct dirent *entry;
    char child[4096];
    inotify_add_watch(fd, path, mask);
    if (!subTree || !(dir = opendir(path))) return;
    while ((entry = readdir(dir)) != NULL) {
        if (entry->d_type != DT_DIR || !strcmp(entry->d_name, ".") || !strcmp(entry->d_name, "..")) continue;
        snprintf(child, sizeof(child), "%s/%s", path, entry->d_name);
        add_watches(fd, child, mask, subTree);
    }
    closedir(dir);
}

static void *notify_thread(void *arg)
{
    notify_t *n = arg;
    char buf[4096];
    if (read(n->fd, buf, sizeof(buf)) > 0) SetEvent(n->event);
    close(n->fd);
    free(n);
    return NULL;
}

/* asynchronous: sets regEvent once when the key (with watchSubTree, a subkey too) changes */
long RegNotifyChangeKeyValue(void *hKey, int watchSubTree, int notifyFilter, void *regEvent, int async)
{
    regkey_t *key = hKey;
    uint32_t mask = 0;
    pthread_t thread;
    notify_t *n;
    if (!key || !regEvent) return 6; /* ERROR_INVALID_HANDLE */
    if (notifyFilter & 0x1) mask |= IN_CREATE | IN_DELETE | IN_MOVED_FROM | IN_MOVED_TO | IN_DELETE_SELF;
    if (notifyFilter & 0x4) mask |= IN_CLOSE_WRITE | IN_MODIFY | IN_MOVED_TO | IN_CREATE;
    if (notifyFilter & 0xA) mask |= IN_ATTRIB;
    n = calloc(1, sizeof(notify_t));
    n->fd = inotify_init1(IN_CLOEXEC);
    n->event = regEvent;
    add_watches(n->fd, key->path, mask, watchSubTree);
    pthread_create(&thread, NULL, notify_thread, n);
    pthread_detach(thread);
    return 0;
}

/* ---- fusion: IAssemblyName and IAssemblyEnum over Mono's GAC ---- */
typedef struct asmname asmname_t;
typedef struct {
    int (*QueryInterface)(void *, const void *, void **);
    uint32_t (*AddRef)(void *);
    uint32_t (*Release)(void *);
    void *methods[10];
} vtbl_t;
struct asmname { vtbl_t *vtbl; int refs; char name[256], version[64], culture[64], token[64]; };
typedef struct { vtbl_t *vtbl; int refs; char **names; int count, next; } asmenum_t;

static int QueryInterface(void *self, const void *iid, void **out) { ((asmname_t *)self)->refs++; *out = self; return S_OK; }
static uint32_t AddRef(void *self) { return ++((asmname_t *)self)->refs; }
static uint32_t Release(void *self)
{
    asmname_t *obj = self;
    if (--obj->refs > 0) return obj->refs;
    free(obj);
    return 0;
}
static int NotImpl(void) { return 0x80004001; }

/* IAssemblyName::GetDisplayName([LPWStr] StringBuilder, ref int, int): "Name, Version=..., Culture=..., PublicKeyToken=..." */
static int GetDisplayName(asmname_t *self, uint16_t *buffer, int *size, int flags)
{
    char text[512];
    int i, len = snprintf(text, sizeof(text), "%s", self->name);
    if ((flags & 1) && self->version[0]) len += snprintf(text + len, sizeof(text) - len, ", Version=%s", self->version);
    if ((flags & 2) && self->version[0]) len += snprintf(text + len, sizeof(text) - len, ", Culture=%s", self->culture[0] ? self->culture : "neutral");
    if ((flags & 4) && self->version[0]) len += snprintf(text + len, sizeof(text) - len, ", PublicKeyToken=%s", self->token[0] ? self->token : "null");
    if (!buffer || *size <= len) { *size = len + 1; return E_NOT_SUFFICIENT_BUFFER; }
    for (i = 0; i <= len; i++) buffer[i] = (unsigned char)text[i];
    *size = len + 1;
    return S_OK;
}

static vtbl_t g_name_vtbl = { QueryInterface, AddRef, Release,
    { NotImpl, NotImpl, NotImpl, GetDisplayName, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl } };

static asmname_t *new_name(void)
{
    asmname_t *obj = calloc(1, sizeof(asmname_t));
    obj->vtbl = &g_name_vtbl;
    obj->refs = 1;
    return obj;
}

static void trim_copy(char *dest, size_t size, const char *start, size_t len)
{
    while (len && isspace((unsigned char)*start)) { start++; len--; }
    while (len && isspace((unsigned char)start[len - 1])) len--;
    if (len >= size) len = size - 1;
    memcpy(dest, start, len);
    dest[len] = 0;
}

static void parse_display_name(asmname_t *obj, const char *text)
{
    const char *part = text, *end;
    int first = 1;
    do {
        end = strchr(part, ',');
        size_t len = end ? (size_t)(end - part) : strlen(part);
        const char *eq = memchr(part, '=', len);
        if (first) trim_copy(obj->name, sizeof(obj->name), part, len);
        else if (eq) {
            char field[64], value[64];
            trim_copy(field, sizeof(field), part, eq - part);
            trim_copy(value, sizeof(value), eq + 1, len - (eq - part) - 1);
            if (!strcasecmp(field, "Version")) strcpy(obj->version, value);
            else if (!strcasecmp(field, "Culture")) strcpy(obj->culture, strcasecmp(value, "neutral") ? value : "");
            else if (!strcasecmp(field, "PublicKeyToken")) strcpy(obj->token, strcasecmp(value, "null") ? value : "");
        }
        first = 0;
        part = end ? end + 1 : NULL;
    } while (part);
}

/* CreateAssemblyNameObject(out IAssemblyName, [LPWStr] name, flags, reserved) */
int CreateAssemblyNameObject(void **result, const uint16_t *name, int flags, void *reserved)
{
    char text[512];
    int i;
    asmname_t *obj;
    if (!name) return E_INVALIDARG;
    for (i = 0; name[i] && i < (int)sizeof(text) - 1; i++) text[i] = name[i] < 128 ? (char)name[i] : '?';
    text[i] = 0;
    obj = new_name();
    parse_display_name(obj, text);
    *result = obj;
    return S_OK;
}

/* IAssemblyEnum::GetNextAssembly(reserved, out IAssemblyName, flags): S_OK with a name, S_FALSE and null at the end */
static int GetNextAssembly(asmenum_t *self, void *reserved, void **result, int flags)
{
    asmname_t *obj;
    if (self->next >= self->count) { *result = NULL; return S_FALSE; }
    obj = new_name();
    parse_display_name(obj, self->names[self->next++]);
    *result = obj;
    return S_OK;
}
static int Reset(asmenum_t *self) { self->next = 0; return S_OK; }
static uint32_t ReleaseEnum(void *self)
{
    asmenum_t *obj = self;
    int i;
    if (--obj->refs > 0) return obj->refs;
    for (i = 0; i < obj->count; i++) free(obj->names[i]);
    free(obj->names);
    free(obj);
    return 0;
}
static vtbl_t g_enum_vtbl = { QueryInterface, AddRef, ReleaseEnum, { GetNextAssembly, Reset, NotImpl } };

static int compare_names(const void *a, const void *b) { return strcasecmp(*(char **)a, *(char **)b); }

/* <gac>/<Name>/<version>_<culture>_<token>/ for each GAC root */
static void scan_gac(asmenum_t *e, const char *root, asmname_t *filter)
{
    DIR *names, *versions;
    struct dirent *n, *v;
    char path[4096];
    if (!(names = opendir(root))) return;
    while ((n = readdir(names)) != NULL) {
        if (n->d_name[0] == '.' || (filter && strcasecmp(filter->name, n->d_name))) continue;
        snprintf(path, sizeof(path), "%s/%s", root, n->d_name);
        if (!(versions = opendir(path))) continue;
        while ((v = readdir(versions)) != NULL) {
            char version[64] = "", culture[64] = "", token[64] = "", display[512];
            char *u1 = strchr(v->d_name, '_'), *u2 = u1 ? strchr(u1 + 1, '_') : NULL;
            if (v->d_name[0] == '.' || !u2) continue;
            trim_copy(version, sizeof(version), v->d_name, u1 - v->d_name);
            trim_copy(culture, sizeof(culture), u1 + 1, u2 - u1 - 1);
            trim_copy(token, sizeof(token), u2 + 1, strlen(u2 + 1));
            if (filter && filter->version[0] && strcmp(filter->version, version)) continue;
            snprintf(display, sizeof(display), "%s, Version=%s, Culture=%s, PublicKeyToken=%s",
                     n->d_name, version, culture[0] ? culture : "neutral", token[0] ? token : "null");
            e->names = realloc(e->names, sizeof(char *) * (e->count + 1));
            e->names[e->count++] = strdup(display);
        }
        closedir(versions);
    }
    closedir(names);
}

/* CreateAssemblyEnum(out IAssemblyEnum, reserved, IAssemblyName filter or null, flags, reserved) */
int CreateAssemblyEnum(void **result, void *reserved, asmname_t *filter, int flags, void *reserved2)
{
    asmenum_t *e = calloc(1, sizeof(asmenum_t));
    const char *prefixes = getenv("MONO_GAC_PREFIX");
    char path[4096];
    e->vtbl = &g_enum_vtbl;
    e->refs = 1;
    while (prefixes && *prefixes) {
        const char *end = strchr(prefixes, ':');
        size_t len = end ? (size_t)(end - prefixes) : strlen(prefixes);
        snprintf(path, sizeof(path), "%.*s/lib/mono/gac", (int)len, prefixes);
        scan_gac(e, path, filter);
        prefixes = end ? end + 1 : NULL;
    }
    scan_gac(e, "/usr/lib/mono/gac", filter);
    qsort(e->names, e->count, sizeof(char *), compare_names);
    if (e->count == 0) { ReleaseEnum(e); *result = NULL; return S_FALSE; } /* as fusion: no match, no enumerator */
    *result = e;
    return S_OK;
}
