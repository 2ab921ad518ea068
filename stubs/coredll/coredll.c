/*
 * Stand-in for the device's system library, coredll, which is not here: only the eight calls
 * that LockForm makes. Events are in-process objects. The device's power manager is replaced by
 * a named pipe, $TMPDIR/<queue name> (else /tmp): each line written to it, two numbers
 * "MESSAGE FLAGS", is one power broadcast.
 * Built with gcc into libcoredll.so beside Lock.exe, where Mono's DllImport finds it.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED -1
#define EVENT_SET 3
#define MAX_HANDLES 64

enum kind { FREE, EVENT, QUEUE };

/* Entries are never freed, only marked FREE; a handle is an id that is never given twice, so a
 * handle closed twice cannot close a newer object. */
static struct object {
	long id;
	enum kind kind;
	int manual_reset, signaled;          /* event */
	int fd, notify;                      /* queue: the pipe, the broadcast types asked for */
	char line[256];                      /* queue: bytes read but not yet taken */
	size_t used;
} objects[MAX_HANDLES];
static long last_id;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

static void *new_handle(enum kind kind)
{
	for (int i = 0; i < MAX_HANDLES; i++)
		if (objects[i].kind == FREE) {
			memset(&objects[i], 0, sizeof objects[i]);
			objects[i].kind = kind;
			objects[i].id = ++last_id;
			return (void *) objects[i].id;
		}
	return NULL;
}

/* kind FREE matches any open object. */
static struct object *get(void *h, enum kind kind)
{
	for (int i = 0; i < MAX_HANDLES; i++)
		if (objects[i].kind != FREE && objects[i].id == (long) h && (kind == FREE || objects[i].kind == kind))
			return &objects[i];
	return NULL;
}

static long now_ms(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec * 1000L + t.tv_nsec / 1000000;
}

void *CreateEvent(int reserved, int manual_reset, int initial_state, const char *name)
{
	pthread_mutex_lock(&lock);
	void *h = new_handle(EVENT);
	if (h) {
		get(h, EVENT)->manual_reset = manual_reset;
		get(h, EVENT)->signaled = initial_state;
	}
	pthread_mutex_unlock(&lock);
	return h;
}

int EventModify(void *h, int func)
{
	pthread_mutex_lock(&lock);
	struct object *e = get(h, EVENT);
	if (e)
		e->signaled = (func == EVENT_SET);
	pthread_cond_broadcast(&changed);
	pthread_mutex_unlock(&lock);
	return e != NULL;
}

void *CreateMsgQueue(const char *name, void *options)
{
	const char *dir = getenv("TMPDIR");
	char path[512];
	snprintf(path, sizeof path, "%s/%s", dir && *dir ? dir : "/tmp", name);
	if (mkfifo(path, 0666) != 0 && errno != EEXIST)
		return NULL;
	/* Opened for writing too, so the pipe never reads as closed while no writer is there. */
	int fd = open(path, O_RDWR | O_NONBLOCK);
	if (fd < 0)
		return NULL;
	pthread_mutex_lock(&lock);
	void *h = new_handle(QUEUE);
	if (h)
		get(h, QUEUE)->fd = fd;
	else
		close(fd);
	pthread_mutex_unlock(&lock);
	return h;
}

void *RequestPowerNotifications(void *queue, int flags)
{
	pthread_mutex_lock(&lock);
	struct object *q = get(queue, QUEUE);
	if (q)
		q->notify = flags;
	pthread_mutex_unlock(&lock);
	return q ? queue : NULL;
}

/* The notification handle is the queue's own: stopping asks it for no broadcast types. */
int StopPowerNotifications(void *h)
{
	return RequestPowerNotifications(h, 0) != NULL;
}

/* Takes the first line, which ends at end, out of the queue. Locked. */
static void drop_line(struct object *q, char *end)
{
	q->used -= end + 1 - q->line;
	memmove(q->line, end + 1, q->used);
}

/* Drops the broadcasts not asked for; true when a broadcast that was asked for is waiting. Locked. */
static int queue_ready(struct object *q)
{
	char *end;
	while ((end = memchr(q->line, '\n', q->used)) != NULL) {
		if (strtol(q->line, NULL, 0) & q->notify)
			return 1;
		drop_line(q, end);
	}
	return 0;
}

static int wait_queue(void *h, int ms)
{
	long deadline = now_ms() + ms;
	for (;;) {
		pthread_mutex_lock(&lock);
		struct object *q = get(h, QUEUE);
		int fd = q ? q->fd : -1;
		if (q && !queue_ready(q) && q->used < sizeof q->line) {
			ssize_t n = read(fd, q->line + q->used, sizeof q->line - q->used);
			if (n > 0)
				q->used += n;
		}
		int ready = q && queue_ready(q);
		pthread_mutex_unlock(&lock);
		if (!q)
			return WAIT_FAILED;
		if (ready)
			return WAIT_OBJECT_0;
		long left = deadline - now_ms();
		if (left <= 0)
			return WAIT_TIMEOUT;
		struct pollfd p = { fd, POLLIN, 0 };
		poll(&p, 1, left);
	}
}

static int wait_event(void *h, int ms)
{
	struct timespec until;
	clock_gettime(CLOCK_REALTIME, &until);
	until.tv_sec += ms / 1000;
	until.tv_nsec += (ms % 1000) * 1000000L;
	if (until.tv_nsec >= 1000000000L) {
		until.tv_sec++;
		until.tv_nsec -= 1000000000L;
	}
	pthread_mutex_lock(&lock);
	struct object *e;
	int rc = 0;
	while ((e = get(h, EVENT)) != NULL && !e->signaled && rc == 0)
		rc = pthread_cond_timedwait(&changed, &lock, &until);
	int result = !e ? WAIT_FAILED : e->signaled ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
	if (e && e->signaled && !e->manual_reset)
		e->signaled = 0;
	pthread_mutex_unlock(&lock);
	return result;
}

int WaitForSingleObject(void *h, int ms)
{
	pthread_mutex_lock(&lock);
	int queue = get(h, QUEUE) != NULL;
	pthread_mutex_unlock(&lock);
	return queue ? wait_queue(h, ms) : wait_event(h, ms);
}

int ReadMsgQueue(void *h, unsigned char *buffer, int size, int *read, int timeout, int *flags)
{
	if (size < 12 || wait_queue(h, timeout) != WAIT_OBJECT_0)
		return 0;
	pthread_mutex_lock(&lock);
	struct object *q = get(h, QUEUE);
	int ok = q && queue_ready(q);
	if (ok) {
		/* The layout that POWER_BROADCAST reads: message, flags, payload length (none). */
		char *end = memchr(q->line, '\n', q->used), *rest;
		int values[3] = { (int) strtol(q->line, &rest, 0), (int) strtol(rest, NULL, 0), 0 };
		memcpy(buffer, values, sizeof values);
		*read = sizeof values;
		*flags = 0;
		drop_line(q, end);
	}
	pthread_mutex_unlock(&lock);
	return ok;
}

int CloseHandle(void *h)
{
	pthread_mutex_lock(&lock);
	struct object *o = get(h, FREE);
	if (o) {
		if (o->kind == QUEUE)
			close(o->fd);
		o->kind = FREE;
		pthread_cond_broadcast(&changed);
	}
	pthread_mutex_unlock(&lock);
	return o != NULL;
}
