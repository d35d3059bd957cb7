/*
 * Stand-in for Windows' ole32.dll, for runs under Mono on Linux (built as libole32.so and found
 * through LD_LIBRARY_PATH). CoCreateInstance makes the Shell Link object only: it keeps the path,
 * arguments, working directory and description that ShortCut sets, and IPersistFile::Save writes
 * them to the named file as lines "Path=", "Arguments=", "WorkingDirectory=", "Description=" (text,
 * not Windows' .lnk format). Any other class: REGDB_E_CLASSNOTREG; other methods: E_NOTIMPL.
 */
#include <stddef.h>
#include <stdio.h>
#include <string.h>
#include "wide.h"

typedef int32_t HRESULT;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

#define OLE_GUID(first) { first, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } }
static const GUID CLSID_ShellLink = OLE_GUID(0x00021401);
static const GUID IID_IUnknown = OLE_GUID(0x00000000);
static const GUID IID_IShellLinkW = OLE_GUID(0x000214F9);
static const GUID IID_IPersistFile = OLE_GUID(0x0000010B);

enum { PATH, ARGUMENTS, WORKING_DIRECTORY, DESCRIPTION, FIELDS };
static const char *FieldNames[FIELDS] = { "Path", "Arguments", "WorkingDirectory", "Description" };

typedef struct
{
    void **shellLink;   /* IShellLinkW vtable */
    void **persistFile; /* IPersistFile vtable */
    int references;
    char *fields[FIELDS];
} ShellLink;

static ShellLink *FromShellLink(void *self) { return (ShellLink *)self; }
static ShellLink *FromPersistFile(void *self) { return (ShellLink *)((char *)self - offsetof(ShellLink, persistFile)); }

static HRESULT QueryInterface(ShellLink *link, const GUID *iid, void **result)
{
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID)))
        *result = &link->shellLink;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID)))
        *result = &link->persistFile;
    else
    {
        *result = NULL;
        return E_NOINTERFACE;
    }
    link->references++;
    return S_OK;
}

static uint32_t Release(ShellLink *link)
{
    int left = --link->references;
    if (left == 0)
    {
        for (int i = 0; i < FIELDS; i++)
            free(link->fields[i]);
        free(link);
    }
    return (uint32_t)left;
}

static HRESULT SetField(ShellLink *link, int field, const WCHAR *value)
{
    free(link->fields[field]);
    link->fields[field] = ToUtf8(value);
    return S_OK;
}

static HRESULT NotImplemented(void) { return E_NOTIMPL; }

static HRESULT LinkQueryInterface(void *self, const GUID *iid, void **result) { return QueryInterface(FromShellLink(self), iid, result); }
static uint32_t LinkAddRef(void *self) { return (uint32_t)++FromShellLink(self)->references; }
static uint32_t LinkRelease(void *self) { return Release(FromShellLink(self)); }
static HRESULT SetDescription(void *self, const WCHAR *value) { return SetField(FromShellLink(self), DESCRIPTION, value); }
static HRESULT SetWorkingDirectory(void *self, const WCHAR *value) { return SetField(FromShellLink(self), WORKING_DIRECTORY, value); }
static HRESULT SetArguments(void *self, const WCHAR *value) { return SetField(FromShellLink(self), ARGUMENTS, value); }
static HRESULT SetPath(void *self, const WCHAR *value) { return SetField(FromShellLink(self), PATH, value); }

static HRESULT FileQueryInterface(void *self, const GUID *iid, void **result) { return QueryInterface(FromPersistFile(self), iid, result); }
static uint32_t FileAddRef(void *self) { return (uint32_t)++FromPersistFile(self)->references; }
static uint32_t FileRelease(void *self) { return Release(FromPersistFile(self)); }

static HRESULT Save(void *self, const WCHAR *fileName, int remember)
{
    ShellLink *link = FromPersistFile(self);
    char *name = ToUtf8(fileName);
    FILE *file = fopen(name, "w");
    free(name);
    if (!file)
        return E_FAIL;
    for (int i = 0; i < FIELDS; i++)
        fprintf(file, "%s=%s\n", FieldNames[i], link->fields[i] ? link->fields[i] : "");
    return fclose(file) == 0 ? S_OK : E_FAIL;
}

/* IShellLinkW in Windows' order: IUnknown, GetPath, GetIDList, SetIDList, GetDescription,
   SetDescription, GetWorkingDirectory, SetWorkingDirectory, GetArguments, SetArguments, GetHotkey,
   SetHotkey, GetShowCmd, SetShowCmd, GetIconLocation, SetIconLocation, SetRelativePath, Resolve,
   SetPath. */
static void *ShellLinkVtable[] = {
    LinkQueryInterface, LinkAddRef, LinkRelease,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    SetDescription, NotImplemented, SetWorkingDirectory, NotImplemented, SetArguments,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    NotImplemented, NotImplemented, SetPath,
};

/* IPersistFile: IUnknown, GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile. */
static void *PersistFileVtable[] = {
    FileQueryInterface, FileAddRef, FileRelease,
    NotImplemented, NotImplemented, NotImplemented, Save, NotImplemented, NotImplemented,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **result)
{
    if (memcmp(clsid, &CLSID_ShellLink, sizeof(GUID)))
    {
        *result = NULL;
        return REGDB_E_CLASSNOTREG;
    }
    ShellLink *link = calloc(1, sizeof(ShellLink));
    link->shellLink = ShellLinkVtable;
    link->persistFile = PersistFileVtable;
    link->references = 1;
    HRESULT hr = QueryInterface(link, iid, result);
    Release(link);
    return hr;
}
