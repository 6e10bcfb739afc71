/*
 * Stand-in for the parts of Windows' kernel32.dll that SteamTerminal and SteamSubmit call, for
 * builds other than Windows (Mono maps kernel32.dll here through the app config's dllmap). It
 * does the real work on Linux: CreateProcessW starts the command line with pipes for its input
 * and output, a job object tracks and kills its processes, and each process's output is kept as a
 * console screen of fixed-width rows that the console calls read and WriteConsoleInputW types
 * into. There are no short names and no drive letters here.
 *
 * Every handle given out points at zeroed memory that is never written, so when Mono's SafeHandles
 * later close one, Mono sees no handle of its own there and leaves it alone.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar;
typedef struct { short x, y; } COORD;
typedef struct { COORD size, cursor; short attributes, left, top, right, bottom; COORD maximum; } BUFFERINFO;
typedef struct { void *process, *thread; int pid, tid; } PROCINFO;
typedef struct { short type; short pad; int down; short repeat, key, scan; wchar character; int state; } KEYEVENT;

#define SLOTS 64
#define WIDTH 120
#define ROWS 300
#define MEMBERS 16

struct proc {
    int used, pid, alive, status, input, unread, output, go;
    int row, column;
    wchar screen[ROWS][WIDTH];
    pthread_t reader;
};
struct job { int used, kill_on_close, count; int members[MEMBERS]; };

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static struct proc procs[SLOTS];
static struct job jobs[SLOTS];
/* [slot][0] process, [1] thread, [2] job, [3] console output, [4] console input */
static char tags[SLOTS][5][128];
static int attached = -1;

static void *tag(int slot, int kind) { return tags[slot][kind]; }
static int slot_of(const void *handle, int kind)
{
    intptr_t offset = (const char *)handle - (const char *)tags;
    if (!handle || offset < 0 || offset >= (intptr_t)sizeof tags || offset % 128) return -1;
    return (offset / 128) % 5 == kind ? (int)(offset / 128 / 5) : -1;
}

/* UTF-16 to UTF-8, for paths and the command line. */
static char *narrow(const wchar *w)
{
    if (!w) return NULL;
    size_t n = 0; while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        unsigned c = w[i];
        if (c >= 0xd800 && c < 0xdc00 && i + 1 < n) { c = 0x10000 + ((c - 0xd800) << 10) + (w[++i] - 0xdc00); }
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xc0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xe0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xf0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return s;
}

/* Splits a command line as Windows programs do: 2n backslashes before a quote give n and the quote
 * toggles quoting, 2n+1 give n and a literal quote; other backslashes are literal. */
static char **split(const char *line)
{
    size_t cap = strlen(line) + 2, count = 0;
    char **argv = calloc(cap, sizeof *argv), *buffer = malloc(strlen(line) + 1);
    const char *p = line;
    for (;;) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        char *o = buffer; int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
            size_t slashes = 0;
            while (*p == '\\') { slashes++; p++; }
            if (*p == '"') {
                for (size_t i = 0; i < slashes / 2; i++) *o++ = '\\';
                if (slashes % 2) *o++ = '"';
                else if (quoted && p[1] == '"') { *o++ = '"'; p++; }
                else quoted = !quoted;
                p++;
            } else {
                for (size_t i = 0; i < slashes; i++) *o++ = '\\';
                if (*p && (quoted || (*p != ' ' && *p != '\t'))) *o++ = *p++;
            }
        }
        *o = 0;
        argv[count++] = strdup(buffer);
    }
    free(buffer);
    return argv;
}

/* Puts one character on a process's screen; the caller holds gate. */
static void put(struct proc *p, unsigned c)
{
    if (c == '\r') { p->column = 0; return; }
    if (c == '\n' || p->column == WIDTH) {
        p->column = 0;
        if (++p->row == ROWS) {
            memmove(p->screen[0], p->screen[1], sizeof p->screen[0] * (ROWS - 1));
            memset(p->screen[ROWS - 1], 0, sizeof p->screen[0]);
            p->row = ROWS - 1;
        }
        if (c == '\n') return;
    }
    if (c == '\b') { if (p->column) p->column--; return; }
    p->screen[p->row][p->column++] = c > 0xffff ? 0xfffd : c;
}

