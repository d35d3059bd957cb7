/*
 * Stand-in for the few Windows kernel32.dll functions the updater calls, for runs under Mono on
 * Linux (built as libkernel32.so and found through LD_LIBRARY_PATH): the console calls succeed
 * with nothing to do, and GetPrivateProfileStringW reads a key of a section from an INI file.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include "wide.h"

int AttachConsole(int processId) { return 1; }
uint32_t AllocConsole(void) { return 1; }
int FreeConsole(void) { return 1; }

/* Writes UTF-8 text as UTF-16 into buffer, at most size - 1 units and a terminating zero; returns
   the number of units written before the zero. */
static uint32_t ToUtf16(const char *text, WCHAR *buffer, uint32_t size)
{
    const unsigned char *in = (const unsigned char *)text;
    uint32_t written = 0;
    if (size == 0)
        return 0;
    while (*in)
    {
        uint32_t c = *in++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        for (; more > 0 && (*in & 0xC0) == 0x80; more--)
            c = c << 6 | (*in++ & 0x3F);
        if (c >= 0x10000)
        {
            if (written + 2 > size - 1)
                break;
            c -= 0x10000;
            buffer[written++] = (WCHAR)(0xD800 + (c >> 10));
            buffer[written++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        }
        else
        {
            if (written + 1 > size - 1)
                break;
            buffer[written++] = (WCHAR)c;
        }
    }
    buffer[written] = 0;
    return written;
}

static char *Trim(char *text)
{
    while (isspace((unsigned char)*text))
        text++;
    char *end = text + strlen(text);
    while (end > text && isspace((unsigned char)end[-1]))
        *--end = 0;
    return text;
}

/* Copies the value of key in [section] of fileName (both names without regard to case), or the
   default when the file, section or key is missing, into buffer; returns its length. */
uint32_t GetPrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *defaultValue,
                                  WCHAR *buffer, uint32_t size, const WCHAR *fileName)
{
    char *sectionName = ToUtf8(section), *keyName = ToUtf8(key), *name = ToUtf8(fileName);
    char *value = ToUtf8(defaultValue), line[4096];
    int inSection = 0;
    FILE *file = fopen(name, "r");
    while (file && fgets(line, sizeof line, file))
    {
        char *text = Trim(line), *equals = strchr(text, '=');
        size_t length = strlen(text);
        if (text[0] == '[' && length > 1 && text[length - 1] == ']')
        {
            text[length - 1] = 0;
            inSection = strcasecmp(Trim(text + 1), sectionName) == 0;
        }
        else if (inSection && equals)
        {
            *equals = 0;
            if (strcasecmp(Trim(text), keyName) == 0)
            {
                free(value);
                value = strdup(Trim(equals + 1));
                break;
            }
        }
    }
    if (file)
        fclose(file);
    uint32_t written = ToUtf16(value, buffer, size);
    free(sectionName);
    free(keyName);
    free(name);
    free(value);
    return written;
}
