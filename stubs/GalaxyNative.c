/*
 * Stand-in for the native library GalaxyNative and the online service behind it, neither of
 * which can be had here. It exports the functions that the C# classes in src/ call, under the
 * names of their DllImports, and keeps the service's data in a plain text file, server-data.txt,
 * read at the first Init and written back at each Shutdown. Built with gcc -shared -fPIC into
 * libGalaxyNative.so (see GalaxyNative.targets).
 */
#define _GNU_SOURCE
#include <errno.h>
#include <inttypes.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
/* Appends a zeroed element to a growing array and points at it. */
#define PUSH(array, count) ((array) = realloc((array), ((count) + 1) * sizeof *(array)), \
	memset(&(array)[(count)], 0, sizeof *(array)), &(array)[(count)++])

static const char *text(const char *s) { return s ? s : ""; }
static char *dup(const char *s) { return strdup(text(s)); }
static int word(const char *const *words, int count, const char *s)
{
	for (int i = 0; i < count; i++)
		if (!strcmp(words[i], s))
			return i;
	return 0;
}

/* ---- Errors: the slot is per thread, so a listener deleted by the finalizer keeps the caller's ---- */

enum { UNAUTHORIZED_ACCESS, INVALID_ARGUMENT, INVALID_STATE, RUNTIME_ERROR };
static const char *const error_names[] = { "UnauthorizedAccessError", "InvalidArgumentError", "InvalidStateError", "RuntimeError" };
typedef struct { int set, type; char msg[512]; } Error;
static _Thread_local Error error;
static int error_manager;

static void ok(void) { error.set = 0; }
static void fail(int type, const char *format, ...)
{
	va_list args;
	va_start(args, format);
	vsnprintf(error.msg, sizeof error.msg, format, args);
	va_end(args);
	error.type = type;
	error.set = 1;
}

EXPORT Error *_GalaxyAPI_GetError(void) { return error.set ? &error : NULL; }
EXPORT void *_GalaxyFactory_GetErrorManager(void) { return &error_manager; }
EXPORT Error *_IErrorManager_GetLastError(void *manager) { return error.set ? &error : NULL; }
EXPORT const char *_IError_GetName(Error *e) { return error_names[e->type]; }
EXPORT const char *_IError_GetMsg(Error *e) { return e->msg; }
EXPORT int _IError_GetType(Error *e) { return e->type; }

/* ---- The service's data ---- */

typedef struct { char *key, *value; } Pair;
typedef struct { Pair *at; int n; } Pairs;
typedef struct { double a, b; } StatValue;  /* a: the value, or an avgrate's summed count; b: its summed session length */
typedef struct { int unlocked; uint32_t time; } AchievementValue;
typedef struct { char *name; int type; } StatDef;
typedef struct { char *name; int visible; char *display, *description; } AchievementDef;
typedef struct { uint64_t user; int score; uint64_t order; } Score;
typedef struct { char *name; int sort, display_type; char *display; Score *scores; int nscores; } Board;
typedef struct { uint64_t id; char *login, *persona; StatValue *stats; AchievementValue *achievements; Pairs data, presence; } User;

enum { STAT_INT, STAT_FLOAT, STAT_AVGRATE };
static const char *const stat_types[] = { "int", "float", "avgrate" };
static const char *const sort_methods[] = { "none", "ascending", "descending" };
static const char *const display_types[] = { "none", "number", "seconds", "milliseconds" };

static struct {
	char *client, *avatars;
	StatDef *stats; int nstats;
	AchievementDef *achievements; int nachievements;
	Board *boards; int nboards;
	User *users; int nusers;
	uint64_t last_order;
} server;

static Pair *pair_find(Pairs *pairs, const char *key)
{
	for (int i = 0; i < pairs->n; i++)
		if (!strcmp(pairs->at[i].key, text(key)))
			return &pairs->at[i];
	return NULL;
}

static void pair_set(Pairs *pairs, const char *key, const char *value)
{
	Pair *pair = pair_find(pairs, key);
	if (!pair) {
		pair = PUSH(pairs->at, pairs->n);
		pair->key = dup(key);
	}
	free(pair->value);
	pair->value = dup(value);
}

static void pair_delete(Pairs *pairs, const char *key)
{
	Pair *pair = pair_find(pairs, key);
	if (pair) {
		free(pair->key);
		free(pair->value);
		memmove(pair, pair + 1, (--pairs->n - (pair - pairs->at)) * sizeof *pair);
	}
}

static void pairs_clear(Pairs *pairs)
{
	while (pairs->n)
		pair_delete(pairs, pairs->at[0].key);
}

static User *user_by_id(uint64_t id)
{
	for (int i = 0; i < server.nusers; i++)
		if (server.users[i].id == id)
			return &server.users[i];
	return NULL;
}

static User *user_add(uint64_t id, const char *login, const char *persona)
{
	User *user = PUSH(server.users, server.nusers);
	user->id = id;
	user->login = dup(login);
	user->persona = dup(persona);
	user->stats = calloc(server.nstats + 1, sizeof *user->stats);
	user->achievements = calloc(server.nachievements + 1, sizeof *user->achievements);
	return user;
}

static int stat_find(const char *name)
{
	for (int i = 0; i < server.nstats; i++)
		if (!strcmp(server.stats[i].name, text(name)))
			return i;
	return -1;
}

static int achievement_find(const char *name)
{
	for (int i = 0; i < server.nachievements; i++)
		if (!strcmp(server.achievements[i].name, text(name)))
			return i;
	return -1;
}

static Board *board_find(const char *name)
{
	for (int i = 0; i < server.nboards; i++)
		if (!strcmp(server.boards[i].name, text(name)))
			return &server.boards[i];
	return NULL;
}

