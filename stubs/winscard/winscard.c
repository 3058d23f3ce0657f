/*
 * Stand-in for Windows' winscard.dll with a tachograph card in a reader: a device that is not on
 * this machine. Built into libwinscard.so, it is what Mono loads for DllImport("winscard.dll").
 * It keeps the Windows ABI that TorteVo.PSSC declares: DWORD 32-bit, handles pointer-sized,
 * ANSI strings. Only the eight calls that WinSCardDllImport declares are here.
 *
 * Readers: the folder named by WINSCARD_STUB_READERS; each subfolder is a reader of that name,
 * and a file named "card" inside it is the card in that reader. The card file is plain text, one
 * item a line, '#' starting a comment:
 *   pin DIGITS
 *   puk DIGITS
 *   FILEID SIZE [HEX...]   a 4-hex-digit file id, its size in bytes, its leading bytes in hex
 * The card is read the first time it is connected after it was inserted, and kept, with its
 * updates and try counters, while it stays in the reader. The signature is a stand-in value
 * computed from the card's hash of the selected file, not a GOST signature.
 */
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef uint32_t DWORD;

#define SCARD_S_SUCCESS 0x00000000u
#define SCARD_E_CANCELLED 0x80100002u
#define SCARD_E_INVALID_HANDLE 0x80100003u
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008u
#define SCARD_E_UNKNOWN_READER 0x80100009u
#define SCARD_E_TIMEOUT 0x8010000Au
#define SCARD_E_NO_SMARTCARD 0x8010000Cu
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002Eu
#define SCARD_W_REMOVED_CARD 0x80100069u

#define SCARD_STATE_CHANGED 0x02u
#define SCARD_STATE_UNKNOWN 0x04u
#define SCARD_STATE_EMPTY 0x10u
#define SCARD_STATE_PRESENT 0x20u
#define SCARD_PROTOCOL_T1 0x02u
#define INFINITE 0xFFFFFFFFu

#define MAX_READERS 32
#define MAX_NAME 256
#define MAX_PATH_LEN 4096
#define MAX_FILES 64
#define MAX_SLOTS 64
#define MAX_TRIES 3

typedef struct {
    const char *szReader;
    void *pvUserData;
    DWORD dwCurrentState;
    DWORD dwEventState;
    DWORD cbAtr;
    unsigned char rgbAtr[36];
} SCARD_READERSTATE;

typedef struct {
    DWORD dwProtocol;
    DWORD cbPciLength;
} SCARD_IO_REQUEST;

typedef struct {
    unsigned id;
    unsigned size;
    unsigned char *data;
} card_file;

/* A card as it stands in one reader, kept while it is not pulled or replaced. */
typedef struct {
    char path[MAX_PATH_LEN];
    unsigned generation;
    ino_t ino;
    struct timespec mtime;
    off_t length;
    char pin[9];
    char puk[9];
    int pin_tries;
    int puk_tries;
    int file_count;
    card_file files[MAX_FILES];
} card;

/* One connection: the session state that SCardDisconnect ends. */
typedef struct {
    int used;
    uintptr_t serial;
    card *card;
    unsigned generation;
    int app_selected;
    card_file *selected;
    int pin_verified;
    int hashed;
    uint64_t hash;
} connection;

typedef struct {
    int used;
    uintptr_t serial;
    unsigned cancels;
} context;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static context contexts[MAX_SLOTS];
static connection connections[MAX_SLOTS];
static card cards[MAX_SLOTS];
static unsigned next_generation = 1;
/* A handle is a slot and a serial number, so that a released one never names a new context. */
static uintptr_t next_serial = 1;

static const char notification_name[] = "\\\\?PnP?\\Notification";

static context *find_context(void *handle)
{
    uintptr_t i = ((uintptr_t)handle & 0xFF) - 1;
    return (i < MAX_SLOTS && contexts[i].used && contexts[i].serial == (uintptr_t)handle >> 8) ? &contexts[i] : NULL;
}

static connection *find_connection(void *handle)
{
    uintptr_t i = ((uintptr_t)handle & 0xFF) - 1;
    return (i < MAX_SLOTS && connections[i].used && connections[i].serial == (uintptr_t)handle >> 8) ? &connections[i] : NULL;
}

