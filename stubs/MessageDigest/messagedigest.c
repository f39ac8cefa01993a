/* Stands in for the native libMessageDigest.dll that 003's OSCEServerWrapper calls:
 * GetMD5Hash writes the MD5 digest of the input as 32 lowercase hex digits (NUL-terminated) into
 * the caller's buffer. The digest itself comes from nettle. Returns 0, or 1 when the buffer holds
 * fewer than 33 characters (nothing written then). */
#include <stdint.h>
#include <stdio.h>
#include <nettle/md5.h>

uint32_t GetMD5Hash(const uint8_t *input, uint32_t inputLen, char *pszHash, int hashLen)
{
    struct md5_ctx ctx;
    uint8_t digest[MD5_DIGEST_SIZE];
    int i;

    if (pszHash == NULL || hashLen < 2 * MD5_DIGEST_SIZE + 1)
        return 1;

    md5_init(&ctx);
    md5_update(&ctx, inputLen, input);
    md5_digest(&ctx, MD5_DIGEST_SIZE, digest);

    for (i = 0; i < MD5_DIGEST_SIZE; i++)
        sprintf(pszHash + 2 * i, "%02x", digest[i]);
    pszHash[2 * MD5_DIGEST_SIZE] = '\0';
    return 0;
}
