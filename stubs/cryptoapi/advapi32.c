/*
 * Stand-in for the Windows CryptoAPI (advapi32), which is not on these machines.
 * It holds only the provider enumeration that `new CPCrypto_PInvoke()` runs, and answers
 * that no crypto provider is installed: CryptEnumProviders fails with ERROR_NO_MORE_ITEMS
 * at the first index. Mono reads SetLastError from errno after the call.
 * Built by the test and example projects as libAdvapi32.so next to BrareRia.dll.
 */
#include <errno.h>
#include <stdint.h>

#define ERROR_NO_MORE_ITEMS 259

int CryptEnumProviders(uint32_t dwIndex, void *pdwReserved, uint32_t dwFlags,
                       uint32_t *pdwProvType, void *pszProvName, uint32_t *pcbProvName)
{
    (void)dwIndex; (void)pdwReserved; (void)dwFlags;
    (void)pdwProvType; (void)pszProvName; (void)pcbProvName;
    errno = ERROR_NO_MORE_ITEMS;
    return 0;
}