static int compare_names(const void *a, const void *b)
{
    return strcmp((const char *)a, (const char *)b);
}

/* The readers, in name order; returns their count. */
static int list_readers(char names[MAX_READERS][MAX_NAME])
{
    const char *folder = getenv("WINSCARD_STUB_READERS");
    DIR *dir = folder ? opendir(folder) : NULL;
    struct dirent *entry;
    struct stat st;
    char path[MAX_PATH_LEN];
    int count = 0;
    if (!dir)
        return 0;
    while ((entry = readdir(dir)) != NULL && count < MAX_READERS) {
        if (entry->d_name[0] == '.' || strlen(entry->d_name) >= MAX_NAME)
            continue;
        snprintf(path, sizeof path, "%s/%s", folder, entry->d_name);
        if (stat(path, &st) == 0 && S_ISDIR(st.st_mode))
            strcpy(names[count++], entry->d_name);
    }
    closedir(dir);
    qsort(names, count, MAX_NAME, compare_names);
    return count;
}

/* 0 for a reader that is not there, 1 for an empty reader, 2 for a reader holding a card. */
static int reader_state(const char *name, char *card_path, struct stat *card_stat)
{
    const char *folder = getenv("WINSCARD_STUB_READERS");
    char path[MAX_PATH_LEN - 8];
    struct stat st;
    if (!folder || strchr(name, '/') || name[0] == '.' || name[0] == '\0')
        return 0;
    snprintf(path, sizeof path, "%s/%s", folder, name);
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
        return 0;
    snprintf(card_path, MAX_PATH_LEN, "%s/card", path);
    return (stat(card_path, card_stat) == 0 && S_ISREG(card_stat->st_mode)) ? 2 : 1;
}

static card *find_card(const char *path)
{
    for (int i = 0; i < MAX_SLOTS; i++)
        if (cards[i].generation && strcmp(cards[i].path, path) == 0)
            return &cards[i];
    return NULL;
}

static void drop_card(card *c)
{
    for (int i = 0; i < c->file_count; i++)
        free(c->files[i].data);
    memset(c, 0, sizeof *c);
}

static int hex_value(char ch)
{
    if (ch >= '0' && ch <= '9') return ch - '0';
    if (ch >= 'a' && ch <= 'f') return ch - 'a' + 10;
    if (ch >= 'A' && ch <= 'F') return ch - 'A' + 10;
    return -1;
}

static int load_card(card *c, const char *path, const struct stat *st)
{
    FILE *f = fopen(path, "r");
    char *line = NULL, *p;
    size_t capacity = 0;
    if (!f)
        return 0;
    memset(c, 0, sizeof *c);
    snprintf(c->path, sizeof c->path, "%s", path);
    c->ino = st->st_ino;
    c->mtime = st->st_mtim;
    c->length = st->st_size;
    c->pin_tries = c->puk_tries = MAX_TRIES;
    while (getline(&line, &capacity, f) != -1) {
        char key[16];
        unsigned id, size;
        int used;
        if ((p = strchr(line, '#')) != NULL)
            *p = '\0';
        if (sscanf(line, " pin %8s", c->pin) == 1 || sscanf(line, " puk %8s", c->puk) == 1)
            continue;
        if (sscanf(line, " %15s %u %n", key, &size, &used) < 2 || strlen(key) != 4
            || sscanf(key, "%x", &id) != 1 || c->file_count == MAX_FILES || size > 0xFFFF)
            continue;
        card_file *file = &c->files[c->file_count++];
        file->id = id;
        file->size = size;
        file->data = calloc(size ? size : 1, 1);
        unsigned n = 0;
        int high = -1;
        for (p = line + used; *p && n < size; p++) {
            int v = hex_value(*p);
            if (v < 0)
                continue;
            if (high < 0)
                high = v;
            else {
                file->data[n++] = (unsigned char)(high << 4 | v);
                high = -1;
            }
        }
    }
    free(line);
    fclose(f);
    c->generation = next_generation++;
    return 1;
}

