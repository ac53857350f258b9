/* Stand-in for the Windows DLLs advapi32, kernel32 and msvcrt, so that the library runs on Linux.
 * One shared library, linked under each DLL's name; memcpy and memset come from libc through it.
 * It holds only the functions that the library calls, on Windows' binary layouts: SIDs, ACLs,
 * tokens, accounts (this machine's users and groups, and the well-known SIDs) and a store, kept in
 * the process, of each object's owner, group, DACL and SACL. A failing call sets its Win32 error
 * code in errno, where .NET reads the last error. */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <grp.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint8_t BYTE;
typedef uint16_t WORD;
typedef uint32_t DWORD;
typedef int BOOL;
typedef struct { BYTE Revision, Count, Auth[6]; DWORD Sub[15]; } SID;
typedef struct { BYTE Revision, Sbz1; WORD Size, Count, Sbz2; } ACL;
typedef struct { BYTE Type, Flags; WORD Size; DWORD Mask, SidStart; } ACE;
typedef struct { void *Multiple; int MultipleOp, Form, Type; SID *Name; } TRUSTEE;
typedef struct { DWORD Perms; int Mode; DWORD Inherit; TRUSTEE Trustee; } EXPLICIT_ACCESS;
typedef struct { DWORD Low; int High; } LUID;
typedef struct { DWORD Count; struct { LUID Luid; DWORD Attributes; } P[1]; } TOKEN_PRIVILEGES;
typedef struct { char name[256], domain[256]; SID sid; int use; } ACCOUNT;
typedef struct { int magic, refs; DWORD enabled; } TOKEN;

