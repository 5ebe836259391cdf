/* Stand-in for an ExtIO receiver plug-in: no device, it makes a test tone. Blocks of BLOCK 16-bit
   I/Q pairs of a complex tone at TONE Hz above the LO go to the host's callback, paced in real
   time at RATE pairs per second. Built into bin/libextio.so; exports just what ExtIOBridge
   looks up, with the signatures its delegates declare. */
#include <math.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

#define RATE 192000
#define BLOCK 2048
#define TONE 12000.0
#define AMPLITUDE 16384.0

typedef int (*callback_t)(int count, int status, float offset, void *data);

static const double rates[] = { RATE };
static callback_t cb;
/* A receiver holds the LO of its last run before StartHW sets one. */
static volatile int lo = 10000000;
static volatile bool running;
static pthread_t thread;

bool InitHW(char *name, char *model, int *type) {
  strcpy(name, "Test tone");
  strcpy(model, "ExtIO stand-in");
  *type = 3; /* 16-bit pairs */
  return true;
}

bool OpenHW(void) { return true; }
void CloseHW(void) {}
void SetCallback(callback_t c) { cb = c; }
int GetHWSR(void) { return RATE; }
int GetHWLO(void) { return lo; }
int ExtIoGetActualSrateIdx(void) { return 0; }

int ExtIoGetSrates(int idx, double *rate) {
  if (idx < 0 || idx >= (int)(sizeof rates / sizeof *rates)) return -1;
  *rate = rates[idx];
  return 0;
}

int SetHWLO(int hz) {
  lo = hz;
  cb(-1, 101, 0, NULL); /* a receiver reports its LO change */
  return 0;
}

/* Each block is due at an absolute time from the start, so sleeps don't add up to drift. The
   phase restarts each second, a whole number of the tone's cycles, so it keeps its precision. */
static void *run(void *arg) {
  static int16_t buf[BLOCK * 2];
  double step = 2 * M_PI * TONE / RATE;
  long long n = 0, blocks = 0;
  struct timespec start, due;
  clock_gettime(CLOCK_MONOTONIC, &start);
  while (running) {
    for (int i = 0; i < BLOCK; i++, n++) {
      double phase = step * (n % RATE);
      buf[2 * i] = (int16_t)lrint(AMPLITUDE * cos(phase));
      buf[2 * i + 1] = (int16_t)lrint(AMPLITUDE * sin(phase));
    }
    cb(BLOCK, 0, 0, buf);
    long long ns = ++blocks * BLOCK * 1000000000LL / RATE + start.tv_nsec;
    due.tv_sec = start.tv_sec + ns / 1000000000;
    due.tv_nsec = ns % 1000000000;
    clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, NULL);
  }
  return arg;
}

int StartHW(int hz) {
  lo = hz;
  running = true;
  if (pthread_create(&thread, NULL, run, NULL) != 0) { running = false; return -1; }
  return BLOCK;
}

void StopHW(void) {
  if (!running) return;
  running = false;
  pthread_join(thread, NULL);
}
