/* Stand-in for Windows' dnsapi.dll DNS-SD registration on machines without Windows, built as
   libdnsapi.so beside RalroRia.exe. DnsServiceConstructInstance copies what it is given,
   DnsServiceRegister prints the advertisement on stderr, calls the completion callback with
   status 0 and a copy of the instance and returns DNS_REQUEST_PENDING (9506);
   DnsServiceDeRegister prints and returns 9506; DnsServiceFreeInstance frees. Nothing is sent
   on the network. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef struct {
    WCHAR *instanceName, *hostName;
    uint32_t *ip4Address;
    uint8_t *ip6Address;
    uint16_t port, priority, weight;
    uint32_t propertyCount;
    WCHAR **keys, **values;
    uint32_t interfaceIndex;
} DNS_SERVICE_INSTANCE;
typedef void (*Completion)(uint32_t status, void *context, DNS_SERVICE_INSTANCE *instance);
typedef struct {
    uint32_t version, interfaceIndex;
    DNS_SERVICE_INSTANCE *instance;
    Completion callback;
    void *context, *credentials;
    int unicast;
} DNS_SERVICE_REGISTER_REQUEST;

static void *copy(const void *source, size_t size)
{
    if (!source) return NULL;
    void *target = malloc(size);
    return target ? memcpy(target, source, size) : NULL;
}

static WCHAR *copyText(const WCHAR *text)
{
    size_t length = 0;
    if (!text) return NULL;
    while (text[length]) length++;
    return copy(text, (length + 1) * sizeof(WCHAR));
}

/* Writes UTF-16 text as UTF-8. */
static void print(const WCHAR *text)
{
    for (; text && *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) fputc((int)c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

DNS_SERVICE_INSTANCE *DnsServiceConstructInstance(const WCHAR *serviceName, const WCHAR *hostName, const uint32_t *ip4, const uint8_t *ip6,
    uint16_t port, uint16_t priority, uint16_t weight, uint32_t count, WCHAR **keys, WCHAR **values)
{
    DNS_SERVICE_INSTANCE *instance = calloc(1, sizeof *instance);
    if (!instance) return NULL;
    instance->instanceName = copyText(serviceName);
    instance->hostName = copyText(hostName);
    instance->ip4Address = copy(ip4, 4);
    instance->ip6Address = copy(ip6, 16);
    instance->port = port; instance->priority = priority; instance->weight = weight;
    instance->propertyCount = count;
    instance->keys = calloc(count ? count : 1, sizeof(WCHAR *));
    instance->values = calloc(count ? count : 1, sizeof(WCHAR *));
    for (uint32_t i = 0; i < count && instance->keys && instance->values; i++) {
        instance->keys[i] = copyText(keys[i]);
        instance->values[i] = copyText(values[i]);
    }
    return instance;
}

void DnsServiceFreeInstance(DNS_SERVICE_INSTANCE *instance)
{
    if (!instance) return;
    for (uint32_t i = 0; i < instance->propertyCount; i++) {
        if (instance->keys) free(instance->keys[i]);
        if (instance->values) free(instance->values[i]);
    }
    free(instance->keys); free(instance->values);
    free(instance->instanceName); free(instance->hostName);
    free(instance->ip4Address); free(instance->ip6Address);
    free(instance);
}

uint32_t DnsServiceRegister(DNS_SERVICE_REGISTER_REQUEST *request, void *cancel)
{
    (void)cancel;
    DNS_SERVICE_INSTANCE *instance = request->instance;
    fputs("DnsServiceRegister ", stderr); print(instance->instanceName);
    fputs(" host=", stderr); print(instance->hostName);
    fprintf(stderr, " port=%u", instance->port);
    for (uint32_t i = 0; i < instance->propertyCount; i++) {
        fputc(' ', stderr); print(instance->keys[i]); fputc('=', stderr); print(instance->values[i]);
    }
    fputc('\n', stderr);
    if (request->callback) {
        DNS_SERVICE_INSTANCE *registered = DnsServiceConstructInstance(instance->instanceName, instance->hostName, instance->ip4Address,
            instance->ip6Address, instance->port, instance->priority, instance->weight, instance->propertyCount, instance->keys, instance->values);
        request->callback(0, request->context, registered);
    }
    return 9506;
}

uint32_t DnsServiceDeRegister(DNS_SERVICE_REGISTER_REQUEST *request, void *cancel)
{
    (void)cancel;
    fputs("DnsServiceDeRegister ", stderr); print(request->instance ? request->instance->instanceName : NULL);
    fputc('\n', stderr);
    return 9506;
}
