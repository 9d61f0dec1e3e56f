/* Stand-in for the Windows DLLs CodexHud.Native calls (gdi32, user32, BCrypt), used only off Windows through the
   Mono dllmap in CodexHud.Native.exe.config. Only what Window.cs and NativeCrypto.DecryptGcm ask for; AES-GCM by OpenSSL.
   Build: gcc -shared -fPIC -O2 -o libcodexhud_win32.so win32.c -lcrypto */
#include <stdint.h>
#include <string.h>
#include <openssl/evp.h>
typedef uint16_t WCHAR;
#define STATUS_SUCCESS 0
#define STATUS_NOT_SUPPORTED ((int32_t)0xC00000BB)
#define STATUS_AUTH_TAG_MISMATCH ((int32_t)0xC000A002)

/* gdi32 / user32: no region (HudWindow keeps its rectangle); the rest succeeds and does nothing. */
void *CreateRoundRectRgn(int l, int t, int r, int b, int w, int h) { return NULL; }
int DeleteObject(void *handle) { return 1; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *window, int message, intptr_t wparam, intptr_t lparam) { return 0; }

/* BCrypt: AES-256 in GCM mode (the Electron key is 32 bytes), decryption only. The key object NativeCrypto
   allocates holds the secret. */
typedef struct {
  uint32_t cbSize, dwInfoVersion; unsigned char *pbNonce; uint32_t cbNonce; unsigned char *pbAuthData; uint32_t cbAuthData;
  unsigned char *pbTag; uint32_t cbTag; unsigned char *pbMacContext; uint32_t cbMacContext, cbAAD; uint64_t cbData; uint32_t dwFlags;
} auth_info_t;
static int wequals(const WCHAR *w, const char *s) { for (; *s; w++, s++) if (*w != (WCHAR)*s) return 0; return *w == 0; }
static int provider;

int32_t BCryptOpenAlgorithmProvider(void **algorithm, const WCHAR *id, const WCHAR *implementation, uint32_t flags) {
  if (!wequals(id, "AES")) return STATUS_NOT_SUPPORTED;
  *algorithm = &provider; return STATUS_SUCCESS;
}
int32_t BCryptCloseAlgorithmProvider(void *algorithm, uint32_t flags) { return STATUS_SUCCESS; }
int32_t BCryptSetProperty(void *handle, const WCHAR *property, const unsigned char *input, uint32_t length, uint32_t flags) {
  return wequals(property, "ChainingMode") && wequals((const WCHAR *)input, "ChainingModeGCM") ? STATUS_SUCCESS : STATUS_NOT_SUPPORTED;
}
int32_t BCryptGetProperty(void *handle, const WCHAR *property, unsigned char *output, uint32_t length, uint32_t *result, uint32_t flags) {
  uint32_t value = wequals(property, "ObjectLength") ? 32 : 16; /* ObjectLength: the secret; BlockLength: AES */
  *result = 4; memcpy(output, &value, 4); return STATUS_SUCCESS;
}
int32_t BCryptGenerateSymmetricKey(void *algorithm, void **key, unsigned char *object, uint32_t objectLength, const unsigned char *secret, uint32_t secretLength, uint32_t flags) {
  if (secretLength != 32) return STATUS_NOT_SUPPORTED;
  memcpy(object, secret, 32); *key = object; return STATUS_SUCCESS;
}
int32_t BCryptDestroyKey(void *key) { memset(key, 0, 32); return STATUS_SUCCESS; }
int32_t BCryptDecrypt(unsigned char *key, const unsigned char *input, uint32_t inputLength, auth_info_t *auth, unsigned char *iv, uint32_t ivLength,
                      unsigned char *output, uint32_t outputLength, uint32_t *result, uint32_t flags) {
  EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new(); int n = 0, ok;
  ok = EVP_DecryptInit_ex(ctx, EVP_aes_256_gcm(), NULL, NULL, NULL) == 1
    && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, (int)auth->cbNonce, NULL) == 1
    && EVP_DecryptInit_ex(ctx, NULL, NULL, key, auth->pbNonce) == 1
    && EVP_DecryptUpdate(ctx, output, &n, input, (int)inputLength) == 1
    && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, (int)auth->cbTag, auth->pbTag) == 1
    && EVP_DecryptFinal_ex(ctx, output + n, &n) == 1;
  EVP_CIPHER_CTX_free(ctx);
  *result = ok ? inputLength : 0;
  return ok ? STATUS_SUCCESS : STATUS_AUTH_TAG_MISMATCH;
}
