/*
 * Stand-in for the Windows wintrust.dll on Linux, built as libwintrust.so, which Mono loads for
 * [DllImport("wintrust.dll")] in ElevateAdmin.AuthenticodeTrust. No embedded Authenticode
 * signature is known here, so WinVerifyTrust on a file answers TRUST_E_NOSIGNATURE. Catalogs are
 * plain text files in the folder $CATROOT, one upper-case hex file hash a line: a file is hashed
 * whole from the descriptor that the caller passes (SHA256 or SHA1, with libcrypto), the first
 * catalog by name that lists the hash is found, and WinVerifyTrust on a catalog member answers 0
 * when that catalog lists the member tag.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <openssl/evp.h>
#include "wide.h"

typedef struct { uint32_t size; wchar16 *path; void *handle; void *subject; } file_info;
typedef struct { uint32_t size, version; wchar16 *catalog, *tag, *path; void *handle; uint8_t *hash; uint32_t hashSize; void *context, *admin; } catalog_member;
typedef struct {
    uint32_t size; void *callback, *client; uint32_t ui, revocation, choice; void *file;
    uint32_t action; void *state, *url; uint32_t flags, context; void *signatureSettings;
} trust_data;
typedef struct { uint32_t size; wchar16 path[260]; } catalog_info;
typedef struct { const EVP_MD *algorithm; } admin_context;
typedef struct { char path[PATH_MAX]; } catalog_context;

enum { CHOICE_FILE = 1, CHOICE_CATALOG = 2, ACTION_VERIFY = 1, ACTION_CLOSE = 2 };
#define TRUST_E_NOSIGNATURE ((int)0x800B0100)
#define TRUST_E_SUBJECT_NOT_TRUSTED ((int)0x800B0004)

static int fail(int error) { errno = error; return 0; }

/* Whether the catalog file lists the line, surrounding blanks aside. */
static int catalog_lists(const char *catalog, const char *line)
{
    char text[512];
    FILE *f = fopen(catalog, "r");
    int found = 0;
    while (f && !found && fgets(text, sizeof text, f)) {
        text[strcspn(text, " \t\r\n")] = 0;
        found = text[0] && strcmp(text, line) == 0;
    }
    if (f) fclose(f);
    return found;
}

int WinVerifyTrust(void *window, const void *action, trust_data *data)
{
    (void)window; (void)action;
    if (data->action == ACTION_CLOSE) { free(data->state); data->state = NULL; return 0; }
    data->state = malloc(1);
    if (data->choice != CHOICE_CATALOG) return TRUST_E_NOSIGNATURE;
    const catalog_member *member = data->file;
    char catalog[PATH_MAX], tag[512];
    narrow(member->catalog, catalog, sizeof catalog);
    narrow(member->tag, tag, sizeof tag);
    return catalog_lists(catalog, tag) ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
}

int CryptCATAdminAcquireContext2(void **admin, const void *subsystem, const wchar16 *algorithm, const void *policy, uint32_t flags)
{
    char name[16] = "SHA1";
    (void)subsystem; (void)policy; (void)flags;
    if (algorithm) narrow(algorithm, name, sizeof name);
    const EVP_MD *md = strcasecmp(name, "SHA256") == 0 ? EVP_sha256() : strcasecmp(name, "SHA1") == 0 ? EVP_sha1() : NULL;
    if (!md) return fail(87); /* ERROR_INVALID_PARAMETER */
    admin_context *context = malloc(sizeof *context);
    if (!context) return fail(8);
    context->algorithm = md;
    *admin = context;
    return 1;
}

/* Hashes the whole file from offset 0 without moving the descriptor; a null buffer asks for the size. */
int CryptCATAdminCalcHashFromFileHandle2(void *admin, intptr_t file, uint32_t *size, uint8_t *hash, uint32_t flags)
{
    const EVP_MD *md = ((admin_context *)admin)->algorithm;
    uint32_t needed = EVP_MD_get_size(md);
    unsigned char buffer[65536];
    (void)flags;
    if (!hash) { *size = needed; return 1; }
    if (*size < needed) { *size = needed; return fail(122); } /* ERROR_INSUFFICIENT_BUFFER */
    EVP_MD_CTX *digest = EVP_MD_CTX_new();
    int ok = digest && EVP_DigestInit_ex(digest, md, NULL);
    ssize_t n;
    off_t offset = 0;
    while (ok && (n = pread((int)file, buffer, sizeof buffer, offset)) > 0) { ok = EVP_DigestUpdate(digest, buffer, n); offset += n; }
    int error = ok && n == 0 ? 0 : errno == EBADF ? 6 : 30; /* ERROR_INVALID_HANDLE, ERROR_READ_FAULT */
    unsigned int length = 0;
    ok = !error && EVP_DigestFinal_ex(digest, hash, &length);
    EVP_MD_CTX_free(digest);
    if (!ok) return fail(error ? error : 30);
    *size = length;
    return 1;
}

void *CryptCATAdminEnumCatalogFromHash(void *admin, const uint8_t *hash, uint32_t size, uint32_t flags, void *previous)
{
    const char *root = getenv("CATROOT");
    char hex[2 * 128 + 1], path[PATH_MAX];
    struct dirent **names;
    catalog_context *found = NULL;
    (void)admin; (void)flags; (void)previous;
    if (size > 128) { errno = 87; return NULL; }
    for (uint32_t i = 0; i < size; i++) sprintf(hex + 2 * i, "%02X", hash[i]);
    hex[2 * size] = 0;
    int count = root ? scandir(root, &names, NULL, alphasort) : -1;
    for (int i = 0; i < count; i++) {
        snprintf(path, sizeof path, "%s/%s", root, names[i]->d_name);
        if (!found && names[i]->d_name[0] != '.' && catalog_lists(path, hex) && (found = malloc(sizeof *found))) snprintf(found->path, sizeof found->path, "%s", path);
        free(names[i]);
    }
    if (count >= 0) free(names);
    if (!found) errno = 1168; /* ERROR_NOT_FOUND */
    return found;
}

int CryptCATCatalogInfoFromContext(void *catalog, catalog_info *info, uint32_t flags)
{
    (void)flags;
    return widen(((catalog_context *)catalog)->path, info->path, 260) ? 1 : fail(122);
}

int CryptCATAdminReleaseCatalogContext(void *admin, void *catalog, uint32_t flags) { (void)admin; (void)flags; free(catalog); return 1; }

int CryptCATAdminReleaseContext(void *admin, uint32_t flags) { (void)flags; free(admin); return 1; }
