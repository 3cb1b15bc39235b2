/*
 * Stand-in for Windows CE: the coredll.dll, toolhelp.dll and kernel32.dll functions that
 * MelbeMex.Transport.CE.Core imports by P/Invoke. Mono maps those names to this library
 * (src/MelbeMex.Transport.CE.Core.dll.config); the library build compiles it with gcc.
 * It exports just those functions and does what Linux allows:
 *  - clock: the machine clock plus an offset kept in this process (Set*Time never sets the
 *    machine clock); local time uses Linux's zone until SetTimeZoneInformation, then the set
 *    zone with its daylight rules;
 *  - LocalAlloc/LocalFree: memory below 2 GB as on the 32-bit device, since the code turns
 *    pointers into Int32;
 *  - toolhelp snapshots of the processes in /proc; OpenProcess/TerminateProcess by pid;
 *  - named events as handles (WaitForSingleObject is the waiting side, e.g. a backlight driver);
 *  - power status from /sys/class/power_supply;
 *  - ActivateDevice/DeactivateDevice: the device's registry key is recorded as active; a key of
 *    the MelbeMex virtual COM port driver also makes its port COMn: of two joined ptys (below);
 *  - window calls on the X11 windows of $DISPLAY (Xvfb): a window is a top-level X window.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pty.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef uint16_t WCHAR;

typedef struct {
	int16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct {
	int32_t Bias;
	WCHAR StandardName[32];
	SYSTEMTIME StandardDate;
	int32_t StandardBias;
	WCHAR DaylightName[32];
	SYSTEMTIME DaylightDate;
	int32_t DaylightBias;
} TIME_ZONE_INFORMATION;
_Static_assert(sizeof(TIME_ZONE_INFORMATION) == 172, "TIME_ZONE_INFORMATION is 172 bytes");

typedef struct {
	uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, Reserved1;
	uint32_t BatteryLifeTime, BatteryFullLifeTime;
	uint8_t Reserved2, BackupBatteryFlag, BackupBatteryLifePercent, Reserved3;
	uint32_t BackupBatteryLifeTime, BackupBatteryFullLifeTime;
} SYSTEM_POWER_STATUS_EX;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* ---- handles: multiples of 4 as on Windows, so never 0 or -1 ---- */

enum kind { FREE, EVENT, PROCESS, SNAPSHOT, DEVICE, ANY };
static struct handle { enum kind kind; void *obj; pid_t pid; } handles[1024];
#define HANDLES (int)(sizeof handles / sizeof handles[0])

static intptr_t handle_new(enum kind kind, void *obj, pid_t pid)
{
	for (int i = 0; i < HANDLES; i++)
		if (handles[i].kind == FREE) {
			handles[i] = (struct handle){ kind, obj, pid };
			return (intptr_t)(i + 1) * 4;
		}
	return 0;
}

static struct handle *handle_get(intptr_t h, enum kind kind)
{
	if (h <= 0 || h % 4 || h / 4 > HANDLES || handles[h / 4 - 1].kind == FREE)
		return NULL;
	struct handle *hd = &handles[h / 4 - 1];
	return kind == ANY || hd->kind == kind ? hd : NULL;
}

/* ---- named events ---- */

struct event {
	char *name;
	int manual, signalled, refs, waiters;
	unsigned pulses;
	pthread_cond_t cond;
	struct event *next;
};
static struct event *events;

EXPORT intptr_t CreateEvent(const char *attributes, BOOL manualReset, BOOL initialState, const char *name)
{
	struct event *e = NULL;
	pthread_mutex_lock(&lock);
	for (struct event *p = events; name && p && !e; p = p->next)
		if (p->name && !strcmp(p->name, name))
			e = p;
	if (!e) {
		pthread_condattr_t attr;
		e = calloc(1, sizeof *e);
		e->name = name ? strdup(name) : NULL;
		e->manual = manualReset;
		e->signalled = initialState;
		pthread_condattr_init(&attr);
		pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
		pthread_cond_init(&e->cond, &attr);
		e->next = events;
		events = e;
	}
	intptr_t h = handle_new(EVENT, e, 0);
	if (h)
		e->refs++;
	pthread_mutex_unlock(&lock);
	return h;
}

