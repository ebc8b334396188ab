/* Stand-in for user32.dll's display functions and the mirror display driver under Mono (Windows
 * and its drivers can't run here). The primary display has the X screen's size; the second display
 * device is the mirror. Attaching the mirror starts the mirror driver stand-in, which keeps copying
 * the X screen into the memory file USBSubmonitor.dat in the temp folder (32-bit BGRX, top-down);
 * detaching stops it. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

/* Offsets of DEVMODEW and DISPLAY_DEVICEW members, as in Windows. */
#define DM_WIDTH(dm) (*(uint32_t *)((char *)(dm) + 172))
#define DM_HEIGHT(dm) (*(uint32_t *)((char *)(dm) + 176))
#define DD_NAME(dd) ((uint16_t *)((char *)(dd) + 4))
#define DD_FLAGS(dd) (*(uint32_t *)((char *)(dd) + 324))

static const char *names[] = { "\\\\.\\DISPLAY1", "\\\\.\\DISPLAY2" };
static uint32_t width, height, wanted;
static volatile int attached;
static pthread_t mirror;

static void *mirror_run(void *arg)
{
	Display *d = XOpenDisplay(NULL);
	const char *tmp = getenv("TMPDIR");
	char path[4096];
	uint32_t w = width, h = height;
	size_t need = (size_t)w * h * 4;
	unsigned char *mem = NULL;
	snprintf(path, sizeof path, "%s/USBSubmonitor.dat", tmp ? tmp : "/tmp");
	while (attached && d) {
		if (!mem) {
			struct stat st;
			int fd = open(path, O_RDWR);
			if (fd >= 0 && fstat(fd, &st) == 0 && (size_t)st.st_size >= need) {
				mem = mmap(NULL, need, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
				if (mem == MAP_FAILED)
					mem = NULL;
			}
			if (fd >= 0)
				close(fd);
		}
		XImage *img = mem ? XGetImage(d, DefaultRootWindow(d), 0, 0, w, h, AllPlanes, ZPixmap) : NULL;
		if (img) {
			for (uint32_t y = 0; y < h; y++)
				memcpy(mem + (size_t)y * w * 4, img->data + (size_t)y * img->bytes_per_line, (size_t)w * 4);
			XDestroyImage(img);
		}
		usleep(20000);
	}
	if (mem)
		munmap(mem, need);
	if (d)
		XCloseDisplay(d);
	return NULL;
}

int EnumDisplaySettingsW(const uint16_t *device, uint32_t mode, void *dm)
{
	Display *d = XOpenDisplay(NULL);
	if (!d)
		return 0;
	DM_WIDTH(dm) = DisplayWidth(d, DefaultScreen(d));
	DM_HEIGHT(dm) = DisplayHeight(d, DefaultScreen(d));
	XCloseDisplay(d);
	return 1;
}

int EnumDisplayDevicesW(const uint16_t *device, uint32_t index, void *dd, uint32_t flags)
{
	if (device || index > 1)
		return 0;
	for (int i = 0; i < 32; i++)
		DD_NAME(dd)[i] = (uint16_t)(i < 13 ? names[index][i] : 0);
	/* DISPLAY_DEVICE_ATTACHED_TO_DESKTOP | DISPLAY_DEVICE_PRIMARY_DEVICE, or
	 * DISPLAY_DEVICE_MIRRORING_DRIVER, attached while the mirror runs. */
	DD_FLAGS(dd) = index == 0 ? 5 : 8 | (attached ? 1 : 0);
	return 1;
}

int ChangeDisplaySettingsExW(const uint16_t *device, void *dm, void *hwnd, uint32_t flags, void *param)
{
	if (device && dm) {	/* only the mirror's mode is changed */
		wanted = DM_WIDTH(dm) ? 1 : 0;
		width = DM_WIDTH(dm);
		height = DM_HEIGHT(dm);
		if (flags & 0x10000000)	/* CDS_NORESET: applied by a later call */
			return 0;
	}
	if (wanted && !attached) {
		attached = 1;
		pthread_create(&mirror, NULL, mirror_run, NULL);
	} else if (!wanted && attached) {
		attached = 0;
		pthread_join(mirror, NULL);
	}
	return 0;	/* DISP_CHANGE_SUCCESSFUL */
}
