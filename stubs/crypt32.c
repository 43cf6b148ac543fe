/*
 * Stand-in for Windows DPAPI (crypt32.dll CryptProtectData / CryptUnprotectData) and for
 * kernel32.dll LocalFree, as LauncherAuth P/Invokes them, for running the launcher under Mono on
 * Linux. It is not Windows DPAPI and makes no claim to its format.
 *
 * Protect encrypts with AES-256-GCM (Debian's libcrypto) under a per-user 32-byte key that is
 * created on first use at $HOME/.config/chronicle-dpapi.key with mode 0600. A blob is
 * "CDP1" | 12-byte random nonce | ciphertext | 16-byte tag, with the 4-byte magic as associated
 * data. Unprotect returns FALSE for a blob it did not make or that was altered. Output buffers are
 * malloc'ed; LocalFree frees them and returns NULL. Description, entropy, prompt and flags are
 * ignored.
 *
 * Build: gcc -shared -fPIC -O2 -o build/libcrypt32.so stubs/crypt32.c -lcrypto
 * Load:  LD_LIBRARY_PATH=build LD_PRELOAD=$PWD/build/libcrypt32.so mono build/ChronicleLauncher.exe
 */
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

/* LauncherAuth's DATA_BLOB: an int count, then a pointer (sequential layout). */
typedef struct {
    int32_t cbData;
    unsigned char *pbData;
} DATA_BLOB;

#define MAGIC "CDP1"
#define MAGIC_LEN 4
#define NONCE_LEN 12
#define TAG_LEN 16
#define KEY_LEN 32

static int read_key(const char *path, unsigned char key[KEY_LEN])
{
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0)
        return -1;
    struct stat st;
    ssize_t n = -1;
    if (fstat(fd, &st) == 0 && st.st_size == KEY_LEN)
        n = read(fd, key, KEY_LEN);
    close(fd);
    return n == KEY_LEN ? 0 : -1;
}

/* Loads the user's key, creating it on first use. A new key is written to a private temp file
 * and linked into place, so two first callers end up with the same key. */
static int load_key(unsigned char key[KEY_LEN])
{
    const char *home = getenv("HOME");
    if (home == NULL || home[0] == '\0') {
        struct passwd *pw = getpwuid(getuid());
        if (pw == NULL)
            return -1;
        home = pw->pw_dir;
    }
    char dir[4096], path[4096], temp[4096];
    if (snprintf(dir, sizeof dir, "%s/.config", home) >= (int)sizeof dir
        || snprintf(path, sizeof path, "%s/chronicle-dpapi.key", dir) >= (int)sizeof path
        || snprintf(temp, sizeof temp, "%s.%ld.tmp", path, (long)getpid()) >= (int)sizeof temp)
        return -1;
    if (read_key(path, key) == 0)
        return 0;
    if (mkdir(dir, 0700) != 0 && errno != EEXIST)
        return -1;
    unsigned char fresh[KEY_LEN];
    if (RAND_bytes(fresh, KEY_LEN) != 1)
        return -1;
    unlink(temp);
    int fd = open(temp, O_WRONLY | O_CREAT | O_EXCL | O_CLOEXEC, 0600);
    if (fd < 0)
        return -1;
    int ok = write(fd, fresh, KEY_LEN) == KEY_LEN && fsync(fd) == 0;
    close(fd);
    if (ok && link(temp, path) != 0 && errno != EEXIST)
        ok = 0;
    unlink(temp);
    OPENSSL_cleanse(fresh, KEY_LEN);
    if (!ok)
        return -1;
    /* Whoever linked first won; everyone reads the file that is in place. */
    return read_key(path, key);
}