static void server_clear(void)
{
	free(server.client);
	free(server.avatars);
	for (int i = 0; i < server.nstats; i++)
		free(server.stats[i].name);
	for (int i = 0; i < server.nachievements; i++) {
		free(server.achievements[i].name);
		free(server.achievements[i].display);
		free(server.achievements[i].description);
	}
	for (int i = 0; i < server.nboards; i++) {
		free(server.boards[i].name);
		free(server.boards[i].display);
		free(server.boards[i].scores);
	}
	for (int i = 0; i < server.nusers; i++) {
		User *user = &server.users[i];
		free(user->login);
		free(user->persona);
		free(user->stats);
		free(user->achievements);
		pairs_clear(&user->data);
		free(user->data.at);
		pairs_clear(&user->presence);
		free(user->presence.at);
	}
	free(server.stats);
	free(server.achievements);
	free(server.boards);
	free(server.users);
	memset(&server, 0, sizeof server);
}

/* One record of the file; definitions are read in pass 0, users in pass 1, what users hold in pass 2. */
static void server_record(char **field, int count, int pass)
{
	const char *kind = field[0];
	if (pass == 0) {
		if (!strcmp(kind, "client") && count > 1) {
			free(server.client);
			server.client = dup(field[1]);
		} else if (!strcmp(kind, "avatars") && count > 1) {
			free(server.avatars);
			server.avatars = dup(field[1]);
		} else if (!strcmp(kind, "stat") && count > 2) {
			StatDef *stat = PUSH(server.stats, server.nstats);
			stat->name = dup(field[1]);
			stat->type = word(stat_types, 3, field[2]);
		} else if (!strcmp(kind, "achievement") && count > 4) {
			AchievementDef *achievement = PUSH(server.achievements, server.nachievements);
			achievement->name = dup(field[1]);
			achievement->visible = atoi(field[2]);
			achievement->display = dup(field[3]);
			achievement->description = dup(field[4]);
		} else if (!strcmp(kind, "leaderboard") && count > 4) {
			Board *board = PUSH(server.boards, server.nboards);
			board->name = dup(field[1]);
			board->sort = word(sort_methods, 3, field[2]);
			board->display_type = word(display_types, 4, field[3]);
			board->display = dup(field[4]);
		}
	} else if (pass == 1) {
		if (!strcmp(kind, "user") && count > 3)
			user_add(strtoull(field[1], NULL, 10), field[2], field[3]);
	} else if (!strcmp(kind, "score") && count > 4) {
		Board *board = board_find(field[1]);
		if (board) {
			Score *score = PUSH(board->scores, board->nscores);
			score->user = strtoull(field[2], NULL, 10);
			score->score = atoi(field[3]);
			score->order = strtoull(field[4], NULL, 10);
			if (score->order > server.last_order)
				server.last_order = score->order;
		}
	} else {
		User *user = count > 3 ? user_by_id(strtoull(field[1], NULL, 10)) : NULL;
		int stat = user ? stat_find(field[2]) : -1, achievement = user ? achievement_find(field[2]) : -1;
		if (!user)
			return;
		if (!strcmp(kind, "statvalue") && count > 4 && stat >= 0)
			user->stats[stat] = (StatValue){ atof(field[3]), atof(field[4]) };
		else if (!strcmp(kind, "unlocked") && achievement >= 0)
			user->achievements[achievement] = (AchievementValue){ 1, (uint32_t)strtoul(field[3], NULL, 10) };
		else if (!strcmp(kind, "userdata"))
			pair_set(&user->data, field[2], field[3]);
		else if (!strcmp(kind, "presence"))
			pair_set(&user->presence, field[2], field[3]);
	}
}

/* Reads folder/server-data.txt; a missing file is an empty server. -1 when it can't be read. */
static int server_load(const char *folder)
{
	char path[4096], *line = NULL, **lines = NULL;
	size_t size = 0;
	int count = 0;
	snprintf(path, sizeof path, "%s/server-data.txt", folder);
	FILE *file = fopen(path, "r");
	if (!file && errno != ENOENT)
		return -1;
	while (file && getline(&line, &size, file) >= 0)
		*PUSH(lines, count) = strdup(line);
	free(line);
	int bad = file && ferror(file);
	if (file)
		fclose(file);
	if (!bad)
		server_clear();
	for (int pass = 0; pass < 3 && !bad; pass++) {
		for (int i = 0; i < count; i++) {
			char *copy = strdup(lines[i]), *field[6], *rest = copy;
			int fields = 0;
			copy[strcspn(copy, "\r\n")] = 0;
			while (rest && fields < 6)
				field[fields++] = strsep(&rest, "\t");
			if (copy[0] && copy[0] != '#')
				server_record(field, fields, pass);
			free(copy);
		}
	}
	for (int i = 0; i < count; i++)
		free(lines[i]);
	free(lines);
	return bad ? -1 : 0;
}

