/*
 * Stand-in for the Windows kernel32 functions that Brimerel.Prometheus imports (built into
 * libkernel32.so, which Mono loads for DllImport("kernel32.dll") and "kernel32"):
 * QueryPerformanceCounter/Frequency, SetLastError, CreateFileMapping, OpenFileMapping,
 * MapViewOfFile, UnmapViewOfFile, CloseHandle, CreateFileW and GetFileInformationByHandle.
 * File mappings are POSIX shared memory (or the given file), views are mmap'ed, Win32 error
 * codes are left in errno, where Mono's Marshal.GetLastWin32Error reads them.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183

#define FILE_MAP_COPY 0x01
#define FILE_MAP_WRITE 0x02
#define FILE_MAP_EXECUTE 0x20

/* a handle: an open descriptor, and for a named mapping its name */
struct handle {
    int fd;
    char *name;          /* POSIX shared memory name, or NULL */
    int created;         /* this handle created the shared memory object */
    struct handle *next;
};

/* a mapped view and its length, for UnmapViewOfFile */
struct view {
    void *address;
    size_t length;
    struct view *next;
};

static pthread_mutex_t m_lock = PTHREAD_MUTEX_INITIALIZER;
static struct handle *m_handles;
static struct view *m_views;

static int win32_error(int error)
{
    switch (error) {
    case 0: return 0;
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case EACCES: case EPERM: return ERROR_ACCESS_DENIED;
    case EBADF: return ERROR_INVALID_HANDLE;
    case ENOMEM: case ENOSPC: return ERROR_NOT_ENOUGH_MEMORY;
    case EEXIST: return ERROR_ALREADY_EXISTS;
    default: return ERROR_INVALID_PARAMETER;
    }
}

static void *fail(int error)
{
    errno = error;
    return NULL;
}

static struct handle *new_handle(int fd, const char *name, int created)
{
    struct handle *h = malloc(sizeof *h);    /* a closed handle's value is given out again, as in Windows */
    h->fd = fd;
    h->name = name ? strdup(name) : NULL;
    h->created = created;
    pthread_mutex_lock(&m_lock);
    h->next = m_handles;
    m_handles = h;
    pthread_mutex_unlock(&m_lock);
    return h;
}

/* removes h from the list; returns 0 if it is no handle of ours */
static int take_handle(struct handle *h)
{
    struct handle **p;
    int found;
    pthread_mutex_lock(&m_lock);
    for (p = &m_handles; *p && *p != h; p = &(*p)->next)
        ;
    found = *p != NULL;
    if (found)
        *p = h->next;
    pthread_mutex_unlock(&m_lock);
    return found;
}

static int find_handle(struct handle *h)
{
    struct handle *p;
    pthread_mutex_lock(&m_lock);
    for (p = m_handles; p && p != h; p = p->next)
        ;
    pthread_mutex_unlock(&m_lock);
    return p != NULL;
}

/* "Global\Name" -> "/Global\Name": a POSIX shared memory name holds no further '/' */
static char *shm_name(const char *name)
{
    char *result = malloc(strlen(name) + 2), *c;
    result[0] = '/';
    strcpy(result + 1, name);
    for (c = result + 1; *c; ++c)
        if (*c == '/')
            *c = '_';
    return result;
}

short QueryPerformanceCounter(int64_t *count)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}

short QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}

void SetLastError(int code)
{
    errno = code;
}

