/*
 * Stand-in for the vendor's native HICP library (hicp.dll / libhicp.so), which cannot be had here.
 * It offers the calls that Torrelio.Net.Hicp's NativeMethods make and does their work on the
 * loopback interface only: it lists the loopback adapter (from the system, with its IPv4 address
 * and MAC), sends discover, configure, wink, restart, ping and mass restart as UDP datagrams to
 * the adapter's broadcast address (127.255.255.255, port HICP_PORT), receives the replies on a
 * thread, keeps each module's reply payloads by key and module id, and calls the registered
 * callback with the message, the module id and the MAC.
 *
 * Its wire format is its own, plain text, one datagram per message, lines "name=value":
 *   request: "HICP-STANDIN 1 <command>" then to=<MAC>, password=..., and the fields
 *            (commands: discover, configure, wink, restart, ping, massrestart)
 *   reply:   "HICP-STANDIN 1 reply" then mac=<MAC>, message=<name> and, for "discovered",
 *            the module's payload, one line per key (names in the table below).
 * MACs are written aa-bb-cc-dd-ee-ff, addresses dotted, lists comma separated.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <linux/if_packet.h>
#include <net/if.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define HICP_PORT 3250
#define MAX_NICS 16
#define MAX_MODULES 256
#define MAX_KEYS 256
#define DATAGRAM_SIZE 4096

/* HicpResult */
enum { R_SUCCESS, R_NOT_STARTED, R_SOCKET, R_NO_DEVICES, R_KEY_NOT_FOUND, R_WRONG_TYPE,
       R_TOO_LONG, R_AUTHENTICATION, R_UNKNOWN };
/* HicpStartStopResult */
enum { SS_ERROR, SS_SUCCESS };

typedef struct { uint8_t mac[6]; } hicp_mac_t;

/* ShicpRequest */
typedef struct { const char *password; uint32_t timeout; void *user; } shicp_request_t;

/* HicpConfigureRequest */
typedef struct {
    uint8_t mac[6];
    const char *password;
    int32_t set_new_password;
    const char *new_password;
    uint32_t ip, mask, gw;
    uint8_t dhcp;
    const char *hostname;
    uint32_t dns1, dns2;
} hicp_configure_request_t;

typedef void (*shicp_event_cb)(int message, uintptr_t module_id, hicp_mac_t *mac,
                               uint16_t error_code, void *user);

/* Payload types, checked by the typed getters. */
enum { T_BYTE, T_NUMBER, T_ADDRESS, T_BYTES, T_STRING };

static const struct { const char *name; int key; int type; } payload_keys[] = {
    { "auth", 0, T_BYTE }, { "version", 1, T_STRING }, { "description", 2, T_STRING },
    { "messages", 3, T_BYTES }, { "ip", 4, T_ADDRESS }, { "mask", 5, T_ADDRESS },
    { "gw", 6, T_ADDRESS }, { "dns1", 7, T_ADDRESS }, { "dns2", 8, T_ADDRESS },
    { "dhcp", 9, T_BYTE }, { "hostname", 10, T_STRING }, { "hostnamemax", 11, T_BYTE },
    { "passwordmax", 12, T_BYTE }, { "shicp", 255, T_BYTE }, { "protocolhigh", 254, T_BYTE },
    { "protocollow", 253, T_BYTE }, { "fieldbus", 252, T_STRING }, { "modulehigh", 251, T_BYTE },
    { "modulelow", 250, T_BYTE }, { "modulebuild", 249, T_NUMBER },
    { "passwordstate", 248, T_BYTE }, { "kernelhigh", 247, T_BYTE }, { "kernellow", 246, T_BYTE },
    { "kernelbuild", 245, T_NUMBER }, { "seed", 244, T_BYTE },
};
#define PAYLOAD_KEY_COUNT (sizeof(payload_keys) / sizeof(payload_keys[0]))

/* Reply messages, numbered as the callback's message (ShicpCallbackMessage). */
static const struct { const char *name; int message; } reply_messages[] = {
    { "discovered", 1 }, { "configured", 2 }, { "rejected", 3 }, { "authfailed", 4 },
    { "authrequired", 5 }, { "unsupported", 6 }, { "winked", 7 }, { "restarted", 8 },
    { "pinged", 9 }, { "hostnametoolong", 31 }, { "passwordtoolong", 32 },
    { "invalidconfiguration", 33 }, { "internalerror", 255 },
};