/* Writes the service's data to folder/server-data.txt; -1 when it can't be written. */
static int server_save(const char *folder)
{
	char path[4096];
	snprintf(path, sizeof path, "%s/server-data.txt", folder);
	FILE *file = fopen(path, "w");
	if (!file)
		return -1;
	if (server.client)
		fprintf(file, "client\t%s\n", server.client);
	if (server.avatars)
		fprintf(file, "avatars\t%s\n", server.avatars);
	for (int i = 0; i < server.nstats; i++)
		fprintf(file, "stat\t%s\t%s\n", server.stats[i].name, stat_types[server.stats[i].type]);
	for (int i = 0; i < server.nachievements; i++) {
		AchievementDef *a = &server.achievements[i];
		fprintf(file, "achievement\t%s\t%d\t%s\t%s\n", a->name, a->visible, a->display, a->description);
	}
	for (int i = 0; i < server.nboards; i++) {
		Board *b = &server.boards[i];
		fprintf(file, "leaderboard\t%s\t%s\t%s\t%s\n", b->name, sort_methods[b->sort], display_types[b->display_type], b->display);
	}
	for (int i = 0; i < server.nusers; i++)
		fprintf(file, "user\t%" PRIu64 "\t%s\t%s\n", server.users[i].id, server.users[i].login, server.users[i].persona);
	for (int i = 0; i < server.nusers; i++) {
		User *u = &server.users[i];
		for (int j = 0; j < server.nstats; j++)
			if (u->stats[j].a || u->stats[j].b)
				fprintf(file, "statvalue\t%" PRIu64 "\t%s\t%.17g\t%.17g\n", u->id, server.stats[j].name, u->stats[j].a, u->stats[j].b);
		for (int j = 0; j < server.nachievements; j++)
			if (u->achievements[j].unlocked)
				fprintf(file, "unlocked\t%" PRIu64 "\t%s\t%u\n", u->id, server.achievements[j].name, u->achievements[j].time);
		for (int j = 0; j < u->data.n; j++)
			fprintf(file, "userdata\t%" PRIu64 "\t%s\t%s\n", u->id, u->data.at[j].key, u->data.at[j].value);
		for (int j = 0; j < u->presence.n; j++)
			fprintf(file, "presence\t%" PRIu64 "\t%s\t%s\n", u->id, u->presence.at[j].key, u->presence.at[j].value);
	}
	for (int i = 0; i < server.nboards; i++)
		for (int j = 0; j < server.boards[i].nscores; j++) {
			Score *s = &server.boards[i].scores[j];
			fprintf(file, "score\t%s\t%" PRIu64 "\t%d\t%" PRIu64 "\n", server.boards[i].name, s->user, s->score, s->order);
		}
	return fclose(file) ? -1 : 0;
}

/* ---- Listeners and the one registrar that serves all instances ---- */

enum { AUTH = 1, PERSONA_DATA_CHANGED, STATS_RETRIEVE, STATS_STORE, ACHIEVEMENT_CHANGED };
typedef void (*Callback)(void);
typedef struct { uint32_t type; Callback on[3]; } Listener;
typedef struct { uint32_t type; Listener *listener; } Registration;

static pthread_mutex_t registrar_lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static int registrar;
static Registration *registered;
static int nregistered, delivering;

/* Takes the listener out under the given type, or under every type with 0. */
static void unregister(uint32_t type, Listener *listener)
{
	pthread_mutex_lock(&registrar_lock);
	for (int i = 0; i < nregistered; i++)
		if (registered[i].listener == listener && (!type || registered[i].type == type))
			registered[i].listener = NULL;
	pthread_mutex_unlock(&registrar_lock);
}

/* Calls slot `on` of every listener registered under the type, with the arguments its kind takes. */
static void notify(uint32_t type, int on, uint64_t id, uint32_t value, const char *name)
{
	pthread_mutex_lock(&registrar_lock);
	delivering++;
	for (int i = 0, count = nregistered; i < count; i++) {
		Listener *listener = registered[i].listener;
		Callback call = listener && registered[i].type == type ? listener->on[on] : NULL;
		if (!call)
			continue;
		if (type == ACHIEVEMENT_CHANGED)
			((void (*)(const char *))call)(name);
		else if (type == PERSONA_DATA_CHANGED || (type == STATS_RETRIEVE && on == 1))
			((void (*)(uint64_t, uint32_t))call)(id, value);
		else if (type == STATS_RETRIEVE)
			((void (*)(uint64_t))call)(id);
		else if (on == 1)
			((void (*)(uint32_t))call)(value);
		else
			call();
	}
	delivering--;
	pthread_mutex_unlock(&registrar_lock);
}

EXPORT void *_IListenerRegistrar_Register(void *self, uint32_t type, Listener *listener)
{
	ok();
	pthread_mutex_lock(&registrar_lock);
	int found = 0, kept = 0;
	for (int i = 0; i < nregistered; i++) {
		found |= registered[i].listener == listener && registered[i].type == type;
		if (registered[i].listener || delivering)
			registered[kept++] = registered[i];
	}
	nregistered = kept;
	if (listener && !found)
		*PUSH(registered, nregistered) = (Registration){ type, listener };
	pthread_mutex_unlock(&registrar_lock);
	return NULL;
}

EXPORT void *_IListenerRegistrar_Unregister(void *self, uint32_t type, Listener *listener)
{
	ok();
	unregister(type, listener);
	return NULL;
}

static Listener *listener_create(uint32_t type)
{
	ok();
	Listener *listener = calloc(1, sizeof *listener);
	listener->type = type;
	return listener;
}

static void *listener_delete(Listener *listener)
{
	ok();
	pthread_mutex_lock(&registrar_lock);
	unregister(0, listener);
	free(listener);
	pthread_mutex_unlock(&registrar_lock);
	return NULL;
}

/* Sets the callbacks of a listener of the given kind; a listener of another kind is refused. */
static void listener_events(uint32_t type, Listener *listener, Callback first, Callback second, Callback third)
{
	ok();
	if (listener->type != type) {
		fail(INVALID_ARGUMENT, "the listener is not of type %u", type);
		return;
	}
	listener->on[0] = first;
	listener->on[1] = second;
	listener->on[2] = third;
}

#define LISTENER(Name, TYPE) \
	EXPORT Listener *_IListener_Create##Name(void) { return listener_create(TYPE); } \
	EXPORT void *_IListener_Delete##Name(Listener *listener) { return listener_delete(listener); } \
	EXPORT uint32_t _IListener_##Name##Type(void) { ok(); return TYPE; }
LISTENER(AuthListener, AUTH)
LISTENER(PersonaDataChangedListener, PERSONA_DATA_CHANGED)
LISTENER(StatsAndAchievementsRetrieveListener, STATS_RETRIEVE)
LISTENER(StatsAndAchievementsStoreListener, STATS_STORE)
LISTENER(AchievementChangedListener, ACHIEVEMENT_CHANGED)