static void event_release(struct event *e)
{
	if (--e->refs > 0)
		return;
	for (struct event **p = &events; *p; p = &(*p)->next)
		if (*p == e) {
			*p = e->next;
			break;
		}
	pthread_cond_destroy(&e->cond);
	free(e->name);
	free(e);
}

/* mod: 1 pulse, 2 reset, 3 set */
EXPORT BOOL EventModify(intptr_t h, uint32_t mod)
{
	pthread_mutex_lock(&lock);
	struct handle *hd = handle_get(h, EVENT);
	struct event *e = hd ? hd->obj : NULL;
	if (e && mod == 1 && e->waiters) {
		if (e->manual)
			e->pulses++;
		else
			e->signalled = 1;
	} else if (e && mod == 2)
		e->signalled = 0;
	else if (e && mod == 3)
		e->signalled = 1;
	if (e)
		pthread_cond_broadcast(&e->cond);
	pthread_mutex_unlock(&lock);
	return e && mod >= 1 && mod <= 3;
}

/* Returns 0 (WAIT_OBJECT_0), 0x102 (WAIT_TIMEOUT) or 0xFFFFFFFF (WAIT_FAILED). */
EXPORT uint32_t WaitForSingleObject(intptr_t h, uint32_t milliseconds)
{
	struct timespec until;
	int timedout = 0;
	clock_gettime(CLOCK_MONOTONIC, &until);
	until.tv_sec += milliseconds / 1000;
	until.tv_nsec += (long)(milliseconds % 1000) * 1000000;
	if (until.tv_nsec >= 1000000000) {
		until.tv_sec++;
		until.tv_nsec -= 1000000000;
	}
	pthread_mutex_lock(&lock);
	struct handle *hd = handle_get(h, EVENT);
	struct event *e = hd ? hd->obj : NULL;
	if (!e) {
		pthread_mutex_unlock(&lock);
		return 0xFFFFFFFF;
	}
	unsigned pulses = e->pulses;
	e->waiters++;
	while (!e->signalled && e->pulses == pulses && !timedout)
		if (milliseconds == 0xFFFFFFFF)
			pthread_cond_wait(&e->cond, &lock);
		else
			timedout = pthread_cond_timedwait(&e->cond, &lock, &until) == ETIMEDOUT;
	int released = e->signalled || e->pulses != pulses;
	if (e->signalled && !e->manual)
		e->signalled = 0;
	e->waiters--;
	pthread_mutex_unlock(&lock);
	return released ? 0 : 0x102;
}

/* ---- processes ---- */

#define PE_SIZE 0x234
#define PE_EXEFILE 0x24
#define MAX_PATH 260

struct proc { pid_t pid, ppid; int threads; char name[MAX_PATH]; };
struct snapshot { int count, next; struct proc *procs; };

static const char *base_name(const char *path)
{
	const char *s = strrchr(path, '/');
	return s ? s + 1 : path;
}

/* The executable's file name, as the device shows it; a Mono program by its .exe. */
static void proc_name(pid_t pid, const char *comm, char *name)
{
	char path[64], exe[MAX_PATH], args[4096];
	ssize_t n;
	snprintf(path, sizeof path, "/proc/%d/exe", pid);
	n = readlink(path, exe, sizeof exe - 1);
	exe[n > 0 ? n : 0] = 0;
	snprintf(name, MAX_PATH, "%s", n > 0 ? base_name(exe) : comm);
	if (strncmp(name, "mono", 4))
		return;
	snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
	FILE *f = fopen(path, "r");
	n = f ? (ssize_t)fread(args, 1, sizeof args - 1, f) : 0;
	if (f)
		fclose(f);
	args[n > 0 ? n : 0] = 0;
	for (char *a = args; a < args + n; a += strlen(a) + 1) {
		size_t len = strlen(a);
		if (len > 4 && !strcasecmp(a + len - 4, ".exe")) {
			snprintf(name, MAX_PATH, "%s", base_name(a));
			return;
		}
	}
}