/* Copies the process's output onto its screen, decoding UTF-8, until it closes. */
static void *reader(void *arg)
{
    struct proc *p = arg;
    unsigned char buffer[4096]; unsigned c = 0; int more = 0; ssize_t n;
    while ((n = read(p->output, buffer, sizeof buffer)) > 0 || (n < 0 && errno == EINTR)) {
        pthread_mutex_lock(&gate);
        for (ssize_t i = 0; i < n; i++) {
            unsigned b = buffer[i];
            if (more && (b & 0xc0) == 0x80) { c = c << 6 | (b & 63); if (--more == 0) put(p, c); continue; }
            if (b < 0x80) { more = 0; put(p, b); }
            else if ((b & 0xe0) == 0xc0) { c = b & 31; more = 1; }
            else if ((b & 0xf0) == 0xe0) { c = b & 15; more = 2; }
            else { c = b & 7; more = 3; }
        }
        pthread_mutex_unlock(&gate);
    }
    return NULL;
}

/* Whether a process still runs; reaps it once it has exited. The caller holds gate. */
static int running(struct proc *p)
{
    if (!p->alive) return 0;
    int status;
    pid_t r = waitpid(p->pid, &status, WNOHANG);
    if (r == p->pid || (r < 0 && errno == ECHILD)) { p->alive = 0; p->status = r == p->pid && WIFEXITED(status) ? WEXITSTATUS(status) : 1; }
    return p->alive;
}

static void kill_proc(struct proc *p) { if (running(p)) { kill(-p->pid, SIGKILL); kill(p->pid, SIGKILL); } }

int CreateProcessW(const wchar *exe, const wchar *command, void *pa, void *ta, int inherit, uint32_t flags,
                   void *env, const wchar *cwd, void *startup, PROCINFO *info)
{
    pthread_mutex_lock(&gate);
    int s = 0;
    while (s < SLOTS && procs[s].used) s++;
    if (s == SLOTS) { pthread_mutex_unlock(&gate); errno = EAGAIN; return 0; }
    struct proc *p = &procs[s];
    memset(p, 0, sizeof *p);
    char *file = narrow(exe), *line = narrow(command), *dir = narrow(cwd);
    char **argv = split(line ? line : file);
    int in[2], out[2], go[2];
    if (pipe2(in, O_CLOEXEC) || pipe2(out, O_CLOEXEC) || pipe2(go, O_CLOEXEC)) { pthread_mutex_unlock(&gate); return 0; }
    /* A script starts through its #! line, so a file without its exec bit still starts. */
    char head[256] = "", *interpreter[5] = { 0 };
    int fd = open(file, O_RDONLY | O_CLOEXEC);
    if (fd >= 0) { ssize_t n = read(fd, head, sizeof head - 1); head[n > 0 ? n : 0] = 0; close(fd); }
    if (head[0] == '#' && head[1] == '!') {
        head[strcspn(head, "\r\n")] = 0;
        char *word = strtok(head + 2, " \t"); int k = 0;
        while (word && k < 3) { interpreter[k++] = word; word = strtok(NULL, " \t"); }
        interpreter[k] = file;
    }
    pid_t pid = fork();
    if (pid == 0) {
        setpgid(0, 0);
        dup2(in[0], 0); dup2(out[1], 1); dup2(out[1], 2);
        /* A suspended process waits here until ResumeThread closes the other end. */
        char wait_for; close(go[1]);
        while (read(go[0], &wait_for, 1) < 0 && errno == EINTR) {}
        if (dir && *dir && chdir(dir)) _exit(127);
        if (interpreter[0]) {
            size_t n = 0; while (argv[n]) n++;
            char **all = calloc(n + 4, sizeof *all); size_t k = 0;
            for (int i = 0; interpreter[i]; i++) all[k++] = interpreter[i];
            for (size_t i = 1; i < n; i++) all[k++] = argv[i];
            execv(all[0], all);
        }
        execv(file, argv);
        _exit(127);
    }
    /* The read end is kept, so GetNumberOfConsoleInputEvents can see what is still unread. */
    p->unread = in[0];
    close(out[1]); close(go[0]);
    if (pid < 0) { close(in[0]); close(in[1]); close(out[0]); close(go[1]); pthread_mutex_unlock(&gate); return 0; }
    p->used = 1; p->pid = pid; p->alive = 1; p->input = in[1]; p->output = out[0]; p->go = go[1];
    signal(SIGPIPE, SIG_IGN);
    pthread_create(&p->reader, NULL, reader, p);
    pthread_detach(p->reader);
    if (!(flags & 4)) { close(p->go); p->go = -1; }
    info->process = tag(s, 0); info->thread = tag(s, 1); info->pid = pid; info->tid = pid;
    free(file); free(line); free(dir);
    pthread_mutex_unlock(&gate);
    return 1;
}

