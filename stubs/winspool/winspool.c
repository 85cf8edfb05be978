/*
 * Stand-in for the Windows print spooler (winspool.drv), built as libwinspool.drv.so beside
 * Seltano.exe so that Mono's DllImport("winspool.drv") finds it. Only the functions that
 * src/Spooler.cs calls. The spool is the folder named by WINSPOOL_DIR: one subfolder per printer
 * (no folder, no printer), its attributes kept as a number in the file "attributes" there, and
 * each job a file named by its job number, which counts as a printed RAW job.
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

enum { ERROR_FILE_NOT_FOUND = 2, ERROR_INSUFFICIENT_BUFFER = 122, ERROR_INVALID_PRINTER_NAME = 1801 };
enum { JOB_STATUS_PRINTED = 0x80, JOB_CONTROL_DELETE = 5 };

typedef struct { char dir[4096]; int job; FILE *data; } Printer;
typedef struct { void *strings[13]; uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM; } PRINTER_INFO_2W;
typedef struct {
    uint32_t JobId; uint16_t *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    uint32_t Status, Priority, Position, TotalPages, PagesPrinted; uint16_t Submitted[8];
} JOB_INFO_1W;

static int fail(int code) { errno = code; return 0; }

static void utf8(const uint16_t *w, char *s, char *end)
{
    for (; *w && s + 4 < end; w++) {
        unsigned c = *w;
        if (c < 0x80) *s++ = c;
        else if (c < 0x800) { *s++ = 0xC0 | c >> 6; *s++ = 0x80 | (c & 0x3F); }
        else { *s++ = 0xE0 | c >> 12; *s++ = 0x80 | (c >> 6 & 0x3F); *s++ = 0x80 | (c & 0x3F); }
    }
    *s = 0;
}

static void job_path(Printer *p, int job, char *path) { snprintf(path, 4200, "%s/%d", p->dir, job); }

/* "NAME" opens the printer, "NAME,Job N" one of its jobs. */
int OpenPrinterW(const uint16_t *name, Printer **handle, void *defaults)
{
    char text[2048], path[4200];
    struct stat st;
    const char *spool = getenv("WINSPOOL_DIR");
    Printer *p = calloc(1, sizeof *p);
    utf8(name, text, text + sizeof text);
    char *job = strstr(text, ",Job ");
    if (job) { p->job = atoi(job + 5); *job = 0; }
    snprintf(p->dir, sizeof p->dir, "%s/%s", spool ? spool : ".", text);
    job_path(p, p->job, path);
    if (stat(p->dir, &st) != 0 || !S_ISDIR(st.st_mode) || (job && stat(path, &st) != 0)) {
        free(p);
        return fail(job ? ERROR_FILE_NOT_FOUND : ERROR_INVALID_PRINTER_NAME);
    }
    *handle = p;
    return 1;
}

int ClosePrinter(Printer *p)
{
    if (p->data) fclose(p->data);
    free(p);
    return 1;
}

int GetPrinterW(Printer *p, uint32_t level, PRINTER_INFO_2W *info, uint32_t size, uint32_t *needed)
{
    char path[4200];
    *needed = sizeof *info;
    if (size < sizeof *info) return fail(ERROR_INSUFFICIENT_BUFFER);
    memset(info, 0, sizeof *info);
    snprintf(path, sizeof path, "%s/attributes", p->dir);
    FILE *f = fopen(path, "r");
    if (f) { if (fscanf(f, "%u", &info->Attributes) != 1) info->Attributes = 0; fclose(f); }
    return 1;
}

int SetPrinterW(Printer *p, uint32_t level, PRINTER_INFO_2W *info, uint32_t command)
{
    char path[4200];
    snprintf(path, sizeof path, "%s/attributes", p->dir);
    FILE *f = fopen(path, "w");
    if (!f) return fail(errno);
    fprintf(f, "%u\n", info->Attributes);
    fclose(f);
    return 1;
}

static int by_number(const void *a, const void *b) { return *(const int *)a - *(const int *)b; }

int EnumJobsW(Printer *p, uint32_t first, uint32_t count, uint32_t level, uint8_t *buffer, uint32_t size,
              uint32_t *needed, uint32_t *returned)
{
    static const uint16_t raw[] = { 'R', 'A', 'W', 0 };
    int jobs[1000], n = 0, m;
    struct dirent *e;
    DIR *d = opendir(p->dir);
    while (d && (e = readdir(d)) && n < 1000)
        if (atoi(e->d_name) > 0) jobs[n++] = atoi(e->d_name);
    if (d) closedir(d);
    qsort(jobs, n, sizeof *jobs, by_number);
    m = (int)first < n ? n - (int)first : 0;
    if ((uint32_t)m > count) m = count;
    *returned = 0;
    *needed = m ? m * sizeof(JOB_INFO_1W) + sizeof raw : 0;
    if (size < *needed) return fail(ERROR_INSUFFICIENT_BUFFER);
    JOB_INFO_1W *info = (JOB_INFO_1W *)buffer;
    uint16_t *datatype = (uint16_t *)(info + m);
    if (m) memcpy(datatype, raw, sizeof raw);
    for (int i = 0; i < m; i++) {
        memset(&info[i], 0, sizeof info[i]);
        info[i].JobId = jobs[first + i];
        info[i].pDatatype = datatype;
        info[i].Status = JOB_STATUS_PRINTED;
        info[i].Position = i + 1;
    }
    *returned = m;
    return 1;
}

int ReadPrinter(Printer *p, void *buffer, uint32_t size, uint32_t *read)
{
    char path[4200];
    *read = 0;
    if (!p->data) {
        job_path(p, p->job, path);
        if (!p->job || !(p->data = fopen(path, "rb"))) return fail(ERROR_FILE_NOT_FOUND);
    }
    *read = fread(buffer, 1, size, p->data);
    return 1;
}

int SetJobW(Printer *p, uint32_t job, uint32_t level, void *info, uint32_t command)
{
    char path[4200];
    job_path(p, job, path);
    if (command == JOB_CONTROL_DELETE && remove(path) != 0) return fail(ERROR_FILE_NOT_FOUND);
    return 1;
}