void *CreateFileMapping(intptr_t file, void *securityAttributes, uint32_t protect,
                        uint32_t maximumSizeHigh, uint32_t maximumSizeLow, const char *name)
{
    off_t size = ((off_t)maximumSizeHigh << 32) | maximumSizeLow;
    struct handle *h;
    struct stat st;
    char *posix;
    int fd, created = 1;
    (void)securityAttributes; (void)protect;

    if (file != -1) {
        /* backed by the file: it grows to the requested size */
        if ((fd = dup((int)file)) < 0 || fstat(fd, &st) < 0)
            return fail(win32_error(errno));
        if (size > st.st_size && ftruncate(fd, size) < 0) {
            int error = win32_error(errno);
            close(fd);
            return fail(error);
        }
        h = new_handle(fd, NULL, 0);
        errno = 0;
        return h;
    }

    if (name == NULL) {
        if (size == 0)
            return fail(ERROR_INVALID_PARAMETER);
        fd = memfd_create("mapping", 0);
        if (fd < 0 || ftruncate(fd, size) < 0)
            return fail(win32_error(errno));
        h = new_handle(fd, NULL, 0);
        errno = 0;
        return h;
    }

    posix = shm_name(name);
    fd = shm_open(posix, O_RDWR | O_CREAT | O_EXCL, 0666);
    if (fd < 0 && errno == EEXIST) {
        created = 0;
        fd = shm_open(posix, O_RDWR, 0);
    }
    if (fd < 0 || (created && size == 0)) {
        int error = fd < 0 ? win32_error(errno) : ERROR_INVALID_PARAMETER;
        if (fd >= 0) {
            close(fd);
            shm_unlink(posix);
        }
        free(posix);
        return fail(error);
    }
    if (created && ftruncate(fd, size) < 0) {
        int error = win32_error(errno);
        close(fd);
        shm_unlink(posix);
        free(posix);
        return fail(error);
    }
    h = new_handle(fd, posix, created);
    free(posix);
    errno = created ? 0 : ERROR_ALREADY_EXISTS;
    return h;
}

