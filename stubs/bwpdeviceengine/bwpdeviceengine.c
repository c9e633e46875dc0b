/* Stand-in for the native device engine bwpdeviceengine-1.2.0 (the bwp_deveng_* C API that
 * WelvitecAgentManagerService loads through DllImport, see its Engine/Interop). It keeps the
 * entities and value components it is given and talks to the cloud side over NATS, through the
 * connection made by bwp_deveng_nats_client_connect (<dev> = Config.device_id, <key> = a value
 * component's application key):
 *   cloud write: publish (or request) a serialized BwpEngineApi.Payload on
 *                bwp.deviceapi.command.device_id.<dev>.settings.set.<key>; on the next tick the
 *                component's set_value callback gets the bytes; a request is answered "0" or "-1".
 *   cloud read:  request bwp.deviceapi.command.device_id.<dev>.settings.get; on the next tick
 *                collect_current_value runs for every component and the reply is the entity report.
 *   report:      whenever it changes (registration concluded, new current value) the entity report
 *                goes to save_data(fileId 0) and is published on the entity report route
 *                (default bwp.deviceapi.status.device_id.<dev>.settings.report).
 * Entity report, protobuf: 1 engine_id, 2 device_id, 3 repeated entity {1 id, 2 application_key,
 * 3 Entity bytes, 4 repeated conformance, 5 repeated component {1 id, 2 application_key,
 * 3 ValueComponent bytes, 4 routes, 5 groups, 6 conformances, 7 current Payload bytes}}.
 * Ids come from uuid_generator once; the report from load_data keeps them across runs.
 * Payload, Entity and ValueComponent bytes are stored and passed on as they are. */
#define _GNU_SOURCE
#include <nats/nats.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define API __attribute__((visibility("default")))
#define OK 0
#define ERR (-1)

typedef struct { void *context; char *(*uuid_generator)(void *); void (*save_data)(void *, int, const void *, size_t); void *(*load_data)(void *, int, size_t *); } Callbacks;
typedef struct { const char *engine_type, *engine_id, *device_id; Callbacks *callbacks; } Config;
typedef struct { void *context; void *(*get_initial_report_value)(void *, size_t *); int (*collect_current_value)(void *); int (*set_value)(void *, const void *, size_t); int (*setup_change_listener)(void *); int (*teardown_change_listener)(void *); } ComponentCallbacks;
typedef struct { const char *url, *name, *user, *password, *token, *nkey_seed; int connect_timeout_ms, reconnect_wait_ms, max_reconnects, ping_interval_ms, max_pings_out; const char *ca_file, *cert_file, *key_file; int verify_tls, allow_reconnect; } NatsConfig;

typedef struct { uint8_t *p; size_t n; } Buf;
typedef struct { char **v; size_t n; } Strs;
typedef struct { void **v; size_t n; } List;
typedef struct Engine Engine;
typedef struct Entity Entity;
typedef struct { char *key, *id; Buf meta, value; Strs routes, groups, confs; ComponentCallbacks cb; Entity *entity; int listening; } Component;
struct Entity { char *key, *id; Buf pb; Strs confs; List comps; Engine *engine; int concluded; };
struct Engine { char *type, *id, *device, *prefix, *route; Callbacks cb; Buf saved; List ents; int changing; natsConnection *nc; natsSubscription *sub; };

/* One lock for all engines; recursive because callbacks call back in (set_value -> notify). */
static pthread_mutex_t mu = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static void (*log_fn)(int, const char *, const char *);
static int log_level = 2;

static void say(int level, const char *fmt, ...)
{
    static const char *names[] = { "ERROR", "WARNING", "INFO", "DEBUG" };
    char msg[512];
    va_list ap;
    if (!log_fn || level > log_level) return;
    va_start(ap, fmt);
    vsnprintf(msg, sizeof msg, fmt, ap);
    va_end(ap);
    log_fn(level, names[level], msg);
}

static char *dup(const char *s) { return strdup(s ? s : ""); }
static Buf buf_dup(const void *p, size_t n) { Buf b = { malloc(n + 1), n }; if (n) memcpy(b.p, p, n); return b; }
static Strs strs_dup(char **v, size_t n) { Strs s = { calloc(n + 1, sizeof(char *)), n }; for (size_t i = 0; i < n; i++) s.v[i] = dup(v[i]); return s; }
static void strs_free(Strs *s) { for (size_t i = 0; i < s->n; i++) free(s->v[i]); free(s->v); }
static void list_add(List *l, void *x) { l->v = realloc(l->v, (l->n + 1) * sizeof(void *)); l->v[l->n++] = x; }
static void list_drop(List *l, void *x)
{
    for (size_t i = 0; i < l->n; i++)
        if (l->v[i] == x) { memmove(l->v + i, l->v + i + 1, (--l->n - i) * sizeof(void *)); return; }
}