static int proc_read(pid_t pid, struct proc *p)
{
	char path[64], stat[1024];
	snprintf(path, sizeof path, "/proc/%d/stat", pid);
	FILE *f = fopen(path, "r");
	size_t n = f ? fread(stat, 1, sizeof stat - 1, f) : 0;
	if (f)
		fclose(f);
	stat[n] = 0;
	char *open = strchr(stat, '('), *close = strrchr(stat, ')');
	if (!open || !close)
		return 0;
	*close = 0;
	p->pid = pid;
	if (sscanf(close + 2, "%*c %d %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %d",
		   &p->ppid, &p->threads) != 2)
		return 0;
	proc_name(pid, open + 1, p->name);
	return 1;
}

/* flags: TH32CS_SNAPPROCESS (2) lists the processes; the id is ignored. */
EXPORT intptr_t CreateToolhelp32Snapshot(uint32_t flags, uint32_t processId)
{
	struct snapshot *s = calloc(1, sizeof *s);
	DIR *d = opendir("/proc");
	struct dirent *de;
	int size = 0;
	while (d && (flags & 2) && (de = readdir(d))) {
		pid_t pid = atoi(de->d_name);
		if (pid <= 0)
			continue;
		if (s->count == size)
			s->procs = realloc(s->procs, (size = size * 2 + 64) * sizeof *s->procs);
		s->count += proc_read(pid, &s->procs[s->count]);
	}
	if (d)
		closedir(d);
	pthread_mutex_lock(&lock);
	intptr_t h = handle_new(SNAPSHOT, s, 0);
	pthread_mutex_unlock(&lock);
	if (!d || !h) {
		free(s->procs);
		free(s);
		return -1;
	}
	return h;
}

static void put32(uint8_t *pe, int offset, uint32_t value)
{
	memcpy(pe + offset, &value, 4);
}

/* Fills the PROCESSENTRY32 layout of CE: dwSize 0x234, szExeFile UTF-16 at 0x24. */
static BOOL process_entry(intptr_t h, uint8_t *pe, int first)
{
	uint32_t size;
	memcpy(&size, pe, 4);
	pthread_mutex_lock(&lock);
	struct handle *hd = handle_get(h, SNAPSHOT);
	struct snapshot *s = hd ? hd->obj : NULL;
	struct proc *p = NULL;
	if (s && size >= PE_SIZE) {
		if (first)
			s->next = 0;
		if (s->next < s->count)
			p = &s->procs[s->next++];
	}
	if (p) {
		memset(pe + 4, 0, PE_SIZE - 4);
		put32(pe, 0x04, 1);
		put32(pe, 0x08, p->pid);
		put32(pe, 0x14, p->threads);
		put32(pe, 0x18, p->ppid);
		/* UTF-8 to UTF-16, characters beyond the BMP become '?' */
		const unsigned char *c = (const unsigned char *)p->name;
		for (int i = 0; *c && i < MAX_PATH - 1; i++) {
			uint32_t ch = *c++;
			int more = ch >= 0xF0 ? 3 : ch >= 0xE0 ? 2 : ch >= 0xC0 ? 1 : 0;
			ch &= more ? 0x3F >> more : 0x7F;
			for (; more && (*c & 0xC0) == 0x80; more--)
				ch = ch << 6 | (*c++ & 0x3F);
			WCHAR w = ch > 0xFFFF || more ? '?' : ch;
			memcpy(pe + PE_EXEFILE + 2 * i, &w, 2);
		}
	}
	pthread_mutex_unlock(&lock);
	return p != NULL;
}

EXPORT BOOL Process32First(intptr_t h, uint8_t *pe)
{
	return process_entry(h, pe, 1);
}

EXPORT BOOL Process32Next(intptr_t h, uint8_t *pe)
{
	return process_entry(h, pe, 0);
}