EXPORT void _IListener_RegisterAuthListenerEvents(Listener *l, Callback success, Callback failure, Callback lost)
{
	listener_events(AUTH, l, success, failure, lost);
}
EXPORT void _IListener_RegisterPersonaDataChangedListenerEvents(Listener *l, Callback changed)
{
	listener_events(PERSONA_DATA_CHANGED, l, changed, NULL, NULL);
}
EXPORT void _IListener_RegisterStatsAndAchievementsRetrieveListenerEvents(Listener *l, Callback success, Callback failure)
{
	listener_events(STATS_RETRIEVE, l, success, failure, NULL);
}
EXPORT void _IListener_RegisterStatsAndAchievementsStoreListenerEvents(Listener *l, Callback success, Callback failure)
{
	listener_events(STATS_STORE, l, success, failure, NULL);
}
EXPORT void _IListener_RegisterAchievementChangedListenerEvents(Listener *l, Callback unlocked)
{
	listener_events(ACHIEVEMENT_CHANGED, l, unlocked, NULL, NULL);
}

/* ---- Instances: GalaxyAPI's own, and those of GalaxyFactory ---- */

typedef struct Instance Instance;
typedef struct { Instance *owner; } Face;  /* what the user, friends and stats pointers point at */
enum { OP_SIGN_IN, OP_LOST, OP_USER_DATA, OP_PERSONA, OP_RETRIEVE, OP_STORE, OP_UNLOCKED, OP_BOARDS, OP_GLOBAL, OP_AROUND, OP_FOR_USERS };
typedef struct { int kind; uint64_t id; uint32_t a, b; char *name; uint64_t *ids; } Op;
typedef struct { uint64_t id; char *persona; } Known;
typedef struct { uint64_t id; StatValue *stats; AchievementValue *achievements; } Copy;
typedef struct { uint32_t rank; int score; uint64_t user; } Entry;

struct Instance {
	Face user, friends, stats;
	int started;
	char *folder;
	uint64_t me;  /* the signed-in user */
	int signed_in, logged_on, data_loaded, boards_loaded, entries_loaded;
	Pairs data;
	Known *known; int nknown;
	Copy *copies; int ncopies;
	Entry *entries; int nentries;
	Op *ops; int nops;  /* what the next ProcessData delivers */
};

static Instance api;
static Instance **instances, *current;
static int ninstances;

static Instance *instance_at(int i) { return i == 0 ? &api : i <= ninstances ? instances[i - 1] : NULL; }

static int started_count(void)
{
	int count = 0;
	for (int i = 0; instance_at(i); i++)
		count += instance_at(i)->started;
	return count;
}

static void session_clear(Instance *g)
{
	g->me = 0;
	g->signed_in = g->logged_on = g->data_loaded = g->boards_loaded = g->entries_loaded = 0;
	pairs_clear(&g->data);
	for (int i = 0; i < g->nknown; i++)
		free(g->known[i].persona);
	for (int i = 0; i < g->ncopies; i++) {
		free(g->copies[i].stats);
		free(g->copies[i].achievements);
	}
	for (int i = 0; i < g->nops; i++) {
		free(g->ops[i].name);
		free(g->ops[i].ids);
	}
	free(g->known);
	free(g->copies);
	free(g->entries);
	free(g->ops);
	g->known = NULL;
	g->copies = NULL;
	g->entries = NULL;
	g->ops = NULL;
	g->nknown = g->ncopies = g->nentries = g->nops = 0;
}

static void init(Instance *g, const char *id, const char *secret, const char *folder, int local)
{
	struct stat status;
	ok();
	if (g->started)
		return;
	if (!*text(id) || !*text(secret))
		fail(INVALID_ARGUMENT, "the client ID and secret must not be empty");
	else if (local && (stat(text(folder), &status) || !S_ISDIR(status.st_mode)))
		fail(INVALID_ARGUMENT, "the peer path '%s' is no folder", text(folder));
	else if (!started_count() && server_load(folder))
		fail(RUNTIME_ERROR, "can't read %s/server-data.txt", folder);
	else {
		session_clear(g);
		free(g->folder);
		g->folder = dup(folder);
		g->user.owner = g->friends.owner = g->stats.owner = g;
		g->started = 1;
	}
}

static void shutdown_instance(Instance *g)
{
	ok();
	if (!g->started)
		return;
	if (server_save(g->folder)) {
		fail(RUNTIME_ERROR, "can't write %s/server-data.txt", g->folder);
		return;
	}
	g->started = 0;
	session_clear(g);
	if (!started_count()) {
		pthread_mutex_lock(&registrar_lock);
		for (int i = 0; i < nregistered; i++)
			registered[i].listener = NULL;
		pthread_mutex_unlock(&registrar_lock);
	}
}

static Op *queue(Instance *g, int kind)
{
	Op *op = PUSH(g->ops, g->nops);
	op->kind = kind;
	return op;
}

static void deliver(Instance *g, Op *op);

/* Delivers what was queued before this call, in order; what the listeners queue waits for the next. */
static void process(Instance *g)
{
	ok();
	for (int left = g->nops; left > 0 && g->started && g->nops > 0; left--) {
		Op op = g->ops[0];
		memmove(g->ops, g->ops + 1, --g->nops * sizeof op);
		deliver(g, &op);
		free(op.name);
		free(op.ids);
	}
}

static void *face(Instance *g, Face *f)
{
	ok();
	return g && g->started ? f : NULL;
}

EXPORT void _GalaxyAPI_Init(const char *id, const char *secret, int throw_exceptions) { init(&api, id, secret, ".", 0); }
EXPORT void _GalaxyAPI_InitLocal(const char *id, const char *secret, const char *path, int throw_exceptions) { init(&api, id, secret, path, 1); }
EXPORT void _GalaxyAPI_Shutdown(void) { shutdown_instance(&api); }
EXPORT void _GalaxyAPI_ProcessData(void) { process(&api); }
EXPORT void *_GalaxyAPI_User(void) { return face(&api, &api.user); }
EXPORT void *_GalaxyAPI_Friends(void) { return face(&api, &api.friends); }
EXPORT void *_GalaxyAPI_Stats(void) { return face(&api, &api.stats); }
EXPORT void *_GalaxyAPI_ListenerRegistrar(void) { return face(&api, (Face *)&registrar); }

