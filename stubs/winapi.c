/*
 * Stand-in for Windows: the calls that WINAPIInterface and PinkieControls make into
 * KERNEL32.DLL, psapi.dll, advapi32.dll, user32.dll and UxTheme.dll, done on Linux.
 * Mono's dllmap (WINAPIInterface.dll.config, PinkieControls.dll.config) points them here.
 * ExitWindowsEx never ends this machine's session: it writes the request to standard error.
 */
#include <dirent.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct
{
	uint32_t dwSize, cntUsage, th32ProcessID;
	void *th32DefaultHeapID;
	uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
	int32_t pcPriClassBase;
	uint32_t dwFlags;
	char szExeFile[260];
} PROCESSENTRY32;

typedef struct
{
	uint32_t LowPart, HighPart;
} LUID;

typedef struct
{
	uint32_t PrivilegeCount;
	LUID Luid;
	uint32_t Attributes;
} TOKEN_PRIVILEGES;

#define SE_SHUTDOWN_PRIVILEGE 19
#define SE_PRIVILEGE_ENABLED 2
#define CURRENT_PROCESS -1

enum { FREE, SNAPSHOT, PROCESS, TOKEN };

typedef struct
{
	int pid;
	char name[256];
} ENTRY;

/* a handle is an index into this table, plus one */
static struct
{
	int kind, pid, count, next;
	ENTRY *entries;
} handles[256];

static int shutdown_enabled;

static int new_handle(int kind)
{
	for (int i = 0; i < 256; i++)
		if (handles[i].kind == FREE)
		{
			memset(&handles[i], 0, sizeof handles[i]);
			handles[i].kind = kind;
			return i + 1;
		}
	return 0;
}

static int is_handle(int h, int kind)
{
	return h > 0 && h <= 256 && handles[h - 1].kind == kind;
}

int CloseHandle(int h)
{
	if (h <= 0 || h > 256 || handles[h - 1].kind == FREE)
		return 0;
	free(handles[h - 1].entries);
	handles[h - 1].kind = FREE;
	return 1;
}

/* the executable's file name, or the process's comm where /proc/PID/exe can't be read */
static void exe_name(int pid, char *name)
{
	char path[64], target[4096];
	snprintf(path, sizeof path, "/proc/%d/exe", pid);
	ssize_t n = readlink(path, target, sizeof target - 1);
	name[0] = 0;
	if (n > 0)
	{
		target[n] = 0;
		snprintf(name, 256, "%s", strrchr(target, '/') + 1);
		return;
	}
	snprintf(path, sizeof path, "/proc/%d/comm", pid);
	FILE *f = fopen(path, "r");
	if (f)
	{
		if (fgets(name, 256, f))
			name[strcspn(name, "\n")] = 0;
		fclose(f);
	}
}

int CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
	DIR *dir = opendir("/proc");
	int h = dir ? new_handle(SNAPSHOT) : 0;
	if (!h)
	{
		if (dir)
			closedir(dir);
		return -1;
	}
	struct dirent *d;
	int size = 0;
	while ((d = readdir(dir)))
	{
		int id = atoi(d->d_name);
		if (id <= 0)
			continue;
		if (handles[h - 1].count == size)
		{
			size = size ? size * 2 : 256;
			handles[h - 1].entries = realloc(handles[h - 1].entries, size * sizeof(ENTRY));
		}
		ENTRY *e = &handles[h - 1].entries[handles[h - 1].count++];
		e->pid = id;
		exe_name(id, e->name);
	}
	closedir(dir);
	return h;
}

int Process32Next(int h, PROCESSENTRY32 *pe)
{
	if (!is_handle(h, SNAPSHOT) || handles[h - 1].next >= handles[h - 1].count)
		return 0;
	ENTRY *e = &handles[h - 1].entries[handles[h - 1].next++];
	pe->th32ProcessID = e->pid;
	memcpy(pe->szExeFile, e->name, 256);
	return 1;
}