EXPORT intptr_t OpenProcess(uint32_t access, BOOL inherit, uint32_t pid)
{
	if ((int)pid <= 0 || (kill(pid, 0) && errno != EPERM))
		return 0;
	pthread_mutex_lock(&lock);
	intptr_t h = handle_new(PROCESS, NULL, pid);
	pthread_mutex_unlock(&lock);
	return h;
}

EXPORT BOOL TerminateProcess(intptr_t h, uint32_t exitCode)
{
	pthread_mutex_lock(&lock);
	struct handle *hd = handle_get(h, PROCESS);
	pid_t pid = hd ? hd->pid : 0;
	pthread_mutex_unlock(&lock);
	return pid > 0 && !kill(pid, SIGKILL);
}

EXPORT BOOL CloseHandle(intptr_t h)
{
	pthread_mutex_lock(&lock);
	struct handle *hd = handle_get(h, ANY);
	if (hd && hd->kind == DEVICE)
		hd = NULL;
	if (hd && hd->kind == EVENT)
		event_release(hd->obj);
	if (hd && hd->kind == SNAPSHOT) {
		free(((struct snapshot *)hd->obj)->procs);
		free(hd->obj);
	}
	if (hd)
		hd->kind = FREE;
	pthread_mutex_unlock(&lock);
	return hd != NULL;
}

EXPORT BOOL CloseToolhelp32Snapshot(intptr_t h)
{
	return CloseHandle(h);
}

/* ---- memory below 2 GB ---- */

#define ARENA_SIZE (8u << 20)
#define LMEM_ZEROINIT 0x40
struct block { uint32_t size, used; uint64_t pad; };
static char *arena;
static size_t arena_top;

EXPORT void *LocalAlloc(uint32_t flags, uint32_t bytes)
{
	struct block *b = NULL;
	size_t need = ((size_t)bytes + 15) & ~(size_t)15;
	pthread_mutex_lock(&lock);
	for (uintptr_t at = 0x10000000; !arena && at < 0x80000000; at += 0x10000000) {
		void *p = mmap((void *)at, ARENA_SIZE, PROT_READ | PROT_WRITE,
			       MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
		if (p == (void *)at)
			arena = p;
		else if (p != MAP_FAILED)
			munmap(p, ARENA_SIZE);
	}
	for (size_t at = 0; arena && at < arena_top && !b; at += sizeof *b + ((struct block *)(arena + at))->size)
		if (!((struct block *)(arena + at))->used && ((struct block *)(arena + at))->size >= need)
			b = (struct block *)(arena + at);
	if (arena && !b && arena_top + sizeof *b + need <= ARENA_SIZE) {
		b = (struct block *)(arena + arena_top);
		b->size = need;
		arena_top += sizeof *b + need;
	}
	if (b)
		b->used = 1;
	pthread_mutex_unlock(&lock);
	if (b && (flags & LMEM_ZEROINIT))
		memset(b + 1, 0, b->size);
	return b ? b + 1 : NULL;
}

/* Returns NULL when freed, the pointer itself when it is not a LocalAlloc block. */
EXPORT void *LocalFree(void *mem)
{
	struct block *b = (struct block *)mem - 1;
	pthread_mutex_lock(&lock);
	int ours = arena && (char *)mem >= arena + sizeof *b && (char *)mem < arena + arena_top && b->used;
	if (ours)
		b->used = 0;
	pthread_mutex_unlock(&lock);
	return ours ? NULL : mem;
}

/* ---- clock and time zone ---- */

static int64_t clock_offset;	/* ms: set time minus machine time */
static int zone_set;
static TIME_ZONE_INFORMATION zone;

static int64_t machine_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_REALTIME, &ts);
	return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static void to_systemtime(int64_t ms, SYSTEMTIME *st)
{
	time_t s = (time_t)((ms - ((ms % 1000) + 1000) % 1000) / 1000);
	struct tm tm;
	gmtime_r(&s, &tm);
	*st = (SYSTEMTIME){ tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_wday, tm.tm_mday,
			    tm.tm_hour, tm.tm_min, tm.tm_sec, ((ms % 1000) + 1000) % 1000 };
}