EXPORT Instance *_GalaxyFactory_GetInstance(void) { ok(); return current; }

EXPORT Instance *_GalaxyFactory_CreateInstance(void)
{
	ok();
	current = calloc(1, sizeof *current);
	*PUSH(instances, ninstances) = current;
	return current;
}

EXPORT void _GalaxyFactory_ResetInstance(void)
{
	ok();
	if (!current)
		return;
	shutdown_instance(current);
	for (int i = 0; i < ninstances; i++)
		if (instances[i] == current)
			memmove(&instances[i], &instances[i + 1], (--ninstances - i) * sizeof *instances);
	session_clear(current);
	free(current->folder);
	free(current);
	current = NULL;
}

EXPORT void _IGalaxy_Init(Instance *g, const char *id, const char *secret, int throw_exceptions) { init(g, id, secret, ".", 0); }
EXPORT void _IGalaxy_InitLocal(Instance *g, const char *id, const char *secret, const char *path, int throw_exceptions) { init(g, id, secret, path, 1); }
EXPORT void _IGalaxy_Shutdown(Instance *g) { shutdown_instance(g); }
EXPORT void *_IGalaxy_ProcessData(Instance *g) { process(g); return NULL; }
EXPORT void *_IGalaxy_GetUser(Instance *g) { return face(g, &g->user); }
EXPORT void *_IGalaxy_GetFriends(Instance *g) { return face(g, &g->friends); }
EXPORT void *_IGalaxy_GetStats(Instance *g) { return face(g, &g->stats); }

/* ---- Sign-in and user data ---- */

enum { FAILURE_REASON_UNDEFINED, FAILURE_REASON_GALAXY_SERVICE_NOT_SIGNED_IN = 2, FAILURE_REASON_INVALID_CREDENTIALS = 5 };

static int logged_on(Instance *g)
{
	if (!g->logged_on)
		fail(UNAUTHORIZED_ACCESS, "no user is logged on");
	return g->logged_on;
}

/* The server's record of the signed-in user, while that user is logged on. */
static User *me(Instance *g)
{
	return logged_on(g) ? user_by_id(g->me) : NULL;
}

/* Queues the sign-in of the user with this login, made with the next free GalaxyID if new; without a login, its failure. */
static void sign_in(Instance *g, const char *login, const char *persona, uint32_t reason)
{
	Op *op = queue(g, OP_SIGN_IN);
	User *user = NULL;
	uint64_t last = 0;
	op->a = reason;
	for (int i = 0; login && i < server.nusers; i++) {
		if (!strcmp(server.users[i].login, login))
			user = &server.users[i];
		if (server.users[i].id > last)
			last = server.users[i].id;
	}
	if (!login)
		return;
	if (!user)
		user = user_add(last + 1, login, persona ? persona : login);
	else if (persona) {
		free(user->persona);
		user->persona = dup(persona);
	}
	op->id = user->id;
}

EXPORT void _IUser_SignIn_Login(Face *f, const char *login, const char *password)
{
	ok();
	sign_in(f->owner, *text(login) && *text(password) ? login : NULL, NULL, FAILURE_REASON_INVALID_CREDENTIALS);
}

EXPORT void _IUser_SignIn_SteamApp(Face *f, const char *ticket, uint32_t length, const char *persona)
{
	ok();
	char *key = length > 0 && length <= strlen(text(ticket)) ? strndup(ticket, length) : NULL;
	sign_in(f->owner, key, persona, FAILURE_REASON_INVALID_CREDENTIALS);
	free(key);
}

EXPORT void _IUser_SignIn(Face *f)
{
	ok();
	sign_in(f->owner, *text(server.client) ? server.client : NULL, NULL, FAILURE_REASON_GALAXY_SERVICE_NOT_SIGNED_IN);
}

EXPORT int _IUser_SignedIn(Face *f) { ok(); return f->owner->signed_in; }
EXPORT int _IUser_IsLoggedOn(Face *f) { ok(); return f->owner->logged_on; }
EXPORT uint64_t _IUser_GetGalaxyID(Face *f) { ok(); return f->owner->me; }

EXPORT void _IUser_RequestUserData(Face *f)
{
	ok();
	if (logged_on(f->owner))
		queue(f->owner, OP_USER_DATA);
}

static Pairs *user_data(Instance *g)
{
	if (!g->data_loaded)
		fail(INVALID_STATE, "the user data was not requested");
	return g->data_loaded ? &g->data : NULL;
}

EXPORT const char *_IUser_GetUserData(Face *f, const char *key)
{
	ok();
	Pairs *data = user_data(f->owner);
	Pair *pair = data ? pair_find(data, key) : NULL;
	return pair ? pair->value : NULL;
}

EXPORT uint32_t _IUser_GetUserDataCount(Face *f)
{
	ok();
	Pairs *data = user_data(f->owner);
	return data ? data->n : 0;
}

EXPORT int _IUser_GetUserDataByIndex(Face *f, uint32_t index, char *key, uint32_t key_length, char *value, uint32_t value_length)
{
	ok();
	Pairs *data = user_data(f->owner);
	if (data && index >= (uint32_t)data->n)
		fail(INVALID_ARGUMENT, "no user data at index %u", index);
	if (!data || index >= (uint32_t)data->n)
		return 0;
	if (key_length)
		snprintf(key, key_length, "%s", data->at[index].key);
	if (value_length)
		snprintf(value, value_length, "%s", data->at[index].value);
	return 1;
}

