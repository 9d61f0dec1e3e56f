/* Stand-in for the Windows DLLs CodexHud.Native calls (gdi32, user32, BCrypt), used only off Windows through the
   Mono dllmap in CodexHud.Native.exe.config. Only what Window.cs and NativeCrypto.DecryptGcm ask for; AES-GCM by OpenSSL.
   Build: gcc -shared -fPIC -O2 -o libcodexhud_win32.so win32.c -lcrypto */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>

typedef uint16_t WCHAR;
#define STATUS_SUCCESS 0
#define STATUS_INVALID_HANDLE ((int32_t)0xC0000008)
#define STATUS_INVALID_PARAMETER ((int32_t)0xC000000D)
#define STATUS_NOT_SUPPORTED ((int32_t)0xC00000BB)
#define STATUS_BUFFER_TOO_SMALL ((int32_t)0xC0000023)
#define STATUS_AUTH_TAG_MISMATCH ((int32_t)0xC000A002)

/* gdi32 / user32: no region (HudWindow keeps its rectangle); the rest succeeds and does nothing. */
void *CreateRoundRectRgn(int l, int t, int r, int b, int w, int h) { return NULL; }
int DeleteObject(void *handle) { return 1; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *window, int message, intptr_t wparam, intptr_t lparam) { return 0; }
intptr_t SendMessageW(void *window, int message, intptr_t wparam, intptr_t lparam) { return 0; }

/* BCrypt: AES in GCM mode, decryption only. */
typedef struct { uint32_t magic; int gcm; } alg_t;
typedef struct { uint32_t magic; unsigned char secret[32]; int length; } key_t_;
typedef struct {
  uint32_t cbSize, dwInfoVersion; unsigned char *pbNonce; uint32_t cbNonce; unsigned char *pbAuthData; uint32_t cbAuthData;
  unsigned char *pbTag; uint32_t cbTag; unsigned char *pbMacContext; uint32_t cbMacContext, cbAAD; uint64_t cbData; uint32_t dwFlags;
} auth_info_t;
#define ALG_MAGIC 0x41455331u
#define KEY_MAGIC 0x4b455931u

static int wequals(const WCHAR *w, const char *s) {
  if (!w) return 0;
  for (; *s; w++, s++) if (*w != (WCHAR)(unsigned char)*s) return 0;
  return *w == 0;
}

int32_t BCryptOpenAlgorithmProvider(void **algorithm, const WCHAR *id, const WCHAR *implementation, uint32_t flags) {
  if (!algorithm) return STATUS_INVALID_PARAMETER;
  if (!wequals(id, "AES")) return STATUS_NOT_SUPPORTED;
  alg_t *a = calloc(1, sizeof *a); a->magic = ALG_MAGIC; *algorithm = a; return STATUS_SUCCESS;
}

int32_t BCryptCloseAlgorithmProvider(void *algorithm, uint32_t flags) {
  alg_t *a = algorithm; if (!a || a->magic != ALG_MAGIC) return STATUS_INVALID_HANDLE;
  a->magic = 0; free(a); return STATUS_SUCCESS;
}

int32_t BCryptSetProperty(void *handle, const WCHAR *property, const unsigned char *input, uint32_t length, uint32_t flags) {
  alg_t *a = handle; if (!a || a->magic != ALG_MAGIC) return STATUS_INVALID_HANDLE;
  if (!wequals(property, "ChainingMode")) return STATUS_NOT_SUPPORTED;
  if (!input || length < 2 || ((const WCHAR *)input)[length / 2 - 1] != 0) return STATUS_INVALID_PARAMETER;
  if (!wequals((const WCHAR *)input, "ChainingModeGCM")) return STATUS_NOT_SUPPORTED;
  a->gcm = 1; return STATUS_SUCCESS;
}

