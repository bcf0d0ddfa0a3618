/*
 * Stand-in for the kernel32 device calls of SDCardLib.Native.NativeMethods, for running the
 * library under Mono on Linux. It is not Windows: the devices are files in the folder named by
 * the environment variable STUB_DEVICES, read at each call. A file PhysicalDrive<N> is removable
 * disk N (its bytes the medium, its size the capacity; an empty file is a reader with no card),
 * and a symlink <L>: to such a file is that disk's volume with drive letter L.
 * SDCardLib.dll.config maps kernel32.dll here. Mono reads the last error from errno, so every
 * failure sets errno to the Win32 error code.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_READY 21
#define ERROR_SECTOR_NOT_FOUND 27
#define ERROR_GEN_FAILURE 31
#define ERROR_INSUFFICIENT_BUFFER 122

#define GENERIC_ALL 0x10000000u
#define GENERIC_WRITE 0x40000000u

#define IOCTL_DISK_GET_LENGTH_INFO 0x0007405Cu
#define IOCTL_STORAGE_CHECK_VERIFY2 0x002D0800u
#define FSCTL_LOCK_VOLUME 0x00090018u
#define FSCTL_UNLOCK_VOLUME 0x0009001Cu
#define FSCTL_DISMOUNT_VOLUME 0x00090020u
#define FSCTL_IS_VOLUME_MOUNTED 0x00090028u

static int fail(int win32Error)
{
    errno = win32Error;
    return 0;
}

static int win32_error_of_errno(void)
{
    switch (errno)
    {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case EACCES: return ERROR_ACCESS_DENIED;
    case EBADF: return ERROR_INVALID_HANDLE;
    default: return ERROR_GEN_FAILURE;
    }
}

/* "\\.\PhysicalDrive1" opens $STUB_DEVICES/PhysicalDrive1, "\\.\E:" opens $STUB_DEVICES/E:. */
intptr_t CreateFile(const char *fileName, uint32_t access, uint32_t share, void *security,
    uint32_t disposition, uint32_t flags, void *templateFile)
{
    const char *folder = getenv("STUB_DEVICES");
    char path[4096];
    int fd;

    if (folder == NULL || strncmp(fileName, "\\\\.\\", 4) != 0)
    {
        errno = ERROR_PATH_NOT_FOUND;
        return -1;
    }
    snprintf(path, sizeof path, "%s/%s", folder, fileName + 4);
    fd = open(path, (access & (GENERIC_ALL | GENERIC_WRITE)) ? O_RDWR : O_RDONLY);
    if (fd < 0)
    {
        errno = win32_error_of_errno();
        return -1;
    }
    return fd;
}

int DeviceIoControl(intptr_t device, uint32_t code, void *inBuffer, int inSize,
    void *outBuffer, int outSize, int *bytesReturned, void *overlapped)
{
    struct stat info;

    if (fstat((int)device, &info) != 0)
        return fail(win32_error_of_errno());
    *bytesReturned = 0;
    switch (code)
    {
    case IOCTL_DISK_GET_LENGTH_INFO:
        if (outSize < 8)
            return fail(ERROR_INSUFFICIENT_BUFFER);
        *(int64_t *)outBuffer = info.st_size;
        *bytesReturned = 8;
        return 1;
    case IOCTL_STORAGE_CHECK_VERIFY2:
        return info.st_size > 0 ? 1 : fail(ERROR_NOT_READY);
    case FSCTL_LOCK_VOLUME:
    case FSCTL_UNLOCK_VOLUME:
    case FSCTL_DISMOUNT_VOLUME:
    case FSCTL_IS_VOLUME_MOUNTED:
        return 1;
    default:
        return fail(ERROR_INVALID_FUNCTION);
    }
}

/* A disk keeps its capacity: a write that would run past the end of the file fails whole. */
int WriteFile(intptr_t file, const uint8_t *buffer, int count, int *bytesWritten, void *overlapped)
{
    struct stat info;
    off_t position = lseek((int)file, 0, SEEK_CUR);

    *bytesWritten = 0;
    if (position < 0 || fstat((int)file, &info) != 0)
        return fail(win32_error_of_errno());
    if (position + count > info.st_size)
        return fail(ERROR_SECTOR_NOT_FOUND);
    while (*bytesWritten < count)
    {
        ssize_t written = write((int)file, buffer + *bytesWritten, count - *bytesWritten);
        if (written < 0)
            return fail(win32_error_of_errno());
        *bytesWritten += (int)written;
    }
    return 1;
}

int ReadFile(intptr_t file, uint8_t *buffer, uint32_t count, uint32_t *bytesRead, void *overlapped)
{
    ssize_t read_count = read((int)file, buffer, count);

    *bytesRead = 0;
    if (read_count < 0)
        return fail(win32_error_of_errno());
    *bytesRead = (uint32_t)read_count;
    return 1;
}