/* Configure request keys (ShicpConfigureRequestKey) and their names on the wire. */
static const char *configure_names[] = { "ip", "mask", "gw", "dns1", "dns2", "dhcp", "hostname", "newpassword" };
#define CONFIGURE_KEY_COUNT 8

typedef struct {
    char name[IF_NAMESIZE];
    uint32_t ip;        /* host order */
    uint32_t broadcast; /* host order */
    hicp_mac_t mac;
} nic_t;

typedef struct {
    hicp_mac_t mac;
    char *payload[MAX_KEYS];
} module_t;

/* lock guards the tables and the socket; life_lock orders starts and stops. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t life_lock = PTHREAD_MUTEX_INITIALIZER;
static shicp_event_cb callback;
static int start_count; /* guarded by life_lock */
static int sock = -1;
static volatile int stopping;
static pthread_t receive_thread;
static void *discover_user;

static nic_t nics[MAX_NICS];
static int nic_count;
static int slot_enabled[MAX_NICS];
static uint32_t slot_broadcast[MAX_NICS];

static module_t modules[MAX_MODULES];
static int module_count;

static int configure_module = -1;
static char *configure_values[CONFIGURE_KEY_COUNT];

/* Reads the loopback adapters with an IPv4 address from the system. */
static void list_nics(void)
{
    struct ifaddrs *list, *a, *b;
    nic_count = 0;
    if (getifaddrs(&list) != 0) {
        return;
    }
    for (a = list; a && nic_count < MAX_NICS; a = a->ifa_next) {
        if (!a->ifa_addr || a->ifa_addr->sa_family != AF_INET || !(a->ifa_flags & IFF_LOOPBACK)
            || !(a->ifa_flags & IFF_UP)) {
            continue;
        }
        nic_t *nic = &nics[nic_count++];
        memset(nic, 0, sizeof(*nic));
        snprintf(nic->name, sizeof(nic->name), "%s", a->ifa_name);
        nic->ip = ntohl(((struct sockaddr_in *)a->ifa_addr)->sin_addr.s_addr);
        uint32_t mask = a->ifa_netmask ? ntohl(((struct sockaddr_in *)a->ifa_netmask)->sin_addr.s_addr) : 0xff000000u;
        nic->broadcast = (nic->ip & mask) | ~mask;
        for (b = list; b; b = b->ifa_next) {
            if (b->ifa_addr && b->ifa_addr->sa_family == AF_PACKET && strcmp(b->ifa_name, a->ifa_name) == 0) {
                struct sockaddr_ll *ll = (struct sockaddr_ll *)b->ifa_addr;
                memcpy(nic->mac.mac, ll->sll_addr, ll->sll_halen < 6 ? ll->sll_halen : 6);
            }
        }
    }
    freeifaddrs(list);
}

static void format_mac(const hicp_mac_t *mac, char *text)
{
    sprintf(text, "%02x-%02x-%02x-%02x-%02x-%02x", mac->mac[0], mac->mac[1], mac->mac[2],
            mac->mac[3], mac->mac[4], mac->mac[5]);
}

