/* Stand-in for the Hypersecu vendor library HS2003-pkcs11.dll (the driver of a HYP2003 token),
   built as a shared object under that name beside FipsProbe64.exe. ftpk_probe answers the FIPS
   line of the token in the given reader. The tokens are given in the environment variable
   HS2003_TOKENS as "reader=line" entries separated by ';'; a reader without an entry holds no
   token and gets NULL. There is no test_export, so FipsProbe64 asks the readers. */
#include <stdlib.h>
#include <string.h>

static char line[512];

const char *ftpk_probe(void *ctx, const char *reader)
{
    const char *p = getenv("HS2003_TOKENS");
    size_t rlen = strlen(reader);
    if (ctx == NULL || p == NULL) return NULL;
    while (*p != '\0')
    {
        const char *end = strchr(p, ';');
        if (end == NULL) end = p + strlen(p);
        if ((size_t)(end - p) > rlen && strncmp(p, reader, rlen) == 0 && p[rlen] == '=')
        {
            size_t n = end - p - rlen - 1;
            if (n >= sizeof line) n = sizeof line - 1;
            memcpy(line, p + rlen + 1, n);
            line[n] = '\0';
            return line;
        }
        p = *end == ';' ? end + 1 : end;
    }
    return NULL;
}