/* Protobuf writing: only length-delimited fields. */
static void put(Buf *b, const void *p, size_t n) { b->p = realloc(b->p, b->n + n + 1); if (n) memcpy(b->p + b->n, p, n); b->n += n; }
static void put_varint(Buf *b, uint64_t v) { uint8_t t[10]; size_t n = 0; do { t[n++] = (v & 0x7f) | (v > 0x7f ? 0x80 : 0); v >>= 7; } while (v); put(b, t, n); }
static void put_field(Buf *b, int field, const void *p, size_t n) { put_varint(b, (uint64_t)field << 3 | 2); put_varint(b, n); put(b, p, n); }
static void put_str(Buf *b, int field, const char *s) { put_field(b, field, s, strlen(s)); }
static void put_strs(Buf *b, int field, Strs *s) { for (size_t i = 0; i < s->n; i++) put_str(b, field, s->v[i]); }

/* Protobuf reading: next length-delimited field of [*p, end), other wire types skipped. */
static uint64_t get_varint(const uint8_t **p, const uint8_t *end)
{
    uint64_t v = 0;
    for (int s = 0; *p < end && s < 64; s += 7) { uint8_t c = *(*p)++; v |= (uint64_t)(c & 0x7f) << s; if (!(c & 0x80)) break; }
    return v;
}
static int next_field(const uint8_t **p, const uint8_t *end, int *field, const uint8_t **val, size_t *len)
{
    while (*p < end) {
        uint64_t tag = get_varint(p, end), skip;
        switch (tag & 7) {
        case 0: get_varint(p, end); continue;
        case 1: skip = 8; break;
        case 5: skip = 4; break;
        case 2: skip = get_varint(p, end); *field = (int)(tag >> 3); *val = *p; *len = skip; break;
        default: return 0;
        }
        if (skip > (uint64_t)(end - *p)) return 0;
        *p += skip;
        if ((tag & 7) == 2) return 1;
    }
    return 0;
}

/* True when the message [p, p+n) has application_key (2) == key and an id (1), returned in *id. */
static int id_for_key(const uint8_t *p, size_t n, const char *key, char **id)
{
    const uint8_t *end = p + n, *v, *idp = NULL;
    size_t len, idn = 0;
    int f, match = 0;
    while (next_field(&p, end, &f, &v, &len))
        if (f == 1) { idp = v; idn = len; }
        else if (f == 2) match = len == strlen(key) && !memcmp(v, key, len);
    if (match && idp) *id = strndup((const char *)idp, idn);
    return match && idp;
}

/* Id of an entity (comp_key NULL) or of one of its components in the last saved report. */
static char *saved_id(Engine *e, const char *ent_key, const char *comp_key)
{
    const uint8_t *p = e->saved.p, *end = p + e->saved.n, *v, *cp, *cv;
    size_t len, clen;
    int f, cf;
    char *id = NULL;
    while (next_field(&p, end, &f, &v, &len)) {
        if (f != 3 || !id_for_key(v, len, ent_key, &id)) continue;
        if (!comp_key) return id;
        free(id);
        id = NULL;
        for (cp = v; next_field(&cp, v + len, &cf, &cv, &clen);)
            if (cf == 5 && id_for_key(cv, clen, comp_key, &id)) return id;
    }
    return NULL;
}

static char *new_id(Engine *e, const char *ent_key, const char *comp_key)
{
    char *id = saved_id(e, ent_key, comp_key);
    return id ? id : dup(e->cb.uuid_generator(e->cb.context));
}

static Buf report(Engine *e)
{
    Buf r = { 0 }, eb, cb;
    put_str(&r, 1, e->id);
    put_str(&r, 2, e->device);
    for (size_t i = 0; i < e->ents.n; i++) {
        Entity *ent = e->ents.v[i];
        if (!ent->concluded) continue;
        eb = (Buf){ 0 };
        put_str(&eb, 1, ent->id);
        put_str(&eb, 2, ent->key);
        put_field(&eb, 3, ent->pb.p, ent->pb.n);
        put_strs(&eb, 4, &ent->confs);
        for (size_t j = 0; j < ent->comps.n; j++) {
            Component *c = ent->comps.v[j];
            cb = (Buf){ 0 };
            put_str(&cb, 1, c->id ? c->id : "");
            put_str(&cb, 2, c->key);
            put_field(&cb, 3, c->meta.p, c->meta.n);
            put_strs(&cb, 4, &c->routes);
            put_strs(&cb, 5, &c->groups);
            put_strs(&cb, 6, &c->confs);
            put_field(&cb, 7, c->value.p, c->value.n);
            put_field(&eb, 5, cb.p, cb.n);
            free(cb.p);
        }
        put_field(&r, 3, eb.p, eb.n);
        free(eb.p);
    }
    return r;
}