int CryptProtectData(DATA_BLOB *pDataIn, const void *szDataDescr, void *pOptionalEntropy,
                     void *pvReserved, void *pPromptStruct, int dwFlags, DATA_BLOB *pDataOut)
{
    (void)szDataDescr; (void)pOptionalEntropy; (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    if (pDataOut == NULL)
        return 0;
    pDataOut->cbData = 0;
    pDataOut->pbData = NULL;
    if (pDataIn == NULL || pDataIn->cbData < 0 || (pDataIn->cbData > 0 && pDataIn->pbData == NULL)
        || pDataIn->cbData > INT32_MAX - (MAGIC_LEN + NONCE_LEN + TAG_LEN))
        return 0;

    unsigned char key[KEY_LEN];
    if (load_key(key) != 0)
        return 0;
    int plainLen = pDataIn->cbData;
    int total = MAGIC_LEN + NONCE_LEN + plainLen + TAG_LEN;
    unsigned char *out = malloc((size_t)total);
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    unsigned char *nonce = out + MAGIC_LEN;
    unsigned char *body = nonce + NONCE_LEN;
    int len = 0, fin = 0, ok = out != NULL && ctx != NULL;
    if (ok) {
        memcpy(out, MAGIC, MAGIC_LEN);
        ok = RAND_bytes(nonce, NONCE_LEN) == 1
            && EVP_EncryptInit_ex(ctx, EVP_aes_256_gcm(), NULL, NULL, NULL) == 1
            && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, NONCE_LEN, NULL) == 1
            && EVP_EncryptInit_ex(ctx, NULL, NULL, key, nonce) == 1
            && EVP_EncryptUpdate(ctx, NULL, &len, out, MAGIC_LEN) == 1
            && EVP_EncryptUpdate(ctx, body, &len, pDataIn->pbData, plainLen) == 1
            && EVP_EncryptFinal_ex(ctx, body + len, &fin) == 1
            && len + fin == plainLen
            && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG_LEN, body + plainLen) == 1;
    }
    EVP_CIPHER_CTX_free(ctx);
    OPENSSL_cleanse(key, KEY_LEN);
    if (!ok) {
        free(out);
        return 0;
    }
    pDataOut->cbData = total;
    pDataOut->pbData = out;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *pDataIn, void *ppszDataDescr, void *pOptionalEntropy,
                       void *pvReserved, void *pPromptStruct, int dwFlags, DATA_BLOB *pDataOut)
{
    (void)ppszDataDescr; (void)pOptionalEntropy; (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    if (pDataOut == NULL)
        return 0;
    pDataOut->cbData = 0;
    pDataOut->pbData = NULL;
    if (pDataIn == NULL || pDataIn->pbData == NULL || pDataIn->cbData < MAGIC_LEN + NONCE_LEN + TAG_LEN
        || memcmp(pDataIn->pbData, MAGIC, MAGIC_LEN) != 0)
        return 0;

    unsigned char key[KEY_LEN];
    if (load_key(key) != 0)
        return 0;
    const unsigned char *nonce = pDataIn->pbData + MAGIC_LEN;
    const unsigned char *body = nonce + NONCE_LEN;
    int plainLen = pDataIn->cbData - MAGIC_LEN - NONCE_LEN - TAG_LEN;
    /* One spare byte so an empty plaintext still gets a non-NULL buffer. */
    unsigned char *out = malloc((size_t)plainLen + 1);
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int len = 0, fin = 0, ok = out != NULL && ctx != NULL;
    if (ok) {
        ok = EVP_DecryptInit_ex(ctx, EVP_aes_256_gcm(), NULL, NULL, NULL) == 1
            && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, NONCE_LEN, NULL) == 1
            && EVP_DecryptInit_ex(ctx, NULL, NULL, key, nonce) == 1
            && EVP_DecryptUpdate(ctx, NULL, &len, pDataIn->pbData, MAGIC_LEN) == 1
            && EVP_DecryptUpdate(ctx, out, &len, body, plainLen) == 1
            && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG_LEN, (void *)(body + plainLen)) == 1
            /* Fails when the tag does not match: another key, or altered bytes. */
            && EVP_DecryptFinal_ex(ctx, out + len, &fin) == 1
            && len + fin == plainLen;
    }
    EVP_CIPHER_CTX_free(ctx);
    OPENSSL_cleanse(key, KEY_LEN);
    if (!ok) {
        if (out != NULL)
            OPENSSL_cleanse(out, (size_t)plainLen + 1);
        free(out);
        return 0;
    }
    pDataOut->cbData = plainLen;
    pDataOut->pbData = out;
    return 1;
}

void *LocalFree(void *hMem)
{
    free(hMem);
    return NULL;
}