EXPORT void _IUser_SetUserData(Face *f, const char *key, const char *value)
{
	ok();
	User *user = me(f->owner);
	if (user)
		pair_set(&user->data, key, value);
	if (user && f->owner->data_loaded)
		pair_set(&f->owner->data, key, value);
}

EXPORT void _IUser_DeleteUserData(Face *f, const char *key)
{
	ok();
	User *user = me(f->owner);
	if (user)
		pair_delete(&user->data, key);
	if (user && f->owner->data_loaded)
		pair_delete(&f->owner->data, key);
}

/* ---- Persona data and rich presence ---- */

enum { PERSONA_CHANGE_NONE, PERSONA_CHANGE_NAME, PERSONA_CHANGE_AVATAR };

static User *known_user(uint64_t id)
{
	User *user = user_by_id(id);
	if (!user)
		fail(INVALID_ARGUMENT, "unknown user %" PRIu64, id);
	return user;
}

/* What this instance last had of the user's data; with report, a missing one is an error. */
static Known *known(Instance *g, uint64_t id, int report)
{
	for (int i = 0; i < g->nknown; i++)
		if (g->known[i].id == id)
			return &g->known[i];
	if (report)
		fail(INVALID_STATE, "the data of user %" PRIu64 " was not requested", id);
	return NULL;
}

EXPORT const char *_IFriends_GetPersonaName(Face *f)
{
	ok();
	User *user = me(f->owner);
	return user ? user->persona : NULL;
}

EXPORT void _IFriends_RequestUserInformation(Face *f, uint64_t id)
{
	ok();
	if (logged_on(f->owner) && known_user(id))
		queue(f->owner, OP_PERSONA)->id = id;
}

EXPORT const char *_IFriends__GetFriendPersonaName(Face *f, uint64_t id)
{
	ok();
	Known *user = known(f->owner, id, 1);
	return user ? user->persona : NULL;
}

EXPORT const char *_IFriends_GetFriendAvatarUrl(Face *f, uint64_t id, int type)
{
	static const int sizes[] = { 32, 64, 64, 128, 184, 368 };
	static char url[4096];
	ok();
	if (!known(f->owner, id, 1))
		return NULL;
	if (type < 0 || type > 5) {
		fail(INVALID_ARGUMENT, "unknown avatar type %d", type);
		return NULL;
	}
	snprintf(url, sizeof url, "%s/%" PRIu64 "_%d", text(server.avatars), id, sizes[type]);
	return url;
}

EXPORT void _IFriends_SetRichPresence(Face *f, const char *key, const char *value)
{
	ok();
	User *user = me(f->owner);
	if (user)
		pair_set(&user->presence, key, value);
}

EXPORT void _IFriends_DeleteRichPresence(Face *f, const char *key)
{
	ok();
	User *user = me(f->owner);
	if (user)
		pair_delete(&user->presence, key);
}

EXPORT void _IFriends_ClearRichPresence(Face *f)
{
	ok();
	User *user = me(f->owner);
	if (user)
		pairs_clear(&user->presence);
}

/* ---- Stats and achievements ---- */

/* This instance's copy of the user's stats and achievements; with report, a missing one is an error. */
static Copy *copy_of(Instance *g, uint64_t id, int report)
{
	for (int i = 0; i < g->ncopies; i++)
		if (g->copies[i].id == id)
			return &g->copies[i];
	if (report)
		fail(INVALID_STATE, "the stats and achievements of user %" PRIu64 " were not retrieved", id);
	return NULL;
}

/* The user's stat in this instance's copy when the stat is of a wanted type; *type tells which. */
static StatValue *stat_value(Instance *g, const char *name, uint64_t id, int wanted, int *type)
{
	int i = stat_find(name);
	if (i < 0 || !(wanted & 1 << server.stats[i].type)) {
		fail(INVALID_ARGUMENT, "no stat '%s' of this type", text(name));
		return NULL;
	}
	Copy *copy = copy_of(g, id, 1);
	if (type)
		*type = server.stats[i].type;
	return copy ? &copy->stats[i] : NULL;
}

static AchievementValue *achievement_value(Instance *g, const char *name, uint64_t id, AchievementDef **def)
{
	int i = achievement_find(name);
	if (i < 0) {
		fail(INVALID_ARGUMENT, "unknown achievement '%s'", text(name));
		return NULL;
	}
	Copy *copy = copy_of(g, id, 1);
	if (def)
		*def = &server.achievements[i];
	return copy ? &copy->achievements[i] : NULL;
}

EXPORT void _IStats_RequestUserStatsAndAchievments(Face *f, uint64_t id)
{
	ok();
	Op *op = queue(f->owner, OP_RETRIEVE);
	op->id = id;
	op->a = logged_on(f->owner) && known_user(id);
}

EXPORT int _IStats_GetStatInt(Face *f, const char *name, uint64_t id)
{
	ok();
	StatValue *value = stat_value(f->owner, name, id, 1 << STAT_INT, NULL);
	return value ? (int)value->a : 0;
}

EXPORT float _IStats_GetStatFloat(Face *f, const char *name, uint64_t id)
{
	ok();
	int type;
	StatValue *value = stat_value(f->owner, name, id, 1 << STAT_FLOAT | 1 << STAT_AVGRATE, &type);
	if (!value)
		return 0;
	if (type == STAT_FLOAT)
		return value->a;
	return value->b ? value->a / value->b : 0;
}

EXPORT void _IStats_SetStatInt(Face *f, const char *name, int set)
{
	ok();
	StatValue *value = logged_on(f->owner) ? stat_value(f->owner, name, f->owner->me, 1 << STAT_INT, NULL) : NULL;
	if (value)
		value->a = set;
}

EXPORT void _IStats_UpdateAvgRateStat(Face *f, const char *name, float count, double length)
{
	ok();
	StatValue *value = logged_on(f->owner) ? stat_value(f->owner, name, f->owner->me, 1 << STAT_AVGRATE, NULL) : NULL;
	if (value) {
		value->a += count;
		value->b += length;
	}
}