static void report_changed(Engine *e)
{
    free(e->saved.p);
    e->saved = report(e);
    e->cb.save_data(e->cb.context, 0, e->saved.p, e->saved.n);
    if (e->nc) natsConnection_Publish(e->nc, e->route, e->saved.p, (int)e->saved.n);
}

static void detach(Entity *ent)
{
    for (size_t j = 0; j < ent->comps.n; j++) {
        Component *c = ent->comps.v[j];
        if (c->listening) c->cb.teardown_change_listener(c->cb.context);
        c->listening = 0;
    }
    list_drop(&ent->engine->ents, ent);
    ent->engine = NULL;
    ent->concluded = 0;
}

API void bwp_deveng_set_log_fn(void (*fn)(int, const char *, const char *)) { log_fn = fn; }
API void bwp_deveng_set_log_level(int level) { log_level = level; }
API int bwp_deveng_get_log_level(void) { return log_level; }

API int bwp_deveng_create(const Config *cfg, Engine **out)
{
    if (!cfg || !cfg->callbacks || !out) return ERR;
    Engine *e = calloc(1, sizeof *e);
    e->type = dup(cfg->engine_type);
    e->id = dup(cfg->engine_id);
    e->device = dup(cfg->device_id);
    e->cb = *cfg->callbacks;
    if (asprintf(&e->prefix, "bwp.deviceapi.command.device_id.%s.settings.", e->device) < 0 ||
        asprintf(&e->route, "bwp.deviceapi.status.device_id.%s.settings.report", e->device) < 0) return ERR;
    e->saved.p = e->cb.load_data(e->cb.context, 0, &e->saved.n);
    if (!e->saved.p) e->saved.n = 0;
    say(2, "%s engine %s created for device %s (saved report: %zu bytes)", e->type, e->id, e->device, e->saved.n);
    *out = e;
    return OK;
}

API int bwp_deveng_nats_client_disconnect(Engine *e)
{
    if (!e) return ERR;
    pthread_mutex_lock(&mu);
    natsConnection *nc = e->nc;
    natsSubscription *sub = e->sub;
    e->nc = NULL;
    e->sub = NULL;
    pthread_mutex_unlock(&mu);
    natsSubscription_Destroy(sub);
    natsConnection_Destroy(nc);
    return OK;
}

API int bwp_deveng_destroy(Engine *e)
{
    if (!e) return ERR;
    bwp_deveng_nats_client_disconnect(e);
    pthread_mutex_lock(&mu);
    while (e->ents.n) detach(e->ents.v[0]);
    pthread_mutex_unlock(&mu);
    free(e->ents.v);
    free(e->saved.p);
    free(e->type); free(e->id); free(e->device); free(e->prefix); free(e->route);
    free(e);
    return OK;
}

static Component *find(Engine *e, const char *key)
{
    for (size_t i = 0; i < e->ents.n; i++) {
        Entity *ent = e->ents.v[i];
        for (size_t j = 0; ent->concluded && j < ent->comps.n; j++)
            if (!strcmp(((Component *)ent->comps.v[j])->key, key)) return ent->comps.v[j];
    }
    return NULL;
}

static void handle(Engine *e, natsMsg *m)
{
    const char *what = natsMsg_GetSubject(m) + strlen(e->prefix), *reply = natsMsg_GetReply(m);
    if (!strcmp(what, "get")) {
        for (size_t i = 0; i < e->ents.n; i++) {
            Entity *ent = e->ents.v[i];
            for (size_t j = 0; ent->concluded && j < ent->comps.n; j++)
                ((Component *)ent->comps.v[j])->cb.collect_current_value(((Component *)ent->comps.v[j])->cb.context);
        }
        Buf r = report(e);
        if (reply && e->nc) natsConnection_Publish(e->nc, reply, r.p, (int)r.n);
        free(r.p);
    } else if (!strncmp(what, "set.", 4)) {
        Component *c = find(e, what + 4);
        int rc = c ? c->cb.set_value(c->cb.context, natsMsg_GetData(m), (size_t)natsMsg_GetDataLength(m)) : ERR;
        say(rc == OK ? 2 : 1, "cloud write to %s: %s", what + 4, !c ? "no such component" : rc == OK ? "applied" : "refused");
        if (reply && e->nc) natsConnection_PublishString(e->nc, reply, rc == OK ? "0" : "-1");
    }
}

