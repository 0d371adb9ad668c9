/*
 * Stand-in for the pjsip SIP stack: the pjsua functions and pjmedia's sound-device functions that
 * src/Module1.cs and the example call, with pjsua's status codes. Built by the module's build into
 * libpjsua.so, which Module1's externs name as "pjsua".
 *
 * It keeps the stack's state, its call table, its buddy table and its sound devices for real. There
 * is no network and no sound hardware here, so three functions of the stand-in's own play them: a call
 * comes in, a call's state is read back, a sound device is plugged in.
 */
#include <stdlib.h>
#include <string.h>

#define PJ_SUCCESS 0
#define PJ_EINVAL 70004
#define PJ_ETOOMANY 70010
#define PJ_EINVALIDOP 70013

#define PJSUA_MAX_CALLS 32
#define PJSUA_DEFAULT_MAX_CALLS 4
#define PJSUA_MAX_BUDDIES 256
#define MAX_SOUND_DEVICES 64

typedef struct pj_str_t {
    char *ptr;
    long slen;
} pj_str_t;

typedef struct pjsua_config {
    unsigned max_calls;
} pjsua_config;

typedef struct pjsua_buddy_config {
    pj_str_t uri;
    int subscribe;
    void *user_data;
} pjsua_buddy_config;

typedef struct pjmedia_snd_dev_info {
    char name[64];
    unsigned input_count;
    unsigned output_count;
    unsigned default_samples_per_sec;
} pjmedia_snd_dev_info;

/* The invite session states that a call goes through here; a free slot is CALL_NULL. */
enum call_state { CALL_NULL, CALL_INCOMING, CALL_EARLY, CALL_CONFIRMED };
static const char *const state_names[] = { "NULL", "INCOMING", "EARLY", "CONFIRMED" };

struct call {
    enum call_state state;
    int local_hold;
};

static int created, initialized, started;
static unsigned max_calls = PJSUA_DEFAULT_MAX_CALLS;
static struct call calls[PJSUA_MAX_CALLS];
static char *buddies[PJSUA_MAX_BUDDIES];
static pjmedia_snd_dev_info devices[MAX_SOUND_DEVICES];
static int device_count;

static struct call *active_call(int call_id)
{
    if (call_id < 0 || (unsigned) call_id >= max_calls || calls[call_id].state == CALL_NULL)
        return NULL;
    return &calls[call_id];
}

int pjsua_create(void)
{
    created = 1;
    return PJ_SUCCESS;
}

int pjsua_init(const pjsua_config *config, const void *log_config, const void *media_config)
{
    (void) log_config;
    (void) media_config;
    if (!created)
        return PJ_EINVALIDOP;
    unsigned count = config ? config->max_calls : PJSUA_DEFAULT_MAX_CALLS;
    if (count == 0 || count > PJSUA_MAX_CALLS)
        return PJ_EINVAL;
    max_calls = count;
    initialized = 1;
    return PJ_SUCCESS;
}

int pjsua_start(void)
{
    if (!created || !initialized)
        return PJ_EINVALIDOP;
    started = 1;
    return PJ_SUCCESS;
}

int pjsua_destroy(void)
{
    for (int i = 0; i < PJSUA_MAX_BUDDIES; ++i) {
        free(buddies[i]);
        buddies[i] = NULL;
    }
    memset(calls, 0, sizeof calls);
    created = initialized = started = 0;
    return PJ_SUCCESS;
}

unsigned pjsua_call_get_max_count(void)
{
    return max_calls;
}

int pjsua_call_is_active(int call_id)
{
    return active_call(call_id) != NULL;
}