EXPORT void _IStats_GetAchievement(Face *f, const char *name, int *unlocked, uint32_t *time, uint64_t id)
{
	ok();
	AchievementValue *value = achievement_value(f->owner, name, id, NULL);
	*unlocked = value && value->unlocked;
	*time = value ? value->time : 0;
}

EXPORT void _IStats_SetAchievement(Face *f, const char *name)
{
	ok();
	AchievementValue *value = logged_on(f->owner) ? achievement_value(f->owner, name, f->owner->me, NULL) : NULL;
	if (value && !value->unlocked)
		*value = (AchievementValue){ 1, (uint32_t)time(NULL) };
}

EXPORT void _IStats_ClearAchievement(Face *f, const char *name)
{
	ok();
	AchievementValue *value = logged_on(f->owner) ? achievement_value(f->owner, name, f->owner->me, NULL) : NULL;
	if (value)
		*value = (AchievementValue){ 0, 0 };
}

/* The achievement's definition, read once the signed-in user's stats were retrieved. */
static AchievementDef *described(Face *f, const char *name)
{
	AchievementDef *def = NULL;
	return achievement_value(f->owner, name, f->owner->me, &def) ? def : NULL;
}

EXPORT const char *_IStats_GetAchievementDisplayName(Face *f, const char *name)
{
	ok();
	AchievementDef *def = described(f, name);
	return def ? def->display : NULL;
}

EXPORT const char *_IStats_GetAchievementDescription(Face *f, const char *name)
{
	ok();
	AchievementDef *def = described(f, name);
	return def ? def->description : NULL;
}

EXPORT int _IStats_IsAchievementVisible(Face *f, const char *name)
{
	ok();
	AchievementDef *def = described(f, name);
	return def && def->visible;
}

EXPORT void _IStats_StoreStatsAndAchievements(Face *f)
{
	ok();
	Instance *g = f->owner;
	User *user = me(g);
	Copy *copy = user ? copy_of(g, g->me, 1) : NULL;
	queue(g, OP_STORE)->a = copy != NULL;
	if (!copy)
		return;
	for (int i = 0; i < server.nachievements; i++)
		if (copy->achievements[i].unlocked && !user->achievements[i].unlocked)
			queue(g, OP_UNLOCKED)->name = dup(server.achievements[i].name);
	memcpy(user->stats, copy->stats, server.nstats * sizeof *copy->stats);
	memcpy(user->achievements, copy->achievements, server.nachievements * sizeof *copy->achievements);
}

EXPORT void _IStats_ResetStatsAndAchievements(Face *f)
{
	ok();
	User *user = me(f->owner);
	Copy *copy = user ? copy_of(f->owner, user->id, 0) : NULL;
	if (user) {
		memset(user->stats, 0, server.nstats * sizeof *user->stats);
		memset(user->achievements, 0, server.nachievements * sizeof *user->achievements);
	}
	if (copy) {
		memset(copy->stats, 0, server.nstats * sizeof *copy->stats);
		memset(copy->achievements, 0, server.nachievements * sizeof *copy->achievements);
	}
}

/* ---- Leaderboards ---- */

enum { SORT_NONE, SORT_ASCENDING, SORT_DESCENDING };
static int ranking;  /* the sort method of the board that qsort ranks */

static Board *board(const char *name)
{
	Board *board = board_find(name);
	if (!board)
		fail(INVALID_ARGUMENT, "unknown leaderboard '%s'", text(name));
	return board;
}

/* The board's definition, once the leaderboards were requested and delivered. */
static Board *defined(Instance *g, const char *name)
{
	if (!g->boards_loaded) {
		fail(INVALID_STATE, "the leaderboards were not requested");
		return NULL;
	}
	return board(name);
}

static int better(int sort, int score, int than)
{
	return sort == SORT_ASCENDING ? score < than : sort == SORT_DESCENDING && score > than;
}

static int rank_order(const void *first, const void *second)
{
	const Score *a = first, *b = second;
	if (better(ranking, a->score, b->score))
		return -1;
	if (better(ranking, b->score, a->score))
		return 1;
	return a->order < b->order ? -1 : a->order > b->order;
}

EXPORT void _IStats_RequestLeaderboards(Face *f)
{
	ok();
	if (logged_on(f->owner))
		queue(f->owner, OP_BOARDS);
}

EXPORT const char *_IStats_GetLeaderboardDisplayName(Face *f, const char *name)
{
	ok();
	Board *b = defined(f->owner, name);
	return b ? b->display : NULL;
}

EXPORT int _IStats_GetLeaderboardSortMethod(Face *f, const char *name)
{
	ok();
	Board *b = defined(f->owner, name);
	return b ? b->sort : SORT_NONE;
}

EXPORT int _IStats_GetLeaderboardDisplayType(Face *f, const char *name)
{
	ok();
	Board *b = defined(f->owner, name);
	return b ? b->display_type : 0;
}

EXPORT void _IStats_SetLeaderboardScore(Face *f, const char *name, int score, int force)
{
	ok();
	User *user = me(f->owner);
	Board *b = user ? board(name) : NULL;
	Score *kept = NULL;
	for (int i = 0; b && i < b->nscores; i++)
		if (b->scores[i].user == user->id)
			kept = &b->scores[i];
	if (!b || (kept && !force && !better(b->sort, score, kept->score)))
		return;
	if (!kept) {
		kept = PUSH(b->scores, b->nscores);
		kept->user = user->id;
	}
	kept->score = score;
	kept->order = ++server.last_order;
}

static Op *entries(Instance *g, int kind, const char *name, uint32_t a, uint32_t b)
{
	if (!logged_on(g) || !board(name))
		return NULL;
	Op *op = queue(g, kind);
	op->name = dup(name);
	op->a = a;
	op->b = b;
	return op;
}

