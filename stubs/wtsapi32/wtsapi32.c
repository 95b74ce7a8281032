/*
 * Stand-in for the Windows session API: wtsapi32's WTSQuerySessionInformationW and WTSFreeMemory,
 * and kernel32's WTSGetActiveConsoleSessionId, built into libwtsapi32.so for Mono.
 * The session table comes from the environment variable WTS_SESSIONS: entries
 * "id:protocol:state:user:domain" separated by spaces, protocol (0 console, 1 ICA, 2 RDP) and
 * state (0 WTSActive ... 4 WTSDisconnected ...) as the Windows numbers. Unset, there is one active
 * console session 1 of the current user.
 */
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_SESSIONS 64

typedef struct
{
	uint32_t id, protocol, state;
	char user[64], domain[64];
} session_t;

static int load_sessions(session_t *sessions)
{
	const char *env = getenv("WTS_SESSIONS");
	char buf[4096], *save = NULL, *entry;
	int count = 0;

	memset(sessions, 0, sizeof(session_t) * MAX_SESSIONS);
	if (env == NULL)
	{
		struct passwd *pw = getpwuid(getuid());
		sessions[0].id = 1;
		snprintf(sessions[0].user, sizeof sessions[0].user, "%s", pw ? pw->pw_name : "");
		gethostname(sessions[0].domain, sizeof sessions[0].domain - 1);
		return 1;
	}
	snprintf(buf, sizeof buf, "%s", env);
	for (entry = strtok_r(buf, " ", &save); entry != NULL && count < MAX_SESSIONS; entry = strtok_r(NULL, " ", &save))
	{
		session_t *s = &sessions[count];
		if (sscanf(entry, "%u:%u:%u:%63[^:]:%63s", &s->id, &s->protocol, &s->state, s->user, s->domain) >= 3)
			count++;
	}
	return count;
}

static void *wide_string(const char *text, uint32_t *bytes)
{
	size_t i, len = strlen(text);
	uint16_t *wide = malloc((len + 1) * sizeof(uint16_t));
	for (i = 0; i <= len; i++)
		wide[i] = (unsigned char)text[i];
	*bytes = (uint32_t)((len + 1) * sizeof(uint16_t));
	return wide;
}

static void *number(uint32_t value, uint32_t size, uint32_t *bytes)
{
	void *data = malloc(size);
	if (size == sizeof(uint16_t))
		*(uint16_t *)data = (uint16_t)value;
	else
		*(uint32_t *)data = value;
	*bytes = size;
	return data;
}

/* WTS_INFO_CLASS: 4 WTSSessionId, 5 WTSUserName, 7 WTSDomainName, 8 WTSConnectState, 16 WTSClientProtocolType */
int WTSQuerySessionInformationW(void *server, uint32_t session_id, int info_class, void **buffer, uint32_t *bytes)
{
	session_t sessions[MAX_SESSIONS];
	int i, count = load_sessions(sessions);

	(void)server;
	for (i = 0; i < count; i++)
	{
		if (sessions[i].id != session_id)
			continue;
		switch (info_class)
		{
		case 4: *buffer = number(sessions[i].id, sizeof(uint32_t), bytes); return 1;
		case 5: *buffer = wide_string(sessions[i].user, bytes); return 1;
		case 7: *buffer = wide_string(sessions[i].domain, bytes); return 1;
		case 8: *buffer = number(sessions[i].state, sizeof(uint32_t), bytes); return 1;
		case 16: *buffer = number(sessions[i].protocol, sizeof(uint16_t), bytes); return 1;
		default: return 0;
		}
	}
	return 0;
}

void WTSFreeMemory(void *memory)
{
	free(memory);
}

/* The first console session in state WTSActive, else 0xFFFFFFFF. */
uint32_t WTSGetActiveConsoleSessionId(void)
{
	session_t sessions[MAX_SESSIONS];
	int i, count = load_sessions(sessions);

	for (i = 0; i < count; i++)
	{
		if (sessions[i].protocol == 0 && sessions[i].state == 0)
			return sessions[i].id;
	}
	return 0xFFFFFFFF;
}