/* The card in a reader, read again when it was replaced since it was last read. */
static card *current_card(const char *path, const struct stat *st)
{
    card *c = find_card(path);
    if (c && c->ino == st->st_ino && c->length == st->st_size
        && c->mtime.tv_sec == st->st_mtim.tv_sec && c->mtime.tv_nsec == st->st_mtim.tv_nsec)
        return c;
    if (c)
        drop_card(c);
    else
        for (int i = 0; i < MAX_SLOTS && !c; i++)
            if (!cards[i].generation)
                c = &cards[i];
    return (c && load_card(c, path, st)) ? c : NULL;
}

DWORD SCardEstablishContext(DWORD dwScope, void *pvReserved1, void *pvReserved2, void **phContext)
{
    (void)dwScope; (void)pvReserved1; (void)pvReserved2;
    pthread_mutex_lock(&lock);
    for (uintptr_t i = 0; i < MAX_SLOTS; i++)
        if (!contexts[i].used) {
            contexts[i].used = 1;
            contexts[i].serial = next_serial++;
            contexts[i].cancels = 0;
            *phContext = (void *)(contexts[i].serial << 8 | (i + 1));
            pthread_mutex_unlock(&lock);
            return SCARD_S_SUCCESS;
        }
    pthread_mutex_unlock(&lock);
    return SCARD_E_INVALID_HANDLE;
}

