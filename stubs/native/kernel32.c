/*
 * Stand-in for the Windows kernel32 calls that RpCommonCode makes (SetLocalTime, GetProcessHeaps,
 * HeapSetInformation). It changes nothing on this machine: each call appends a line telling what
 * it was given to the file that the environment variable KERNEL32_STUB_RECORD names, and reports
 * success. Built into libkernel32stub.so by the stubs project; the dllmap in
 * Velneto.RetailPlatform.RpCommonCode.dll.config points kernel32.dll at it.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct
{
	uint16_t wYear;
	uint16_t wMonth;
	uint16_t wDayOfWeek;
	uint16_t wDay;
	uint16_t wHour;
	uint16_t wMinute;
	uint16_t wSecond;
	uint16_t wMilliseconds;
} SYSTEMTIME;

/* The one heap this process reports. */
static char process_heap;

static void record(const char *line)
{
	const char *path = getenv("KERNEL32_STUB_RECORD");
	FILE *file;
	if (path == NULL || *path == '\0')
		return;
	file = fopen(path, "a");
	if (file == NULL)
		return;
	fprintf(file, "%s\n", line);
	fclose(file);
}

int SetLocalTime(const SYSTEMTIME *st)
{
	char line[96];
	snprintf(line, sizeof line, "SetLocalTime %04u-%02u-%02u %02u:%02u:%02u.%03u",
		st->wYear, st->wMonth, st->wDay, st->wHour, st->wMinute, st->wSecond, st->wMilliseconds);
	record(line);
	return 1;
}

uint32_t GetProcessHeaps(uint32_t numberOfHeaps, void **processHeaps)
{
	if (numberOfHeaps >= 1 && processHeaps != NULL)
		processHeaps[0] = &process_heap;
	return 1;
}

int HeapSetInformation(void *heap, int informationClass, const void *information, uint32_t length)
{
	char line[96];
	int value = (information != NULL && length >= sizeof(int)) ? *(const int *)information : 0;
	snprintf(line, sizeof line, "HeapSetInformation %p %d %d", heap, informationClass, value);
	record(line);
	return 1;
}
