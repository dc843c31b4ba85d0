/*
 * Stand-in for the Windows print spooler (winspool.drv), built as libwinspool.Drv.so so that
 * Mono finds it for DllImport("winspool.Drv"). A printer is a folder
 * $DEVICES_DIR/printers/<printer name>/; each document printed to it becomes the next file
 * <n>.prn in that folder, holding exactly the bytes written. Opening a printer that has no
 * folder fails.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PRINTER_NAME 1801

typedef struct {
    char *pDocName;
    char *pOutputFile;
    char *pDatatype;
} DOC_INFO_1A;

typedef struct {
    char folder[4096];
    int document;
} PRINTER;

int OpenPrinterA(const char *printerName, PRINTER **printer, void *defaults)
{
    const char *devices = getenv("DEVICES_DIR");
    struct stat info;
    PRINTER *opened;

    *printer = NULL;
    if (devices == NULL || printerName == NULL || strchr(printerName, '/') != NULL) {
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    opened = calloc(1, sizeof(PRINTER));
    snprintf(opened->folder, sizeof(opened->folder), "%s/printers/%s", devices, printerName);
    if (stat(opened->folder, &info) != 0 || !S_ISDIR(info.st_mode)) {
        free(opened);
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    opened->document = -1;
    *printer = opened;
    return 1;
}

int StartDocPrinterA(PRINTER *printer, int level, DOC_INFO_1A *docInfo)
{
    char path[4200];
    int n;

    if (printer == NULL || printer->document >= 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    for (n = 1;; n++) {
        snprintf(path, sizeof(path), "%s/%d.prn", printer->folder, n);
        printer->document = open(path, O_WRONLY | O_CREAT | O_EXCL, 0644);
        if (printer->document >= 0) {
            return n;
        }
        if (errno != EEXIST) {
            return 0;
        }
    }
}

int StartPagePrinter(PRINTER *printer)
{
    return printer != NULL && printer->document >= 0;
}

int WritePrinter(PRINTER *printer, const void *buffer, int count, int *written)
{
    ssize_t n;

    *written = 0;
    if (printer == NULL || printer->document < 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    n = write(printer->document, buffer, count);
    if (n < 0) {
        return 0;
    }
    *written = (int)n;
    return 1;
}

int EndPagePrinter(PRINTER *printer)
{
    return printer != NULL && printer->document >= 0;
}

int EndDocPrinter(PRINTER *printer)
{
    if (printer == NULL || printer->document < 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    close(printer->document);
    printer->document = -1;
    return 1;
}

int ClosePrinter(PRINTER *printer)
{
    if (printer == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (printer->document >= 0) {
        close(printer->document);
    }
    free(printer);
    return 1;
}