enum { INHERITED = 0x10, SUCCESS_FLAG = 0x40, FAILURE_FLAG = 0x80, SE_SECURITY_LUID = 8, MAGIC = 0x6b6f74 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static TOKEN process_token = { MAGIC, 1, 0 };
static __thread TOKEN *thread_token;

static __thread DWORD last_error;

static BOOL fail(int code) { errno = last_error = code; return 0; }

/* kernel32 */
DWORD GetLastError(void) { return last_error; }
void *LocalAlloc(DWORD flags, DWORD n) { return flags & 0x40 ? calloc(1, n ? n : 1) : malloc(n ? n : 1); }
void *LocalFree(void *p) { free(p); return NULL; }
void *GetCurrentProcess(void) { return (void *)-1; }
void *GetCurrentThread(void) { return (void *)-2; }

/* SIDs */
DWORD GetSidLengthRequired(BYTE n) { return 8 + 4 * n; }
DWORD GetLengthSid(const SID *s) { return GetSidLengthRequired(s->Count); }
DWORD *GetSidSubAuthority(SID *s, DWORD i) { return &s->Sub[i]; }
BOOL EqualSid(const SID *a, const SID *b) { return a->Count == b->Count && !memcmp(a, b, GetLengthSid(a)); }

BOOL InitializeSid(SID *s, const BYTE *auth, BYTE n)
{
    if (n > 15) return fail(87);
    s->Revision = 1;
    s->Count = n;
    memcpy(s->Auth, auth, 6);
    return 1;
}

BOOL CopySid(DWORD len, SID *d, const SID *s)
{
    if (len < GetLengthSid(s)) return fail(122);
    memcpy(d, s, GetLengthSid(s));
    return 1;
}

BOOL ConvertSidToStringSidA(const SID *s, char **out)
{
    char buf[256];
    unsigned long long a = 0;
    int n;
    for (int i = 0; i < 6; i++) a = a << 8 | s->Auth[i];
    n = sprintf(buf, a >> 32 ? "S-1-0x%012llX" : "S-1-%llu", a);
    for (int i = 0; i < s->Count; i++) n += sprintf(buf + n, "-%u", s->Sub[i]);
    return (*out = strdup(buf)) ? 1 : fail(8);
}

static int parse_sid(const char *t, SID *s)
{
    char *e;
    unsigned long long v;
    memset(s, 0, sizeof *s);
    s->Revision = 1;
    if (!t || strncmp(t, "S-1-", 4) || !isdigit((unsigned char)t[4])) return 0;
    v = strtoull(t + 4, &e, t[4] == '0' && (t[5] | 32) == 'x' ? 16 : 10);
    if (v >> 48) return 0;
    for (int i = 0; i < 6; i++) s->Auth[i] = v >> (40 - 8 * i);
    while (*e == '-') {
        if (s->Count == 15 || !isdigit((unsigned char)e[1]) || (v = strtoull(e + 1, &e, 10)) > 0xFFFFFFFFu) return 0;
        s->Sub[s->Count++] = v;
    }
    return !*e;
}

BOOL ConvertStringSidToSidA(const char *text, SID **out)
{
    SID s;
    if (!parse_sid(text, &s)) return fail(1337);
    if (!(*out = malloc(GetLengthSid(&s)))) return fail(8);
    memcpy(*out, &s, GetLengthSid(&s));
    return 1;
}

/* Accounts: the well-known SIDs, then this machine's users and groups under one machine SID. */
static const char *const known[][2] = {
    { "S-1-0-0", "NULL SID" }, { "S-1-1-0", "Everyone" }, { "S-1-2-0", "LOCAL" },
    { "S-1-3-0", "CREATOR OWNER" }, { "S-1-3-1", "CREATOR GROUP" },
    { "S-1-3-2", "CREATOR OWNER SERVER" }, { "S-1-3-3", "CREATOR GROUP SERVER" },
    { "S-1-5-1", "DIALUP" }, { "S-1-5-2", "NETWORK" }, { "S-1-5-3", "BATCH" },
    { "S-1-5-4", "INTERACTIVE" }, { "S-1-5-6", "SERVICE" }, { "S-1-5-7", "ANONYMOUS LOGON" },
    { "S-1-5-8", "PROXY" }, { "S-1-5-9", "ENTERPRISE DOMAIN CONTROLLERS" }, { "S-1-5-10", "SELF" },
    { "S-1-5-11", "Authenticated Users" }, { "S-1-5-12", "RESTRICTED" },
    { "S-1-5-13", "TERMINAL SERVER USER" }, { "S-1-5-18", "SYSTEM" },
    { "S-1-5-32-544", "Administrators" }, { "S-1-5-32-545", "Users" }, { "S-1-5-32-546", "Guests" },
    { "S-1-5-32-547", "Power Users" }, { "S-1-5-32-548", "Account Operators" },
    { "S-1-5-32-549", "Server Operators" }, { "S-1-5-32-550", "Print Operators" },
    { "S-1-5-32-551", "Backup Operators" }, { "S-1-5-32-552", "Replicator" },
    { "S-1-5-32-553", "RAS and IAS Servers" }, { "S-1-5-32-554", "Pre-Windows 2000 Compatible Access" },
};
#define KNOWN (sizeof known / sizeof *known)

static void host(char *out)
{
    gethostname(out, 255);
    out[255] = 0;
    for (char *p = out; *p; p++) *p = toupper((unsigned char)*p);
}

/* S-1-5-21-a-b-c-rid, a, b and c hashed from the host name. A user's RID is 1000 + 2 * uid, a
 * group's 1001 + 2 * gid, so that the two never meet. */
static SID *machine_sid(SID *s, DWORD rid)
{
    char h[256];
    DWORD x = 2166136261u;
    host(h);
    memset(s, 0, sizeof *s);
    s->Revision = 1;
    s->Count = 5;
    s->Auth[5] = 5;
    s->Sub[0] = 21;
    for (int i = 1; i < 4; i++) {
        for (char *p = h; *p; p++) x = (x ^ (BYTE)*p) * 16777619u;
        s->Sub[i] = x;
    }
    s->Sub[4] = rid;
    return s;
}

static int known_account(size_t i, ACCOUNT *a)
{
    const char *s = known[i][0];
    int builtin = !strncmp(s, "S-1-5-32-", 9);
    parse_sid(s, &a->sid);
    strcpy(a->name, known[i][1]);
    strcpy(a->domain, builtin ? "BUILTIN" : strncmp(s, "S-1-5-", 6) ? "" : "NT AUTHORITY");
    a->use = builtin ? 4 : 5;
    return 1;
}

static int local_account(int user, DWORD id, const char *name, ACCOUNT *a)
{
    machine_sid(&a->sid, 1000 + 2 * id + !user);
    snprintf(a->name, sizeof a->name, "%s", name);
    host(a->domain);
    a->use = user ? 1 : 2;
    return 1;
}

static int same_domain(const char *full, size_t len, const char *domain)
{
    return strlen(domain) == len && !strncasecmp(full, domain, len);
}

/* "name" or "DOMAIN\name". */
static int find_name(const char *full, ACCOUNT *a)
{
    const char *n = strrchr(full, '\\') ? strrchr(full, '\\') + 1 : full;
    size_t len = n == full ? 0 : n - full - 1;
    struct passwd *pw;
    struct group *gr;
    for (size_t i = 0; i < KNOWN; i++)
        if (known_account(i, a) && !strcasecmp(n, a->name) && (n == full || same_domain(full, len, a->domain))) return 1;
    host(a->domain);
    if (n != full && !same_domain(full, len, a->domain)) return 0;
    if ((pw = getpwnam(n))) return local_account(1, pw->pw_uid, pw->pw_name, a);
    if ((gr = getgrnam(n))) return local_account(0, gr->gr_gid, gr->gr_name, a);
    return 0;
}

static int find_sid(const SID *s, ACCOUNT *a)
{
    struct passwd *pw;
    struct group *gr;
    DWORD rid;
    for (size_t i = 0; i < KNOWN; i++)
        if (known_account(i, a) && EqualSid(s, &a->sid)) return 1;
    if (s->Count != 5 || !EqualSid(s, machine_sid(&a->sid, rid = s->Sub[4])) || rid < 1000) return 0;
    if (rid % 2 == 0) return (pw = getpwuid((rid - 1000) / 2)) && local_account(1, pw->pw_uid, pw->pw_name, a);
    return (gr = getgrgid((rid - 1001) / 2)) && local_account(0, gr->gr_gid, gr->gr_name, a);
}

static int system_ok(const char *system)
{
    char h[256];
    host(h);
    return !system || !*system || !strcmp(system, ".") || !strcasecmp(system, h);
}

/* Windows' size protocol: when either buffer is too small, both sizes needed are written back. */
static BOOL answer(const ACCOUNT *a, void *buf, DWORD *size, const void *src, DWORD need, int text, char *domain, DWORD *cchDomain, int *use)
{
    DWORD dneed = strlen(a->domain) + 1;
    if (*size < need || *cchDomain < dneed) {
        *size = need;
        *cchDomain = dneed;
        return fail(122);
    }
    memcpy(buf, src, need);
    strcpy(domain, a->domain);
    *size = need - text;
    *cchDomain = dneed - 1;
    *use = a->use;
    return 1;
}

BOOL LookupAccountNameA(const char *system, const char *name, SID *sid, DWORD *cbSid, char *domain, DWORD *cchDomain, int *use)
{
    ACCOUNT a;
    int found;
    if (!system_ok(system)) return fail(1722);
    pthread_mutex_lock(&lock);
    found = name && find_name(name, &a);
    pthread_mutex_unlock(&lock);
    if (!found) return fail(1332);
    return answer(&a, sid, cbSid, &a.sid, GetLengthSid(&a.sid), 0, domain, cchDomain, use);
}

BOOL LookupAccountSidA(const char *system, const SID *sid, char *name, DWORD *cchName, char *domain, DWORD *cchDomain, int *use)
{
    ACCOUNT a;
    int found;
    if (!system_ok(system)) return fail(1722);
    pthread_mutex_lock(&lock);
    found = find_sid(sid, &a);
    pthread_mutex_unlock(&lock);
    if (!found) return fail(1332);
    return answer(&a, name, cchName, a.name, strlen(a.name) + 1, 1, domain, cchDomain, use);
}

/* Tokens: the process's, and one a thread gets from ImpersonateSelf until RevertToSelf. Each holds
 * SeSecurityPrivilege, disabled until AdjustTokenPrivileges enables it. */
static TOKEN *token_of(void *h) { return h && ((TOKEN *)h)->magic == MAGIC ? h : NULL; }

static void release(TOKEN *t)
{
    if (t != &process_token && --t->refs == 0) {
        t->magic = 0;
        free(t);
    }
}

BOOL OpenProcessToken(void *process, DWORD access, void **h)
{
    if (process != GetCurrentProcess()) return fail(6);
    *h = &process_token;
    return 1;
}

BOOL ImpersonateSelf(int level)
{
    TOKEN *t = malloc(sizeof *t);
    if (!t) return fail(8);
    *t = process_token;
    if (thread_token) release(thread_token);
    thread_token = t;
    return 1;
}

BOOL OpenThreadToken(void *thread, DWORD access, BOOL asSelf, void **h)
{
    if (thread != GetCurrentThread()) return fail(6);
    if (!thread_token) return fail(1008);
    thread_token->refs++;
    *h = thread_token;
    return 1;
}

BOOL RevertToSelf(void)
{
    if (thread_token) release(thread_token);
    thread_token = NULL;
    return 1;
}

BOOL CloseHandle(void *h)
{
    if (!token_of(h)) return fail(6);
    release(h);
    return 1;
}

BOOL LookupPrivilegeValueA(const char *system, const char *name, LUID *luid)
{
    if (!system_ok(system)) return fail(1722);
    if (strcasecmp(name, "SeSecurityPrivilege")) return fail(1313);
    luid->Low = SE_SECURITY_LUID;
    luid->High = 0;
    return 1;
}

BOOL AdjustTokenPrivileges(void *h, BOOL disableAll, const TOKEN_PRIVILEGES *state, DWORD len, TOKEN_PRIVILEGES *previous, DWORD *retLen)
{
    TOKEN *t = token_of(h);
    if (!t) return fail(6);
    if (disableAll) t->enabled = 0;
    else
        for (DWORD i = 0; i < state->Count; i++) {
            DWORD bit = 1u << (state->P[i].Luid.Low & 31);
            t->enabled = state->P[i].Attributes & 2 ? t->enabled | bit : t->enabled & ~bit;
        }
    errno = 0;
    return 1;
}

/* TokenUser (1): a TOKEN_USER followed by the SID of the process's user. */
BOOL GetTokenInformation(void *h, int cls, void *buf, DWORD len, DWORD *retLen)
{
    SID s;
    if (!token_of(h)) return fail(6);
    if (cls != 1) return fail(87);
    machine_sid(&s, 1000 + 2 * getuid());
    *retLen = 16 + GetLengthSid(&s);
    if (len < *retLen) return fail(122);
    memset(buf, 0, 16);
    *(void **)buf = (char *)buf + 16;
    memcpy((char *)buf + 16, &s, GetLengthSid(&s));
    return 1;
}

/* ACLs */
BOOL GetAce(ACL *acl, DWORD i, void **ace)
{
    BYTE *p = (BYTE *)(acl + 1);
    if (i >= acl->Count) return fail(87);
    while (i--) p += ((ACE *)p)->Size;
    *ace = p;
    return 1;
}

BOOL DeleteAce(ACL *acl, DWORD i)
{
    BYTE *a;
    if (!GetAce(acl, i, (void **)&a)) return 0;
    memmove(a, a + ((ACE *)a)->Size, (BYTE *)acl + acl->Size - a - ((ACE *)a)->Size);
    acl->Count--;
    return 1;
}

void BuildTrusteeWithSidA(TRUSTEE *t, SID *sid)
{
    memset(t, 0, sizeof *t);
    t->Name = sid;
}

typedef struct { BYTE type, flags; DWORD mask; const SID *sid; } ENTRY;

static int explicit_for(const ENTRY *e, const SID *sid) { return e->sid && !(e->flags & INHERITED) && EqualSid(e->sid, sid); }

/* GRANT (1), SET (2), DENY (3), SET_AUDIT_SUCCESS (5) and SET_AUDIT_FAILURE (6). The result holds
 * explicit deny entries, then the other explicit ones, then the inherited ones. */
DWORD SetEntriesInAclA(DWORD n, const EXPLICIT_ACCESS *ea, ACL *old, ACL **out)
{
    DWORD k = 0, size = sizeof(ACL), total = old ? old->Count : 0;
    ENTRY *e = calloc(total + n + 1, sizeof *e);
    ACE *a;
    BYTE *p;
    if (!e) return 8;
    for (DWORD i = 0; i < total; i++) {
        GetAce(old, i, (void **)&a);
        e[k++] = (ENTRY){ a->Type, a->Flags, a->Mask, (SID *)&a->SidStart };
    }
    for (DWORD i = 0, j; i < n; i++) {
        int mode = ea[i].Mode;
        const SID *sid = ea[i].Trustee.Name;
        BYTE type = mode == 3 ? 1 : mode >= 5 ? 2 : 0;
        BYTE flags = (ea[i].Inherit & 0x1F) | (mode == 5 ? SUCCESS_FLAG : mode == 6 ? FAILURE_FLAG : 0);
        if (ea[i].Trustee.Form != 0 || mode < 1 || mode == 4 || mode > 6) {
            free(e);
            return 87;
        }
        if (mode == 2)
            for (j = 0; j < k; j++)
                if (e[j].type < 2 && explicit_for(&e[j], sid)) e[j].sid = NULL;
        for (j = 0; j < k; j++)
            if (e[j].type == type && e[j].flags == flags && explicit_for(&e[j], sid)) break;
        if (j == k) e[k++] = (ENTRY){ type, flags, 0, sid };
        e[j].mask |= ea[i].Perms;
    }
    for (DWORD j = 0; j < k; j++)
        if (e[j].sid) size += 8 + GetLengthSid(e[j].sid);
    if (!(*out = calloc(1, size))) {
        free(e);
        return 8;
    }
    (*out)->Revision = 2;
    (*out)->Size = size;
    p = (BYTE *)(*out + 1);
    for (int pass = 0; pass < 3; pass++)
        for (DWORD j = 0; j < k; j++) {
            if (!e[j].sid || pass != (e[j].flags & INHERITED ? 2 : e[j].type != 1)) continue;
            a = (ACE *)p;
            *a = (ACE){ e[j].type, e[j].flags, 8 + GetLengthSid(e[j].sid), e[j].mask, 0 };
            memcpy(&a->SidStart, e[j].sid, GetLengthSid(e[j].sid));
            p += a->Size;
            (*out)->Count++;
        }
    free(e);
    return 0;
}

/* The store of object security. A file is known by device, inode and birth time, through its name
 * or an open descriptor; another object by its type and its name or handle. Parts are indexed by
 * the bit of their SECURITY_INFORMATION flag: owner, group, DACL, SACL. */
typedef struct OBJ { struct OBJ *next; int type; char *name; void *handle; struct statx id; void *part[4]; } OBJ;
static OBJ *objects;

static DWORD part_size(int i, const void *p) { return !p ? 0 : i < 2 ? GetLengthSid(p) : ((const ACL *)p)->Size; }

static void *copy_part(int i, const void *p)
{
    void *d = p ? malloc(part_size(i, p)) : NULL;
    return d ? memcpy(d, p, part_size(i, p)) : NULL;
}

static int same_file(const struct statx *a, const struct statx *b)
{
    return a->stx_dev_major == b->stx_dev_major && a->stx_dev_minor == b->stx_dev_minor && a->stx_ino == b->stx_ino
        && a->stx_btime.tv_sec == b->stx_btime.tv_sec && a->stx_btime.tv_nsec == b->stx_btime.tv_nsec;
}

static DWORD find_object(const char *name, void *handle, int type, OBJ **out)
{
    struct statx st;
    SID s;
    OBJ *o;
    memset(&st, 0, sizeof st);
    if (type == 1 && statx(name ? AT_FDCWD : (int)(intptr_t)handle, name ? name : "", name ? 0 : AT_EMPTY_PATH, STATX_BASIC_STATS | STATX_BTIME, &st))
        return errno == ENOENT || errno == ENOTDIR ? 2 : errno == EBADF ? 6 : 5;
    for (o = objects; o; o = o->next)
        if (o->type == type && (type == 1 ? same_file(&o->id, &st) : name ? o->name && !strcmp(o->name, name) : o->handle == handle)) break;
    if (!o) {
        if (!(o = calloc(1, sizeof *o))) return 8;
        o->type = type;
        o->name = name ? strdup(name) : NULL;
        o->handle = handle;
        o->id = st;
        o->part[0] = copy_part(0, machine_sid(&s, 1000 + 2 * (type == 1 ? st.stx_uid : getuid())));
        o->part[1] = copy_part(1, machine_sid(&s, 1001 + 2 * (type == 1 ? st.stx_gid : getgid())));
        o->next = objects;
        objects = o;
    }
    *out = o;
    return 0;
}

static int may_use_sacl(DWORD info)
{
    TOKEN *t = thread_token ? thread_token : &process_token;
    return !(info & 8) || t->enabled >> SE_SECURITY_LUID & 1;
}

/* Returns one LocalAlloc block: a self-relative SECURITY_DESCRIPTOR and the parts asked for. */
static DWORD get_info(const char *name, void *handle, int type, DWORD info, void **owner, void **group, void **dacl, void **sacl, void **sd)
{
    static const int offset_field[4] = { 4, 8, 16, 12 };
    void **outs[4] = { owner, group, dacl, sacl };
    DWORD rc, size = 20;
    OBJ *o;
    BYTE *b;
    if (!may_use_sacl(info)) return 1314;
    pthread_mutex_lock(&lock);
    if (!(rc = find_object(name, handle, type, &o))) {
        for (int i = 0; i < 4; i++)
            if (info >> i & 1) size += part_size(i, o->part[i]);
        if (!(b = calloc(1, size))) rc = 8;
        else {
            b[0] = 1;
            *(WORD *)(b + 2) = 0x8000 | (info & 4 ? 0x4 : 0) | (info & 8 ? 0x10 : 0);
            size = 20;
            for (int i = 0; i < 4; i++) {
                void *p = info >> i & 1 ? o->part[i] : NULL;
                if (p) {
                    *(DWORD *)(b + offset_field[i]) = size;
                    p = memcpy(b + size, p, part_size(i, p));
                    size += part_size(i, p);
                }
                if (outs[i]) *outs[i] = p;
            }
            if (sd) *sd = b;
            else free(b);
        }
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* Changes only the parts that info names. */
static DWORD set_info(const char *name, void *handle, int type, DWORD info, void *owner, void *group, void *dacl, void *sacl)
{
    void *in[4] = { owner, group, dacl, sacl };
    DWORD rc;
    OBJ *o;
    if (!may_use_sacl(info)) return 1314;
    pthread_mutex_lock(&lock);
    if (!(rc = find_object(name, handle, type, &o)))
        for (int i = 0; i < 4; i++)
            if (info >> i & 1) {
                free(o->part[i]);
                o->part[i] = copy_part(i, in[i]);
            }
    pthread_mutex_unlock(&lock);
    return rc;
}

DWORD GetNamedSecurityInfoA(const char *name, int type, DWORD info, void **owner, void **group, void **dacl, void **sacl, void **sd)
{
    return get_info(name, NULL, type, info, owner, group, dacl, sacl, sd);
}

DWORD GetSecurityInfo(void *handle, int type, DWORD info, void **owner, void **group, void **dacl, void **sacl, void **sd)
{
    return get_info(NULL, handle, type, info, owner, group, dacl, sacl, sd);
}

DWORD SetNamedSecurityInfoA(const char *name, int type, DWORD info, void *owner, void *group, void *dacl, void *sacl)
{
    return set_info(name, NULL, type, info, owner, group, dacl, sacl);
}

DWORD SetSecurityInfo(void *handle, int type, DWORD info, void *owner, void *group, void *dacl, void *sacl)
{
    return set_info(NULL, handle, type, info, owner, group, dacl, sacl);
}
