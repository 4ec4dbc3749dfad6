/*
 * Stand-in for the native audio manager library raatmanager, with only the functions that
 * RAATServerApp calls. This machine has no audio devices: the manager opens a TCP listening
 * socket on a free port, reports it as discovery data and logs what it is asked to do.
 */
#include <netinet/in.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

typedef enum {
    RC__STATUS_SUCCESS,
    RC__STATUS_UNEXPECTED_ERROR,
    RC__STATUS_OUT_OF_MEMORY,
    RC__STATUS_NOT_IMPLEMENTED,
    RC__STATUS_NOT_SUPPORTED,
    RC__STATUS_INVALID_ARGUMENT,
    RC__STATUS_CANCELED,
} RC__Status;

enum { RC__LOG_LEVEL_CRITICAL, RC__LOG_LEVEL_ERROR, RC__LOG_LEVEL_WARNING, RC__LOG_LEVEL_INFO, RC__LOG_LEVEL_TRACE, RC__LOG_LEVEL_DEBUG };

typedef struct {
    int seq;
    int level;
    int64_t time;
    const char *message;
} RC__LogEntry;

typedef void (*RC__LogEntryCallback)(RC__LogEntry *entry, void *userdata);
typedef void (*RAAT__DiscoveryDataCallback)(const char *key, const char *value);

typedef struct {
    RC__LogEntryCallback cb_log;
    void *cb_log_userdata;
    int seq;
    int listen_fd;
    int tcp_port;
} RAAT__Manager;

static void manager_log(RAAT__Manager *self, int level, const char *fmt, ...) {
    char message[1024];
    va_list ap;
    struct timeval tv;
    RC__LogEntry entry;

    va_start(ap, fmt);
    vsnprintf(message, sizeof(message), fmt, ap);
    va_end(ap);
    gettimeofday(&tv, NULL);

    entry.seq = ++self->seq;
    entry.level = level;
    entry.time = (int64_t)tv.tv_sec * 1000 + tv.tv_usec / 1000;
    entry.message = message;
    if (self->cb_log) self->cb_log(&entry, self->cb_log_userdata);
}

const char *RC__status_to_string(RC__Status status) {
    switch (status) {
    case RC__STATUS_SUCCESS:          return "success";
    case RC__STATUS_UNEXPECTED_ERROR: return "unexpected error";
    case RC__STATUS_OUT_OF_MEMORY:    return "out of memory";
    case RC__STATUS_NOT_IMPLEMENTED:  return "not implemented";
    case RC__STATUS_NOT_SUPPORTED:    return "not supported";
    case RC__STATUS_INVALID_ARGUMENT: return "invalid argument";
    case RC__STATUS_CANCELED:         return "canceled";
    }
    return "unknown status";
}

/* Neither has anything to do on this machine. */
void RC__suppress_crash_dialogs(void) {}
void RAAT__coreaudio_nadac_restore(void) {}

RC__Status RAAT__manager_new(void *alloc, const char *appdata_dir, const char *unique_id, const char *machine_id,
                             const char *machine_name, const char *os_version, const char *vendor, const char *model,
                             const char *service_id, bool is_dev, RC__LogEntryCallback cb_log, void *cb_log_userdata,
                             RAAT__Manager **out) {
    struct sockaddr_in addr;
    socklen_t len = sizeof(addr);
    RAAT__Manager *self;

    if (!out || !service_id || !machine_name) return RC__STATUS_INVALID_ARGUMENT;
    self = calloc(1, sizeof(*self));
    if (!self) return RC__STATUS_OUT_OF_MEMORY;
    self->cb_log = cb_log;
    self->cb_log_userdata = cb_log_userdata;

    memset(&addr, 0, sizeof(addr));
    addr.sin_family = AF_INET;
    addr.sin_addr.s_addr = htonl(INADDR_ANY);
    self->listen_fd = socket(AF_INET, SOCK_STREAM, 0);
    if (self->listen_fd < 0 || bind(self->listen_fd, (struct sockaddr *)&addr, sizeof(addr)) != 0 ||
        listen(self->listen_fd, 16) != 0 || getsockname(self->listen_fd, (struct sockaddr *)&addr, &len) != 0) {
        manager_log(self, RC__LOG_LEVEL_ERROR, "[raatmanager] could not open a listening socket");
        if (self->listen_fd >= 0) close(self->listen_fd);
        free(self);
        return RC__STATUS_UNEXPECTED_ERROR;
    }
    self->tcp_port = ntohs(addr.sin_port);

    manager_log(self, RC__LOG_LEVEL_INFO, "[raatmanager] created for machine_name=%s service_id=%s", machine_name, service_id);
    manager_log(self, RC__LOG_LEVEL_DEBUG, "[raatmanager] listening on tcp port %d", self->tcp_port);
    *out = self;
    return RC__STATUS_SUCCESS;
}

RC__Status RAAT__manager_run(RAAT__Manager *self) {
    manager_log(self, RC__LOG_LEVEL_DEBUG, "[raatmanager] running");
    for (;;) pause();
    return RC__STATUS_SUCCESS;
}

void RAAT__manager_refresh_discovery(RAAT__Manager *self, bool network_change) {
    manager_log(self, RC__LOG_LEVEL_TRACE, "[raatmanager] refreshing discovery (network_change=%s)", network_change ? "true" : "false");
}

void RAAT__manager_refresh_devices(RAAT__Manager *self) {
    manager_log(self, RC__LOG_LEVEL_TRACE, "[raatmanager] refreshing devices");
}

void RAAT__manager_get_discovery_data(RAAT__Manager *self, RAAT__DiscoveryDataCallback cb) {
    char port[16];

    snprintf(port, sizeof(port), "%d", self->tcp_port);
    cb("raat_version", "1.1.39");
    cb("protocol_version", "5");
    cb("config_version", "3");
    cb("tcp_port", port);
}
