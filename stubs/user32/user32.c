/*
 * Stand-in for user32.dll (Windows) on Linux, for Mono: window message registration and posting.
 * RegisterWindowMessage and PostMessage are the calls pelvaLio.FeliCa makes; PeekMessage reads
 * back what was posted. No windows exist: a message is queued under the handle it was posted to.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define PM_REMOVE 1

typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; int32_t x, y; uint32_t lPrivate; } MSG;
typedef struct posted { MSG msg; struct posted *next; } posted;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char **names;
static unsigned count;
static posted *head, *tail;

/* The same name gives the same id, ids from 0xC000 up. */
unsigned int RegisterWindowMessage(const char *name)
{
	unsigned i;
	if (name == NULL || *name == '\0')
		return 0;
	pthread_mutex_lock(&lock);
	for (i = 0; i < count && strcmp(names[i], name) != 0; i++)
		;
	if (i == count && i < 0x4000) {
		char **grown = realloc(names, (count + 1) * sizeof *names);
		if (grown != NULL) {
			names = grown;
			names[count++] = strdup(name);
		}
	}
	pthread_mutex_unlock(&lock);
	return i < count ? 0xC000 + i : 0;
}

int PostMessage(void *hwnd, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
	posted *p = calloc(1, sizeof *p);
	if (p == NULL)
		return 0;
	p->msg.hwnd = hwnd;
	p->msg.message = message;
	p->msg.wParam = wParam;
	p->msg.lParam = lParam;
	pthread_mutex_lock(&lock);
	if (tail != NULL)
		tail->next = p;
	else
		head = p;
	tail = p;
	pthread_mutex_unlock(&lock);
	return 1;
}

/* The oldest message for hwnd (any window when NULL) within [min, max] (all when both are 0). */
int PeekMessage(MSG *msg, void *hwnd, uint32_t min, uint32_t max, uint32_t remove)
{
	posted *p, *prev = NULL;
	pthread_mutex_lock(&lock);
	for (p = head; p != NULL; prev = p, p = p->next)
		if ((hwnd == NULL || p->msg.hwnd == hwnd) && ((min == 0 && max == 0) || (p->msg.message >= min && p->msg.message <= max)))
			break;
	if (p != NULL) {
		*msg = p->msg;
		if (remove & PM_REMOVE) {
			if (prev != NULL)
				prev->next = p->next;
			else
				head = p->next;
			if (tail == p)
				tail = prev;
			free(p);
		}
	}
	pthread_mutex_unlock(&lock);
	return p != NULL;
}