static int from_systemtime(const SYSTEMTIME *st, int64_t *ms)
{
	struct tm tm = { .tm_year = st->wYear - 1900, .tm_mon = st->wMonth - 1, .tm_mday = st->wDay,
			 .tm_hour = st->wHour, .tm_min = st->wMinute, .tm_sec = st->wSecond };
	time_t s = timegm(&tm);
	if (st->wYear < 1601 || tm.tm_mon != st->wMonth - 1 || tm.tm_mday != st->wDay || tm.tm_hour != st->wHour
	    || tm.tm_min != st->wMinute || tm.tm_sec != st->wSecond || st->wMilliseconds < 0 || st->wMilliseconds > 999)
		return 0;
	*ms = (int64_t)s * 1000 + st->wMilliseconds;
	return 1;
}

/* A daylight rule: wYear 0 means the wDay-th (5 = last) wDayOfWeek of wMonth in year. */
static int64_t rule_ms(int year, const SYSTEMTIME *r)
{
	struct tm tm = { .tm_year = (r->wYear ? r->wYear : year) - 1900, .tm_mon = r->wMonth - 1,
			 .tm_mday = r->wYear ? r->wDay : 1, .tm_hour = r->wHour, .tm_min = r->wMinute,
			 .tm_sec = r->wSecond };
	if (!r->wYear) {
		struct tm last = { .tm_year = tm.tm_year, .tm_mon = tm.tm_mon + 1, .tm_mday = 0 };
		timegm(&tm);
		timegm(&last);
		tm.tm_mday = 1 + (r->wDayOfWeek - tm.tm_wday + 7) % 7 + (r->wDay - 1) * 7;
		while (tm.tm_mday > last.tm_mday)
			tm.tm_mday -= 7;
	}
	return (int64_t)timegm(&tm) * 1000 + r->wMilliseconds;
}

static int in_daylight(int64_t utc)
{
	if (!zone.StandardDate.wMonth || !zone.DaylightDate.wMonth)
		return 0;
	SYSTEMTIME local;
	to_systemtime(utc - (zone.Bias + zone.StandardBias) * 60000LL, &local);
	/* DaylightDate is given in standard time, StandardDate in daylight time */
	int64_t start = rule_ms(local.wYear, &zone.DaylightDate) + (zone.Bias + zone.StandardBias) * 60000LL;
	int64_t end = rule_ms(local.wYear, &zone.StandardDate) + (zone.Bias + zone.DaylightBias) * 60000LL;
	return start < end ? utc >= start && utc < end : utc >= start || utc < end;
}

/* Minutes to add to local time to give UTC at the instant utc. */
static int bias_at(int64_t utc)
{
	if (!zone_set) {
		time_t s = (time_t)(utc / 1000);
		struct tm tm;
		localtime_r(&s, &tm);
		return (int)(-tm.tm_gmtoff / 60);
	}
	return zone.Bias + (in_daylight(utc) ? zone.DaylightBias : zone.StandardBias);
}

EXPORT void GetSystemTime(SYSTEMTIME *st)
{
	to_systemtime(machine_ms() + clock_offset, st);
}

EXPORT void GetLocalTime(SYSTEMTIME *st)
{
	pthread_mutex_lock(&lock);
	int64_t utc = machine_ms() + clock_offset;
	to_systemtime(utc - bias_at(utc) * 60000LL, st);
	pthread_mutex_unlock(&lock);
}

EXPORT BOOL SetSystemTime(const SYSTEMTIME *st)
{
	int64_t utc;
	if (!from_systemtime(st, &utc))
		return 0;
	clock_offset = utc - machine_ms();
	return 1;
}

EXPORT BOOL SetLocalTime(const SYSTEMTIME *st)
{
	int64_t local, utc;
	if (!from_systemtime(st, &local))
		return 0;
	pthread_mutex_lock(&lock);
	utc = local + bias_at(local) * 60000LL;
	utc = local + bias_at(utc) * 60000LL;
	clock_offset = utc - machine_ms();
	pthread_mutex_unlock(&lock);
	return 1;
}