int32_t BCryptGetProperty(void *handle, const WCHAR *property, unsigned char *output, uint32_t length, uint32_t *result, uint32_t flags) {
  alg_t *a = handle; if (!a || a->magic != ALG_MAGIC) return STATUS_INVALID_HANDLE;
  uint32_t value;
  if (wequals(property, "ObjectLength")) value = sizeof(key_t_);
  else if (wequals(property, "BlockLength")) value = 16;
  else return STATUS_NOT_SUPPORTED;
  if (result) *result = 4;
  if (!output || length < 4) return STATUS_BUFFER_TOO_SMALL;
  memcpy(output, &value, 4); return STATUS_SUCCESS;
}

int32_t BCryptGenerateSymmetricKey(void *algorithm, void **key, unsigned char *object, uint32_t objectLength, const unsigned char *secret, uint32_t secretLength, uint32_t flags) {
  alg_t *a = algorithm; if (!a || a->magic != ALG_MAGIC) return STATUS_INVALID_HANDLE;
  if (!key || !a->gcm || !secret || (secretLength != 16 && secretLength != 24 && secretLength != 32)) return STATUS_INVALID_PARAMETER;
  key_t_ *k = object && objectLength >= sizeof(key_t_) ? (key_t_ *)object : NULL;
  if (!k) return STATUS_BUFFER_TOO_SMALL;
  k->magic = KEY_MAGIC; memcpy(k->secret, secret, secretLength); k->length = (int)secretLength; *key = k; return STATUS_SUCCESS;
}

int32_t BCryptDestroyKey(void *key) {
  key_t_ *k = key; if (!k || k->magic != KEY_MAGIC) return STATUS_INVALID_HANDLE;
  memset(k, 0, sizeof *k); return STATUS_SUCCESS;
}

int32_t BCryptDecrypt(void *key, const unsigned char *input, uint32_t inputLength, void *padding, unsigned char *iv, uint32_t ivLength,
                      unsigned char *output, uint32_t outputLength, uint32_t *result, uint32_t flags) {
  key_t_ *k = key; auth_info_t *auth = padding;
  if (!k || k->magic != KEY_MAGIC) return STATUS_INVALID_HANDLE;
  if (!auth || !auth->pbNonce || !auth->cbNonce || !auth->pbTag || auth->cbTag < 12 || auth->cbTag > 16 || !result) return STATUS_INVALID_PARAMETER;
  *result = inputLength;
  if (!output) return STATUS_SUCCESS;
  if (outputLength < inputLength) return STATUS_BUFFER_TOO_SMALL;
  const EVP_CIPHER *cipher = k->length == 16 ? EVP_aes_128_gcm() : k->length == 24 ? EVP_aes_192_gcm() : EVP_aes_256_gcm();
  EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new(); int n = 0, ok = ctx != NULL;
  ok = ok && EVP_DecryptInit_ex(ctx, cipher, NULL, NULL, NULL) == 1;
  ok = ok && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, (int)auth->cbNonce, NULL) == 1;
  ok = ok && EVP_DecryptInit_ex(ctx, NULL, NULL, k->secret, auth->pbNonce) == 1;
  if (ok && auth->pbAuthData && auth->cbAuthData) ok = EVP_DecryptUpdate(ctx, NULL, &n, auth->pbAuthData, (int)auth->cbAuthData) == 1;
  if (ok && inputLength) ok = EVP_DecryptUpdate(ctx, output, &n, input, (int)inputLength) == 1;
  ok = ok && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, (int)auth->cbTag, auth->pbTag) == 1;
  int tagOk = ok && EVP_DecryptFinal_ex(ctx, output + n, &n) == 1;
  if (ctx) EVP_CIPHER_CTX_free(ctx);
  if (!ok) return STATUS_INVALID_PARAMETER;
  if (!tagOk) { memset(output, 0, inputLength); *result = 0; return STATUS_AUTH_TAG_MISMATCH; }
  return STATUS_SUCCESS;
}
