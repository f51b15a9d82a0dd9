/*
 * Stand-in for the BIOS update service's native pipe library (pipeDll.dll, Pipe.DLL_PATH).
 * It exports the five calls that UpgradeUI's Pipe imports (cdecl) and works on the two
 * anonymous-pipe handles that the service hands the program: whole 260-byte
 * Communication_Message records, read on a thread of its own and written one at a time.
 *
 * Build: x86_64-w64-mingw32-gcc -shared -O2 -o pipeDll.dll pipeDll.c
 */
#include <windows.h>
#include <tlhelp32.h>
#include <stdlib.h>

#define SIZE_COUNT 256
#define EXPORT __declspec(dllexport)

#pragma pack(push, 1)
typedef struct
{
    unsigned int type;
    char messageBody[SIZE_COUNT];
} Communication_Message;
#pragma pack(pop)

typedef int (__cdecl *WndCallback)(Communication_Message message);

typedef struct
{
    HANDLE read;
    HANDLE write;
    WndCallback callback;
    volatile LONG stop;
} PipeClient;

/* Reads or writes all of size bytes; FALSE when the pipe closed or failed first. */
static BOOL TransferAll(HANDLE handle, char *buffer, DWORD size, BOOL isWrite)
{
    DWORD done = 0;
    while (done < size)
    {
        DWORD count = 0;
        BOOL ok = isWrite ? WriteFile(handle, buffer + done, size - done, &count, NULL)
                          : ReadFile(handle, buffer + done, size - done, &count, NULL);
        if (!ok || count == 0)
        {
            return FALSE;
        }
        done += count;
    }
    return TRUE;
}

static DWORD WINAPI ReceiveThread(LPVOID parameter)
{
    PipeClient *client = (PipeClient *)parameter;
    Communication_Message message;
    while (!client->stop && TransferAll(client->read, (char *)&message, sizeof(message), FALSE))
    {
        client->callback(message);
    }
    return 0;
}

EXPORT HANDLE __cdecl InitCommunicationPipeClient(HANDLE clientRead, HANDLE clientWrite)
{
    if (clientRead == NULL || clientWrite == NULL)
    {
        return NULL;
    }
    PipeClient *client = (PipeClient *)calloc(1, sizeof(PipeClient));
    if (client != NULL)
    {
        client->read = clientRead;
        client->write = clientWrite;
    }
    return (HANDLE)client;
}

EXPORT HANDLE __cdecl RegisterRcvMessageCallback(HANDLE handle, int terminalRole, WndCallback callback)
{
    PipeClient *client = (PipeClient *)handle;
    if (client == NULL || callback == NULL)
    {
        return NULL;
    }
    client->callback = callback;
    return CreateThread(NULL, 0, ReceiveThread, client, 0, NULL);
}

EXPORT BOOL __cdecl PipeSendMessage(HANDLE handle, int terminalRole, Communication_Message message)
{
    PipeClient *client = (PipeClient *)handle;
    return client != NULL && TransferAll(client->write, (char *)&message, sizeof(message), TRUE);
}

/* Cancels the receiving thread's blocked read until the thread has ended, then closes all. */
EXPORT void __cdecl ReleasePipe(HANDLE pipeHandle, HANDLE rcvProcess, int terminalRole)
{
    PipeClient *client = (PipeClient *)pipeHandle;
    if (client == NULL)
    {
        return;
    }
    client->stop = 1;
    if (rcvProcess != NULL)
    {
        do
        {
            CancelSynchronousIo(rcvProcess);
        } while (WaitForSingleObject(rcvProcess, 50) == WAIT_TIMEOUT);
        CloseHandle(rcvProcess);
    }
    CloseHandle(client->read);
    CloseHandle(client->write);
    free(client);
}

/* The full path of the parent's executable, in a buffer of this library's; NULL when unknown. */
EXPORT const char *__cdecl GetParentProcessPath(void)
{
    static char path[MAX_PATH];
    DWORD parentId = 0;
    DWORD currentId = GetCurrentProcessId();
    PROCESSENTRY32 entry;
    entry.dwSize = sizeof(entry);

    HANDLE snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
    if (snapshot == INVALID_HANDLE_VALUE)
    {
        return NULL;
    }
    for (BOOL found = Process32First(snapshot, &entry); found; found = Process32Next(snapshot, &entry))
    {
        if (entry.th32ProcessID == currentId)
        {
            parentId = entry.th32ParentProcessID;
            break;
        }
    }
    CloseHandle(snapshot);

    HANDLE parent = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, FALSE, parentId);
    if (parent == NULL)
    {
        return NULL;
    }
    DWORD size = MAX_PATH;
    BOOL ok = QueryFullProcessImageNameA(parent, 0, path, &size);
    CloseHandle(parent);
    return ok ? path : NULL;
}
