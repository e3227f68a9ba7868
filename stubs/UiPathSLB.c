/*
 * Stand-in for UiPath's native library UiPathSLB (libUiPathSLB.so).
 * The pipe to UiPath is the Unix socket $TMPDIR/UiPathSLB-<scheme>, one UTF-8 JSON message a line
 * each way; the additional window is a message queue handed to its callback on a thread of its own;
 * the trace is one line a call on stderr.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

#define SL_SUCCESS 0
#define SL_SUCCESS_MESSAGE_BUFFEROVERFLOW -2
#define ERR_GENERIC -3
#define ERR_COMM_ERROR -8
#define ERR_COMM_TIMEOUT -15

typedef int (*CLR_PROC)(void *hwnd, unsigned int wndmsg, intptr_t wparam, intptr_t lparam);

/* the pipe: the listening socket, UiPath's connection, what was read of it and the message announced */
static int listener = -1;
static int connection = -1;
static int timeout_ms;
static struct sockaddr_un address = { .sun_family = AF_UNIX };
static char *input;
static size_t input_length, input_capacity;
static char *message;
static size_t message_length;
static pthread_mutex_t connection_lock = PTHREAD_MUTEX_INITIALIZER;

/* the additional window: its queue of posted messages and its callback */
struct posted_message
{
    unsigned int wndmsg;
    intptr_t wparam, lparam;
    struct posted_message *next;
};

static struct
{
    int alive;
    CLR_PROC proc;
    struct posted_message *first, *last;
    pthread_mutex_t lock;
    pthread_cond_t posted;
} window = { 0, NULL, NULL, NULL, PTHREAD_MUTEX_INITIALIZER, PTHREAD_COND_INITIALIZER };

void Init(void)
{
    /* one write a trace line, whichever thread traces */
    setvbuf(stderr, NULL, _IOLBF, 0);
}

void DTrace(int level, const char *text)
{
    static const char *levels[] = { "VERBOSE", "INFO", "WARNING", "ERROR", "FATAL" };
    fprintf(stderr, "UiPathSLB %s: %s\n", (level >= -1 && level <= 3) ? levels[level + 1] : "?", text);
}

int InitComm(int scheme, int timeoutMs, const char *brokerUri)
{
    const char *tmp = getenv("TMPDIR");
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);

    if (fd < 0)
        return ERR_COMM_ERROR;
    snprintf(address.sun_path, sizeof address.sun_path, "%s/UiPathSLB-%d", (tmp && *tmp) ? tmp : "/tmp", scheme);
    if (bind(fd, (struct sockaddr *)&address, sizeof address) < 0)
    {
        int in_use = errno == EADDRINUSE;
        int probe = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
        int live = in_use && connect(probe, (struct sockaddr *)&address, sizeof address) == 0;
        int stale = in_use && !live && errno == ECONNREFUSED;

        close(probe);
        /* a live broker already serves this scheme; a stale file is replaced */
        if (!stale || unlink(address.sun_path) < 0 || bind(fd, (struct sockaddr *)&address, sizeof address) < 0)
        {
            close(fd);
            return live ? ERR_GENERIC : ERR_COMM_ERROR;
        }
    }
    if (listen(fd, 8) < 0)
    {
        close(fd);
        return ERR_COMM_ERROR;
    }
    listener = fd;
    timeout_ms = timeoutMs;
    return SL_SUCCESS;
}

int UninitComm(int scheme)
{
    pthread_mutex_lock(&connection_lock);
    if (connection >= 0)
        close(connection);
    connection = -1;
    pthread_mutex_unlock(&connection_lock);
    if (listener >= 0)
    {
        close(listener);
        unlink(address.sun_path);
    }
    listener = -1;
    input_length = 0;
    return SL_SUCCESS;
}

static long long now_ms(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec * 1000LL + now.tv_nsec / 1000000;
}

