/*
 * Stand-in for the Windows Secur32 function that Brimerel.Prometheus imports (built into
 * libSecur32.so, which Mono loads for DllImport("Secur32.dll")): GetUserNameExW for
 * NameSamCompatible ("HOST\user") and NameDisplay (the account's full name, else its login name).
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_MORE_DATA 234
#define ERROR_NONE_MAPPED 1332
#define NAME_SAM_COMPATIBLE 2
#define NAME_DISPLAY 3

int GetUserNameExW(int nameFormat, uint16_t *buffer, uint32_t *size)
{
    char host[256] = "localhost", name[600];
    struct passwd *account = getpwuid(geteuid());
    const char *user = account ? account->pw_name : getenv("USER");
    const unsigned char *c;
    uint32_t length = 0;

    if (user == NULL || (nameFormat != NAME_SAM_COMPATIBLE && nameFormat != NAME_DISPLAY)) {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    if (nameFormat == NAME_SAM_COMPATIBLE) {
        gethostname(host, sizeof host - 1);
        host[strcspn(host, ".")] = 0;
        snprintf(name, sizeof name, "%s\\%s", host, user);
    } else {
        /* the full name is the first field of the GECOS entry */
        const char *gecos = account && account->pw_gecos ? account->pw_gecos : "";
        size_t full = strcspn(gecos, ",");
        snprintf(name, sizeof name, "%.*s", (int)(full ? full : strlen(user)), full ? gecos : user);
    }

    /* UTF-8 to UTF-16, counting the characters */
    for (c = (const unsigned char *)name; *c; ++length) {
        uint32_t code = *c++;
        if (code >= 0xC0) {
            int more = code >= 0xF0 ? 3 : code >= 0xE0 ? 2 : 1;
            code &= 0x3F >> more;
            while (more-- && (*c & 0xC0) == 0x80)
                code = code << 6 | (*c++ & 0x3F);
        }
        if (code >= 0x10000) {
            if (length + 2 < *size) {
                buffer[length++] = (uint16_t)(0xD800 + ((code - 0x10000) >> 10));
                buffer[length] = (uint16_t)(0xDC00 + (code & 0x3FF));
            } else {
                ++length;
            }
        } else if (length + 1 < *size) {
            buffer[length] = (uint16_t)code;
        }
    }
    if (length + 1 > *size) {
        *size = length + 1;
        errno = ERROR_MORE_DATA;
        return 0;
    }
    buffer[length] = 0;
    *size = length;
    errno = 0;
    return 1;
}
