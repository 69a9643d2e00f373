/* Stand-in for Windows' user32.dll, not Windows itself: the low-level keyboard hook that
   KeyChoker installs, and a keyboard that types to it the lines "MESSAGE VKCODE" read from
   standard input. Built with: cc -shared -fPIC -o stubs/libuser32.so stubs/user32.c -lpthread */
#include <pthread.h>
#include <stdio.h>
#include <string.h>

typedef struct {
  int vkCode;
  int scanCode;
  int flags;
  int time;
  int dwExtraInfo;
} KBDLLHOOKSTRUCT;

typedef int (*HOOKPROC)(int nCode, void *wParam, KBDLLHOOKSTRUCT *lParam);

static HOOKPROC hook;

/* Hands one key to the installed procedure; nonzero means it was swallowed. */
int SendKey(int message, int vkCode) {
  KBDLLHOOKSTRUCT key = { vkCode, 0, 0, 0, 0 };
  HOOKPROC proc = hook;
  return proc ? proc(0, (void *)(long)message, &key) : 0;
}

static void *keyboard(void *unused) {
  char line[256];
  int message, vkCode;
  while (fgets(line, sizeof line, stdin)) {
    if (sscanf(line, "%i %i", &message, &vkCode) != 2) {
      continue;
    }
    line[strcspn(line, "\n")] = '\0';
    printf("%s %s\n", line, SendKey(message, vkCode) ? "swallowed" : "passed");
    fflush(stdout);
  }
  return NULL;
}

void *SetWindowsHookEx(int idHook, HOOKPROC lpfn, void *hInstance, int dwThreadId) {
  pthread_t thread;
  hook = lpfn;
  pthread_create(&thread, NULL, keyboard, NULL);
  pthread_detach(thread);
  return &hook;
}

int UnhookWindowsHookEx(void *hHook) {
  hook = NULL;
  return 1;
}

/* The end of the hook chain: the key goes on. */
int CallNextHookEx(void *hHook, int nCode, void *wParam, KBDLLHOOKSTRUCT *lParam) {
  return 0;
}
