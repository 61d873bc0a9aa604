/*
 * Stand-in for WinINet's URL cache, as far as InternetCacheWrapper uses it. The cookie cache is
 * the folder that the environment variable WININET_STUB_CACHE names: one file per cookie holding
 * the cookie's data, named after the cookie's URL ("Cookie:user@host/path") with every character
 * other than letters, digits, '.', '-', '_' and '@' written as %XX. The calls follow WinINet's
 * protocol: a missing or small buffer fails with ERROR_INSUFFICIENT_BUFFER and the size needed,
 * without moving on; a first search that matches nothing fails with ERROR_FILE_NOT_FOUND, and
 * ERROR_NO_MORE_ITEMS follows the last entry. Errors are handed back in errno,
 * which Mono reports through Marshal.GetLastWin32Error. Built into libwininetstub.so by the stubs
 * project; the dllmap in Velneto.RetailPlatform.RpCommonCode.dll.config points wininet at it.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define COOKIE_CACHE_ENTRY 0x00100000

typedef struct
{
	uint32_t dwLowDateTime;
	uint32_t dwHighDateTime;
} FILETIME;

typedef struct
{
	uint32_t dwStructSize;
	char *lpszSourceUrlName;
	char *lpszLocalFileName;
	uint32_t CacheEntryType;
	uint32_t dwUseCount;
	uint32_t dwHitRate;
	uint32_t dwSizeLow;
	uint32_t dwSizeHigh;
	FILETIME LastModifiedTime;
	FILETIME ExpireTime;
	FILETIME LastAccessTime;
	FILETIME LastSyncTime;
	char *lpHeaderInfo;
	uint32_t dwHeaderInfoSize;
	char *lpszFileExtension;
	uint32_t dwReserved;
} INTERNET_CACHE_ENTRY_INFOA;

/* An enumeration: the cache's entries when it began, and the next one to hand out. */
typedef struct
{
	char **urls;
	char **files;
	int count;
	int next;
} FIND_HANDLE;

static const char *cache_folder(void)
{
	const char *folder = getenv("WININET_STUB_CACHE");
	return (folder != NULL && *folder != '\0') ? folder : NULL;
}

static char *decode_name(const char *name)
{
	char *url = malloc(strlen(name) + 1);
	char *out = url;
	unsigned int ch;
	while (*name)
	{
		if (name[0] == '%' && isxdigit((unsigned char)name[1]) && isxdigit((unsigned char)name[2])
			&& sscanf(name + 1, "%2x", &ch) == 1)
		{
			*out++ = (char)ch;
			name += 3;
		}
		else
			*out++ = *name++;
	}
	*out = '\0';
	return url;
}

static char *encode_url(const char *url)
{
	char *name = malloc(strlen(url) * 3 + 1);
	char *out = name;
	for (; *url; url++)
	{
		unsigned char ch = (unsigned char)*url;
		if (isalnum(ch) || ch == '.' || ch == '-' || ch == '_' || ch == '@')
			*out++ = (char)ch;
		else
			out += sprintf(out, "%%%02X", ch);
	}
	*out = '\0';
	return name;
}

static void close_find(FIND_HANDLE *find)
{
	int i;
	for (i = 0; i < find->count; i++)
	{
		free(find->urls[i]);
		free(find->files[i]);
	}
	free(find->urls);
	free(find->files);
	free(find);
}

