/*
 * Stand-in for the native downloader COM component, which is a Windows COM server and can't be
 * had here. Built as libole32.so: Mono's `new CFileDownloader()` calls CoCreateInstance from
 * ole32.dll, which on Linux it finds as libole32.so through LD_LIBRARY_PATH, so this one library
 * stands in for both COM activation and the component. libcurl does the downloading.
 *
 * Start takes <Files><File Url="..." Path="..."/>...</Files> and downloads the files in order on
 * a thread of its own; events go to every advised sink through its vtable, and the batch ends
 * with OnStop(<Result><File Index="0" Status="Finished" Size="1234"/>...</Result>).
 */
#include <curl/curl.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t *BSTR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT) 0x80004001)
#define E_NOINTERFACE ((HRESULT) 0x80004002)
#define REGDB_E_CLASSNOTREG ((HRESULT) 0x80040154)
#define CONNECT_E_NOCONNECTION ((HRESULT) 0x80040200)
#define CONNECT_E_CANNOTCONNECT ((HRESULT) 0x80040202)

static const GUID CLSID_CFileDownloader = {0xF215FFBC, 0x17EA, 0x43B8, {0xBA, 0x35, 0xA3, 0x6E, 0xC2, 0xAB, 0x9F, 0x93}};
static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IDispatch = {0x00020400, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IFileDownloader = {0x3FE67320, 0x6EA9, 0x44E2, {0xBD, 0xAA, 0xE2, 0x78, 0x92, 0xD7, 0x19, 0x02}};
static const GUID IID_IConnectionPointContainer = {0xB196B284, 0xBAB4, 0x101A, {0xB6, 0x9C, 0x00, 0xAA, 0x00, 0x34, 0x1D, 0x07}};
static const GUID IID_IConnectionPoint = {0xB196B286, 0xBAB4, 0x101A, {0xB6, 0x9C, 0x00, 0xAA, 0x00, 0x34, 0x1D, 0x07}};
static const GUID IID_IBaseFileDownloaderEvents = {0xFB91B6BC, 0x10D9, 0x4368, {0x95, 0x6D, 0x91, 0x0C, 0x73, 0xEC, 0x7A, 0x68}};

/* Slots of _IBaseFileDownloaderEvents in a sink's vtable, after IUnknown's and IDispatch's. */
enum { ON_PROGRESS = 7, ON_STOP, ON_FILE_START, ON_FILE_FINISH, ON_FILE_CURRENT_SIZE, ON_FILE_ERROR, ON_DOWNLOAD_SPEED };

typedef struct Downloader Downloader;
/* One interface of the object: a pointer to its function table, then the object it belongs to. */
typedef struct { void **vtbl; Downloader *owner; } Face;
typedef struct Sink { void *events; uint32_t cookie; struct Sink *next; } Sink;

struct Downloader {
    Face downloader, container, point;
    int refs;
    pthread_mutex_t lock;
    pthread_cond_t changed;
    int stopped, suspended;
    Sink *sinks;
    uint32_t last_cookie;
};

/* Calls slot SLOT of the COM interface P, typed as TYPE. */
#define CALL(p, slot, type) ((type) (*(void ***) (p))[slot])

static HRESULT not_implemented(void) { return E_NOTIMPL; }

static int same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

static uint32_t add_ref(Face *self) { return __atomic_add_fetch(&self->owner->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t release(Face *self)
{
    Downloader *d = self->owner;
    int refs = __atomic_sub_fetch(&d->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0) {
        while (d->sinks) {
            Sink *next = d->sinks->next;
            CALL(d->sinks->events, 2, uint32_t (*)(void *))(d->sinks->events);
            free(d->sinks);
            d->sinks = next;
        }
        pthread_mutex_destroy(&d->lock);
        pthread_cond_destroy(&d->changed);
        free(d);
    }
    return refs;
}

static HRESULT query_interface(Face *self, const GUID *iid, void **out)
{
    Downloader *d = self->owner;
    if (same(iid, &IID_IUnknown) || same(iid, &IID_IDispatch) || same(iid, &IID_IFileDownloader))
        *out = &d->downloader;
    else if (same(iid, &IID_IConnectionPointContainer))
        *out = &d->container;
    else if (same(iid, &IID_IConnectionPoint))
        *out = &d->point;
    else {
        *out = NULL;
        return E_NOINTERFACE;
    }
    add_ref(self);
    return S_OK;
}

static size_t convert(const char *to, const char *from, char *in, size_t in_bytes, char *out, size_t out_bytes)
{
    char *start = out;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &in, &in_bytes, &out, &out_bytes);
    iconv_close(cd);
    return out - start;
}

/* A BSTR as Mono lays it out: UTF-16 text, NUL-ended, whose byte length stands in the four bytes before it. */
static BSTR bstr_from_utf8(const char *text)
{
    size_t bytes = strlen(text) * 2;
    uint32_t *block = calloc(1, sizeof(uint32_t) + bytes + 2);
    block[0] = convert("UTF-16LE", "UTF-8", (char *) text, strlen(text), (char *) (block + 1), bytes);
    return (BSTR) (block + 1);
}

static char *utf8_from_bstr(BSTR text)
{
    size_t bytes = text ? ((uint32_t *) text)[-1] : 0;
    char *out = calloc(1, bytes * 2 + 1);
    convert("UTF-8", "UTF-16LE", (char *) text, bytes, out, bytes * 2);
    return out;
}

/* Calls one event on every advised sink, with no lock held, so a handler may call back in. */
static void fire(Downloader *d, int slot, int32_t index, uint64_t value, BSTR text)
{
    pthread_mutex_lock(&d->lock);
    int count = 0;
    for (Sink *s = d->sinks; s; s = s->next)
        count++;
    void **events = malloc(sizeof(void *) * (count + 1));
    count = 0;
    for (Sink *s = d->sinks; s; s = s->next) {
        events[count++] = s->events;
        CALL(s->events, 1, uint32_t (*)(void *))(s->events);
    }
    pthread_mutex_unlock(&d->lock);
    for (int i = 0; i < count; i++) {
        void *sink = events[i];
        if (slot == ON_PROGRESS)
            CALL(sink, slot, HRESULT (*)(void *, int32_t, int32_t))(sink, index, (int32_t) value);
        else if (slot == ON_STOP)
            CALL(sink, slot, HRESULT (*)(void *, BSTR))(sink, text);
        else if (slot == ON_FILE_CURRENT_SIZE)
            CALL(sink, slot, HRESULT (*)(void *, int32_t, uint64_t))(sink, index, value);
        else if (slot == ON_DOWNLOAD_SPEED)
            CALL(sink, slot, HRESULT (*)(void *, uint64_t))(sink, value);
        else
            CALL(sink, slot, HRESULT (*)(void *, int32_t))(sink, index);
        CALL(sink, 2, uint32_t (*)(void *))(sink);
    }
    free(events);
}

/* Waits while the batch is suspended; tells whether it has been stopped. */
static int hold(Downloader *d)
{
    pthread_mutex_lock(&d->lock);
    while (d->suspended && !d->stopped)
        pthread_cond_wait(&d->changed, &d->lock);
    int stopped = d->stopped;
    pthread_mutex_unlock(&d->lock);
    return stopped;
}

/* The value of attribute NAME of the element at ELEMENT, its XML entities decoded, or NULL. */
static char *attribute(const char *element, const char *name)
{
    static const char *entities[][2] = {{"&amp;", "&"}, {"&lt;", "<"}, {"&gt;", ">"}, {"&quot;", "\""}, {"&apos;", "'"}};
    size_t length = strlen(name);
    const char *end = strchr(element, '>');
    for (const char *p = strstr(element, name); p && p < end; p = strstr(p + length, name)) {
        if (p[-1] != ' ' || strncmp(p + length, "=\"", 2) != 0)
            continue;
        const char *v = p + length + 2, *close = strchr(v, '"');
        char *value = malloc(close - v + 1), *o = value;
        while (v < close) {
            int k = 0;
            while (k < 5 && strncmp(v, entities[k][0], strlen(entities[k][0])) != 0)
                k++;
            if (k < 5) {
                *o++ = entities[k][1][0];
                v += strlen(entities[k][0]);
            } else
                *o++ = *v++;
        }
        *o = 0;
        return value;
    }
    return NULL;
}

typedef struct { Downloader *d; int index; CURL *curl; curl_off_t reported; } Transfer;

/* libcurl's progress callback: reports new bytes, holds while suspended, aborts when stopped. */
static int on_transfer(void *arg, curl_off_t total, curl_off_t now, curl_off_t up_total, curl_off_t up_now)
{
    Transfer *t = arg;
    if (now != t->reported) {
        curl_off_t speed = 0;
        t->reported = now;
        fire(t->d, ON_FILE_CURRENT_SIZE, t->index, now, NULL);
        if (total > 0)
            fire(t->d, ON_PROGRESS, t->index, now * 100 / total, NULL);
        curl_easy_getinfo(t->curl, CURLINFO_SPEED_DOWNLOAD_T, &speed);
        fire(t->d, ON_DOWNLOAD_SPEED, t->index, speed, NULL);
    }
    return hold(t->d);
}

typedef struct { Downloader *d; char *xml; } Batch;

static void *run(void *arg)
{
    Batch *batch = arg;
    Downloader *d = batch->d;
    char *result = NULL;
    size_t result_size = 0;
    FILE *out = open_memstream(&result, &result_size);
    fputs("<Result>", out);
    const char *element = batch->xml;
    for (int index = 0; (element = strstr(element, "<File ")) && !hold(d); index++, element++) {
        char *url = attribute(element, "Url"), *path = attribute(element, "Path");
        Transfer t = {d, index, curl_easy_init(), 0};
        const char *status = "Stopped";
        curl_off_t size = 0;
        fire(d, ON_FILE_START, index, 0, NULL);
        if (!hold(d)) {
            FILE *file = path ? fopen(path, "wb") : NULL;
            CURLcode code = CURLE_WRITE_ERROR;
            if (file && url) {
                curl_easy_setopt(t.curl, CURLOPT_URL, url);
                curl_easy_setopt(t.curl, CURLOPT_WRITEDATA, file);
                curl_easy_setopt(t.curl, CURLOPT_FAILONERROR, 1L);
                curl_easy_setopt(t.curl, CURLOPT_NOPROGRESS, 0L);
                curl_easy_setopt(t.curl, CURLOPT_XFERINFOFUNCTION, on_transfer);
                curl_easy_setopt(t.curl, CURLOPT_XFERINFODATA, &t);
                code = curl_easy_perform(t.curl);
                curl_easy_getinfo(t.curl, CURLINFO_SIZE_DOWNLOAD_T, &size);
            }
            if (file)
                fclose(file);
            status = code == CURLE_OK ? "Finished" : code == CURLE_ABORTED_BY_CALLBACK ? "Stopped" : "Error";
        }
        if (status[0] != 'S')
            fire(d, status[0] == 'F' ? ON_FILE_FINISH : ON_FILE_ERROR, index, 0, NULL);
        fprintf(out, "<File Index=\"%d\" Status=\"%s\" Size=\"%lld\"/>", index, status, (long long) size);
        curl_easy_cleanup(t.curl);
        free(url);
        free(path);
    }
    fputs("</Result>", out);
    fclose(out);
    BSTR text = bstr_from_utf8(result);
    fire(d, ON_STOP, 0, 0, text);
    free((uint32_t *) text - 1);
    free(result);
    free(batch->xml);
    free(batch);
    release(&d->downloader);
    return NULL;
}

static HRESULT start(Face *self, BSTR xml)
{
    Downloader *d = self->owner;
    Batch *batch = malloc(sizeof(Batch));
    pthread_t thread;
    batch->d = d;
    batch->xml = utf8_from_bstr(xml);
    pthread_mutex_lock(&d->lock);
    d->stopped = d->suspended = 0;
    pthread_mutex_unlock(&d->lock);
    add_ref(self);
    pthread_create(&thread, NULL, run, batch);
    pthread_detach(thread);
    return S_OK;
}

/* Sets one of the flags that the batch's thread reads, and wakes it. */
static HRESULT set(Face *self, int *flag, int value)
{
    Downloader *d = self->owner;
    pthread_mutex_lock(&d->lock);
    *flag = value;
    pthread_cond_broadcast(&d->changed);
    pthread_mutex_unlock(&d->lock);
    return S_OK;
}

static HRESULT stop(Face *self) { return set(self, &self->owner->stopped, 1); }
static HRESULT suspend(Face *self) { return set(self, &self->owner->suspended, 1); }
static HRESULT resume(Face *self) { return set(self, &self->owner->suspended, 0); }

static HRESULT find_connection_point(Face *self, const GUID *iid, void **out)
{
    if (!same(iid, &IID_IBaseFileDownloaderEvents)) {
        *out = NULL;
        return CONNECT_E_NOCONNECTION;
    }
    return query_interface(self, &IID_IConnectionPoint, out);
}

static HRESULT advise(Face *self, void *unknown, uint32_t *cookie)
{
    Downloader *d = self->owner;
    void *events = NULL;
    if (CALL(unknown, 0, HRESULT (*)(void *, const GUID *, void **))(unknown, &IID_IBaseFileDownloaderEvents, &events) != S_OK)
        return CONNECT_E_CANNOTCONNECT;
    Sink *sink = malloc(sizeof(Sink));
    pthread_mutex_lock(&d->lock);
    sink->events = events;
    sink->cookie = *cookie = ++d->last_cookie;
    sink->next = d->sinks;
    d->sinks = sink;
    pthread_mutex_unlock(&d->lock);
    return S_OK;
}

static HRESULT unadvise(Face *self, uint32_t cookie)
{
    Downloader *d = self->owner;
    Sink *found = NULL;
    pthread_mutex_lock(&d->lock);
    for (Sink **p = &d->sinks; *p; p = &(*p)->next)
        if ((*p)->cookie == cookie) {
            found = *p;
            *p = found->next;
            break;
        }
    pthread_mutex_unlock(&d->lock);
    if (!found)
        return CONNECT_E_NOCONNECTION;
    CALL(found->events, 2, uint32_t (*)(void *))(found->events);
    free(found);
    return S_OK;
}

static void *downloader_vtbl[] = {query_interface, add_ref, release, not_implemented, not_implemented,
                                  not_implemented, not_implemented, start, stop, suspend, resume};
static void *container_vtbl[] = {query_interface, add_ref, release, not_implemented, find_connection_point};
static void *point_vtbl[] = {query_interface, add_ref, release, not_implemented, not_implemented,
                             advise, unadvise, not_implemented};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    if (!same(clsid, &CLSID_CFileDownloader)) {
        *out = NULL;
        return REGDB_E_CLASSNOTREG;
    }
    Downloader *d = calloc(1, sizeof(Downloader));
    d->downloader = (Face) {downloader_vtbl, d};
    d->container = (Face) {container_vtbl, d};
    d->point = (Face) {point_vtbl, d};
    d->refs = 1;
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->changed, NULL);
    HRESULT hr = query_interface(&d->downloader, iid, out);
    release(&d->downloader);
    return hr;
}
