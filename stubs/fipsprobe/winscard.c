/* Stand-in for the Windows PC/SC library winscard.dll as FipsProbe64 calls it, for Linux/Mono
   (mapped by the dllmap in FipsProbe64.exe.config). It presents the readers named in the
   environment variable SCARD_READERS, separated by ';' (none when it is unset or empty), read when
   the context is established. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE ((int32_t)0x80100003)
#define SCARD_E_INSUFFICIENT_BUFFER ((int32_t)0x80100008)
#define SCARD_E_NO_READERS_AVAILABLE ((int32_t)0x8010002E)

struct context
{
    char *readers; /* "A\0B\0\0" */
    int32_t size;  /* bytes, both NULs at the end included */
};

int32_t SCardEstablishContext(int32_t scope, void *reserved1, void *reserved2, void **ctx)
{
    const char *env = getenv("SCARD_READERS");
    size_t len = env == NULL ? 0 : strlen(env);
    struct context *c = calloc(1, sizeof *c);
    c->readers = calloc(len + 2, 1);
    int32_t n = 0;
    for (size_t i = 0; i < len; i++)
    {
        if (env[i] != ';') c->readers[n++] = env[i];
        else if (n > 0 && c->readers[n - 1] != '\0') c->readers[n++] = '\0';
    }
    if (n > 0 && c->readers[n - 1] != '\0') c->readers[n++] = '\0';
    c->size = n > 0 ? n + 1 : 0;
    *ctx = c;
    return SCARD_S_SUCCESS;
}

int32_t SCardReleaseContext(void *ctx)
{
    struct context *c = ctx;
    if (c == NULL) return SCARD_E_INVALID_HANDLE;
    free(c->readers);
    free(c);
    return SCARD_S_SUCCESS;
}

/* Without a buffer only the size is given back; the groups filter is not used. */
int32_t SCardListReadersA(void *ctx, const char *groups, char *readers, int32_t *size)
{
    struct context *c = ctx;
    if (c == NULL) return SCARD_E_INVALID_HANDLE;
    if (c->size == 0) return SCARD_E_NO_READERS_AVAILABLE;
    if (readers != NULL)
    {
        if (*size < c->size)
        {
            *size = c->size;
            return SCARD_E_INSUFFICIENT_BUFFER;
        }
        memcpy(readers, c->readers, c->size);
    }
    *size = c->size;
    return SCARD_S_SUCCESS;
}