/* 1xx keeps the call ringing, 2xx confirms it, 300 and above rejects it and frees its slot. */
int pjsua_call_answer(int call_id, unsigned code, const pj_str_t *reason, const void *msg_data)
{
    (void) reason;
    (void) msg_data;
    struct call *call = active_call(call_id);
    if (call == NULL || code < 100 || code > 699)
        return PJ_EINVAL;
    if (call->state != CALL_INCOMING && call->state != CALL_EARLY)
        return PJ_EINVALIDOP;
    if (code < 200)
        call->state = CALL_EARLY;
    else if (code < 300)
        call->state = CALL_CONFIRMED;
    else
        memset(call, 0, sizeof *call);
    return PJ_SUCCESS;
}

/* Hold and re-INVITE need a confirmed call: PJ_SUCCESS when it is, else the status that says why not. */
static int check_confirmed(const struct call *call)
{
    if (call == NULL)
        return PJ_EINVAL;
    return call->state == CALL_CONFIRMED ? PJ_SUCCESS : PJ_EINVALIDOP;
}

int pjsua_call_set_hold(int call_id, const void *msg_data)
{
    (void) msg_data;
    struct call *call = active_call(call_id);
    int status = check_confirmed(call);
    if (status == PJ_SUCCESS)
        call->local_hold = 1;
    return status;
}

int pjsua_call_reinvite(int call_id, unsigned unhold, const void *msg_data)
{
    (void) msg_data;
    struct call *call = active_call(call_id);
    int status = check_confirmed(call);
    if (status == PJ_SUCCESS && unhold)
        call->local_hold = 0;
    return status;
}

int pjsua_buddy_add(const pjsua_buddy_config *config, int *buddy_id)
{
    if (!initialized)
        return PJ_EINVALIDOP;
    if (config == NULL || config->uri.ptr == NULL || config->uri.slen <= 0)
        return PJ_EINVAL;
    for (int i = 0; i < PJSUA_MAX_BUDDIES; ++i) {
        if (buddies[i] == NULL) {
            buddies[i] = strndup(config->uri.ptr, (size_t) config->uri.slen);
            if (buddy_id)
                *buddy_id = i;
            return PJ_SUCCESS;
        }
    }
    return PJ_ETOOMANY;
}

int pjsua_buddy_del(int buddy_id)
{
    if (buddy_id < 0 || buddy_id >= PJSUA_MAX_BUDDIES || buddies[buddy_id] == NULL)
        return PJ_EINVAL;
    free(buddies[buddy_id]);
    buddies[buddy_id] = NULL;
    return PJ_SUCCESS;
}

int pjmedia_snd_get_dev_count(void)
{
    return device_count;
}

const pjmedia_snd_dev_info *pjmedia_snd_get_dev_info(unsigned index)
{
    return index < (unsigned) device_count ? &devices[index] : NULL;
}

/* The stand-in's own: an incoming call arrives on the first free slot. Returns its id, or -1 when
   the stack isn't started or every slot is busy. */
int pjsua_stub_incoming_call(void)
{
    if (!started)
        return -1;
    for (unsigned i = 0; i < max_calls; ++i) {
        if (calls[i].state == CALL_NULL) {
            calls[i].state = CALL_INCOMING;
            return (int) i;
        }
    }
    return -1;
}

/* The stand-in's own: a call's state by name, and whether it is on local hold. */
const char *pjsua_stub_call_state(int call_id, int *local_hold)
{
    struct call *call = active_call(call_id);
    if (local_hold)
        *local_hold = call ? call->local_hold : 0;
    return state_names[call ? call->state : CALL_NULL];
}

/* The stand-in's own: a sound device with these channels is plugged in. Returns its index, or -1
   when the table is full. */
int pjsua_stub_plug_sound_device(const char *name, unsigned input_count, unsigned output_count)
{
    if (device_count == MAX_SOUND_DEVICES)
        return -1;
    pjmedia_snd_dev_info *device = &devices[device_count];
    strncpy(device->name, name ? name : "", sizeof device->name - 1);
    device->input_count = input_count;
    device->output_count = output_count;
    device->default_samples_per_sec = 16000;
    return device_count++;
}
