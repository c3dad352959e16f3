/*
 * A plain stand-in for Windows' Remote Desktop Services session API (wtsapi32.dll), built as
 * libwtsapi32.so for Mono. It holds the five entry points that GarlaLix calls, and reads the
 * sessions from the text file named by the environment variable WTS_SESSIONS, one session a line:
 * session id, user name, client name, tab-separated. Strings are UTF-8, as Mono marshals them.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WTS_USER_NAME 5
#define WTS_CLIENT_NAME 10

typedef struct
{
    uint32_t SessionId;
    char *pWinStationName;
    uint32_t State;
} WTSSessionInfo;

typedef struct
{
    uint32_t id;
    char user[256];
    char client[256];
} Session;

static char no_station_name[] = "";

/* Reads the sessions file into a new array; returns the count, or -1 when it can't be read. */
static int read_sessions(Session **out)
{
    const char *path = getenv("WTS_SESSIONS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[600];
    int count = 0;
    *out = NULL;
    if (!file)
    {
        return -1;
    }
    while (fgets(line, sizeof line, file))
    {
        Session s;
        line[strcspn(line, "\r\n")] = '\0';
        if (sscanf(line, "%u\t%255[^\t]\t%255[^\t]", &s.id, s.user, s.client) != 3)
        {
            continue;
        }
        *out = realloc(*out, (count + 1) * sizeof(Session));
        (*out)[count++] = s;
    }
    fclose(file);
    return count;
}

void *WTSOpenServer(const char *server_name)
{
    (void)server_name;
    return malloc(1);
}

void WTSCloseServer(void *server)
{
    free(server);
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

int WTSEnumerateSessions(void *server, int32_t reserved, uint32_t version, WTSSessionInfo **sessions, int32_t *count)
{
    Session *held;
    int n = read_sessions(&held);
    (void)server; (void)reserved; (void)version;
    if (n < 0)
    {
        return 0;
    }
    *sessions = calloc(n ? n : 1, sizeof(WTSSessionInfo));
    for (int i = 0; i < n; i++)
    {
        (*sessions)[i].SessionId = held[i].id;
        (*sessions)[i].pWinStationName = no_station_name;
        (*sessions)[i].State = 0; /* WTSActive */
    }
    *count = n;
    free(held);
    return 1;
}

int WTSQuerySessionInformation(void *server, uint32_t session_id, int32_t info_class, char **buffer, int32_t *bytes)
{
    Session *held;
    int n = read_sessions(&held);
    int found = 0;
    (void)server;
    for (int i = 0; i < n && !found; i++)
    {
        if (held[i].id == session_id && (info_class == WTS_USER_NAME || info_class == WTS_CLIENT_NAME))
        {
            *buffer = strdup(info_class == WTS_USER_NAME ? held[i].user : held[i].client);
            *bytes = (int32_t)strlen(*buffer) + 1;
            found = 1;
        }
    }
    free(held);
    return found;
}
