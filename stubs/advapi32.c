/*
 * Stand-in for the Windows service control manager (advapi32.dll), for machines without Windows.
 * It exports the functions that src/NativeMethods.cs declares; .NET loads it as libadvapi32.dll.so.
 * Each service is one file in STUB_FOLDER: its process id, whether a stop was sent, its configuration
 * and its command line, so that separate runs see the same services. StartService runs the command
 * line through /bin/sh. Errors are Win32 error codes in errno, which .NET's SetLastError reads.
 */
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define STUB_FOLDER "/tmp/advapi32-stub"
#define ERROR_INVALID_SERVICE_CONTROL 1052
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_CANNOT_ACCEPT_CTRL 1061
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_SERVICE_EXISTS 1073
#define ERROR_INSUFFICIENT_BUFFER 122
#define SERVICE_STOPPED 1
#define SERVICE_STOP_PENDING 3
#define SERVICE_RUNNING 4

typedef struct { unsigned type, state, accepted, exitCode, specificExitCode, checkPoint, waitHint, processId, flags; } SERVICE_STATUS_PROCESS;
typedef struct { unsigned type, start, errorControl; char *binaryPathName, *loadOrderGroup; unsigned tagId; char *dependencies, *startName, *displayName; } QUERY_SERVICE_CONFIG;
typedef struct { char path[512]; } handle; /* the service's file; empty for the manager */
typedef struct { int pid, stopSent; unsigned type, start, errorControl; char commandLine[4096]; } service;

static int load(handle *h, service *s)
{
    FILE *f = fopen(h->path, "r");
    if (!f) { errno = ERROR_SERVICE_DOES_NOT_EXIST; return 0; }
    int ok = fscanf(f, "%d %d %u %u %u ", &s->pid, &s->stopSent, &s->type, &s->start, &s->errorControl) == 5
        && fgets(s->commandLine, sizeof s->commandLine, f);
    fclose(f);
    if (!ok) errno = ERROR_SERVICE_DOES_NOT_EXIST;
    return ok;
}

static int save(handle *h, service *s)
{
    FILE *f = fopen(h->path, "w");
    if (!f) return 0;
    fprintf(f, "%d %d %u %u %u %s", s->pid, s->stopSent, s->type, s->start, s->errorControl, s->commandLine);
    return fclose(f) == 0;
}

/* A process lives while /proc shows it and it is no zombie; a finished child of ours is reaped first. */
static unsigned state(service *s)
{
    char path[64], text[512];
    if (s->pid <= 0) return SERVICE_STOPPED;
    waitpid(s->pid, NULL, WNOHANG);
    snprintf(path, sizeof path, "/proc/%d/stat", s->pid);
    FILE *f = fopen(path, "r");
    int alive = f && fgets(text, sizeof text, f) && strrchr(text, ')') && strrchr(text, ')')[2] != 'Z';
    if (f) fclose(f);
    return !alive ? SERVICE_STOPPED : s->stopSent ? SERVICE_STOP_PENDING : SERVICE_RUNNING;
}

static void status(service *s, SERVICE_STATUS_PROCESS *st)
{
    memset(st, 0, 7 * sizeof(unsigned));
    st->type = s->type;
    st->state = state(s);
    st->accepted = st->state == SERVICE_RUNNING; /* SERVICE_ACCEPT_STOP */
}

static handle *open_handle(const char *name)
{
    handle *h = calloc(1, sizeof *h);
    if (name) snprintf(h->path, sizeof h->path, "%s/%s", STUB_FOLDER, name);
    return h;
}

void *OpenSCManager(const char *machineName, const char *databaseName, int desiredAccess)
{
    mkdir(STUB_FOLDER, 0777);
    return open_handle(NULL);
}

void *OpenService(handle *manager, const char *name, int desiredAccess)
{
    handle *h = open_handle(name);
    if (access(h->path, F_OK) == 0) return h;
    free(h);
    errno = ERROR_SERVICE_DOES_NOT_EXIST;
    return NULL;
}

void *CreateService(handle *manager, const char *name, const char *displayName, int desiredAccess, unsigned type, unsigned start,
    unsigned errorControl, const char *commandLine, const char *loadOrderGroup, unsigned *tagId, const char *dependencies,
    const char *startName, const char *password)
{
    handle *h = open_handle(name);
    service s = { 0, 0, type, start, errorControl, "" };
    snprintf(s.commandLine, sizeof s.commandLine, "%s", commandLine);
    if (access(h->path, F_OK) == 0) errno = ERROR_SERVICE_EXISTS;
    else if (save(h, &s)) return h;
    free(h);
    return NULL;
}

int StartService(handle *h, int argc, const char **argv)
{
    service s;
    char command[sizeof s.commandLine + 8];
    if (!load(h, &s)) return 0;
    if (state(&s) != SERVICE_STOPPED) { errno = ERROR_SERVICE_ALREADY_RUNNING; return 0; }
    snprintf(command, sizeof command, "exec %s", s.commandLine);
    pid_t pid = fork();
    if (pid < 0) return 0;
    if (pid == 0)
    {
        /* Detached, with its standard streams on /dev/null, as a service has no console. */
        setsid();
        int null = open("/dev/null", O_RDWR);
        dup2(null, 0), dup2(null, 1), dup2(null, 2);
        execl("/bin/sh", "sh", "-c", command, (char *)NULL);
        _exit(127);
    }
    s.pid = pid;
    s.stopSent = 0;
    return save(h, &s);
}

int QueryServiceStatus(handle *h, SERVICE_STATUS_PROCESS *st)
{
    service s;
    if (!load(h, &s)) return 0;
    status(&s, st);
    return 1;
}

int QueryServiceStatusEx(handle *h, int infoLevel, SERVICE_STATUS_PROCESS *st, unsigned size, unsigned *needed)
{
    service s;
    *needed = sizeof *st;
    if (size < sizeof *st) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    if (!load(h, &s)) return 0;
    status(&s, st);
    st->processId = st->state == SERVICE_STOPPED ? 0 : s.pid;
    st->flags = 0;
    return 1;
}

int ControlService(handle *h, int control, SERVICE_STATUS_PROCESS *st)
{
    service s;
    if (!load(h, &s)) return 0;
    if (control != 1) { errno = ERROR_INVALID_SERVICE_CONTROL; return 0; } /* SERVICE_CONTROL_STOP */
    unsigned current = state(&s);
    if (current != SERVICE_RUNNING) { errno = current == SERVICE_STOPPED ? ERROR_SERVICE_NOT_ACTIVE : ERROR_SERVICE_CANNOT_ACCEPT_CTRL; return 0; }
    kill(s.pid, SIGTERM);
    s.stopSent = 1;
    if (!save(h, &s)) return 0;
    status(&s, st);
    st->state = SERVICE_STOP_PENDING;
    return 1;
}

int QueryServiceConfig(handle *h, QUERY_SERVICE_CONFIG *config, unsigned size, unsigned *needed)
{
    service s;
    if (!load(h, &s)) return 0;
    *needed = sizeof *config + strlen(s.commandLine) + 1;
    if (size < *needed) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memset(config, 0, sizeof *config);
    config->type = s.type;
    config->start = s.start;
    config->errorControl = s.errorControl;
    config->binaryPathName = strcpy((char *)(config + 1), s.commandLine);
    return 1;
}

int DeleteService(handle *h)
{
    if (unlink(h->path) == 0) return 1;
    errno = ERROR_SERVICE_DOES_NOT_EXIST;
    return 0;
}

int CloseServiceHandle(handle *h)
{
    free(h);
    return 1;
}
