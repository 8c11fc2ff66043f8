/*
 * STAND-IN for Winamp, the Windows player that WRC drives through user32 window messages.
 * Built into libuser32.so beside WRC.exe, which Mono loads for DllImport("user32.dll"). It
 * exports only the user32 functions that Winamp.cs imports and answers them as Winamp's main
 * window does. It plays no sound and knows no song titles.
 *
 * Winamp "runs" while the state file exists: its path is WINAMP_STUB_STATE, else
 * /tmp/winamp-stub.state. stubs/winamp creates it, WINAMP_QUIT deletes it, and each message
 * reads and writes it.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WM_COMMAND 0x111
#define WM_USER 0x400

#define TRACK_SECONDS 240
#define VOLUME_STEP 10
#define EQ_SIZE 13

struct state {
	int volume, panning, eq_pos, eq[EQ_SIZE];
	int repeat, shuffle, list_pos, playing, position_ms, eq_shown, playlist_shown;
};

static const char *state_path(void)
{
	const char *path = getenv("WINAMP_STUB_STATE");
	return path && *path ? path : "/tmp/winamp-stub.state";
}

/* Returns 0 when Winamp is not running. A new (empty) state file gives Winamp's start values. */
static int load(struct state *s)
{
	FILE *f = fopen(state_path(), "r");
	int i, n = 0;

	if (!f)
		return 0;
	n += fscanf(f, "%d %d %d", &s->volume, &s->panning, &s->eq_pos);
	for (i = 0; i < EQ_SIZE; i++)
		n += fscanf(f, "%d", &s->eq[i]);
	n += fscanf(f, "%d %d %d %d %d %d %d", &s->repeat, &s->shuffle, &s->list_pos, &s->playing,
		&s->position_ms, &s->eq_shown, &s->playlist_shown);
	fclose(f);
	if (n != 3 + EQ_SIZE + 7) {
		memset(s, 0, sizeof *s);
		s->volume = 200;
		for (i = 0; i < 11; i++)
			s->eq[i] = 31; /* the bands and the preamp at 0 dB */
	}
	return 1;
}

static void save(const struct state *s)
{
	FILE *f = fopen(state_path(), "w");
	int i;

	if (!f)
		return;
	fprintf(f, "%d %d %d", s->volume, s->panning, s->eq_pos);
	for (i = 0; i < EQ_SIZE; i++)
		fprintf(f, " %d", s->eq[i]);
	fprintf(f, " %d %d %d %d %d %d %d\n", s->repeat, s->shuffle, s->list_pos, s->playing,
		s->position_ms, s->eq_shown, s->playlist_shown);
	fclose(f);
}

static int clamp(int value, int low, int high)
{
	return value < low ? low : value > high ? high : value;
}

void *FindWindow(const char *class_name, const char *window_name)
{
	(void)window_name;
	if (!class_name || strcmp(class_name, "Winamp v1.x") != 0 || access(state_path(), F_OK) != 0)
		return NULL;
	return (void *)1;
}

static intptr_t ipc(struct state *s, int data, int id)
{
	switch (id) {
	case 104: /* IPC_ISPLAYING */
		return s->playing;
	case 105: /* IPC_GETOUTPUTTIME */
		return data == 0 ? s->position_ms : data == 1 ? TRACK_SECONDS : -1;
	case 106: /* IPC_JUMPTOTIME */
		if (s->playing == 0)
			return -1;
		if (data > TRACK_SECONDS * 1000)
			return 1;
		s->position_ms = clamp(data, 0, TRACK_SECONDS * 1000);
		return 0;
	case 121: /* IPC_SETPLAYLISTPOS */
		s->list_pos = data;
		return 0;
	case 122: /* IPC_SETVOLUME */
		if (data == -666)
			return s->volume;
		s->volume = clamp(data, 0, 255);
		return 0;
	case 123: /* IPC_SETPANNING */
		if (data == -666)
			return s->panning;
		s->panning = clamp(data, -127, 127);
		return 0;
	case 125: /* IPC_GETLISTPOS */
		return s->list_pos;
	case 126: /* IPC_GETINFO: sample rate, bitrate, channels */
		return data == 0 ? 44100 : data == 1 ? 128 : data == 2 ? 2 : 0;
	case 127: /* IPC_GETEQDATA */
		if (data < 0 || data >= EQ_SIZE)
			return 0;
		s->eq_pos = data;
		return s->eq[data];
	case 128: /* IPC_SETEQDATA */
		s->eq[s->eq_pos] = data;
		return 0;
	case 250: /* IPC_GET_SHUFFLE */
		return s->shuffle;
	case 251: /* IPC_GET_REPEAT */
		return s->repeat;
	case 252: /* IPC_SET_SHUFFLE */
		s->shuffle = data ? 1 : 0;
		return 0;
	case 253: /* IPC_SET_REPEAT */
		s->repeat = data ? 1 : 0;
		return 0;
	}
	return 0;
}

static void command(struct state *s, int id)
{
	switch (id) {
	case 40036: s->eq_shown = !s->eq_shown; break;                      /* WINAMP_EQ_SHOW */
	case 40040: s->playlist_shown = !s->playlist_shown; break;          /* WINAMP_PLAYLIST_SHOW */
	case 40044: if (s->list_pos > 0) s->list_pos--; s->position_ms = 0; break; /* previous */
	case 40045: if (s->playing == 0) s->position_ms = 0; s->playing = 1; break; /* play */
	case 40046: if (s->playing) s->playing = s->playing == 1 ? 3 : 1; break;    /* pause */
	case 40047: s->playing = 0; s->position_ms = 0; break;              /* stop */
	case 40048: s->list_pos++; s->position_ms = 0; break;               /* next */
	case 40058: s->volume = clamp(s->volume + VOLUME_STEP, 0, 255); break; /* volume up */
	case 40059: s->volume = clamp(s->volume - VOLUME_STEP, 0, 255); break; /* volume down */
	}
}

intptr_t SendMessage(void *window, unsigned int message, intptr_t w_param, intptr_t l_param)
{
	struct state s;
	intptr_t result = 0;

	if (!window || !load(&s))
		return 0;
	if (message == WM_COMMAND && (w_param & 0xFFFF) == 40001) { /* WINAMP_QUIT */
		unlink(state_path());
		return 0;
	}
	if (message == WM_USER)
		result = ipc(&s, (int)w_param, (int)l_param);
	else if (message == WM_COMMAND)
		command(&s, (int)(w_param & 0xFFFF));
	save(&s);
	return result;
}

int GetWindowText(void *window, char *text, int max_count)
{
	struct state s;

	if (!window || !text || max_count <= 0 || !load(&s))
		return 0;
	return snprintf(text, max_count, "%d. Track %d - Winamp", s.list_pos + 1, s.list_pos + 1);
}