/* Lists the cache's entries whose URL starts with the pattern ("*" or NULL: all of them). */
static FIND_HANDLE *open_find(const char *pattern)
{
	FIND_HANDLE *find = calloc(1, sizeof(FIND_HANDLE));
	const char *folder = cache_folder();
	struct dirent **names = NULL;
	int n = folder != NULL ? scandir(folder, &names, NULL, alphasort) : 0;
	int i;
	if (n < 0)
		n = 0;
	find->urls = calloc(n + 1, sizeof(char *));
	find->files = calloc(n + 1, sizeof(char *));
	for (i = 0; i < n; i++)
	{
		char *url = decode_name(names[i]->d_name);
		char *file = malloc(strlen(folder) + strlen(names[i]->d_name) + 2);
		struct stat st;
		sprintf(file, "%s/%s", folder, names[i]->d_name);
		if (stat(file, &st) == 0 && S_ISREG(st.st_mode)
			&& (pattern == NULL || strcmp(pattern, "*") == 0 || strncasecmp(url, pattern, strlen(pattern)) == 0))
		{
			find->urls[find->count] = url;
			find->files[find->count] = file;
			find->count++;
		}
		else
		{
			free(url);
			free(file);
		}
		free(names[i]);
	}
	free(names);
	return find;
}

static uint32_t entry_size(FIND_HANDLE *find, int index)
{
	return (uint32_t)(sizeof(INTERNET_CACHE_ENTRY_INFOA) + strlen(find->urls[index]) + 1 + strlen(find->files[index]) + 1);
}

/* Hands out entry 'index' when the buffer holds it; else sets the size needed and fails. */
static int give_entry(FIND_HANDLE *find, int index, INTERNET_CACHE_ENTRY_INFOA *info, uint32_t *size)
{
	uint32_t needed = entry_size(find, index);
	struct stat st;
	char *strings;
	if (info == NULL || size == NULL || *size < needed)
	{
		if (size != NULL)
			*size = needed;
		errno = ERROR_INSUFFICIENT_BUFFER;
		return 0;
	}
	memset(info, 0, sizeof(INTERNET_CACHE_ENTRY_INFOA));
	info->dwStructSize = sizeof(INTERNET_CACHE_ENTRY_INFOA);
	info->CacheEntryType = COOKIE_CACHE_ENTRY;
	if (stat(find->files[index], &st) == 0)
		info->dwSizeLow = (uint32_t)st.st_size;
	strings = (char *)(info + 1);
	info->lpszSourceUrlName = strcpy(strings, find->urls[index]);
	strings += strlen(find->urls[index]) + 1;
	info->lpszLocalFileName = strcpy(strings, find->files[index]);
	*size = needed;
	return 1;
}

void *FindFirstUrlCacheEntry(const char *searchPattern, INTERNET_CACHE_ENTRY_INFOA *info, uint32_t *size)
{
	FIND_HANDLE *find = open_find(searchPattern);
	if (find->count == 0)
	{
		close_find(find);
		errno = ERROR_FILE_NOT_FOUND;
		return NULL;
	}
	if (!give_entry(find, 0, info, size))
	{
		close_find(find);
		errno = ERROR_INSUFFICIENT_BUFFER;
		return NULL;
	}
	find->next = 1;
	errno = 0;
	return find;
}

int FindNextUrlCacheEntry(void *handle, INTERNET_CACHE_ENTRY_INFOA *info, uint32_t *size)
{
	FIND_HANDLE *find = handle;
	if (find == NULL || find->next >= find->count)
	{
		errno = ERROR_NO_MORE_ITEMS;
		return 0;
	}
	if (!give_entry(find, find->next, info, size))
		return 0;
	find->next++;
	errno = 0;
	return 1;
}

int FindCloseUrlCache(void *handle)
{
	if (handle != NULL)
		close_find(handle);
	return 1;
}

int DeleteUrlCacheEntry(const char *url)
{
	const char *folder = cache_folder();
	char *name;
	char *file;
	int deleted;
	if (folder == NULL || url == NULL)
	{
		errno = ERROR_FILE_NOT_FOUND;
		return 0;
	}
	name = encode_url(url);
	file = malloc(strlen(folder) + strlen(name) + 2);
	sprintf(file, "%s/%s", folder, name);
	deleted = unlink(file) == 0;
	free(name);
	free(file);
	if (!deleted)
	{
		errno = ERROR_FILE_NOT_FOUND;
		return 0;
	}
	return 1;
}