static int parse_mac(const char *text, hicp_mac_t *mac)
{
    unsigned int b[6];
    if (sscanf(text, "%2x%*[-:]%2x%*[-:]%2x%*[-:]%2x%*[-:]%2x%*[-:]%2x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) != 6) {
        return 0;
    }
    for (int i = 0; i < 6; i++) {
        mac->mac[i] = (uint8_t)b[i];
    }
    return 1;
}

static void format_address(uint32_t host_order, char *text)
{
    sprintf(text, "%u.%u.%u.%u", host_order >> 24, (host_order >> 16) & 0xff, (host_order >> 8) & 0xff, host_order & 0xff);
}

/* Index of the module with this MAC, added when new; call with the lock held. */
static int find_module(const hicp_mac_t *mac)
{
    for (int i = 0; i < module_count; i++) {
        if (memcmp(modules[i].mac.mac, mac->mac, 6) == 0) {
            return i;
        }
    }
    if (module_count == MAX_MODULES) {
        return -1;
    }
    memset(&modules[module_count], 0, sizeof(module_t));
    modules[module_count].mac = *mac;
    return module_count++;
}

/* Module ids are the table index plus one; call with the lock held. */
static module_t *module_by_id(uintptr_t id)
{
    return (id >= 1 && id <= (uintptr_t)module_count) ? &modules[id - 1] : NULL;
}

/* Sends a request to the broadcast address of every enabled adapter. */
static int send_request(const char *text)
{
    pthread_mutex_lock(&lock);
    if (sock < 0) {
        pthread_mutex_unlock(&lock);
        return R_NOT_STARTED;
    }
    int result = R_NO_DEVICES;
    for (int i = 0; i < MAX_NICS; i++) {
        if (!slot_enabled[i]) {
            continue;
        }
        struct sockaddr_in to = { 0 };
        to.sin_family = AF_INET;
        to.sin_port = htons(HICP_PORT);
        to.sin_addr.s_addr = htonl(slot_broadcast[i]);
        if (sendto(sock, text, strlen(text), 0, (struct sockaddr *)&to, sizeof(to)) < 0) {
            result = R_SOCKET;
            break;
        }
        result = R_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Starts a request text for one module ("to" line), with its password; 0 if the id is unknown. */
static int begin_module_request(char *text, size_t size, const char *command, uintptr_t id, const char *password)
{
    char mac[18];
    pthread_mutex_lock(&lock);
    module_t *module = module_by_id(id);
    if (module) {
        format_mac(&module->mac, mac);
    }
    pthread_mutex_unlock(&lock);
    if (!module) {
        return 0;
    }
    snprintf(text, size, "HICP-STANDIN 1 %s\nto=%s\npassword=%s\n", command, mac, password ? password : "");
    return 1;
}

static void append(char *text, size_t size, const char *name, const char *value)
{
    size_t used = strlen(text);
    snprintf(text + used, size - used, "%s=%s\n", name, value);
}

static void handle_reply(char *text)
{
    char *line, *save = NULL;
    hicp_mac_t mac;
    int have_mac = 0, message = 0;
    char *values[PAYLOAD_KEY_COUNT] = { 0 };

    line = strtok_r(text, "\n", &save);
    if (!line || strcmp(line, "HICP-STANDIN 1 reply") != 0) {
        return;
    }
    while ((line = strtok_r(NULL, "\n", &save)) != NULL) {
        char *eq = strchr(line, '=');
        if (!eq) {
            continue;
        }
        *eq = '\0';
        const char *value = eq + 1;
        if (strcmp(line, "mac") == 0) {
            have_mac = parse_mac(value, &mac);
        } else if (strcmp(line, "message") == 0) {
            for (size_t i = 0; i < sizeof(reply_messages) / sizeof(reply_messages[0]); i++) {
                if (strcmp(value, reply_messages[i].name) == 0) {
                    message = reply_messages[i].message;
                }
            }
        } else {
            for (size_t i = 0; i < PAYLOAD_KEY_COUNT; i++) {
                if (strcmp(line, payload_keys[i].name) == 0) {
                    values[i] = (char *)value;
                }
            }
        }
    }
    if (!have_mac || message == 0) {
        return;
    }

    pthread_mutex_lock(&lock);
    int index = find_module(&mac);
    if (index >= 0 && message == 1) {
        /* A discovery reply replaces everything kept for the module. */
        for (int k = 0; k < MAX_KEYS; k++) {
            free(modules[index].payload[k]);
            modules[index].payload[k] = NULL;
        }
        for (size_t i = 0; i < PAYLOAD_KEY_COUNT; i++) {
            if (values[i]) {
                modules[index].payload[payload_keys[i].key] = strdup(values[i]);
            }
        }
    }
    shicp_event_cb cb = callback;
    void *user = message == 1 ? discover_user : NULL;
    pthread_mutex_unlock(&lock);

    if (index >= 0 && cb) {
        cb(message, (uintptr_t)index + 1, &mac, 0, user);
    }
}

static void *receive_loop(void *socket_handle)
{
    char buffer[DATAGRAM_SIZE + 1];
    int s = (int)(intptr_t)socket_handle;
    while (!stopping) {
        struct pollfd pfd = { s, POLLIN, 0 };
        if (poll(&pfd, 1, 100) <= 0) {
            continue;
        }
        ssize_t n = recv(s, buffer, DATAGRAM_SIZE, 0);
        if (n > 0) {
            buffer[n] = '\0';
            handle_reply(buffer);
        }
    }
    return NULL;
}

int ShicpRegisterCallBack(shicp_event_cb cb)
{
    pthread_mutex_lock(&lock);
    callback = cb;
    pthread_mutex_unlock(&lock);
    return R_SUCCESS;
}

/* Counted: the first start opens the socket (bound to 127.0.0.1) and the receive thread. */
int HicpStart(void)
{
    int result = SS_SUCCESS;
    pthread_mutex_lock(&life_lock);
    if (start_count == 0) {
        pthread_mutex_lock(&lock);
        list_nics();
        pthread_mutex_unlock(&lock);
        int s = socket(AF_INET, SOCK_DGRAM, 0);
        int on = 1;
        struct sockaddr_in local = { 0 };
        local.sin_family = AF_INET;
        local.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
        if (s < 0 || setsockopt(s, SOL_SOCKET, SO_BROADCAST, &on, sizeof(on)) != 0
            || bind(s, (struct sockaddr *)&local, sizeof(local)) != 0) {
            result = SS_ERROR;
        } else {
            stopping = 0;
            if (pthread_create(&receive_thread, NULL, receive_loop, (void *)(intptr_t)s) != 0) {
                result = SS_ERROR;
            }
        }
        if (result == SS_SUCCESS) {
            pthread_mutex_lock(&lock);
            sock = s;
            pthread_mutex_unlock(&lock);
        } else if (s >= 0) {
            close(s);
        }
    }
    if (result == SS_SUCCESS) {
        start_count++;
    }
    pthread_mutex_unlock(&life_lock);
    return result;
}

/* The last stop ends the receive thread and closes the socket. */
int HicpStop(void)
{
    int result = SS_SUCCESS;
    pthread_mutex_lock(&life_lock);
    if (start_count == 0) {
        result = SS_ERROR;
    } else if (--start_count == 0) {
        stopping = 1;
        pthread_join(receive_thread, NULL);
        pthread_mutex_lock(&lock);
        close(sock);
        sock = -1;
        memset(slot_enabled, 0, sizeof(slot_enabled));
        pthread_mutex_unlock(&lock);
    }
    pthread_mutex_unlock(&life_lock);
    return result;
}

int HicpGetNumberOfNics(uint32_t *count)
{
    pthread_mutex_lock(&lock);
    if (sock < 0) {
        pthread_mutex_unlock(&lock);
        return R_NOT_STARTED;
    }
    *count = (uint32_t)nic_count;
    pthread_mutex_unlock(&lock);
    return R_SUCCESS;
}

int HicpGetNicInfo(uint32_t index, uint32_t *ip, hicp_mac_t *mac, char *description, int description_length)
{
    pthread_mutex_lock(&lock);
    int result = sock < 0 ? R_NOT_STARTED : index >= (uint32_t)nic_count ? R_NO_DEVICES : R_SUCCESS;
    if (result == R_SUCCESS) {
        *ip = nics[index].ip;
        *mac = nics[index].mac;
        if ((int)strlen(nics[index].name) >= description_length) {
            result = R_TOO_LONG;
        } else {
            strcpy(description, nics[index].name);
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Enables the listed adapter with this IPv4 address in the slot; false for any other address. */
int HicpSetNetworkDevice(uint32_t slot, const char *ip)
{
    struct in_addr address;
    int found = 0;
    if (slot >= MAX_NICS || !ip || inet_pton(AF_INET, ip, &address) != 1) {
        return 0;
    }
    pthread_mutex_lock(&lock);
    for (int i = 0; i < nic_count; i++) {
        if (nics[i].ip == ntohl(address.s_addr)) {
            slot_enabled[slot] = 1;
            slot_broadcast[slot] = nics[i].broadcast;
            found = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return found;
}

int ShicpSendDiscover(void *user)
{
    pthread_mutex_lock(&lock);
    discover_user = user;
    pthread_mutex_unlock(&lock);
    return send_request("HICP-STANDIN 1 discover\n");
}

int ShicpSendMassRestart(void)
{
    return send_request("HICP-STANDIN 1 massrestart\n");
}

int ShicpSendPing(uint32_t timeout_seconds)
{
    char text[64];
    snprintf(text, sizeof(text), "HICP-STANDIN 1 ping\ntimeout=%u\n", timeout_seconds);
    return send_request(text);
}

int ShicpGetModuleMac(uintptr_t id, hicp_mac_t *mac)
{
    pthread_mutex_lock(&lock);
    module_t *module = module_by_id(id);
    if (module) {
        *mac = module->mac;
    }
    pthread_mutex_unlock(&lock);
    return module ? R_SUCCESS : R_UNKNOWN;
}

int ShicpSendWink(uintptr_t id, int mode, shicp_request_t *request)
{
    char text[DATAGRAM_SIZE];
    (void)mode;
    if (!begin_module_request(text, sizeof(text), "wink", id, request->password)) {
        return R_UNKNOWN;
    }
    return send_request(text);
}

int ShicpSendRestart(uintptr_t id, int mode, shicp_request_t *request)
{
    char text[DATAGRAM_SIZE];
    if (!begin_module_request(text, sizeof(text), "restart", id, request->password)) {
        return R_UNKNOWN;
    }
    append(text, sizeof(text), "mode", mode == 1 ? "delayed" : "now");
    return send_request(text);
}

int ShicpCreateConfigureRequest(uintptr_t id)
{
    pthread_mutex_lock(&lock);
    int known = module_by_id(id) != NULL;
    configure_module = known ? (int)id : -1;
    for (int i = 0; i < CONFIGURE_KEY_COUNT; i++) {
        free(configure_values[i]);
        configure_values[i] = NULL;
    }
    pthread_mutex_unlock(&lock);
    return known ? R_SUCCESS : R_UNKNOWN;
}

static int set_configure_value(int key, const char *value)
{
    if (key < 0 || key >= CONFIGURE_KEY_COUNT) {
        return R_KEY_NOT_FOUND;
    }
    pthread_mutex_lock(&lock);
    int result = configure_module < 0 ? R_UNKNOWN : R_SUCCESS;
    if (result == R_SUCCESS) {
        free(configure_values[key]);
        configure_values[key] = strdup(value);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Addresses (keys up to the secondary DNS) are given in host order. */
int ShicpSetPayloadUInt32(int key, uint32_t value)
{
    char text[16];
    if (key > 4) {
        return R_WRONG_TYPE;
    }
    format_address(value, text);
    return set_configure_value(key, text);
}

int ShicpSetPayloadByte(int key, uint8_t value)
{
    char text[4];
    if (key != 5) {
        return R_WRONG_TYPE;
    }
    sprintf(text, "%u", value);
    return set_configure_value(key, text);
}

int ShicpSetPayloadString(int key, const char *value)
{
    if (key != 6 && key != 7) {
        return R_WRONG_TYPE;
    }
    if (strchr(value, '\n')) {
        return R_WRONG_TYPE;
    }
    return set_configure_value(key, value);
}

int ShicpSendConfigure(shicp_request_t *request)
{
    char text[DATAGRAM_SIZE];
    pthread_mutex_lock(&lock);
    int id = configure_module;
    pthread_mutex_unlock(&lock);
    if (id < 0 || !begin_module_request(text, sizeof(text), "configure", (uintptr_t)id, request->password)) {
        return R_UNKNOWN;
    }
    pthread_mutex_lock(&lock);
    for (int i = 0; i < CONFIGURE_KEY_COUNT; i++) {
        if (configure_values[i]) {
            append(text, sizeof(text), configure_names[i], configure_values[i]);
        }
    }
    pthread_mutex_unlock(&lock);
    return send_request(text);
}

/* Legacy HICP configure: the whole configuration in one request, addressed by MAC. */
int HicpSendConfigure(hicp_configure_request_t *request)
{
    char text[DATAGRAM_SIZE], mac[18], value[16];
    format_mac((const hicp_mac_t *)request->mac, mac);
    snprintf(text, sizeof(text), "HICP-STANDIN 1 configure\nto=%s\npassword=%s\n", mac,
             request->password ? request->password : "");
    uint32_t addresses[5] = { request->ip, request->mask, request->gw, request->dns1, request->dns2 };
    for (int i = 0; i < 5; i++) {
        format_address(addresses[i], value);
        append(text, sizeof(text), configure_names[i], value);
    }
    sprintf(value, "%u", request->dhcp);
    append(text, sizeof(text), "dhcp", value);
    append(text, sizeof(text), "hostname", request->hostname ? request->hostname : "");
    if (request->set_new_password) {
        append(text, sizeof(text), "newpassword", request->new_password ? request->new_password : "");
    }
    return send_request(text);
}

/* Legacy HICP wink, addressed by MAC. */
int HicpSendWink(hicp_mac_t *mac, const char *password)
{
    char text[DATAGRAM_SIZE], to[18];
    format_mac(mac, to);
    snprintf(text, sizeof(text), "HICP-STANDIN 1 wink\nto=%s\npassword=%s\n", to, password ? password : "");
    return send_request(text);
}

/* Finds a payload value and checks its type; call with the lock held. */
static int find_payload(int key, uint32_t id, int type1, int type2, const char **value, int *type)
{
    module_t *module = module_by_id(id);
    if (!module) {
        return R_UNKNOWN;
    }
    if (key < 0 || key >= MAX_KEYS || !module->payload[key]) {
        return R_KEY_NOT_FOUND;
    }
    for (size_t i = 0; i < PAYLOAD_KEY_COUNT; i++) {
        if (payload_keys[i].key == key) {
            *type = payload_keys[i].type;
        }
    }
    if (*type != type1 && *type != type2) {
        return R_WRONG_TYPE;
    }
    *value = module->payload[key];
    return R_SUCCESS;
}

/* Addresses and numbers; with host_order 0 the value is given in network order. */
int ShicpGetPayloadUInt32(int key, uint32_t id, uint32_t *value, int host_order)
{
    const char *text;
    int type = -1;
    pthread_mutex_lock(&lock);
    int result = find_payload(key, id, T_ADDRESS, T_NUMBER, &text, &type);
    if (result == R_SUCCESS) {
        struct in_addr address;
        uint32_t host;
        if (type == T_ADDRESS) {
            result = inet_pton(AF_INET, text, &address) == 1 ? R_SUCCESS : R_WRONG_TYPE;
            host = ntohl(address.s_addr);
        } else {
            host = (uint32_t)strtoul(text, NULL, 10);
        }
        *value = host_order ? host : htonl(host);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int ShicpGetPayloadByte(int key, uint32_t id, uint8_t *value)
{
    const char *text;
    int type = -1;
    pthread_mutex_lock(&lock);
    int result = find_payload(key, id, T_BYTE, T_BYTE, &text, &type);
    if (result == R_SUCCESS) {
        *value = (uint8_t)strtoul(text, NULL, 10);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int ShicpGetPayloadBytes(int key, uint32_t id, uint8_t *buffer, int capacity, int *count)
{
    const char *text;
    int type = -1;
    *count = 0;
    pthread_mutex_lock(&lock);
    int result = find_payload(key, id, T_BYTES, T_BYTES, &text, &type);
    while (result == R_SUCCESS && *text) {
        char *end;
        unsigned long item = strtoul(text, &end, 10);
        if (end == text) {
            break;
        }
        if (*count == capacity) {
            result = R_TOO_LONG;
            break;
        }
        buffer[(*count)++] = (uint8_t)item;
        text = *end == ',' ? end + 1 : end;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* A string of capacity characters or more gives R_TOO_LONG. */
int ShicpGetPayloadString(int key, uint32_t id, char *buffer, int capacity)
{
    const char *text;
    int type = -1;
    pthread_mutex_lock(&lock);
    int result = find_payload(key, id, T_STRING, T_STRING, &text, &type);
    if (result == R_SUCCESS) {
        if ((int)strlen(text) >= capacity) {
            result = R_TOO_LONG;
        } else {
            strcpy(buffer, text);
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}
