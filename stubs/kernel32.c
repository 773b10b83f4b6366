/* Stand-in for the Windows Kernel32 functions that the program calls, built by the build into
 * libKernel32.so. There is no console window here. Ctrl-C (SIGINT) calls the console control
 * handler with CTRL_C_EVENT; a hang-up or terminate (SIGHUP, SIGTERM) calls it with
 * CTRL_CLOSE_EVENT and then ends the process, as Windows does after a close handler returns. */
#include <pthread.h>
#include <signal.h>
#include <unistd.h>

#define CTRL_C_EVENT 0
#define CTRL_CLOSE_EVENT 2

typedef int (*HandlerRoutine)(int ctrlType);

static HandlerRoutine handler;
static int signalPipe[2] = {-1, -1};

/* Only writes to a pipe: the handler itself runs on the dispatch thread, outside signal context. */
static void OnSignal(int signalNumber)
{
    unsigned char code = (unsigned char)signalNumber;
    (void)!write(signalPipe[1], &code, 1);
}

static void *DispatchSignals(void *unused)
{
    unsigned char code;
    while (read(signalPipe[0], &code, 1) == 1)
    {
        if (handler) handler(code == SIGINT ? CTRL_C_EVENT : CTRL_CLOSE_EVENT);
        if (code != SIGINT) _exit(128 + code);
    }
    return 0;
}

int SetConsoleCtrlHandler(HandlerRoutine routine, int add)
{
    if (signalPipe[0] < 0)
    {
        pthread_t thread;
        struct sigaction action = {0};
        if (pipe(signalPipe) != 0 || pthread_create(&thread, 0, DispatchSignals, 0) != 0) return 0;
        pthread_detach(thread);
        action.sa_handler = OnSignal;
        action.sa_flags = SA_RESTART;
        sigaction(SIGINT, &action, 0);
        sigaction(SIGHUP, &action, 0);
        sigaction(SIGTERM, &action, 0);
    }
    if (add) handler = routine;
    else if (handler == routine) handler = 0;
    return 1;
}

void *GetConsoleWindow(void)
{
    return 0;
}

void SetConsoleTitleA(const char *title)
{
}
