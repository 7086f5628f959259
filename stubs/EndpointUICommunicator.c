/*
 * Stand-in for the agent's native notification consumer, EndpointUICommunicator.dll (Mono finds
 * this library as libEndpointUICommunicator.so beside GalneTia.exe).
 *
 * It relays the agent's notifications from the named pipe that GALNETIA_AGENT_PIPE gives (made if
 * missing), one line each: "title<TAB>text<TAB>type". Each line calls the registered notification
 * callback once; a malformed line is logged and skipped.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef void (*LogCallback)(const char *msg);
typedef void (*NotificationCallback)(const char *title, const char *text, int notificationType);

typedef struct {
    int pipe_fd, stop_fds[2], started;
    pthread_t thread;
    LogCallback log;
    NotificationCallback notify;
} Consumer;

static void logf_(Consumer *c, const char *format, const char *arg)
{
    char msg[512];
    snprintf(msg, sizeof msg, format, arg);
    if (c->log)
        c->log(msg);
}

static void relay_line(Consumer *c, char *line)
{
    char *title = line, *text = strchr(line, '\t'), *type = text ? strchr(text + 1, '\t') : NULL, *end;
    long value = 0;
    if (type) {
        *text++ = '\0';
        *type++ = '\0';
        value = strtol(type, &end, 10);
    }
    if (!type || end == type || *end != '\0') {
        logf_(c, "Malformed notification skipped: %s", line);
        return;
    }
    if (c->notify)
        c->notify(title, text, (int)value);
}

static void drop_long_line(Consumer *c, char *line)
{
    logf_(c, "Notification line too long, %s", "dropped");
}

/* A thread that has called into Mono stays attached: a collection interrupts its poll, and Mono's
 * shutdown waits on it. So the reading thread makes each call on a short-lived thread of its own. */
typedef struct { void (*call)(Consumer *, char *); Consumer *c; char *line; } Call;

static void *run_call(void *arg)
{
    Call *call = arg;
    call->call(call->c, call->line);
    return NULL;
}

static void call_apart(void (*call)(Consumer *, char *), Consumer *c, char *line)
{
    Call args = { call, c, line };
    pthread_t thread;
    if (pthread_create(&thread, NULL, run_call, &args) == 0)
        pthread_join(thread, NULL);
}

static void *consume(void *arg)
{
    Consumer *c = arg;
    char buffer[8192];
    size_t used = 0;
    struct pollfd fds[2] = { { c->pipe_fd, POLLIN, 0 }, { c->stop_fds[0], POLLIN, 0 } };
    while (poll(fds, 2, -1) >= 0 && !(fds[1].revents & POLLIN)) {
        ssize_t n = read(c->pipe_fd, buffer + used, sizeof buffer - 1 - used);
        if (n <= 0)
            continue;
        used += n;
        buffer[used] = '\0';
        char *line = buffer, *newline;
        while ((newline = strchr(line, '\n'))) {
            *newline = '\0';
            if (newline > line && newline[-1] == '\r')
                newline[-1] = '\0';
            call_apart(relay_line, c, line);
            line = newline + 1;
        }
        used -= line - buffer;
        if (used == sizeof buffer - 1) {
            call_apart(drop_long_line, c, buffer);
            used = 0;
        }
        memmove(buffer, line, used);
    }
    return NULL;
}

void *CreateNotificationConsumer(LogCallback log)
{
    Consumer *c = calloc(1, sizeof *c);
    const char *path = getenv("GALNETIA_AGENT_PIPE");
    c->log = log;
    if (!path) {
        logf_(c, "%s is not set", "GALNETIA_AGENT_PIPE");
    } else if (mkfifo(path, 0600) != 0 && errno != EEXIST) {
        logf_(c, "Cannot make the agent's pipe %s", path);
    } else if ((c->pipe_fd = open(path, O_RDWR | O_NONBLOCK)) < 0) {
        logf_(c, "Cannot open the agent's pipe %s", path);
    } else if (pipe(c->stop_fds) != 0) {
        close(c->pipe_fd);
    } else {
        logf_(c, "Notification consumer reads %s", path);
        return c;
    }
    free(c);
    return NULL;
}

void RegisterNotificationCallback(void *context, NotificationCallback callback)
{
    ((Consumer *)context)->notify = callback;
}

void StartNotificationConsumer(void *context)
{
    Consumer *c = context;
    c->started = pthread_create(&c->thread, NULL, consume, c) == 0;
}

void ReleaseNotificationConsumer(void *context)
{
    Consumer *c = context;
    if (c->started) {
        if (write(c->stop_fds[1], "x", 1) != 1)
            logf_(c, "Cannot stop the %s", "notification consumer");
        pthread_join(c->thread, NULL);
    }
    close(c->pipe_fd);
    close(c->stop_fds[0]);
    close(c->stop_fds[1]);
    free(c);
}
