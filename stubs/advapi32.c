/*
 * Stand-in for the Windows advapi32.dll on Linux, built as libadvapi32.so, which Mono loads for
 * [DllImport("advapi32.dll")]. It is not a service manager: it lets ElevateAdmin.WindowsService
 * and ProtectedFiles run here. Each service is a folder beside its key in Mono's registry store
 * ($MONO_REGISTRY_PATH, else /etc/mono/registry, then LocalMachine/system/currentcontrolset/
 * services/<name in lower case>) holding values.xml with the ImagePath value, as Windows keeps it in
 * the registry; `state` ("state controls exit pid"), written atomically and read by both the setup
 * and the service process; `control`, a FIFO that carries controls to the service's dispatcher; and
 * service.log with the service's output. SetNamedSecurityInfoW maps a DACL to Unix mode bits.
 * Win32 error codes are set in errno, which Mono reads as Marshal.GetLastWin32Error().
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>
#include "wide.h"

typedef struct { int type, state, controls, win32Exit, serviceExit, checkpoint, waitHint; } service_status;
typedef struct { int type, state, controls, win32Exit, serviceExit, checkpoint, waitHint, pid, flags; } process_status;
typedef void (*service_main)(uint32_t argc, wchar16 **argv);
typedef void (*control_handler)(uint32_t control);
typedef struct { wchar16 *name; service_main main; } table_entry;
typedef struct { char dir[PATH_MAX]; } handle;
typedef struct { int state, controls, exit, pid; } state_record;

enum { STOPPED = 1, START_PENDING = 2, OWN_PROCESS = 0x10 };

static int fail(int error) { errno = error; return 0; }

static void mkdirs(const char *path)
{
    char part[PATH_MAX];
    snprintf(part, sizeof part, "%s", path);
    for (char *p = part + 1; *p; p++) if (*p == '/') { *p = 0; mkdir(part, 0755); *p = '/'; }
    mkdir(part, 0755);
}

static void service_dir(const wchar16 *name, char *dir)
{
    const char *registry = getenv("MONO_REGISTRY_PATH");
    char lower[256];
    narrow(name, lower, sizeof lower);
    for (char *p = lower; *p; p++) *p = tolower((unsigned char)*p);
    snprintf(dir, PATH_MAX, "%s/LocalMachine/system/currentcontrolset/services/%s", registry ? registry : "/etc/mono/registry", lower);
}

static void file_in(const char *dir, const char *name, char *path) { snprintf(path, PATH_MAX, "%s/%s", dir, name); }

/* Serializes changes of a service's state between the setup and the service process. */
static int lock_state(const char *dir)
{
    char path[PATH_MAX];
    file_in(dir, "lock", path);
    int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0600);
    if (fd >= 0) flock(fd, LOCK_EX);
    return fd;
}

static void unlock_state(int fd) { if (fd >= 0) close(fd); }

/* Reads a small file whole; a missing file gives 0. */
static int read_text(const char *path, char *text, size_t size)
{
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(text, 1, size - 1, f);
    fclose(f);
    text[n] = 0;
    return 1;
}

static int alive(int pid)
{
    char path[64], stat[256];
    if (pid <= 0 || (kill(pid, 0) != 0 && errno != EPERM)) return 0;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    if (!read_text(path, stat, sizeof stat)) return 0;
    char *end = strrchr(stat, ')');
    return !(end && end[1] == ' ' && end[2] == 'Z');
}

/* Reads the recorded state; a service whose recorded process no longer lives reads as stopped. */
static int read_state(const char *dir, state_record *record, int raw)
{
    char path[PATH_MAX], text[128];
    file_in(dir, "state", path);
    if (!read_text(path, text, sizeof text) || sscanf(text, "%d %d %d %d", &record->state, &record->controls, &record->exit, &record->pid) != 4) return 0;
    if (!raw && record->state != STOPPED && !alive(record->pid)) { record->state = STOPPED; record->controls = 0; }
    return 1;
}

static int write_state(const char *dir, const state_record *record)
{
    char path[PATH_MAX], temp[PATH_MAX + 32];
    file_in(dir, "state", path);
    snprintf(temp, sizeof temp, "%s.%d.tmp", path, (int)getpid());
    FILE *f = fopen(temp, "w");
    if (!f) return 0;
    fprintf(f, "%d %d %d %d\n", record->state, record->controls, record->exit, record->pid);
    if (fclose(f) != 0) return 0;
    return rename(temp, path) == 0;
}