int ReadMessage(char *buffer, int *size)
{
    long long deadline;

    if (buffer)
    {
        /* copy the message that the call before announced */
        size_t length = message_length < (size_t)*size ? message_length : (size_t)*size;
        memcpy(buffer, message, length);
        buffer[length] = 0;
        *size = (int)length;
        return SL_SUCCESS;
    }

    deadline = now_ms() + timeout_ms;
    for (;;)
    {
        char *end = input_length ? memchr(input, '\n', input_length) : NULL;
        struct pollfd ready;
        int left, n;

        if (end)
        {
            message_length = end - input;
            message = realloc(message, message_length + 1);
            memcpy(message, input, message_length);
            input_length -= message_length + 1;
            memmove(input, end + 1, input_length);
            *size = (int)message_length;
            return SL_SUCCESS_MESSAGE_BUFFEROVERFLOW;
        }

        left = (int)(deadline - now_ms());
        if (left <= 0)
            return ERR_COMM_TIMEOUT;

        /* wait for UiPath to connect when no connection is open, else for its bytes */
        ready.fd = connection >= 0 ? connection : listener;
        ready.events = POLLIN;
        n = poll(&ready, 1, left);
        if (n < 0 && errno != EINTR)
            return ERR_COMM_ERROR;
        if (n <= 0)
            continue;

        if (connection < 0)
        {
            int fd = accept4(listener, NULL, NULL, SOCK_CLOEXEC);
            if (fd < 0)
                return ERR_COMM_ERROR;
            pthread_mutex_lock(&connection_lock);
            connection = fd;
            pthread_mutex_unlock(&connection_lock);
            continue;
        }

        if (input_length == input_capacity)
        {
            input_capacity = input_capacity ? 2 * input_capacity : 4096;
            input = realloc(input, input_capacity);
        }
        n = read(connection, input + input_length, input_capacity - input_length);
        if (n > 0)
        {
            input_length += n;
            continue;
        }
        if (n < 0 && errno == EINTR)
            continue;

        /* UiPath closed its connection: wait for the next one */
        pthread_mutex_lock(&connection_lock);
        close(connection);
        connection = -1;
        pthread_mutex_unlock(&connection_lock);
        input_length = 0;
    }
}

int WriteMessage(const char *json)
{
    size_t length = strlen(json), sent = 0;
    char *line = malloc(length + 1);
    int result = SL_SUCCESS;

    memcpy(line, json, length);
    line[length] = '\n';
    pthread_mutex_lock(&connection_lock);
    if (connection < 0)
        result = ERR_COMM_ERROR;
    while (result == SL_SUCCESS && sent < length + 1)
    {
        ssize_t n = send(connection, line + sent, length + 1 - sent, MSG_NOSIGNAL);
        if (n > 0)
            sent += n;
        else if (n < 0 && errno != EINTR)
            result = ERR_COMM_ERROR;
    }
    pthread_mutex_unlock(&connection_lock);
    free(line);
    return result;
}

/* the window's message loop: hands the posted messages to the callback, in order */
static void *window_thread(void *unused)
{
    pthread_mutex_lock(&window.lock);
    while (window.alive)
    {
        struct posted_message *posted = window.first;
        CLR_PROC proc = window.proc;

        if (!posted)
        {
            pthread_cond_wait(&window.posted, &window.lock);
            continue;
        }
        window.first = posted->next;
        if (!window.first)
            window.last = NULL;
        pthread_mutex_unlock(&window.lock);
        if (proc)
            proc(&window, posted->wndmsg, posted->wparam, posted->lparam);
        free(posted);
        pthread_mutex_lock(&window.lock);
    }
    while (window.first)
    {
        struct posted_message *posted = window.first;
        window.first = posted->next;
        free(posted);
    }
    window.last = NULL;
    pthread_mutex_unlock(&window.lock);
    return NULL;
}

/* one window: the broker's, id 0 */
void *AdditionalWindow_Create(int id)
{
    pthread_t thread;
    void *handle = &window;

    pthread_mutex_lock(&window.lock);
    if (!window.alive)
    {
        window.alive = 1;
        if (pthread_create(&thread, NULL, window_thread, NULL) == 0)
            pthread_detach(thread);
        else
            window.alive = 0, handle = NULL;
    }
    pthread_mutex_unlock(&window.lock);
    return handle;
}

int AdditionalWindow_RegisterCallback(int id, CLR_PROC proc)
{
    pthread_mutex_lock(&window.lock);
    window.proc = proc;
    pthread_mutex_unlock(&window.lock);
    return 1;
}

int AdditionalWindow_PostMessage(int id, unsigned int wndmsg, intptr_t wparam, intptr_t lparam)
{
    struct posted_message *posted = malloc(sizeof *posted);
    int alive;

    posted->wndmsg = wndmsg;
    posted->wparam = wparam;
    posted->lparam = lparam;
    posted->next = NULL;
    pthread_mutex_lock(&window.lock);
    alive = window.alive;
    if (alive)
    {
        if (window.last)
            window.last->next = posted;
        else
            window.first = posted;
        window.last = posted;
        pthread_cond_signal(&window.posted);
    }
    pthread_mutex_unlock(&window.lock);
    if (!alive)
        free(posted);
    return alive;
}

int AdditionalWindow_Destroy(int id)
{
    pthread_mutex_lock(&window.lock);
    window.alive = 0;
    window.proc = NULL;
    pthread_cond_signal(&window.posted);
    pthread_mutex_unlock(&window.lock);
    return 1;
}
