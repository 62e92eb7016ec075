/*
 * Stand-in for the Windows AdvApi32 functions that Brimerel.Prometheus imports (built into
 * libAdvApi32.so, which Mono loads for DllImport("AdvApi32")): LookupPrivilegeValue,
 * GetTokenInformation and AdjustTokenPrivileges over a process token of its own that holds the
 * three privileges PrivilegeCheck names. Win32 error codes are left in errno.
 */
#include <errno.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_NO_SUCH_PRIVILEGE 1313

#define SE_PRIVILEGE_ENABLED_BY_DEFAULT 1
#define SE_PRIVILEGE_ENABLED 2

#define TOKEN_PRIVILEGES 3
#define TOKEN_ELEVATION_TYPE 18
#define TOKEN_HAS_RESTRICTIONS 20

/* LUID_AND_ATTRIBUTES, packed as in TOKEN_PRIVILEGES: 8 bytes LUID, 4 bytes attributes */
#define ENTRY_SIZE 12

static const struct {
    const char *name;
    int64_t luid;
} m_known[] = {
    { "SeSecurityPrivilege", 8 },
    { "SeRestorePrivilege", 18 },
    { "SeCreateGlobalPrivilege", 30 },
};
#define KNOWN_COUNT (sizeof m_known / sizeof m_known[0])

/* the token's state of each privilege: only global object creation is enabled at the start */
static uint32_t m_attributes[KNOWN_COUNT] = { 0, 0, SE_PRIVILEGE_ENABLED | SE_PRIVILEGE_ENABLED_BY_DEFAULT };

static int index_of(int64_t luid)
{
    unsigned i;
    for (i = 0; i < KNOWN_COUNT; ++i)
        if (m_known[i].luid == luid)
            return (int)i;
    return -1;
}

int LookupPrivilegeValue(const uint16_t *systemName, const uint16_t *name, int64_t *luid)
{
    unsigned i, c;
    (void)systemName;
    for (i = 0; name && i < KNOWN_COUNT; ++i) {
        for (c = 0; m_known[i].name[c] && name[c] == (unsigned char)m_known[i].name[c]; ++c)
            ;
        if (m_known[i].name[c] == 0 && name[c] == 0) {
            *luid = m_known[i].luid;
            errno = 0;
            return 1;
        }
    }
    errno = ERROR_NO_SUCH_PRIVILEGE;
    return 0;
}

/* writes the TOKEN_PRIVILEGES of the entries in mask */
static int write_privileges(unsigned char *buffer, int size, int *done, const int *mask)
{
    uint32_t count = 0;
    unsigned i;
    for (i = 0; i < KNOWN_COUNT; ++i)
        count += mask[i] != 0;
    *done = (int)(4 + count * ENTRY_SIZE);
    if (size < *done) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(buffer, &count, 4);
    buffer += 4;
    for (i = 0; i < KNOWN_COUNT; ++i) {
        if (mask[i]) {
            memcpy(buffer, &m_known[i].luid, 8);
            memcpy(buffer + 8, &m_attributes[i], 4);
            buffer += ENTRY_SIZE;
        }
    }
    errno = 0;
    return 1;
}

static int write_word(unsigned char *buffer, int size, int *done, uint32_t value)
{
    *done = 4;
    if (size < 4) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(buffer, &value, 4);
    errno = 0;
    return 1;
}

int GetTokenInformation(void *token, int informationClass, unsigned char *buffer, int size, int *done)
{
    static const int all[KNOWN_COUNT] = { 1, 1, 1 };
    (void)token;
    switch (informationClass) {
    case TOKEN_PRIVILEGES:
        return write_privileges(buffer, size, done, all);
    case TOKEN_ELEVATION_TYPE:
        /* TokenElevationTypeFull for root, TokenElevationTypeDefault otherwise */
        return write_word(buffer, size, done, geteuid() == 0 ? 2 : 1);
    case TOKEN_HAS_RESTRICTIONS:
        return write_word(buffer, size, done, 0);
    }
    errno = ERROR_INVALID_PARAMETER;
    return 0;
}

int AdjustTokenPrivileges(void *token, int disableAll, const unsigned char *newState, int size,
                          unsigned char *previousState, int *done)
{
    int changed[KNOWN_COUNT] = { 0 }, missing = 0;
    uint32_t previous[KNOWN_COUNT], count = 0, i;
    (void)token;
    memcpy(previous, m_attributes, sizeof previous);
    if (disableAll) {
        for (i = 0; i < KNOWN_COUNT; ++i) {
            changed[i] = 1;
            m_attributes[i] &= ~(uint32_t)SE_PRIVILEGE_ENABLED;
        }
    } else {
        memcpy(&count, newState, 4);
        for (i = 0; i < count; ++i) {
            int64_t luid;
            uint32_t attributes;
            int index;
            memcpy(&luid, newState + 4 + i * ENTRY_SIZE, 8);
            memcpy(&attributes, newState + 4 + i * ENTRY_SIZE + 8, 4);
            if ((index = index_of(luid)) < 0) {
                missing = 1;
                continue;
            }
            changed[index] = 1;
            m_attributes[index] = (m_attributes[index] & ~(uint32_t)SE_PRIVILEGE_ENABLED)
                                | (attributes & SE_PRIVILEGE_ENABLED);
        }
    }
    if (previousState) {
        /* the previous state of the privileges that were touched */
        uint32_t now[KNOWN_COUNT];
        memcpy(now, m_attributes, sizeof now);
        memcpy(m_attributes, previous, sizeof previous);
        write_privileges(previousState, size, done, changed);
        memcpy(m_attributes, now, sizeof now);
    }
    errno = missing ? ERROR_NOT_ALL_ASSIGNED : 0;
    return 1;
}