static void xml_escape(const char *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 7 < size; in++) {
        const char *entity = *in == '"' ? "&quot;" : *in == '&' ? "&amp;" : *in == '<' ? "&lt;" : *in == '>' ? "&gt;" : *in == '\'' ? "&apos;" : NULL;
        if (entity) { strcpy(out + n, entity); n += strlen(entity); } else out[n++] = *in;
    }
    out[n] = 0;
}

static void xml_unescape(char *text)
{
    static const char *entities[][2] = { { "&quot;", "\"" }, { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&apos;", "'" } };
    char *out = text;
    for (char *in = text; *in;) {
        size_t i = 0;
        while (i < 5 && strncmp(in, entities[i][0], strlen(entities[i][0])) != 0) i++;
        if (i < 5) { *out++ = entities[i][1][0]; in += strlen(entities[i][0]); } else *out++ = *in++;
    }
    *out = 0;
}

/* The ImagePath string value of the service's key in Mono's values.xml. */
static int image_path(const char *dir, char *image, size_t size)
{
    char path[PATH_MAX], xml[16384];
    file_in(dir, "values.xml", path);
    if (!read_text(path, xml, sizeof xml)) return 0;
    char *value = strstr(xml, "name=\"ImagePath\"");
    char *start = value ? strchr(value, '>') : NULL;
    char *end = start ? strstr(start, "</value>") : NULL;
    if (!end || (size_t)(end - start) > size) return 0;
    snprintf(image, end - start, "%s", start + 1);
    xml_unescape(image);
    return 1;
}

static void *open_handle(const char *dir)
{
    handle *h = calloc(1, sizeof *h);
    if (h && dir) snprintf(h->dir, sizeof h->dir, "%s", dir);
    return h;
}

void *OpenSCManagerW(const wchar16 *machine, const wchar16 *database, uint32_t access)
{
    (void)machine; (void)database; (void)access;
    return open_handle(NULL);
}

void *OpenServiceW(void *manager, const wchar16 *name, uint32_t access)
{
    char dir[PATH_MAX];
    state_record record;
    (void)manager; (void)access;
    service_dir(name, dir);
    if (!read_state(dir, &record, 1)) { errno = 1060; return NULL; } /* ERROR_SERVICE_DOES_NOT_EXIST */
    return open_handle(dir);
}

void *CreateServiceW(void *manager, const wchar16 *name, const wchar16 *display, uint32_t access, uint32_t type, uint32_t start,
    uint32_t error, const wchar16 *path, const wchar16 *group, void *tag, const wchar16 *dependencies, const wchar16 *user, const wchar16 *password)
{
    char dir[PATH_MAX], file[PATH_MAX], command[PATH_MAX], escaped[PATH_MAX * 6];
    state_record record = { STOPPED, 0, 0, 0 };
    (void)manager; (void)display; (void)access; (void)type; (void)start; (void)error; (void)group; (void)tag; (void)dependencies; (void)user; (void)password;
    service_dir(name, dir);
    if (read_state(dir, &record, 1)) { errno = 1073; return NULL; } /* ERROR_SERVICE_EXISTS */
    mkdirs(dir);
    narrow(path, command, sizeof command);
    xml_escape(command, escaped, sizeof escaped);
    file_in(dir, "values.xml", file);
    FILE *f = fopen(file, "w");
    if (!f) { errno = 5; return NULL; }
    fprintf(f, "<values>\n<value name=\"ImagePath\"\ntype=\"string\">%s</value>\n</values>", escaped);
    fclose(f);
    record = (state_record){ STOPPED, 0, 0, 0 };
    if (!write_state(dir, &record)) { errno = 5; return NULL; }
    return open_handle(dir);
}

int ChangeServiceConfig2W(void *service, uint32_t level, void *info) { (void)service; (void)level; (void)info; return 1; }

/* Splits a Windows command line on spaces, keeping quoted parts whole; an .exe runs through mono. */
static int split_command(char *line, char **argv, int max)
{
    int argc = 0;
    char *p = line;
    while (*p && argc < max - 2) { /* room for mono in front and the terminator */
        while (*p == ' ') p++;
        if (!*p) break;
        char *start = p, *out = p;
        int quoted = 0;
        for (; *p && (quoted || *p != ' '); p++) if (*p == '"') quoted = !quoted; else *out++ = *p;
        if (*p) p++;
        *out = 0;
        argv[argc++] = start;
    }
    argv[argc] = NULL;
    if (argc > 0 && strlen(argv[0]) > 4 && strcasecmp(argv[0] + strlen(argv[0]) - 4, ".exe") == 0) {
        memmove(argv + 1, argv, (argc + 1) * sizeof *argv);
        argv[0] = "mono";
        argc++;
    }
    return argc;
}

/* Starts the ImagePath command line detached, in its own session, with the caller's environment. */
int StartServiceW(void *service, uint32_t argc, const wchar16 **arguments)
{
    handle *h = service;
    char image[PATH_MAX], log[PATH_MAX];
    char *argv[34];
    state_record record;
    int pipe_fds[2];
    (void)argc; (void)arguments;
    int lock = lock_state(h->dir);
    if (!read_state(h->dir, &record, 0)) { unlock_state(lock); return fail(1060); }
    if (record.state != STOPPED) { unlock_state(lock); return fail(1056); } /* ERROR_SERVICE_ALREADY_RUNNING */
    if (!image_path(h->dir, image, sizeof image) || split_command(image, argv, 34) < 1) { unlock_state(lock); return fail(2); }
    file_in(h->dir, "service.log", log);
    if (pipe2(pipe_fds, O_CLOEXEC) != 0) { unlock_state(lock); return fail(8); }
    pid_t first = fork();
    if (first == 0) {
        setsid();
        pid_t service_pid = fork();
        if (service_pid != 0) { (void)!write(pipe_fds[1], &service_pid, sizeof service_pid); _exit(0); }
        int in = open("/dev/null", O_RDONLY), out = open(log, O_WRONLY | O_CREAT | O_APPEND, 0600);
        dup2(in, 0); dup2(out, 1); dup2(out, 2);
        if (close_range(3, ~0U, 0) != 0) for (int fd = 3; fd < 65536; fd++) close(fd);
        execvp(argv[0], argv);
        _exit(127);
    }
    close(pipe_fds[1]);
    pid_t pid = -1;
    if (first < 0 || read(pipe_fds[0], &pid, sizeof pid) != sizeof pid) pid = -1;
    close(pipe_fds[0]);
    if (first > 0) waitpid(first, NULL, 0);
    if (pid <= 0) { unlock_state(lock); return fail(1053); } /* ERROR_SERVICE_REQUEST_TIMEOUT */
    record = (state_record){ START_PENDING, 0, 0, pid };
    int written = write_state(h->dir, &record);
    unlock_state(lock);
    return written ? 1 : fail(5);
}

static void fill_status(const state_record *record, service_status *status)
{
    *status = (service_status){ OWN_PROCESS, record->state, record->controls, record->exit, 0, 0, 0 };
}

int QueryServiceStatus(void *service, service_status *status)
{
    state_record record;
    if (!read_state(((handle *)service)->dir, &record, 0)) return fail(1060);
    fill_status(&record, status);
    return 1;
}

int QueryServiceStatusEx(void *service, int level, process_status *status, uint32_t size, uint32_t *needed)
{
    state_record record;
    if (needed) *needed = sizeof *status;
    if (level != 0) return fail(124); /* ERROR_INVALID_LEVEL */
    if (size < sizeof *status) return fail(122); /* ERROR_INSUFFICIENT_BUFFER */
    if (!read_state(((handle *)service)->dir, &record, 0)) return fail(1060);
    *status = (process_status){ OWN_PROCESS, record.state, record.controls, record.exit, 0, 0, 0, record.state == STOPPED ? 0 : record.pid, 0 };
    return 1;
}

/* Hands a control to the service's dispatcher through its FIFO. */
int ControlService(void *service, int control, service_status *status)
{
    handle *h = service;
    char fifo[PATH_MAX];
    state_record record;
    if (!read_state(h->dir, &record, 0)) return fail(1060);
    if (record.state == STOPPED) return fail(1062); /* ERROR_SERVICE_NOT_ACTIVE */
    if ((control == 1 && !(record.controls & 1)) || (control == 5 && !(record.controls & 4))) return fail(1061); /* ERROR_SERVICE_CANNOT_ACCEPT_CTRL */
    file_in(h->dir, "control", fifo);
    int fd = open(fifo, O_WRONLY | O_NONBLOCK | O_CLOEXEC);
    if (fd < 0) return fail(1061);
    int sent = write(fd, &control, sizeof control) == sizeof control;
    close(fd);
    if (!sent) return fail(1061);
    fill_status(&record, status);
    return 1;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    (void)st; (void)flag; (void)ftw;
    return remove(path);
}

int DeleteService(void *service)
{
    return nftw(((handle *)service)->dir, remove_entry, 16, FTW_DEPTH | FTW_PHYS) == 0 ? 1 : fail(1072); /* ERROR_SERVICE_MARKED_FOR_DELETE */
}

int CloseServiceHandle(void *h) { free(h); return 1; }

/* Service side: the process that StartServiceW launched. */
static char current_dir[PATH_MAX];
static control_handler current_handler;
static volatile int main_returned;
static table_entry current_entry;

void *RegisterServiceCtrlHandlerW(const wchar16 *name, control_handler handler)
{
    service_dir(name, current_dir);
    current_handler = handler;
    return &current_handler;
}

int SetServiceStatus(void *h, const service_status *status)
{
    if (h != &current_handler) return fail(6); /* ERROR_INVALID_HANDLE */
    state_record record = { status->state, status->controls, status->win32Exit, (int)getpid() };
    int lock = lock_state(current_dir);
    int written = write_state(current_dir, &record);
    unlock_state(lock);
    return written ? 1 : fail(5);
}

static void *run_main(void *unused)
{
    wchar16 *argv[] = { current_entry.name, NULL };
    (void)unused;
    current_entry.main(1, argv);
    main_returned = 1;
    return NULL;
}

/* Runs the first entry's ServiceMain on a new thread and calls the handler here for each control. */
int StartServiceCtrlDispatcherW(const table_entry *table)
{
    char dir[PATH_MAX], fifo[PATH_MAX];
    state_record record;
    pthread_t thread;
    service_dir(table[0].name, dir);
    int lock = lock_state(dir);
    /* StartServiceW recorded the pid of the process that it launched. */
    int launched = read_state(dir, &record, 1) && record.pid == (int)getpid();
    unlock_state(lock);
    if (!launched) return fail(1063); /* ERROR_FAILED_SERVICE_CONTROLLER_CONNECT */
    file_in(dir, "control", fifo);
    unlink(fifo);
    if (mkfifo(fifo, 0600) != 0) return fail(5);
    int fd = open(fifo, O_RDWR | O_NONBLOCK | O_CLOEXEC);
    current_entry = table[0];
    if (fd < 0 || pthread_create(&thread, NULL, run_main, NULL) != 0) return fail(8);
    while (!main_returned) {
        struct pollfd ready = { fd, POLLIN, 0 };
        int control;
        if (poll(&ready, 1, 100) > 0) while (read(fd, &control, sizeof control) == sizeof control) if (current_handler) current_handler(control);
    }
    pthread_join(thread, NULL);
    close(fd);
    unlink(fifo);
    return 1;
}

/* Maps an ACL's allow entries to mode bits: SYSTEM and Administrators give the owner's, Users,
 * Authenticated Users and Everyone those of group and others. */
static int access_bits(uint32_t mask)
{
    const uint32_t all = 0x10000000;
    return ((mask & (0x1 | 0x80000000 | all)) ? 4 : 0) | ((mask & (0x2 | 0x40000000 | all)) ? 2 : 0) | ((mask & (0x20 | 0x20000000 | all)) ? 1 : 0);
}

uint32_t SetNamedSecurityInfoW(const wchar16 *name, int type, uint32_t info, void *owner, void *group, const uint8_t *dacl, void *sacl)
{
    char path[PATH_MAX];
    int owner_bits = 0, other_bits = 0;
    (void)owner; (void)group; (void)sacl;
    if (type != 1 || !(info & 4) || !dacl) { errno = 87; return 87; } /* ERROR_INVALID_PARAMETER */
    narrow(name, path, sizeof path);
    uint16_t count = dacl[4] | dacl[5] << 8;
    const uint8_t *ace = dacl + 8;
    for (int i = 0; i < count; i++, ace += ace[2] | ace[3] << 8) {
        if (ace[0] != 0) continue; /* only access-allowed entries */
        uint32_t mask = ace[4] | ace[5] << 8 | ace[6] << 16 | (uint32_t)ace[7] << 24;
        const uint8_t *sid = ace + 8;
        uint64_t authority = 0;
        for (int b = 2; b < 8; b++) authority = authority << 8 | sid[b];
        uint32_t sub[2] = { 0, 0 };
        for (int s = 0; s < sid[1] && s < 2; s++) sub[s] = sid[8 + s * 4] | sid[9 + s * 4] << 8 | sid[10 + s * 4] << 16 | (uint32_t)sid[11 + s * 4] << 24;
        if (authority == 5 && ((sid[1] == 1 && sub[0] == 18) || (sid[1] == 2 && sub[0] == 32 && sub[1] == 544))) owner_bits |= access_bits(mask);
        else if ((authority == 5 && ((sid[1] == 2 && sub[0] == 32 && sub[1] == 545) || (sid[1] == 1 && sub[0] == 11))) || (authority == 1 && sid[1] == 1 && sub[0] == 0)) other_bits |= access_bits(mask);
    }
    if (chmod(path, owner_bits << 6 | other_bits << 3 | other_bits) != 0) {
        int error = errno == ENOENT ? 2 : errno == EACCES || errno == EPERM ? 5 : 1; /* file not found, access denied */
        errno = error;
        return error;
    }
    return 0;
}