static void wide(WCHAR *to, const char *from)
{
	for (int i = 0; i < 32; i++)
		to[i] = i < 31 && from && from[i] ? (unsigned char)from[i] : 0;
}

/* Returns 0 (unknown: no daylight rules), 1 (standard time) or 2 (daylight time). */
EXPORT uint32_t GetTimeZoneInformation(TIME_ZONE_INFORMATION *tzi)
{
	pthread_mutex_lock(&lock);
	if (zone_set)
		*tzi = zone;
	else {
		tzset();
		memset(tzi, 0, sizeof *tzi);
		tzi->Bias = (int32_t)(timezone / 60);
		wide(tzi->StandardName, tzname[0]);
		wide(tzi->DaylightName, tzname[1]);
	}
	uint32_t id = !zone_set || !zone.StandardDate.wMonth ? 0 : in_daylight(machine_ms() + clock_offset) ? 2 : 1;
	pthread_mutex_unlock(&lock);
	return id;
}

EXPORT BOOL SetTimeZoneInformation(const TIME_ZONE_INFORMATION *tzi)
{
	pthread_mutex_lock(&lock);
	zone = *tzi;
	zone_set = 1;
	pthread_mutex_unlock(&lock);
	return 1;
}

/* ---- power ---- */

static int supply_read(const char *name, const char *file, char *buf, int size)
{
	char path[512];
	snprintf(path, sizeof path, "/sys/class/power_supply/%s/%s", name, file);
	FILE *f = fopen(path, "r");
	buf[0] = 0;
	if (f) {
		if (!fgets(buf, size, f))
			buf[0] = 0;
		fclose(f);
	}
	buf[strcspn(buf, "\n")] = 0;
	return buf[0] != 0;
}

/* A machine with neither mains nor battery supply listed counts as on AC power. */
EXPORT BOOL GetSystemPowerStatusEx(SYSTEM_POWER_STATUS_EX *ps, BOOL update)
{
	int mains = 0, online = 0, battery = -1, charging = 0, discharging = 0;
	char buf[64];
	DIR *d = opendir("/sys/class/power_supply");
	struct dirent *de;
	while (d && (de = readdir(d))) {
		if (!supply_read(de->d_name, "type", buf, sizeof buf))
			continue;
		if (!strcmp(buf, "Mains")) {
			mains = 1;
			online |= supply_read(de->d_name, "online", buf, sizeof buf) && atoi(buf) == 1;
		} else if (!strcmp(buf, "Battery") && supply_read(de->d_name, "capacity", buf, sizeof buf)) {
			battery = atoi(buf);
			supply_read(de->d_name, "status", buf, sizeof buf);
			charging = !strcmp(buf, "Charging");
			discharging = !strcmp(buf, "Discharging");
		}
	}
	if (d)
		closedir(d);
	memset(ps, 0, sizeof *ps);
	ps->ACLineStatus = mains ? online : !discharging;
	ps->BatteryFlag = battery < 0 ? 128 : (battery > 66 ? 1 : battery < 5 ? 4 : battery < 33 ? 2 : 0) | (charging ? 8 : 0);
	ps->BatteryLifePercent = battery < 0 ? 255 : battery;
	ps->BatteryLifeTime = ps->BatteryFullLifeTime = 0xFFFFFFFF;
	ps->BackupBatteryFlag = 128;
	ps->BackupBatteryLifePercent = 255;
	ps->BackupBatteryLifeTime = ps->BackupBatteryFullLifeTime = 0xFFFFFFFF;
	return 1;
}

/* ---- devices: a key can be active once at a time ---- */