uint32_t ResumeThread(void *thread)
{
    int s = slot_of(thread, 1);
    if (s < 0) return 0xffffffff;
    pthread_mutex_lock(&gate);
    uint32_t was = procs[s].go >= 0 ? 1 : 0;
    if (procs[s].go >= 0) { close(procs[s].go); procs[s].go = -1; }
    pthread_mutex_unlock(&gate);
    return was;
}

uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    int s = slot_of(handle, 0);
    if (s < 0) return 0xffffffff;
    for (uint32_t waited = 0;; waited += 10) {
        pthread_mutex_lock(&gate);
        int alive = running(&procs[s]);
        pthread_mutex_unlock(&gate);
        if (!alive) return 0;
        if (waited >= milliseconds) return 0x102;
        usleep(10000);
    }
}

int TerminateProcess(void *process, uint32_t code)
{
    int s = slot_of(process, 0);
    if (s < 0) return 0;
    pthread_mutex_lock(&gate); kill_proc(&procs[s]); pthread_mutex_unlock(&gate);
    return 1;
}

void *CreateJobObject(void *attributes, const char *name)
{
    pthread_mutex_lock(&gate);
    int s = 0;
    while (s < SLOTS && jobs[s].used) s++;
    if (s < SLOTS) memset(&jobs[s], 0, sizeof jobs[s]), jobs[s].used = 1;
    pthread_mutex_unlock(&gate);
    return s < SLOTS ? tag(s, 2) : NULL;
}

/* Class 9, the extended limits: the flags word at byte 16 may ask to kill the processes on close. */
int SetInformationJobObject(void *job, int cls, void *info, uint32_t length)
{
    int s = slot_of(job, 2);
    if (s < 0 || cls != 9 || length < 20) return 0;
    jobs[s].kill_on_close = (*(uint32_t *)((char *)info + 16) & 0x2000) != 0;
    return 1;
}

int AssignProcessToJobObject(void *job, void *process)
{
    int j = slot_of(job, 2), p = slot_of(process, 0);
    if (j < 0 || p < 0 || jobs[j].count == MEMBERS) return 0;
    pthread_mutex_lock(&gate); jobs[j].members[jobs[j].count++] = p; pthread_mutex_unlock(&gate);
    return 1;
}

int TerminateJobObject(void *job, uint32_t code)
{
    int j = slot_of(job, 2);
    if (j < 0) return 0;
    pthread_mutex_lock(&gate);
    for (int i = 0; i < jobs[j].count; i++) kill_proc(&procs[jobs[j].members[i]]);
    pthread_mutex_unlock(&gate);
    return 1;
}

/* Class 1 gives the active count at byte 40; class 3 the id count at byte 4 and the ids from 8. */
int QueryInformationJobObject(void *job, int cls, unsigned char *data, int length, void *returned)
{
    int j = slot_of(job, 2);
    if (j < 0 || (cls == 1 && length < 48) || (cls == 3 && length < 8) || (cls != 1 && cls != 3)) return 0;
    memset(data, 0, length);
    pthread_mutex_lock(&gate);
    int active = 0;
    for (int i = 0; i < jobs[j].count; i++) {
        struct proc *p = &procs[jobs[j].members[i]];
        if (!running(p)) continue;
        if (cls == 3 && 8 + (active + 1) * 8 <= length) *(uint64_t *)(data + 8 + active * 8) = p->pid;
        active++;
    }
    pthread_mutex_unlock(&gate);
    if (cls == 1) *(uint32_t *)(data + 40) = active;
    else *(uint32_t *)data = *(uint32_t *)(data + 4) = active;
    return 1;
}

/* Closing a job kills its processes when asked to, and frees the slots of those that ended. */
int CloseHandle(void *handle)
{
    int j = slot_of(handle, 2);
    if (j < 0) return slot_of(handle, 1) >= 0 || slot_of(handle, 0) >= 0;
    pthread_mutex_lock(&gate);
    for (int i = 0; i < jobs[j].count; i++) {
        struct proc *p = &procs[jobs[j].members[i]];
        if (jobs[j].kill_on_close) kill_proc(p);
        for (int tries = 0; running(p) && jobs[j].kill_on_close && tries < 100; tries++) { pthread_mutex_unlock(&gate); usleep(10000); pthread_mutex_lock(&gate); }
        if (!running(p)) {
            if (attached == jobs[j].members[i]) attached = -1;
            close(p->input); close(p->unread); close(p->output);
            if (p->go >= 0) close(p->go);
            p->used = 0;
        }
    }
    jobs[j].used = 0;
    pthread_mutex_unlock(&gate);
    return 1;
}