API int bwp_deveng_tick(Engine *e, uint32_t elapsed_ms)
{
    natsMsg *m;
    (void)elapsed_ms;
    if (!e) return ERR;
    pthread_mutex_lock(&mu);
    while (e->sub && natsSubscription_NextMsg(&m, e->sub, 0) == NATS_OK) {
        handle(e, m);
        natsMsg_Destroy(m);
    }
    pthread_mutex_unlock(&mu);
    return OK;
}

API int bwp_deveng_set_entity_report_route(Engine *e, const char *route)
{
    if (!e || !route || !*route) return ERR;
    pthread_mutex_lock(&mu);
    free(e->route);
    e->route = dup(route);
    pthread_mutex_unlock(&mu);
    return OK;
}

API NatsConfig bwp_deveng_nats_config_default(void)
{
    return (NatsConfig){ .url = "nats://127.0.0.1:4222", .connect_timeout_ms = 2000, .reconnect_wait_ms = 2000,
                         .max_reconnects = 60, .ping_interval_ms = 120000, .max_pings_out = 2, .verify_tls = 1, .allow_reconnect = 1 };
}

/* TLS and nkey fields are not used by this stand-in. */
API int bwp_deveng_nats_client_connect(Engine *e, const NatsConfig *c)
{
    natsOptions *o = NULL;
    natsConnection *nc = NULL;
    natsSubscription *sub = NULL;
    char subject[512];
    if (!e || !c || !c->url) return ERR;
    bwp_deveng_nats_client_disconnect(e);
    snprintf(subject, sizeof subject, "%s>", e->prefix);
    natsStatus s = natsOptions_Create(&o);
    if (s == NATS_OK) s = natsOptions_SetURL(o, c->url);
    if (s == NATS_OK && c->name) s = natsOptions_SetName(o, c->name);
    if (s == NATS_OK && c->user) s = natsOptions_SetUserInfo(o, c->user, c->password);
    if (s == NATS_OK && c->token) s = natsOptions_SetToken(o, c->token);
    if (s == NATS_OK && c->connect_timeout_ms > 0) s = natsOptions_SetTimeout(o, c->connect_timeout_ms);
    if (s == NATS_OK && c->reconnect_wait_ms > 0) s = natsOptions_SetReconnectWait(o, c->reconnect_wait_ms);
    if (s == NATS_OK && c->ping_interval_ms > 0) s = natsOptions_SetPingInterval(o, c->ping_interval_ms);
    if (s == NATS_OK && c->max_pings_out > 0) s = natsOptions_SetMaxPingsOut(o, c->max_pings_out);
    if (s == NATS_OK) s = natsOptions_SetMaxReconnect(o, c->max_reconnects);
    if (s == NATS_OK) s = natsOptions_SetAllowReconnect(o, c->allow_reconnect != 0);
    if (s == NATS_OK) s = natsConnection_Connect(&nc, o);
    if (s == NATS_OK) s = natsConnection_SubscribeSync(&sub, nc, subject);
    if (s == NATS_OK) s = natsConnection_Flush(nc); /* the server has the subscription when this returns */
    natsOptions_Destroy(o);
    if (s != NATS_OK) {
        say(0, "NATS connect to %s failed: %s", c->url, natsStatus_GetText(s));
        natsSubscription_Destroy(sub);
        natsConnection_Destroy(nc);
        return ERR;
    }
    pthread_mutex_lock(&mu);
    e->nc = nc;
    e->sub = sub;
    pthread_mutex_unlock(&mu);
    say(2, "connected to %s, cloud writes on %s", c->url, subject);
    return OK;
}

API int bwp_deveng_nats_client_is_connected(Engine *e, int *out)
{
    if (!e || !out) return ERR;
    pthread_mutex_lock(&mu);
    *out = e->nc && natsConnection_Status(e->nc) == NATS_CONN_STATUS_CONNECTED;
    pthread_mutex_unlock(&mu);
    return OK;
}

API int bwp_deveng_entity_create(const void *pb, size_t n, const char *key, char **confs, size_t nconfs, Entity **out)
{
    if (!key || !out || (!pb && n) || (!confs && nconfs)) return ERR;
    Entity *ent = calloc(1, sizeof *ent);
    ent->key = dup(key);
    ent->pb = buf_dup(pb, n);
    ent->confs = strs_dup(confs, nconfs);
    *out = ent;
    return OK;
}

