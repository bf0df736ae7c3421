/*
 * Stand-in for napaapi, the native Soldemex host's library, which can't be had here.
 * It keeps the hooks that SaxonUtil.Bridge registers and the error message that ERExt sets,
 * and gives native callers one call per hook, which goes through the registered hook,
 * and a way to read and clear the error state. Strings are UTF-8 bytes and their length.
 */
#include <stdlib.h>
#include <string.h>

typedef void* (*BeginTransformHook)(void);
typedef void (*EndTransformHook)(void* transformerHandle);
typedef void (*TransformFileToBufferHook)(void* self, const char* sourceXmlFile, int sourceXmlFileLength,
    const char* xsltFileName, int xsltFileNameLength, int* size);
typedef void (*GetBufferHook)(void* self, char* buffer, int bufferSize, int* bufferLength);
typedef void (*TransformStringToFileHook)(void* self, const char* sourceXml, int sourceXmlLength,
    const char* xsltFileName, int xsltFileNameLength, const char* destinationFile, int destinationFileLength);

static BeginTransformHook g_beginTransform;
static EndTransformHook g_endTransform;
static TransformFileToBufferHook g_transformFileToBuffer;
static GetBufferHook g_getBuffer;
static TransformStringToFileHook g_transformStringToFile;

static char* g_errorMessage;
static int g_errorLength;

/* Registration, called by the bridge's SaxonUtilSoldemexAssemblyInitializer.Initialize(). */

void RegisterSaxonTransformer_BeginTransform(BeginTransformHook hook) { g_beginTransform = hook; }
void RegisterSaxonTransformer_EndTransform(EndTransformHook hook) { g_endTransform = hook; }
void RegisterSaxonTransformer_TransformFileToBuffer(TransformFileToBufferHook hook) { g_transformFileToBuffer = hook; }
void RegisterSaxonTransformer_GetBuffer(GetBufferHook hook) { g_getBuffer = hook; }
void RegisterSaxonTransformer_TransformStringToFile(TransformStringToFileHook hook) { g_transformStringToFile = hook; }

/* Error state, set by ERExt.SetSoldemexErrorState() when a hook fails. */

void SetSoldemexErrorState(const char* message, int length)
{
    free(g_errorMessage);
    g_errorMessage = malloc(length);
    memcpy(g_errorMessage, message, length);
    g_errorLength = length;
}

/* Copies at most bufferSize bytes of the message; returns its whole length, 0 when no call failed. */
int GetSoldemexErrorState(char* buffer, int bufferSize)
{
    memcpy(buffer, g_errorMessage, g_errorLength < bufferSize ? g_errorLength : bufferSize);
    return g_errorLength;
}

void ClearSoldemexErrorState(void)
{
    free(g_errorMessage);
    g_errorMessage = NULL;
    g_errorLength = 0;
}

/* Native callers' calls, each through its registered hook. */

void* SaxonTransformer_BeginTransform(void)
{
    return g_beginTransform();
}

void SaxonTransformer_EndTransform(void* transformerHandle)
{
    g_endTransform(transformerHandle);
}

void SaxonTransformer_TransformFileToBuffer(void* self, const char* sourceXmlFile, int sourceXmlFileLength,
    const char* xsltFileName, int xsltFileNameLength, int* size)
{
    g_transformFileToBuffer(self, sourceXmlFile, sourceXmlFileLength, xsltFileName, xsltFileNameLength, size);
}

void SaxonTransformer_GetBuffer(void* self, char* buffer, int bufferSize, int* bufferLength)
{
    g_getBuffer(self, buffer, bufferSize, bufferLength);
}

void SaxonTransformer_TransformStringToFile(void* self, const char* sourceXml, int sourceXmlLength,
    const char* xsltFileName, int xsltFileNameLength, const char* destinationFile, int destinationFileLength)
{
    g_transformStringToFile(self, sourceXml, sourceXmlLength, xsltFileName, xsltFileNameLength,
        destinationFile, destinationFileLength);
}