int AttachConsole(int pid)
{
    pthread_mutex_lock(&gate);
    int found = -1;
    for (int s = 0; s < SLOTS && found < 0 && attached < 0; s++)
        if (procs[s].used && procs[s].pid == pid && running(&procs[s])) found = s;
    if (found >= 0) attached = found;
    pthread_mutex_unlock(&gate);
    if (found < 0) errno = EINVAL;
    return found >= 0;
}

int FreeConsole(void) { pthread_mutex_lock(&gate); attached = -1; pthread_mutex_unlock(&gate); return 1; }

void *CreateFileW(const wchar *name, uint32_t access, uint32_t share, void *sa, uint32_t mode, uint32_t flags, void *template)
{
    char *file = narrow(name);
    int console = attached, out = file && !strcmp(file, "CONOUT$"), in = file && !strcmp(file, "CONIN$");
    free(file);
    if (console < 0 || (!out && !in)) { errno = ENOENT; return (void *)-1; }
    return tag(console, out ? 3 : 4);
}

int GetConsoleScreenBufferInfo(void *output, BUFFERINFO *info)
{
    int s = slot_of(output, 3);
    if (s < 0) return 0;
    pthread_mutex_lock(&gate);
    struct proc *p = &procs[s];
    int top = p->row >= 40 ? p->row - 39 : 0;
    *info = (BUFFERINFO){ { WIDTH, ROWS }, { p->column, p->row }, 7, 0, top, WIDTH - 1, top + 39, { WIDTH, 40 } };
    pthread_mutex_unlock(&gate);
    return 1;
}

int ReadConsoleOutputCharacterW(void *output, wchar *chars, uint32_t length, COORD start, uint32_t *count)
{
    int s = slot_of(output, 3);
    if (s < 0 || start.x < 0 || start.y < 0 || start.x >= WIDTH || start.y >= ROWS) return 0;
    pthread_mutex_lock(&gate);
    uint32_t n = 0;
    for (int cell = start.y * WIDTH + start.x; n < length && cell < ROWS * WIDTH; cell++, n++) {
        wchar c = procs[s].screen[cell / WIDTH][cell % WIDTH];
        chars[n] = c ? c : ' ';
    }
    pthread_mutex_unlock(&gate);
    *count = n;
    return 1;
}

/* Types the key-down characters into the process's input (Return as a newline) and echoes them. */
int WriteConsoleInputW(void *input, const KEYEVENT *events, uint32_t count, uint32_t *written)
{
    int s = slot_of(input, 4);
    *written = 0;
    if (s < 0) return 0;
    pthread_mutex_lock(&gate);
    struct proc *p = &procs[s];
    char *bytes = malloc(count * 3 + 1); size_t n = 0;
    for (uint32_t i = 0; i < count; i++) {
        const KEYEVENT *e = &events[i];
        if (e->type == 1 && e->down) {
            unsigned c = e->character == '\r' ? '\n' : e->character;
            if (c < 0x80) bytes[n++] = c;
            else if (c < 0x800) { bytes[n++] = 0xc0 | c >> 6; bytes[n++] = 0x80 | (c & 63); }
            else { bytes[n++] = 0xe0 | c >> 12; bytes[n++] = 0x80 | (c >> 6 & 63); bytes[n++] = 0x80 | (c & 63); }
            put(p, c);
        }
    }
    int ok = 1;
    for (size_t sent = 0; ok && sent < n;) {
        ssize_t w = write(p->input, bytes + sent, n - sent);
        if (w > 0) sent += w; else ok = w < 0 && errno == EINTR;
    }
    memset(bytes, 0, count * 3 + 1); free(bytes);
    pthread_mutex_unlock(&gate);
    if (ok) *written = count;
    return ok;
}

int GetNumberOfConsoleInputEvents(void *input, uint32_t *pending)
{
    int s = slot_of(input, 4), unread = 0;
    if (s < 0 || ioctl(procs[s].unread, FIONREAD, &unread)) return 0;
    *pending = unread * 2;
    return 1;
}

int GetConsoleSelectionInfo(unsigned char *selection) { memset(selection, 0, 16); return 1; }

int GetShortPathNameW(const wchar *path, wchar *name, int size) { errno = ENOENT; return 0; }
uint32_t QueryDosDeviceW(const wchar *name, wchar *target, uint32_t size) { errno = ENOENT; return 0; }
int DefineDosDeviceW(uint32_t flags, const wchar *name, const wchar *target) { errno = EACCES; return 0; }
