/*
 * Stand-in for the kernel32 serial calls that GEN2Adapter makes for GEN2E entry programming
 * (Gen2EntryAPIHelper), for Mono on Linux, where its DllImport of "kernel32" loads
 * libkernel32.so. CreateFile("\\.\COMn") opens COMn (the charger stand-in's pseudo-terminal) in
 * the working directory; the comm-state and line calls succeed; WriteFile and ReadFile move
 * bytes, ReadFile returning what arrived once the line stays quiet, as a port with read timeouts
 * does.
 */
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

#define PURGE_TXCLEAR 0x0004
#define PURGE_RXCLEAR 0x0008
#define QUIET_MS 2000

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
                    uint32_t disposition, uint32_t flags, void *template_file)
{
    const char *prefix = "\\\\.\\";
    int fd;

    if (strncmp(name, prefix, strlen(prefix)) == 0)
        name += strlen(prefix);
    fd = open(name, O_RDWR | O_NOCTTY);
    return fd < 0 ? -1 : fd;
}

int SetupComm(intptr_t handle, uint32_t in_queue, uint32_t out_queue)
{
    return 1;
}

int PurgeComm(intptr_t handle, uint32_t flags)
{
    if (flags & PURGE_RXCLEAR)
        tcflush((int)handle, TCIFLUSH);
    if (flags & PURGE_TXCLEAR)
        tcflush((int)handle, TCOFLUSH);
    return 1;
}

int GetCommState(intptr_t handle, void *dcb)
{
    return 1;
}

int SetCommState(intptr_t handle, void *dcb)
{
    return 1;
}

int EscapeCommFunction(intptr_t handle, uint32_t function)
{
    return 1;
}

int WriteFile(intptr_t handle, const uint8_t *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    uint32_t done = 0;

    while (done < count) {
        ssize_t n = write((int)handle, buffer + done, count - done);
        if (n <= 0)
            return 0;
        done += (uint32_t)n;
    }
    *written = done;
    return 1;
}

int ReadFile(intptr_t handle, uint8_t *buffer, uint32_t count, uint32_t *read_count, void *overlapped)
{
    struct pollfd line = { (int)handle, POLLIN, 0 };
    uint32_t done = 0;

    while (done < count && poll(&line, 1, QUIET_MS) > 0) {
        ssize_t n = read((int)handle, buffer + done, count - done);
        if (n <= 0)
            break;
        done += (uint32_t)n;
    }
    *read_count = done;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}
