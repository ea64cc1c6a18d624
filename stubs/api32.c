/*
 * Stand-in for EDIABAS's api32.dll and the car behind it (device and runtime are not rebuilt).
 * Built as stubs/EDIABAS/Bin/api32.dll, a shared library that src/Adapter.cs loads like the real
 * one. The car is car.txt beside the library, read afresh at every job, one answer a line:
 *
 *   ECU JOB NAME=VALUE;NAME=VALUE|NAME=VALUE;...    result sets, set 0 (system set) first
 *   ECU JOB !CODE text                              the job fails with that EDIABAS error
 *   DELAY ms                                        how long each job stays busy
 *
 * A value written <...> is a binary result (format 7), every other one text (format 6). Lines
 * starting with # are comments. A job whose ECU has neither <ECU>.prg nor <ECU>.grp in the Ecu
 * folder beside Bin fails with 92; a job without a line fails with 19 after the delay. States:
 * 0 busy, 1 ready, 2 broken off, 3 error. One session at a time.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <dlfcn.h>
#include <libgen.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define MAX_SETS 32
#define MAX_RESULTS 64

typedef struct { char *name, *value; } result_t;

static char line[8192];                     /* answer of the last job, cut up in place */
static result_t sets[MAX_SETS][MAX_RESULTS];
static int counts[MAX_SETS], set_count;
static int state = 1, error_code;
static char error_text[256];
static double due;                          /* time at which a busy job is done */
static int pending_state;

static double now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

/* folder of this library, e.g. .../EDIABAS/Bin */
static void bin_dir(char *out, size_t size)
{
    Dl_info info;
    char tmp[4096];
    dladdr((void *)bin_dir, &info);
    snprintf(tmp, sizeof tmp, "%s", info.dli_fname);
    snprintf(out, size, "%s", dirname(tmp));
}

static FILE *open_car(void)
{
    char dir[4096], path[4200];
    bin_dir(dir, sizeof dir);
    snprintf(path, sizeof path, "%s/car.txt", dir);
    return fopen(path, "r");
}

/* <ECU>.prg or <ECU>.grp in ../Ecu, without case */
static int ecu_known(const char *ecu)
{
    char dir[4096], path[4200];
    struct dirent *e;
    int found = 0;
    bin_dir(dir, sizeof dir);
    snprintf(path, sizeof path, "%s/../Ecu", dir);
    DIR *d = opendir(path);
    if (!d) return 0;
    size_t n = strlen(ecu);
    while (!found && (e = readdir(d)))
        found = strncasecmp(e->d_name, ecu, n) == 0 &&
                (strcasecmp(e->d_name + n, ".prg") == 0 || strcasecmp(e->d_name + n, ".grp") == 0);
    closedir(d);
    return found;
}

static void fail(int code, const char *text)
{
    pending_state = 3;
    error_code = code;
    snprintf(error_text, sizeof error_text, "%s", text);
}

/* splits "A=1;B=2|C=3" into the result sets */
static void parse_sets(char *s)
{
    set_count = 0;
    memset(counts, 0, sizeof counts);
    for (char *set = strtok_r(s, "|", &s); set && set_count < MAX_SETS; set = strtok_r(NULL, "|", &s)) {
        char *rest = set;
        for (char *item = strtok_r(rest, ";", &rest); item; item = strtok_r(NULL, ";", &rest)) {
            char *eq = strchr(item, '=');
            if (!eq || counts[set_count] >= MAX_RESULTS) continue;
            *eq = 0;
            sets[set_count][counts[set_count]++] = (result_t){ item, eq + 1 };
        }
        set_count++;
    }
}

int apiInit(uint32_t *handle)
{
    FILE *f = open_car();
    if (!f) { *handle = 0; return 0; }
    fclose(f);
    state = 1;
    error_code = 0;
    *handle = 1;
    return 1;
}

void apiEnd(uint32_t handle) { (void)handle; }

void apiJob(uint32_t handle, const char *ecu, const char *job, const char *para, const char *result)
{
    char buf[8192];
    int delay = 0, matched = 0;
    (void)handle; (void)para; (void)result;
    set_count = 0;
    error_code = 0;
    error_text[0] = 0;
    pending_state = 1;
    FILE *f = open_car();
    while (f && fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = 0;
        char *p = buf;
        while (isspace((unsigned char)*p)) p++;
        if (*p == '#' || *p == 0) continue;
        if (strncasecmp(p, "DELAY ", 6) == 0) { delay = atoi(p + 6); continue; }
        char e[64], j[64];
        int n = 0;
        if (matched || sscanf(p, "%63s %63s %n", e, j, &n) < 2 || strcasecmp(e, ecu) || strcasecmp(j, job))
            continue;
        snprintf(line, sizeof line, "%s", p + n);
        matched = 1;
    }
    if (f) fclose(f);

    if (!ecu_known(ecu)) { fail(92, "SYS-0002: SG-Beschreibungsdatei nicht gefunden"); delay = 0; }
    else if (!matched) fail(19, "IFH-0009: Steuergerät antwortet nicht");
    else if (line[0] == '!') {
        char *text = line + 1;
        int code = (int)strtol(text, &text, 10);
        while (*text == ' ') text++;
        fail(code, text);
    }
    else parse_sets(line);
    due = now_ms() + delay;
    state = 0;
}

int apiState(uint32_t handle)
{
    (void)handle;
    if (state == 0 && now_ms() >= due) state = pending_state;
    return state;
}

int apiErrorCode(uint32_t handle) { (void)handle; return error_code; }

void apiErrorText(uint32_t handle, char *buf, int size)
{
    (void)handle;
    snprintf(buf, size, "%s", error_text);
}

void apiBreak(uint32_t handle)
{
    (void)handle;
    if (state == 0) { state = 2; set_count = 0; }
}

/* number of sets after the system set 0 */
int apiResultSets(uint32_t handle, uint16_t *count)
{
    (void)handle;
    if (state != 1 || set_count == 0) return 0;
    *count = (uint16_t)(set_count - 1);
    return 1;
}

int apiResultNumber(uint32_t handle, uint16_t *count, uint16_t set)
{
    (void)handle;
    if (state != 1 || set >= set_count) return 0;
    *count = (uint16_t)counts[set];
    return 1;
}

/* results counted from 1 */
int apiResultName(uint32_t handle, char *buf, uint16_t index, uint16_t set)
{
    (void)handle;
    if (state != 1 || set >= set_count || index < 1 || index > counts[set]) return 0;
    snprintf(buf, 64, "%s", sets[set][index - 1].name);
    return 1;
}

static result_t *find(const char *name, uint16_t set)
{
    if (state != 1 || set >= set_count) return NULL;
    for (int i = 0; i < counts[set]; i++)
        if (strcasecmp(sets[set][i].name, name) == 0) return &sets[set][i];
    return NULL;
}

int apiResultFormat(uint32_t handle, int *format, const char *name, uint16_t set)
{
    (void)handle;
    result_t *r = find(name, set);
    if (!r) return 0;
    *format = r->value[0] == '<' ? 7 : 6;
    return 1;
}

int apiResultText(uint32_t handle, char *out, const char *name, uint16_t set, const char *format)
{
    (void)handle; (void)format;
    result_t *r = find(name, set);
    if (!r) return 0;
    snprintf(out, 1024, "%s", r->value);
    return 1;
}

int apiCheckVersion(int version, char *buf)
{
    (void)version;
    strcpy(buf, "Ersatz stubs/api32.c");
    return 1;
}