void *OpenFileMapping(uint32_t access, int inheritHandle, const char *name)
{
    char *posix;
    int fd;
    (void)inheritHandle;
    if (name == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    posix = shm_name(name);
    fd = shm_open(posix, (access & FILE_MAP_WRITE) ? O_RDWR : O_RDONLY, 0);
    if (fd < 0) {
        free(posix);
        return fail(win32_error(errno));
    }
    struct handle *h = new_handle(fd, posix, 0);
    free(posix);
    errno = 0;
    return h;
}

void *MapViewOfFile(struct handle *h, uint32_t access, uint32_t offsetHigh, uint32_t offsetLow, size_t size)
{
    off_t offset = ((off_t)offsetHigh << 32) | offsetLow;
    int prot = PROT_READ, flags = MAP_SHARED;
    struct stat st;
    struct view *v;
    void *address;

    if (!find_handle(h))
        return fail(ERROR_INVALID_HANDLE);
    if (size == 0) {
        if (fstat(h->fd, &st) < 0)
            return fail(win32_error(errno));
        if (st.st_size <= offset)
            return fail(ERROR_INVALID_PARAMETER);
        size = st.st_size - offset;
    }
    if (access & (FILE_MAP_WRITE | FILE_MAP_COPY))
        prot |= PROT_WRITE;
    if (access & FILE_MAP_EXECUTE)
        prot |= PROT_EXEC;
    if (access & FILE_MAP_COPY)
        flags = MAP_PRIVATE;
    address = mmap(NULL, size, prot, flags, h->fd, offset);
    if (address == MAP_FAILED)
        return fail(win32_error(errno));

    v = malloc(sizeof *v);
    v->address = address;
    v->length = size;
    pthread_mutex_lock(&m_lock);
    v->next = m_views;
    m_views = v;
    pthread_mutex_unlock(&m_lock);
    errno = 0;
    return address;
}

int UnmapViewOfFile(void *address)
{
    struct view **p, *v;
    pthread_mutex_lock(&m_lock);
    for (p = &m_views; *p && (*p)->address != address; p = &(*p)->next)
        ;
    v = *p;
    if (v)
        *p = v->next;
    pthread_mutex_unlock(&m_lock);
    if (v == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    munmap(v->address, v->length);
    free(v);
    errno = 0;
    return 1;
}

int CloseHandle(struct handle *h)
{
    if (!take_handle(h)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    close(h->fd);
    /* the creator's last handle removes the name, as Windows does when no handle is left */
    if (h->created)
        shm_unlink(h->name);
    free(h->name);
    free(h);
    errno = 0;
    return 1;
}

/* UTF-16 (CharSet.Unicode) to UTF-8 */
static char *utf8_of(const uint16_t *text)
{
    size_t length = 0, i;
    char *result, *out;
    while (text[length])
        ++length;
    out = result = malloc(length * 3 + 1);
    for (i = 0; i < length; ++i) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            *out++ = (char)c;
        } else if (c < 0x800) {
            *out++ = (char)(0xC0 | c >> 6);
            *out++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *out++ = (char)(0xE0 | c >> 12);
            *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        } else {
            *out++ = (char)(0xF0 | c >> 18);
            *out++ = (char)(0x80 | (c >> 12 & 0x3F));
            *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = 0;
    return result;
}

void *CreateFileW(const uint16_t *name, uint32_t desiredAccess, uint32_t shareMode, void *security,
                  uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
    /* CREATE_NEW, CREATE_ALWAYS, OPEN_EXISTING, OPEN_ALWAYS, TRUNCATE_EXISTING */
    static const int dispositions[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    int flags, fd;
    char *path;
    (void)shareMode; (void)security; (void)flagsAndAttributes; (void)templateFile;

    if (name == NULL || creationDisposition < 1 || creationDisposition > 5) {
        errno = ERROR_INVALID_PARAMETER;
        return (void *)-1;
    }
    /* GENERIC_WRITE, GENERIC_ALL, FILE_WRITE_DATA, FILE_APPEND_DATA */
    flags = (desiredAccess & 0x50000006u) ? O_RDWR : O_RDONLY;
    path = utf8_of(name);
    fd = open(path, flags | dispositions[creationDisposition], 0666);
    free(path);
    if (fd < 0) {
        errno = win32_error(errno);
        return (void *)-1;
    }
    errno = 0;
    return new_handle(fd, NULL, 0);
}

/* BY_HANDLE_FILE_INFORMATION */
struct file_information {
    uint32_t attributes;
    uint32_t creationTime[2], lastAccessTime[2], lastWriteTime[2];
    uint32_t volumeSerialNumber, fileSizeHigh, fileSizeLow, numberOfLinks, fileIndexHigh, fileIndexLow;
};

/* FILETIME: 100 ns intervals since 1601-01-01 */
static void filetime_of(struct timespec time, uint32_t *filetime)
{
    uint64_t ticks = (uint64_t)time.tv_sec * 10000000 + time.tv_nsec / 100 + 116444736000000000ull;
    filetime[0] = (uint32_t)ticks;
    filetime[1] = (uint32_t)(ticks >> 32);
}

int GetFileInformationByHandle(struct handle *h, struct file_information *info)
{
    struct stat st;
    if (!find_handle(h)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (fstat(h->fd, &st) < 0) {
        errno = win32_error(errno);
        return 0;
    }
    /* FILE_ATTRIBUTE_DIRECTORY, else FILE_ATTRIBUTE_NORMAL; FILE_ATTRIBUTE_READONLY without write bits */
    info->attributes = (S_ISDIR(st.st_mode) ? 0x10 : 0x80) | ((st.st_mode & 0222) ? 0 : 0x1);
    filetime_of(st.st_ctim, info->creationTime);
    filetime_of(st.st_atim, info->lastAccessTime);
    filetime_of(st.st_mtim, info->lastWriteTime);
    info->volumeSerialNumber = (uint32_t)st.st_dev;
    info->fileSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
    info->fileSizeLow = (uint32_t)st.st_size;
    info->numberOfLinks = (uint32_t)st.st_nlink;
    info->fileIndexHigh = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->fileIndexLow = (uint32_t)st.st_ino;
    errno = 0;
    return 1;
}