API int bwp_deveng_entity_add_component(Entity *ent, Component *c)
{
    if (!ent || !c || c->entity) return ERR;
    pthread_mutex_lock(&mu);
    list_add(&ent->comps, c);
    c->entity = ent;
    pthread_mutex_unlock(&mu);
    return OK;
}

API int bwp_deveng_entity_destroy(Entity *ent)
{
    if (!ent) return ERR;
    pthread_mutex_lock(&mu);
    if (ent->engine) detach(ent);
    for (size_t j = 0; j < ent->comps.n; j++) ((Component *)ent->comps.v[j])->entity = NULL;
    pthread_mutex_unlock(&mu);
    free(ent->comps.v);
    free(ent->key); free(ent->id); free(ent->pb.p);
    strs_free(&ent->confs);
    free(ent);
    return OK;
}

API int bwp_deveng_start_entity_registration_change(Engine *e)
{
    if (!e || e->changing) return ERR;
    e->changing = 1;
    return OK;
}

API int bwp_deveng_register_entity(Engine *e, Entity *ent)
{
    if (!e || !ent || !e->changing || ent->engine) return ERR;
    pthread_mutex_lock(&mu);
    list_add(&e->ents, ent);
    ent->engine = e;
    pthread_mutex_unlock(&mu);
    return OK;
}

API int bwp_deveng_unregister_entity(Engine *e, Entity *ent)
{
    if (!e || !ent || !e->changing || ent->engine != e) return ERR;
    pthread_mutex_lock(&mu);
    detach(ent);
    pthread_mutex_unlock(&mu);
    return OK;
}

/* Newly registered entities get their ids, initial values and change listeners; then the report. */
API int bwp_deveng_conclude_entity_registration_change(Engine *e)
{
    if (!e || !e->changing) return ERR;
    pthread_mutex_lock(&mu);
    e->changing = 0;
    for (size_t i = 0; i < e->ents.n; i++) {
        Entity *ent = e->ents.v[i];
        if (ent->concluded) continue;
        if (!ent->id) ent->id = new_id(e, ent->key, NULL);
        for (size_t j = 0; j < ent->comps.n; j++) {
            Component *c = ent->comps.v[j];
            size_t n = 0;
            void *p = c->cb.get_initial_report_value(c->cb.context, &n);
            if (!c->id) c->id = new_id(e, ent->key, c->key);
            if (p) { free(c->value.p); c->value = (Buf){ p, n }; }
            if (!c->listening) c->listening = c->cb.setup_change_listener(c->cb.context) == OK;
        }
        ent->concluded = 1;
        say(2, "entity %s (%s) registered with %zu components", ent->key, ent->id, ent->comps.n);
    }
    report_changed(e);
    pthread_mutex_unlock(&mu);
    return OK;
}

API int bwp_deveng_value_component_create(const void *pb, size_t n, const char *key, char **routes, size_t nroutes,
                                          char **groups, size_t ngroups, char **confs, size_t nconfs,
                                          const ComponentCallbacks *cb, Component **out)
{
    if (!key || !cb || !out || (!pb && n) || (!routes && nroutes) || (!groups && ngroups) || (!confs && nconfs)) return ERR;
    Component *c = calloc(1, sizeof *c);
    c->key = dup(key);
    c->meta = buf_dup(pb, n);
    c->routes = strs_dup(routes, nroutes);
    c->groups = strs_dup(groups, ngroups);
    c->confs = strs_dup(confs, nconfs);
    c->cb = *cb;
    *out = c;
    return OK;
}

API int bwp_deveng_value_component_destroy(Component *c)
{
    if (!c) return ERR;
    pthread_mutex_lock(&mu);
    if (c->listening) c->cb.teardown_change_listener(c->cb.context);
    if (c->entity) list_drop(&c->entity->comps, c);
    pthread_mutex_unlock(&mu);
    free(c->key); free(c->id); free(c->meta.p); free(c->value.p);
    strs_free(&c->routes); strs_free(&c->groups); strs_free(&c->confs);
    free(c);
    return OK;
}

/* A new current value is kept and, once its entity is registered, saved and reported. */
API int bwp_deveng_value_component_notify_current_value(Component *c, const void *p, size_t n)
{
    if (!c || (!p && n)) return ERR;
    pthread_mutex_lock(&mu);
    if (c->value.n != n || (n && memcmp(c->value.p, p, n))) {
        free(c->value.p);
        c->value = buf_dup(p, n);
        if (c->entity && c->entity->concluded) report_changed(c->entity->engine);
    }
    pthread_mutex_unlock(&mu);
    return OK;
}
