/*
 * Stand-in for the scanner's native driver ADFSpi_tw.dll, so that the library runs without the device.
 * It does not drive a scanner: its paper is the folder named by the environment variable ADFSPI_PAGES,
 * whose page images are copied, in name order, into the folder given to ADF_SetParameters. The scanner
 * counts as connected while that folder exists. ADFSPI_KEY holds the key byte that GetKeyStatus reports.
 */
#include <dirent.h>
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct
{
    int nScanMode, nScanDPI, nScanSource;
    int nScanArea_x1, nScanArea_y1, nScanArea_x2, nScanArea_y2;
    int nBrightness, nContrast;
    int bAutoBrightnessContrast, bUltrasonicDetect, bStopScanOverlap, bBlankPageRemoval, bPreviewScan;
    int nFileFormat;
} ADF_SETPARAMETERS;

typedef int (*PFSCANNINGCALLBACK)(int nStatus, const char *strFile);

#define SOURCE_FLATBED 1
#define SCAN_STATUS_OUT_OF_LIMIT 3
#define SCAN_STATUS_VSCAN_FAIL 7

static ADF_SETPARAMETERS g_param;
static char g_savePath[4096];
static char g_saveName[1024];

static const char *PagesFolder(void)
{
    const char *dir = getenv("ADFSPI_PAGES");
    struct stat st;
    return dir != NULL && stat(dir, &st) == 0 && S_ISDIR(st.st_mode) ? dir : NULL;
}

static int IsPage(const struct dirent *entry)
{
    return entry->d_name[0] != '.';
}

static int PageList(struct dirent ***list)
{
    const char *dir = PagesFolder();
    int count = dir != NULL ? scandir(dir, list, IsPage, alphasort) : -1;
    return count < 0 ? 0 : count;
}

static void FreeList(struct dirent **list, int count)
{
    while (count > 0)
        free(list[--count]);
    free(list);
}

/* The strings come as UTF-16 (CharSet.Unicode); a null string gives "". */
static void FromUtf16(const char *src, char *dst, size_t size)
{
    size_t inLeft = 0, outLeft = size - 1;
    char *out = dst;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    while (src != NULL && (src[inLeft] != 0 || src[inLeft + 1] != 0))
        inLeft += 2;
    iconv(cd, (char **)&src, &inLeft, &out, &outLeft);
    iconv_close(cd);
    *out = 0;
}

static int CopyFile(const char *from, const char *to)
{
    char buffer[65536];
    size_t n;
    FILE *in = fopen(from, "rb"), *out = in != NULL ? fopen(to, "wb") : NULL;
    if (out == NULL)
    {
        if (in != NULL)
            fclose(in);
        return 0;
    }
    while ((n = fread(buffer, 1, sizeof buffer, in)) > 0)
        fwrite(buffer, 1, n, out);
    fclose(in);
    return fclose(out) == 0;
}

int ADF_Open(void) { return PagesFolder() != NULL; }
int ADF_Close(void) { return 1; }
int ADF_StopScan(void) { return 1; }
int ADF_SetGamma(void *gamma) { (void)gamma; return 1; }
int MnShadingScan(void) { return 0; }

int ADF_GetStatus(void)
{
    struct dirent **list;
    int count = PageList(&list);
    if (count > 0)
        FreeList(list, count);
    return count > 0;
}

int GetKeyStatus(unsigned char *key)
{
    const char *value = getenv("ADFSPI_KEY");
    if (PagesFolder() == NULL)
        return 0;
    *key = (unsigned char)(value != NULL ? strtol(value, NULL, 0) : 0);
    return 1;
}

int ADF_SetParameters(const char *savePath, const char *saveName, ADF_SETPARAMETERS param)
{
    size_t length;
    FromUtf16(savePath, g_savePath, sizeof g_savePath - 1);
    length = strlen(g_savePath);
    if (length > 0 && g_savePath[length - 1] != '/')
        strcat(g_savePath, "/");
    FromUtf16(saveName, g_saveName, sizeof g_saveName);
    g_param = param;
    return 1;
}

/* Scans before it returns: status 1 for each page but the last, 0 for the last, or one error status. */
int ADF_StartScan(PFSCANNINGCALLBACK callback)
{
    struct dirent **list;
    char name[1100], from[8192], to[8192];
    int count, i;
    if (2 * g_param.nScanArea_x2 > 17 * g_param.nScanDPI)
    {
        callback(SCAN_STATUS_OUT_OF_LIMIT, "");
        return 0;
    }
    count = PageList(&list);
    if (count == 0)
    {
        callback(SCAN_STATUS_VSCAN_FAIL, "");
        return 0;
    }
    int pages = g_param.nScanSource == SOURCE_FLATBED || g_param.bPreviewScan ? 1 : count;
    for (i = 0; i < pages; i++)
    {
        if (g_saveName[0] != 0)
            snprintf(name, sizeof name, "%s_%d.%s", g_saveName, i + 1, g_param.nFileFormat == 0 ? "bmp" : "jpg");
        else
            strcpy(name, "preview.bmp");
        snprintf(from, sizeof from, "%s/%s", PagesFolder(), list[i]->d_name);
        snprintf(to, sizeof to, "%s%s", g_savePath, name);
        if (!CopyFile(from, to))
        {
            callback(SCAN_STATUS_VSCAN_FAIL, "");
            break;
        }
        callback(i + 1 < pages ? 1 : 0, name);
    }
    FreeList(list, count);
    return 1;
}
