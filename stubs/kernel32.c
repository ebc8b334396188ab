/* Stand-in for kernel32.dll under Mono (Windows can't run here): files, file mappings and the
 * USB sub-monitor. The device \\.\USBSubmonitor is the sub-monitor stand-in: each write is one
 * frame, kept whole as a JPEG file at the path in USBSUBMONITOR_SCREEN (default USBSubmonitor.jpg
 * in the temp folder); opening it fails when that file can't be written, as with no device
 * plugged in. With USBSUBMONITOR_KBPS set, a write takes as long as that many KB/s need. */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { int fd; size_t size; char *screen; } handle;
static void *view;
static size_t view_size;	/* the program maps one view at a time */

static handle *new_handle(int fd, size_t size, char *screen)
{
	handle *h = malloc(sizeof *h);
	h->fd = fd; h->size = size; h->screen = screen;
	return h;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *sec, uint32_t disposition, uint32_t flags, void *tmpl)
{
	char path[4096];
	size_t i;
	for (i = 0; name[i] && i < sizeof path - 1; i++)
		path[i] = (char)name[i];
	path[i] = 0;
	if (strcmp(path, "\\\\.\\USBSubmonitor") == 0) {
		const char *screen = getenv("USBSUBMONITOR_SCREEN"), *tmp = getenv("TMPDIR");
		if (!screen || !*screen)
			snprintf(path, sizeof path, "%s/USBSubmonitor.jpg", tmp ? tmp : "/tmp");
		else
			snprintf(path, sizeof path, "%s", screen);
		int fd = open(path, O_WRONLY | O_CREAT, 0644);
		if (fd < 0)
			return (void *)-1;	/* INVALID_HANDLE_VALUE: no device */
		close(fd);
		return new_handle(-1, 0, strdup(path));
	}
	/* 4 = OPEN_ALWAYS creates the file; other dispositions open an existing one. */
	int fd = open(path, O_RDWR | (disposition == 4 ? O_CREAT : 0), 0644);
	return fd < 0 ? (void *)-1 : new_handle(fd, 0, NULL);
}

void *CreateFileMappingW(handle *file, void *sec, uint32_t protect, uint32_t high, uint32_t low, const uint16_t *name)
{
	size_t size = ((size_t)high << 32) | low;
	struct stat st;
	if (fstat(file->fd, &st) != 0 || ((size_t)st.st_size < size && ftruncate(file->fd, size) != 0))
		return NULL;
	return new_handle(dup(file->fd), size, NULL);
}

void *MapViewOfFile(handle *mapping, uint32_t access, uint32_t high, uint32_t low, uint32_t bytes)
{
	view_size = bytes ? bytes : mapping->size;
	view = mmap(NULL, view_size, PROT_READ | PROT_WRITE, MAP_SHARED, mapping->fd, ((off_t)high << 32) | low);
	return view == MAP_FAILED ? (view = NULL) : view;
}

int UnmapViewOfFile(void *p)
{
	if (!p || p != view)
		return 0;
	view = NULL;
	return munmap(p, view_size) == 0;
}

int CloseHandle(handle *h)
{
	if (h->fd >= 0)
		close(h->fd);
	free(h->screen);
	free(h);
	return 1;
}

/* Only the device is written to: one frame, whole, written aside and then renamed over the last. */
int WriteFile(handle *h, const void *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
	char part[4100];
	snprintf(part, sizeof part, "%s~", h->screen);
	int fd = open(part, O_WRONLY | O_CREAT | O_TRUNC, 0644);
	if (fd < 0)
		return 0;
	ssize_t n = write(fd, buffer, count);
	close(fd);
	const char *kbps = getenv("USBSUBMONITOR_KBPS");
	if (kbps && atof(kbps) > 0)
		usleep((useconds_t)(count / (atof(kbps) * 1024) * 1e6));
	*written = n < 0 ? 0 : (uint32_t)n;
	return n == (ssize_t)count && rename(part, h->screen) == 0;
}
