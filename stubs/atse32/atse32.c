/*
 * Stands in for the native scan engine atse32.dll that 004's ATSEWrapper imports: the functions it
 * calls, no more. A scan reads the file, works out its SHA-1 and CRC-32, and reports them to the
 * advanced-file-information callback as one VSAFI_CDMD_V1 block (block ID 22) when that block was
 * enabled with VSSetConfig(VSCFG_AFI_EVENT_ENABLE, 22). Windows paths (backslashes) are taken as
 * this host's paths.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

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
    int extractArchive;
    VS_ADV_FILE_INFO_CALLBACK_FUNC callback;
} Session;

static Session sessions[MAX_SESSIONS + 1];

static Session *session(int vsc)
{
    if (vsc < 1 || vsc > MAX_SESSIONS || !sessions[vsc].used)
        return NULL;
    return &sessions[vsc];
}

/* SHA-1 (FIPS 180-4) */
typedef struct { uint32_t h[5]; uint64_t len; uint8_t buf[64]; size_t n; } Sha1;

#define ROL(x, s) (((x) << (s)) | ((x) >> (32 - (s))))

static void sha1_block(Sha1 *c, const uint8_t *p)
{
    uint32_t w[80], a, b, d, e, f, k, t, cc;
    int i;
    for (i = 0; i < 16; i++)
        w[i] = (uint32_t)p[4 * i] << 24 | (uint32_t)p[4 * i + 1] << 16 | (uint32_t)p[4 * i + 2] << 8 | p[4 * i + 3];
    for (; i < 80; i++)
        w[i] = ROL(w[i - 3] ^ w[i - 8] ^ w[i - 14] ^ w[i - 16], 1);
    a = c->h[0]; b = c->h[1]; cc = c->h[2]; d = c->h[3]; e = c->h[4];
    for (i = 0; i < 80; i++) {
        if (i < 20) { f = (b & cc) | (~b & d); k = 0x5A827999; }
        else if (i < 40) { f = b ^ cc ^ d; k = 0x6ED9EBA1; }
        else if (i < 60) { f = (b & cc) | (b & d) | (cc & d); k = 0x8F1BBCDC; }
        else { f = b ^ cc ^ d; k = 0xCA62C1D6; }
        t = ROL(a, 5) + f + e + k + w[i];
        e = d; d = cc; cc = ROL(b, 30); b = a; a = t;
    }
    c->h[0] += a; c->h[1] += b; c->h[2] += cc; c->h[3] += d; c->h[4] += e;
}

static void sha1_init(Sha1 *c)
{
    c->h[0] = 0x67452301; c->h[1] = 0xEFCDAB89; c->h[2] = 0x98BADCFE; c->h[3] = 0x10325476; c->h[4] = 0xC3D2E1F0;
    c->len = 0; c->n = 0;
}

static void sha1_update(Sha1 *c, const uint8_t *p, size_t len)
{
    c->len += len;
    while (len--) {
        c->buf[c->n++] = *p++;
        if (c->n == 64) { sha1_block(c, c->buf); c->n = 0; }
    }
}

static void sha1_final(Sha1 *c, uint8_t out[20])
{
    uint64_t bits = c->len * 8;
    uint8_t pad = 0x80, zero = 0, lenbuf[8];
    int i;
    sha1_update(c, &pad, 1);
    while (c->n != 56)
        sha1_update(c, &zero, 1);
    for (i = 0; i < 8; i++)
        lenbuf[i] = (uint8_t)(bits >> (56 - 8 * i));
    sha1_update(c, lenbuf, 8);
    for (i = 0; i < 20; i++)
        out[i] = (uint8_t)(c->h[i / 4] >> (24 - 8 * (i % 4)));
}

static uint32_t crc32_update(uint32_t crc, const uint8_t *p, size_t len)
{
    int k;
    crc = ~crc;
    while (len--) {
        crc ^= *p++;
        for (k = 0; k < 8; k++)
            crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1u)));
    }
    return ~crc;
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
            sessions[i].extractArchive = 1;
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
    Session *s = session(vsc);
    if (s == NULL)
        return BAD_HANDLE_ERR;
    s->extractArchive = enabled;
    return 0;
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
    Sha1 sha;
    uint32_t crc = 0;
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
        sha1_update(&sha, buf, n);
        crc = crc32_update(crc, buf, n);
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
        block.uiFilter = crc;
        sha1_final(&sha, block.sha1);
        s->callback(vsc, &block.header, para);
    }
    return 0;
}