DWORD SCardReleaseContext(void *hContext)
{
    pthread_mutex_lock(&lock);
    context *ctx = find_context(hContext);
    if (ctx)
        ctx->used = 0;
    pthread_mutex_unlock(&lock);
    return ctx ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

DWORD SCardListReaders(void *hContext, const char *mszGroups, char *mszReaders, DWORD *pcchReaders)
{
    static char names[MAX_READERS][MAX_NAME];
    DWORD needed = 1, at = 0;
    (void)mszGroups;
    pthread_mutex_lock(&lock);
    int count = find_context(hContext) ? list_readers(names) : -1;
    for (int i = 0; i < count; i++)
        needed += strlen(names[i]) + 1;
    DWORD result = count < 0 ? SCARD_E_INVALID_HANDLE
        : count == 0 ? SCARD_E_NO_READERS_AVAILABLE
        : (mszReaders && *pcchReaders < needed) ? SCARD_E_INSUFFICIENT_BUFFER : SCARD_S_SUCCESS;
    if (result == SCARD_S_SUCCESS && mszReaders) {
        for (int i = 0; i < count; i++) {
            strcpy(mszReaders + at, names[i]);
            at += strlen(names[i]) + 1;
        }
        mszReaders[at] = '\0';
    }
    if (count > 0)
        *pcchReaders = needed;
    pthread_mutex_unlock(&lock);
    return result;
}

DWORD SCardGetStatusChange(void *hContext, DWORD dwTimeout, SCARD_READERSTATE *rgReaderStates, DWORD cReaders)
{
    static char names[MAX_READERS][MAX_NAME];
    char card_path[MAX_PATH_LEN];
    struct stat card_stat;
    struct timespec pause = { 0, 0 };
    unsigned seed = (unsigned)(uintptr_t)rgReaderStates ^ (unsigned)time(NULL);
    DWORD waited = 0;
    pthread_mutex_lock(&lock);
    context *ctx = find_context(hContext);
    unsigned cancels = ctx ? ctx->cancels : 0;
    pthread_mutex_unlock(&lock);
    if (!ctx)
        return SCARD_E_INVALID_HANDLE;

    for (;;) {
        int changed = 0;
        pthread_mutex_lock(&lock);
        if (find_context(hContext) != ctx) {
            /* The context was released while the call waited. */
            pthread_mutex_unlock(&lock);
            return SCARD_E_INVALID_HANDLE;
        }
        for (DWORD i = 0; i < cReaders; i++) {
            SCARD_READERSTATE *state = &rgReaderStates[i];
            DWORD event;
            if (strcmp(state->szReader, notification_name) == 0) {
                event = (DWORD)list_readers(names) << 16;
                changed |= (event >> 16) != (state->dwCurrentState >> 16);
            } else {
                int present = reader_state(state->szReader, card_path, &card_stat);
                if (present == 1) {
                    /* A pulled card is read afresh when it is inserted again. */
                    card *c = find_card(card_path);
                    if (c)
                        drop_card(c);
                }
                event = present == 2 ? SCARD_STATE_PRESENT : present == 1 ? SCARD_STATE_EMPTY : SCARD_STATE_UNKNOWN;
                changed |= event != (state->dwCurrentState & ~SCARD_STATE_CHANGED);
            }
            if (event != (state->dwCurrentState & ~SCARD_STATE_CHANGED))
                event |= SCARD_STATE_CHANGED;
            state->dwEventState = event;
            state->cbAtr = 0;
        }
        int cancelled = ctx->cancels != cancels;
        pthread_mutex_unlock(&lock);
        if (changed)
            return SCARD_S_SUCCESS;
        if (cancelled)
            return SCARD_E_CANCELLED;
        if (dwTimeout != INFINITE && waited >= dwTimeout)
            return SCARD_E_TIMEOUT;
        /* 20 to 40 ms, so that calls on other threads do not look in step with this one. */
        pause.tv_nsec = (20 + rand_r(&seed) % 21) * 1000 * 1000;
        nanosleep(&pause, NULL);
        waited += pause.tv_nsec / 1000000;
    }
}

DWORD SCardCancel(void *hContext)
{
    pthread_mutex_lock(&lock);
    context *ctx = find_context(hContext);
    if (ctx)
        ctx->cancels++;
    pthread_mutex_unlock(&lock);
    return ctx ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

DWORD SCardConnect(void *hContext, const char *szReader, DWORD dwShareMode, DWORD dwPreferredProtocols,
                   void **phCard, DWORD *pdwActiveProtocol)
{
    char card_path[MAX_PATH_LEN];
    struct stat card_stat;
    DWORD result = SCARD_E_INVALID_HANDLE;
    (void)dwShareMode; (void)dwPreferredProtocols;
    pthread_mutex_lock(&lock);
    if (find_context(hContext)) {
        int present = reader_state(szReader, card_path, &card_stat);
        card *c = present == 2 ? current_card(card_path, &card_stat) : NULL;
        result = present == 0 ? SCARD_E_UNKNOWN_READER : c ? SCARD_E_INVALID_HANDLE : SCARD_E_NO_SMARTCARD;
        for (uintptr_t i = 0; c && i < MAX_SLOTS; i++)
            if (!connections[i].used) {
                memset(&connections[i], 0, sizeof connections[i]);
                connections[i].used = 1;
                connections[i].serial = next_serial++;
                connections[i].card = c;
                connections[i].generation = c->generation;
                *phCard = (void *)(connections[i].serial << 8 | (i + 1));
                *pdwActiveProtocol = SCARD_PROTOCOL_T1;
                result = SCARD_S_SUCCESS;
                break;
            }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

DWORD SCardDisconnect(void *hCard, DWORD dwDisposition)
{
    (void)dwDisposition;
    pthread_mutex_lock(&lock);
    connection *conn = find_connection(hCard);
    if (conn)
        conn->used = 0;
    pthread_mutex_unlock(&lock);
    return conn ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

static int code_matches(const unsigned char *sent, const char *code)
{
    unsigned char padded[8];
    size_t length = strlen(code);
    memset(padded, 0xFF, sizeof padded);
    memcpy(padded, code, length);
    return memcmp(sent, padded, sizeof padded) == 0;
}

/* FNV-1a over the file's current bytes. */
static uint64_t hash_file(const card_file *file)
{
    uint64_t hash = 0xcbf29ce484222325ull;
    for (unsigned i = 0; i < file->size; i++)
        hash = (hash ^ file->data[i]) * 0x100000001b3ull;
    return hash;
}

/* Runs one command on the card; returns the status word, with any data in out/out_length. */
static unsigned execute(connection *conn, const unsigned char *cmd, DWORD length, unsigned char *out, unsigned *out_length)
{
    card *c = conn->card;
    card_file *file = conn->selected;
    unsigned lc = length > 4 ? cmd[4] : 0;
    unsigned offset = (unsigned)cmd[2] << 8 | cmd[3];
    static const unsigned char tacho[] = { 0xFF, 0x54, 0x41, 0x43, 0x48, 0x4F };
    *out_length = 0;
    if (length < 4 || (length > 5 && length < 5 + lc))
        return 0x6700;

    if (cmd[1] == 0xA4 && cmd[2] == 0x04) {
        if (lc != sizeof tacho || memcmp(cmd + 5, tacho, sizeof tacho) != 0)
            return 0x6A82;
        conn->app_selected = 1;
        conn->selected = NULL;
        return 0x9000;
    }
    if (cmd[1] == 0xA4 && cmd[2] == 0x02 && lc == 2) {
        unsigned id = (unsigned)cmd[5] << 8 | cmd[6];
        for (int i = 0; i < c->file_count; i++)
            if (c->files[i].id == id) {
                conn->selected = &c->files[i];
                return 0x9000;
            }
        return 0x6A82;
    }
    if (cmd[1] == 0xB0) {
        unsigned le = lc ? lc : 256;
        if (!file)
            return 0x6986;
        if (offset > file->size)
            return 0x6B00;
        *out_length = file->size - offset < le ? file->size - offset : le;
        memcpy(out, file->data + offset, *out_length);
        return *out_length < le ? 0x6282 : 0x9000;
    }
    if (cmd[1] == 0xD6) {
        if (!file)
            return 0x6986;
        if (!conn->pin_verified)
            return 0x6982;
        if (offset + lc > file->size)
            return 0x6B00;
        memcpy(file->data + offset, cmd + 5, lc);
        return 0x9000;
    }
    if (cmd[1] == 0x20 && lc == 8) {
        if (c->pin_tries == 0)
            return 0x6983;
        if (code_matches(cmd + 5, c->pin)) {
            c->pin_tries = MAX_TRIES;
            conn->pin_verified = 1;
            return 0x9000;
        }
        conn->pin_verified = 0;
        return 0x63C0 | --c->pin_tries;
    }
    if (cmd[1] == 0x2C && lc == 16) {
        if (c->puk_tries == 0)
            return 0x6983;
        if (!code_matches(cmd + 5, c->puk))
            return 0x63C0 | --c->puk_tries;
        c->puk_tries = MAX_TRIES;
        memset(c->pin, 0, sizeof c->pin);
        for (int i = 0; i < 8 && cmd[13 + i] != 0xFF; i++)
            c->pin[i] = (char)cmd[13 + i];
        c->pin_tries = MAX_TRIES;
        return 0x9000;
    }
    if (cmd[1] == 0x2A && cmd[2] == 0x90 && cmd[3] == 0x00) {
        if (!conn->app_selected)
            return 0x6985;
        if (!file)
            return 0x6986;
        conn->hash = hash_file(file);
        conn->hashed = 1;
        return 0x9000;
    }
    if (cmd[1] == 0x2A && cmd[2] == 0x9E && cmd[3] == 0x9A) {
        uint64_t x = conn->hash;
        if (!conn->pin_verified)
            return 0x6982;
        if (!conn->hashed)
            return 0x6985;
        *out_length = lc ? lc : 256;
        for (unsigned i = 0; i < *out_length; i++) {
            x = x * 6364136223846793005ull + 1442695040888963407ull;
            out[i] = (unsigned char)(x >> 56);
        }
        return 0x9000;
    }
    return 0x6D00;
}

DWORD SCardTransmit(void *hCard, const SCARD_IO_REQUEST *pioSendPci, const unsigned char *pbSendBuffer,
                    DWORD cbSendLength, SCARD_IO_REQUEST *pioRecvPci, unsigned char *pbRecvBuffer,
                    DWORD *pcbRecvLength)
{
    unsigned char response[258];
    unsigned length;
    DWORD result = SCARD_S_SUCCESS;
    (void)pioSendPci; (void)pioRecvPci;
    pthread_mutex_lock(&lock);
    connection *conn = find_connection(hCard);
    if (!conn)
        result = SCARD_E_INVALID_HANDLE;
    else if (conn->card->generation != conn->generation)
        result = SCARD_W_REMOVED_CARD;
    else {
        unsigned sw = execute(conn, pbSendBuffer, cbSendLength, response, &length);
        response[length++] = (unsigned char)(sw >> 8);
        response[length++] = (unsigned char)sw;
        if (length > *pcbRecvLength)
            result = SCARD_E_INSUFFICIENT_BUFFER;
        else
            memcpy(pbRecvBuffer, response, length);
        *pcbRecvLength = length;
    }
    pthread_mutex_unlock(&lock);
    return result;
}