EXPORT void _IStats_RequestLeaderboardEntriesGlobal(Face *f, const char *name, uint32_t start, uint32_t end)
{
	ok();
	entries(f->owner, OP_GLOBAL, name, start, end);
}

EXPORT void _IStats_RequestLeaderboardEntriesAroundUser(Face *f, const char *name, uint32_t before, uint32_t after, uint64_t id)
{
	ok();
	Op *op = known_user(id) ? entries(f->owner, OP_AROUND, name, before, after) : NULL;
	if (op)
		op->id = id;
}

EXPORT void _IStats_RequestLeaderboardEntriesForUsers(Face *f, const char *name, const uint64_t *ids, uint32_t count)
{
	ok();
	for (uint32_t i = 0; i < count; i++)
		if (!known_user(ids[i]))
			return;
	Op *op = entries(f->owner, OP_FOR_USERS, name, count, 0);
	if (op)
		op->ids = memcpy(malloc(count * sizeof *ids + 1), ids, count * sizeof *ids);
}

EXPORT void _IStats_GetRequestedLeaderboardEntry(Face *f, uint32_t index, uint32_t *rank, int *score, uint64_t *id)
{
	ok();
	Instance *g = f->owner;
	Entry entry = { 0, 0, 0 };
	if (!g->entries_loaded)
		fail(INVALID_STATE, "no leaderboard entries were requested");
	else if (index >= (uint32_t)g->nentries)
		fail(INVALID_ARGUMENT, "no leaderboard entry at index %u", index);
	else
		entry = g->entries[index];
	*rank = entry.rank;
	*score = entry.score;
	*id = entry.user;
}

/* Whether the entry at this position, counted from 0 in rank order, answers the request; user is
   the position of the around-user request's user, -1 without an entry. */
static int requested(Op *op, Board *b, long long at, long long user)
{
	for (uint32_t i = 0; i < op->a && op->kind == OP_FOR_USERS; i++)
		if (op->ids[i] == b->scores[at].user)
			return 1;
	if (op->kind == OP_GLOBAL)
		return at >= op->a && at <= op->b;
	return user >= 0 && at >= user - op->a && at <= user + op->b;
}

/* ---- What ProcessData delivers ---- */

static void deliver(Instance *g, Op *op)
{
	User *user = user_by_id(op->id ? op->id : g->me);
	switch (op->kind) {
	case OP_SIGN_IN:
		if (!op->id) {
			notify(AUTH, 1, 0, op->a, NULL);
			break;
		}
		if (g->me != user->id) {
			pairs_clear(&g->data);
			g->data_loaded = 0;
		}
		g->me = user->id;
		g->signed_in = g->logged_on = 1;
		for (int i = 0; instance_at(i); i++)
			if (instance_at(i) != g && instance_at(i)->logged_on && instance_at(i)->me == g->me)
				queue(instance_at(i), OP_LOST);
		notify(AUTH, 0, 0, 0, NULL);
		break;
	case OP_LOST:
		g->logged_on = 0;
		notify(AUTH, 2, 0, 0, NULL);
		break;
	case OP_USER_DATA:
		pairs_clear(&g->data);
		for (int i = 0; user && i < user->data.n; i++)
			pair_set(&g->data, user->data.at[i].key, user->data.at[i].value);
		g->data_loaded = 1;
		break;
	case OP_PERSONA: {
		Known *had = known(g, op->id, 0);
		uint32_t flags = PERSONA_CHANGE_NAME | PERSONA_CHANGE_AVATAR;
		if (!user)
			break;
		if (had) {
			flags = strcmp(had->persona, user->persona) ? PERSONA_CHANGE_NAME : PERSONA_CHANGE_NONE;
			free(had->persona);
		} else {
			had = PUSH(g->known, g->nknown);
			had->id = op->id;
		}
		had->persona = dup(user->persona);
		notify(PERSONA_DATA_CHANGED, 0, op->id, flags, NULL);
		break;
	}
	case OP_RETRIEVE: {
		Copy *copy = op->a && user ? copy_of(g, op->id, 0) : NULL;
		if (!op->a || !user) {
			notify(STATS_RETRIEVE, 1, op->id, FAILURE_REASON_UNDEFINED, NULL);
			break;
		}
		if (!copy) {
			copy = PUSH(g->copies, g->ncopies);
			copy->id = op->id;
			copy->stats = calloc(server.nstats + 1, sizeof *copy->stats);
			copy->achievements = calloc(server.nachievements + 1, sizeof *copy->achievements);
		}
		memcpy(copy->stats, user->stats, server.nstats * sizeof *copy->stats);
		memcpy(copy->achievements, user->achievements, server.nachievements * sizeof *copy->achievements);
		notify(STATS_RETRIEVE, 0, op->id, 0, NULL);
		break;
	}
	case OP_STORE:
		notify(STATS_STORE, op->a ? 0 : 1, 0, FAILURE_REASON_UNDEFINED, NULL);
		break;
	case OP_UNLOCKED:
		notify(ACHIEVEMENT_CHANGED, 0, 0, 0, op->name);
		break;
	case OP_BOARDS:
		g->boards_loaded = 1;
		break;
	default: {
		Board *b = board_find(op->name);
		long long at = -1;
		ranking = b->sort;
		qsort(b->scores, b->nscores, sizeof *b->scores, rank_order);
		for (int i = 0; i < b->nscores && op->kind == OP_AROUND; i++)
			if (b->scores[i].user == op->id)
				at = i;
		g->nentries = 0;
		g->entries_loaded = 1;
		for (int i = 0; i < b->nscores; i++)
			if (requested(op, b, i, at))
				*PUSH(g->entries, g->nentries) = (Entry){ i + 1, b->scores[i].score, b->scores[i].user };
		break;
	}
	}
}