int Process32First(int h, PROCESSENTRY32 *pe)
{
	if (is_handle(h, SNAPSHOT))
		handles[h - 1].next = 0;
	return Process32Next(h, pe);
}

int OpenProcess(uint32_t desired, int inherit, uint32_t pid)
{
	char path[64];
	snprintf(path, sizeof path, "/proc/%u", pid);
	int h = pid && access(path, F_OK) == 0 ? new_handle(PROCESS) : 0;
	if (h)
		handles[h - 1].pid = pid;
	return h;
}

/* WorkingSetSize in bytes, from the process's resident set (VmRSS) */
int GetProcessMemoryInfo(int h, int32_t *counters, int size)
{
	char path[64], line[256];
	long kb = -1;
	if (!is_handle(h, PROCESS) || size < 16)
		return 0;
	snprintf(path, sizeof path, "/proc/%d/status", handles[h - 1].pid);
	FILE *f = fopen(path, "r");
	if (!f)
		return 0;
	while (fgets(line, sizeof line, f))
		if (sscanf(line, "VmRSS: %ld", &kb) == 1)
			break;
	fclose(f);
	if (kb < 0)
		return 0;
	memset(counters, 0, size);
	counters[0] = size;
	counters[3] = (int32_t)(kb * 1024);
	return 1;
}

int GetCurrentProcess(void)
{
	return CURRENT_PROCESS;
}

int OpenProcessToken(int process, uint32_t access, int *token)
{
	if (process != CURRENT_PROCESS)
		return 0;
	*token = new_handle(TOKEN);
	return *token != 0;
}

int LookupPrivilegeValue(const char *system, const char *name, LUID *luid)
{
	if (!name || strcmp(name, "SeShutdownPrivilege") != 0)
		return 0;
	luid->LowPart = SE_SHUTDOWN_PRIVILEGE;
	luid->HighPart = 0;
	return 1;
}

int AdjustTokenPrivileges(int token, int disable_all, TOKEN_PRIVILEGES *state, int length, int previous, int returned)
{
	if (!is_handle(token, TOKEN))
		return 0;
	if (disable_all)
		shutdown_enabled = 0;
	else if (state->PrivilegeCount > 0 && state->Luid.LowPart == SE_SHUTDOWN_PRIVILEGE && state->Luid.HighPart == 0)
		shutdown_enabled = (state->Attributes & SE_PRIVILEGE_ENABLED) != 0;
	return 1;
}

int ExitWindowsEx(int flags, int reason)
{
	if (!shutdown_enabled)
		return 0;
	fprintf(stderr, "ExitWindowsEx: flags 0x%x, reason 0x%x\n", flags, reason);
	return 1;
}

/* the theme is read at each call from THEME_FILE, THEME_COLOR and THEME_SIZE */
int IsAppThemed(void)
{
	const char *file = getenv("THEME_FILE");
	return file && *file;
}

/* copies value into a UTF-16 buffer of max chars, ended by a 0 */
static void to_utf16(const char *value, uint16_t *buffer, int max)
{
	if (!buffer || max <= 0)
		return;
	char *in = (char *)(value ? value : "");
	size_t in_left = strlen(in), out_left = (max - 1) * 2;
	char *out = (char *)buffer;
	iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
	iconv(cd, &in, &in_left, &out, &out_left);
	iconv_close(cd);
	*(uint16_t *)out = 0;
}

int GetCurrentThemeName(uint16_t *file, int file_max, uint16_t *color, int color_max, uint16_t *size, int size_max)
{
	if (!IsAppThemed())
		return (int)0x80004005; /* E_FAIL */
	to_utf16(getenv("THEME_FILE"), file, file_max);
	to_utf16(getenv("THEME_COLOR"), color, color_max);
	to_utf16(getenv("THEME_SIZE"), size, size_max);
	return 0;
}
