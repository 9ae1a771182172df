/* Stand-in for the Windows DLL entry points (kernel32, wintrust) that the service's start-up and the UWP bridge reach under Mono; mapped by <dllmap> in the calling assembly's .dll.config / .exe.config. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* kernel32 OOBEComplete(PBOOL): answers from the machine's state where this machine keeps Windows'
   settings, Mono's registry (the machine store, MONO_REGISTRY_PATH or /etc/mono/registry, a folder
   per key in lower case with the values in values.xml): OOBE is in progress while
   HKLM\SYSTEM\Setup holds OOBEInProgress other than 0; complete with no key, no value, or 0. */
int32_t OOBEComplete(int32_t *isOOBEComplete)
{
    if (isOOBEComplete == 0)
        return 0;
    const char *store = getenv("MONO_REGISTRY_PATH");
    char path[4096];
    snprintf(path, sizeof(path), "%s/LocalMachine/system/setup/values.xml", store ? store : "/etc/mono/registry");
    char values[65536] = { 0 };
    FILE *file = fopen(path, "rb");
    if (file)
    {
        fread(values, 1, sizeof(values) - 1, file);
        fclose(file);
    }
    const char *value = strcasestr(values, "name=\"OOBEInProgress\"");
    value = value ? strchr(value, '>') : 0;
    *isOOBEComplete = !(value && strtol(value + 1, 0, 10) != 0);
    return 1;
}

/* kernel32 GetUserGeoID(GEOCLASS): the user's nation, here the United States (GEOID 244). */
int32_t GetUserGeoID(int32_t geoClass)
{
    return geoClass == 16 ? 244 : -1;
}

/* wintrust WinVerifyTrust(HWND, GUID*, WINTRUST_DATA*) for a file: the stand-in has no certificate
   store to build a chain on, so it never vouches for a signer. It answers from the file itself:
   unreadable CRYPT_E_FILE_ERROR, no Authenticode signature (a PE's security directory, an MSI's
   \005DigitalSignature stream) TRUST_E_NOSIGNATURE, a signature TRUST_E_SUBJECT_NOT_TRUSTED.
   Closing a session succeeds. The path is UTF-8 (Mono's StringToHGlobalAuto off Windows). */
typedef struct
{
    uint32_t cbStruct;
    const char *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct
{
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    void *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

static uint32_t read_u32(const unsigned char *p)
{
    return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24);
}

static int has_authenticode_signature(const unsigned char *data, long size)
{
    static const unsigned char ole[8] = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
    static const char stream[] = "\005DigitalSignature";
    if (size >= 0x40 && data[0] == 'M' && data[1] == 'Z')
    {
        uint32_t pe = read_u32(data + 0x3C);
        if ((uint64_t)pe + 24 + 2 > (uint64_t)size || memcmp(data + pe, "PE\0\0", 4) != 0)
            return 0;
        uint32_t magic = data[pe + 24] | (data[pe + 25] << 8);
        uint64_t security = (uint64_t)pe + 24 + (magic == 0x20B ? 112 : 96) + 4 * 8;
        return security + 8 <= (uint64_t)size && read_u32(data + security + 4) != 0;
    }
    if (size >= 8 && memcmp(data, ole, 8) == 0)
    {
        size_t length = sizeof(stream) - 1;
        for (long i = 0; i + (long)(2 * length) <= size; i++)
        {
            size_t j = 0;
            while (j < length && data[i + 2 * j] == (unsigned char)stream[j] && data[i + 2 * j + 1] == 0)
                j++;
            if (j == length)
                return 1;
        }
    }
    return 0;
}

int32_t WinVerifyTrust(void *hWnd, void *pgActionID, WINTRUST_DATA *pWVTData)
{
    const uint32_t WTD_CHOICE_FILE = 1, WTD_STATEACTION_CLOSE = 2;
    if (pWVTData == 0)
        return (int32_t)0x80070057; /* E_INVALIDARG */
    if (pWVTData->dwStateAction == WTD_STATEACTION_CLOSE)
        return 0;
    if (pWVTData->dwUnionChoice != WTD_CHOICE_FILE || pWVTData->pFile == 0 || pWVTData->pFile->pcwszFilePath == 0)
        return (int32_t)0x80004001; /* E_NOTIMPL */

    /* A Windows path (MONO_IOMAP does not reach native code): its backslashes are separators here. */
    char *path = strdup(pWVTData->pFile->pcwszFilePath);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    FILE *file = fopen(path, "rb");
    free(path);
    if (file == 0)
        return (int32_t)0x80092003; /* CRYPT_E_FILE_ERROR */
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    unsigned char *data = size > 0 ? malloc(size) : 0;
    int signed_file = data != 0 && fread(data, 1, size, file) == (size_t)size && has_authenticode_signature(data, size);
    free(data);
    fclose(file);
    return signed_file ? (int32_t)0x800B0004 /* TRUST_E_SUBJECT_NOT_TRUSTED */ : (int32_t)0x800B0100 /* TRUST_E_NOSIGNATURE */;
}