/* A key of the MelbeMex virtual COM port driver, Drivers\MelbeMexVirtualCOMPorts\<n>, makes port
 * COMn: as that driver does: two raw pty pairs whose masters a thread joins, the app side linked at
 * /tmp/melbemex-ports/COMn (what other apps open as "COMn:"), the program side at
 * /tmp/melbemex-ports/VirtualCOMn (what the program's serial factory opens). This library holds
 * each slave open, so a side keeps working when its user closes it; what a side cannot take is
 * lost, as on a UART. Deactivation ends the thread, closes the ptys and removes the links. */
#define VPORT_KEY "Drivers\\MelbeMexVirtualCOMPorts\\"
#define VPORT_DIR "/tmp/melbemex-ports"

struct device { char *key; int master[2], slave[2], relaying; char link[2][64]; pthread_t relay; };

static void *device_relay(void *arg)
{
	struct device *d = arg;
	struct pollfd p[2] = { { d->master[0], POLLIN, 0 }, { d->master[1], POLLIN, 0 } };
	char buf[1024];
	while (poll(p, 2, -1) >= 0 || errno == EINTR)
		for (int i = 0; i < 2; i++) {
			ssize_t n = p[i].revents & POLLIN ? read(d->master[i], buf, sizeof buf) : 0;
			if (n > 0)
				n = write(d->master[!i], buf, n);
		}
	return NULL;
}

static void device_close(struct device *d)
{
	if (d->relaying) {
		pthread_cancel(d->relay);
		pthread_join(d->relay, NULL);
	}
	for (int i = 0; i < 2; i++)
		if (d->master[i] >= 0) {
			unlink(d->link[i]);
			close(d->master[i]);
			close(d->slave[i]);
		}
	free(d->key);
	free(d);
}

static struct device *device_open(const char *key)
{
	struct device *d = calloc(1, sizeof *d);
	struct termios raw;
	char pts[64];
	int ok = 1;
	d->key = strdup(key);
	d->master[0] = d->master[1] = -1;
	if (strncasecmp(key, VPORT_KEY, strlen(VPORT_KEY)))
		return d;
	mkdir(VPORT_DIR, 0777);
	for (int i = 0; i < 2 && ok && !openpty(&d->master[i], &d->slave[i], pts, NULL, NULL); i++) {
		snprintf(d->link[i], sizeof d->link[i], i ? VPORT_DIR "/VirtualCOM%d" : VPORT_DIR "/COM%d",
			 atoi(key + strlen(VPORT_KEY)));
		unlink(d->link[i]);
		tcgetattr(d->slave[i], &raw);
		cfmakeraw(&raw);
		ok = !tcsetattr(d->slave[i], TCSANOW, &raw) && fcntl(d->master[i], F_SETFL, O_NONBLOCK) != -1
		     && !symlink(pts, d->link[i]);
	}
	d->relaying = d->master[1] >= 0 && ok && !pthread_create(&d->relay, NULL, device_relay, d);
	if (!d->relaying) {
		device_close(d);
		return NULL;
	}
	return d;
}

EXPORT intptr_t ActivateDevice(const char *deviceKey, uint32_t clientInfo)
{
	intptr_t h = 0;
	int active = 0;
	struct device *d;
	pthread_mutex_lock(&lock);
	for (int i = 0; deviceKey && i < HANDLES; i++)
		active |= handles[i].kind == DEVICE && !strcasecmp(((struct device *)handles[i].obj)->key, deviceKey);
	if (deviceKey && *deviceKey && !active && (d = device_open(deviceKey)) && !(h = handle_new(DEVICE, d, 0)))
		device_close(d);
	pthread_mutex_unlock(&lock);
	return h;
}

EXPORT BOOL DeactivateDevice(intptr_t h)
{
	pthread_mutex_lock(&lock);
	struct handle *hd = handle_get(h, DEVICE);
	if (hd) {
		device_close(hd->obj);
		hd->kind = FREE;
	}
	pthread_mutex_unlock(&lock);
	return hd != NULL;
}

/* ---- windows: top-level X11 windows ---- */

static Display *dpy;
static int (*other_errors)(Display *, XErrorEvent *);

