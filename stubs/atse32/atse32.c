/*
 * Stands in for the native scan engine atse32.dll that 004's ATSEWrapper imports: the functions it
 * calls, no more. A scan reads the file, works out its SHA-1 (nettle) and CRC-32 (zlib), and reports
 * them to the advanced-file-information callback as one VSAFI_CDMD_V1 block (block ID 22) when that
 * block was enabled with VSSetConfig(VSCFG_AFI_EVENT_ENABLE, 22). Windows paths (backslashes) are
 * taken as this host's paths.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <nettle/sha1.h>
#include <zlib.h>

#define MAX_SESSIONS 16
#define VSCFG_AFI_EVENT_ENABLE 0x0100FFFDu
#define VSCFG_AFI_EVENT_DISABLE 0x0100FFFCu
#define AFI_CDMD_V1_ID 22u
#define PARA_ERR (-99)
#define OPEN_R_ERR (-94)
#define READ_ERR (-96)
#define BAD_HANDLE_ERR (-86)

typedef struct VSAFIH {
    uint32_t uiID;
    uint32_t uiVersion;
    uint32_t uiStatus;
    uint32_t uiSize;
    struct VSAFIH *pNext;
} VSAFIH;

typedef struct {
    VSAFIH header;
    uint32_t uiFilter;
    uint8_t sha1[20];
} VSAFI_CDMD_V1;

typedef int32_t (*VS_ADV_FILE_INFO_CALLBACK_FUNC)(int32_t vsc, VSAFIH *pVSAFIH, void *pPara);

typedef struct {
    int used;
    int cdmdEnabled;
    VS_ADV_FILE_INFO_CALLBACK_FUNC callback;
} Session;

static Session sessions[MAX_SESSIONS + 1];

static Session *session(int vsc)
{
    if (vsc < 1 || vsc > MAX_SESSIONS || !sessions[vsc].used)
        return NULL;
    return &sessions[vsc];
}

int VSInit(int callerID, const char *logID, int oldCfgSession, int *newSession)
{
    int i;
    if (newSession == NULL)
        return PARA_ERR;
    for (i = 1; i <= MAX_SESSIONS; i++) {
        if (!sessions[i].used) {
            memset(&sessions[i], 0, sizeof(Session));
            sessions[i].used = 1;
            *newSession = i;
            return 0;
        }
    }
    return -98;
}

int VSQuit(int vsc)
{
    Session *s = session(vsc);
    if (s == NULL)
        return BAD_HANDLE_ERR;
    s->used = 0;
    return 0;
}

int VSSetAdvFileInfoCallBackFunc(int vsc, VS_ADV_FILE_INFO_CALLBACK_FUNC pfn)
{
    Session *s = session(vsc);
    if (s == NULL)
        return BAD_HANDLE_ERR;
    s->callback = pfn;
    return 0;
}

int VSAddProcessExtName(int vsc, const char *ext)
{
    if (session(vsc) == NULL)
        return BAD_HANDLE_ERR;
    return ext == NULL ? PARA_ERR : 0;
}

int VSSetExtractArchiveFlag(int vsc, int enabled)
{
    return session(vsc) == NULL ? BAD_HANDLE_ERR : 0;
}

int VSSetConfig(int vsc, uint32_t cfgID, uint32_t newValue, int *oldValue)
{
    Session *s = session(vsc);
    if (s == NULL)
        return BAD_HANDLE_ERR;
    if ((cfgID == VSCFG_AFI_EVENT_ENABLE || cfgID == VSCFG_AFI_EVENT_DISABLE) && newValue == AFI_CDMD_V1_ID) {
        if (oldValue != NULL)
            *oldValue = s->cdmdEnabled;
        s->cdmdEnabled = (cfgID == VSCFG_AFI_EVENT_ENABLE);
        return 0;
    }
    if (oldValue != NULL)
        *oldValue = 0;
    return 0;
}

int VSVirusScanFile(int vsc, const char *file, void *para)
{
    Session *s = session(vsc);
    FILE *f;
    char path[4096];
    char *c;
    uint8_t buf[8192];
    size_t n;
    struct sha1_ctx sha;
    uLong crc = crc32(0L, Z_NULL, 0);
    VSAFI_CDMD_V1 block;

    if (s == NULL)
        return BAD_HANDLE_ERR;
    if (file == NULL || strlen(file) >= sizeof(path))
        return PARA_ERR;
    strcpy(path, file);
    for (c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    f = fopen(path, "rb");
    if (f == NULL)
        return OPEN_R_ERR;
    sha1_init(&sha);
    while ((n = fread(buf, 1, sizeof(buf), f)) > 0) {
        sha1_update(&sha, n, buf);
        crc = crc32(crc, buf, (uInt)n);
    }
    if (ferror(f)) {
        fclose(f);
        return READ_ERR;
    }
    fclose(f);

    if (s->cdmdEnabled && s->callback != NULL) {
        memset(&block, 0, sizeof(block));
        block.header.uiID = AFI_CDMD_V1_ID;
        block.header.uiVersion = 1;
        block.header.uiSize = sizeof(block);
        block.header.pNext = NULL;
        block.uiFilter = (uint32_t)crc;
        sha1_digest(&sha, SHA1_DIGEST_SIZE, block.sha1);
        s->callback(vsc, &block.header, para);
    }
    return 0;
}
