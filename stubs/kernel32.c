/* Stand-in for the three kernel32.dll calls that Updater.exe makes, built as libkernel32.so and mapped
   by Updater.exe.config. It does the real work on Linux with a pidfd and /proc. */
#define _GNU_SOURCE
#include <errno.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/syscall.h>
#include <unistd.h>

/* Mono closes a SafeProcessHandle with its own CloseProcess, which reads the first int as a handle
   type, so that int stays 0. Nothing ever frees this struct: each handle leaks a few bytes. */
struct process { int unused; int pidfd; int pid; };

void *OpenProcess(uint32_t access, int inherit, int pid) {
 int pidfd = (int)syscall(SYS_pidfd_open, pid, 0);
 if (pidfd < 0) { if (errno == ESRCH) errno = 87; return NULL; }
 struct process *process = calloc(1, sizeof *process);
 process->pidfd = pidfd; process->pid = pid;
 return process;
}

uint32_t WaitForSingleObject(struct process *process, uint32_t milliseconds) {
 struct pollfd wait = { process->pidfd, POLLIN, 0 };
 int ready = poll(&wait, 1, milliseconds == 0xFFFFFFFF ? -1 : (int)milliseconds);
 return ready < 0 ? 0xFFFFFFFF : ready == 0 ? 0x102 : 0;
}

int QueryFullProcessImageNameW(struct process *process, uint32_t flags, uint16_t *image, int *length) {
 char link[64], path[4096];
 snprintf(link, sizeof link, "/proc/%d/exe", process->pid);
 ssize_t count = readlink(link, path, sizeof path);
 if (count < 0 || count >= *length) return 0;
 /* The path is copied byte by byte, which is exact for ASCII names. */
 for (ssize_t index = 0; index < count; index++) image[index] = (unsigned char)path[index];
 image[count] = 0; *length = (int)count;
 return 1;
}