/* Errors on this library's own connection (e.g. a window that just closed) are ignored. */
static int on_error(Display *d, XErrorEvent *e)
{
	return d == dpy || !other_errors ? 0 : other_errors(d, e);
}

static Display *display(void)
{
	if (!dpy && (dpy = XOpenDisplay(NULL)))
		other_errors = XSetErrorHandler(on_error);
	return dpy;
}

static Window top_level(Window w)
{
	Window root, parent, *children;
	unsigned int n;
	while (XQueryTree(dpy, w, &root, &parent, &children, &n)) {
		if (children)
			XFree(children);
		if (!parent || parent == root)
			return w;
		w = parent;
	}
	return 0;
}

/* _NET_WM_NAME (UTF-8) or else WM_NAME; XFree it. */
static char *window_title(Window w)
{
	Atom type;
	int format;
	unsigned long count, after;
	unsigned char *data = NULL;
	char *name = NULL;
	if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False,
			       XInternAtom(dpy, "UTF8_STRING", False), &type, &format, &count, &after, &data) == Success
	    && data && format == 8)
		return (char *)data;
	if (data)
		XFree(data);
	return XFetchName(dpy, w, &name) ? name : NULL;
}

static int window_matches(Window w, const char *className, const char *title)
{
	char *name = title ? window_title(w) : NULL;
	XClassHint hint = { 0 };
	int match = !title || (name && !strcmp(name, title));
	if (match && className)
		match = XGetClassHint(dpy, w, &hint) && hint.res_class && !strcmp(hint.res_class, className);
	if (name)
		XFree(name);
	if (hint.res_name)
		XFree(hint.res_name);
	if (hint.res_class)
		XFree(hint.res_class);
	return match;
}

/* The topmost top-level window with that class and title; NULL matches any. */
EXPORT intptr_t FindWindow(const char *className, const char *windowName)
{
	Window root, parent, *children = NULL, found = 0;
	unsigned int n = 0;
	pthread_mutex_lock(&lock);
	if (display() && XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n))
		while (n-- > 0 && !found)
			if (window_matches(children[n], className, windowName))
				found = children[n];
	if (children)
		XFree(children);
	pthread_mutex_unlock(&lock);
	return (intptr_t)found;
}

EXPORT BOOL SetForegroundWindow(intptr_t hWnd)
{
	XWindowAttributes attributes;
	int done = 0;
	pthread_mutex_lock(&lock);
	if (hWnd && display() && XGetWindowAttributes(dpy, hWnd, &attributes) && attributes.map_state == IsViewable) {
		XRaiseWindow(dpy, top_level(hWnd));
		XSetInputFocus(dpy, hWnd, RevertToParent, CurrentTime);
		XSync(dpy, False);
		done = 1;
	}
	pthread_mutex_unlock(&lock);
	return done;
}

EXPORT intptr_t GetForegroundWindow(void)
{
	Window focus = 0;
	int revert;
	pthread_mutex_lock(&lock);
	if (display())
		XGetInputFocus(dpy, &focus, &revert);
	if (focus == PointerRoot)
		focus = 0;
	if (focus)
		focus = top_level(focus);
	pthread_mutex_unlock(&lock);
	return (intptr_t)focus;
}

/* The owner's pid by the X-Resource extension; its main thread's id is the pid too. */
EXPORT uint32_t GetWindowThreadProcessId(intptr_t hWnd, uint32_t *processId)
{
	XResClientIdSpec spec = { (XID)hWnd, XRES_CLIENT_ID_PID_MASK };
	XResClientIdValue *ids = NULL;
	long n = 0;
	pid_t pid = 0;
	pthread_mutex_lock(&lock);
	if (hWnd && display() && XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success) {
		for (long i = 0; i < n; i++)
			if (ids[i].spec.mask == XRES_CLIENT_ID_PID_MASK)
				pid = XResGetClientPid(&ids[i]);
		XResClientIdsDestroy(n, ids);
	}
	pthread_mutex_unlock(&lock);
	if (processId)
		*processId = pid > 0 ? pid : 0;
	return pid > 0 ? pid : 0;
}
