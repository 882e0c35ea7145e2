/* Stand-in for the Windows API calls of fwupgrdtool (user32, kernel32, advapi32), which are
   not on this machine. Mono loads it through the dllmap of App.config. The system menu is kept
   here as a list of items per window; GetSystemDirectory gives $SystemRoot/system32; the
   process already has its terminal, so AllocConsole and FreeConsole have nothing to do; the
   token calls grant SeShutdownPrivilege, the one privilege that the program asks for. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define SC_CLOSE 0xF060
#define MAXITEMS 16
#define ERROR_NOT_ALL_ASSIGNED 1300
#define SE_SHUTDOWN_LUID 19

struct menu { void *wnd; int count; unsigned id[MAXITEMS], flags[MAXITEMS]; };
static struct menu menus[16];

void *GetSystemMenu(void *wnd, int revert)
{
	int i;
	for (i = 0; i < 16 && menus[i].wnd && menus[i].wnd != wnd; i++)
		;
	if (i == 16)
		return NULL;
	if (!menus[i].wnd || revert) {
		menus[i].wnd = wnd;
		menus[i].count = 1;
		menus[i].id[0] = SC_CLOSE;
		menus[i].flags[0] = 0;
	}
	return revert ? NULL : &menus[i];
}

int AppendMenu(struct menu *m, unsigned flags, unsigned id, const char *name)
{
	if (!m || m->count == MAXITEMS)
		return 0;
	m->id[m->count] = id;
	m->flags[m->count++] = flags;
	return 1;
}

/* Returns the item's previous state, -1 when the menu has no such item. */
int EnableMenuItem(struct menu *m, unsigned id, unsigned enable)
{
	int i, old;
	for (i = 0; m && i < m->count; i++)
		if (m->id[i] == id) {
			old = m->flags[i] & 3;
			m->flags[i] = (m->flags[i] & ~3u) | (enable & 3);
			return old;
		}
	return -1;
}

int GetSystemDirectory(char *buf, int size)
{
	const char *root = getenv("SystemRoot");
	int n = snprintf(buf, size, "%s/system32", root ? root : "/");
	return n < size ? n : n + 1;
}

int AllocConsole(void) { return 1; }
int FreeConsole(void) { return 1; }
int CloseHandle(void *h) { return h != NULL; }

int LookupPrivilegeValue(const char *sys, const char *name, int32_t luid[2])
{
	if (!name || strcmp(name, "SeShutdownPrivilege"))
		return 0;
	luid[0] = SE_SHUTDOWN_LUID;
	luid[1] = 0;
	return 1;
}

int OpenProcessToken(void *process, int access, void **token)
{
	static int self;
	*token = &self;
	return 1;
}

/* state: PrivilegeCount, then LUID low, LUID high and attributes for each privilege. */
int AdjustTokenPrivileges(void *token, int disableAll, const int32_t *state, int len, void *prev, int *retLen)
{
	int i;
	if (!token)
		return 0;
	errno = 0;
	for (i = 0; i < state[0]; i++)
		if (state[1 + 3 * i] != SE_SHUTDOWN_LUID || state[2 + 3 * i] != 0)
			errno = ERROR_NOT_ALL_ASSIGNED;
	return 1;
}
