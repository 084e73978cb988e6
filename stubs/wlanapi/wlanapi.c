/*
 * Stand-in for the Windows Native Wifi API (wlanapi.dll), built as libwlanapi.so so that Mono
 * finds it for DllImport("wlanapi.dll") on the library path. It exports the functions that
 * WIFI.cs imports, with their Windows signatures and native struct layouts, for one interface.
 *
 * Networks and stored profiles come from the plain file named by WLANAPI_STUB_FILE, one per line:
 *     network <SSID> <signal 0-100>
 *     profile <name> [<key> [protected]]
 * A profile's SSID is its name. WlanSetProfile and WlanDeleteProfile write the profiles back to
 * that file; WlanConnect and WlanDisconnect keep the connected SSID in <file>.connected, which
 * the netsh.exe stand-in beside this file prints. Each WlanOpenHandle gives a handle of its own,
 * which keeps the callback registered on it; WlanScan and WlanConnect call the callback of the
 * handle they are given before they return.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_BAD_PROFILE 1206
#define ERROR_NOT_FOUND 1168

#define SOURCE_ACM 8
#define ACM_SCAN_COMPLETE 7
#define ACM_CONNECTION_START 9
#define ACM_CONNECTION_COMPLETE 10
#define ACM_CONNECTION_ATTEMPT_FAIL 11

#define MAX_ENTRIES 32
#define NAME_LENGTH 256

typedef uint16_t WCHAR;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct { uint32_t uSSIDLength; uint8_t ucSSID[32]; } DOT11_SSID;

typedef struct
{
    GUID InterfaceGuid;
    WCHAR strInterfaceDescription[NAME_LENGTH];
    int32_t isState;
} WLAN_INTERFACE_INFO;

typedef struct
{
    uint32_t dwNumberOfItems;
    uint32_t dwIndex;
    WLAN_INTERFACE_INFO InterfaceInfo[1];
} WLAN_INTERFACE_INFO_LIST;

typedef struct
{
    WCHAR strProfileName[NAME_LENGTH];
    DOT11_SSID dot11Ssid;
    uint32_t dot11BssType;
    uint32_t uNumberOfBssids;
    int32_t bNetworkConnectable;
    uint32_t wlanNotConnectableReason;
    uint32_t uNumberOfPhyTypes;
    uint32_t dot11PhyTypes[8];
    int32_t bMorePhyTypes;
    uint32_t wlanSignalQuality;
    int32_t bSecurityEnabled;
    uint32_t dot11DefaultAuthAlgorithm;
    uint32_t dot11DefaultCipherAlgorithm;
    uint32_t dwFlags;
    uint32_t dwReserved;
} WLAN_AVAILABLE_NETWORK;

typedef struct
{
    uint32_t dwNumberOfItems;
    uint32_t dwIndex;
    WLAN_AVAILABLE_NETWORK Network[1];
} WLAN_AVAILABLE_NETWORK_LIST;

typedef struct
{
    WCHAR strProfileName[NAME_LENGTH];
    uint32_t dwFlags;
} WLAN_PROFILE_INFO;

typedef struct
{
    uint32_t dwNumberOfItems;
    uint32_t dwIndex;
    WLAN_PROFILE_INFO ProfileInfo[1];
} WLAN_PROFILE_INFO_LIST;

typedef struct
{
    uint32_t wlanConnectionMode;
    const WCHAR *strProfile;
    DOT11_SSID *pDot11Ssid;
    void *pDesiredBssidList;
    uint32_t dot11BssType;
    uint32_t dwFlags;
} WLAN_CONNECTION_PARAMETERS;

typedef struct
{
    uint32_t NotificationSource;
    uint32_t NotificationCode;
    GUID InterfaceGuid;
    uint32_t dwDataSize;
    void *pData;
} WLAN_NOTIFICATION_DATA;

typedef void (*WLAN_NOTIFICATION_CALLBACK)(WLAN_NOTIFICATION_DATA *data, void *context);

struct network { char ssid[33]; uint32_t signal; };
struct profile { char name[NAME_LENGTH]; char key[64]; int protected_key; };

static struct network networks[MAX_ENTRIES];
static struct profile profiles[MAX_ENTRIES];
static int network_count, profile_count;
struct client { WLAN_NOTIFICATION_CALLBACK callback; void *context; };
static const GUID interface_guid = { 0x5374616e, 0x6420, 0x696e, { 'W', 'L', 'A', 'N', 's', 't', 'u', 'b' } };

static const char *data_file(void)
{
    const char *path = getenv("WLANAPI_STUB_FILE");
    return path ? path : "wlan.txt";
}

static void load(void)
{
    char line[512], kind[16], first[NAME_LENGTH], second[64], third[16];
    FILE *file = fopen(data_file(), "r");
    network_count = profile_count = 0;
    if (!file)
        return;
    while (fgets(line, sizeof line, file))
    {
        int fields = sscanf(line, "%15s %255s %63s %15s", kind, first, second, third);
        if (fields >= 3 && strcmp(kind, "network") == 0 && network_count < MAX_ENTRIES)
        {
            snprintf(networks[network_count].ssid, sizeof networks[0].ssid, "%.32s", first);
            networks[network_count++].signal = (uint32_t)atoi(second);
        }
        else if (fields >= 2 && strcmp(kind, "profile") == 0 && profile_count < MAX_ENTRIES)
        {
            struct profile *p = &profiles[profile_count++];
            snprintf(p->name, sizeof p->name, "%s", first);
            snprintf(p->key, sizeof p->key, "%s", fields >= 3 ? second : "");
            p->protected_key = fields >= 4 && strcmp(third, "protected") == 0;
        }
    }
    fclose(file);
}

static void save(void)
{
    FILE *file = fopen(data_file(), "w");
    int i;
    if (!file)
        return;
    for (i = 0; i < network_count; i++)
        fprintf(file, "network %s %u\n", networks[i].ssid, networks[i].signal);
    for (i = 0; i < profile_count; i++)
        fprintf(file, "profile %s%s%s%s\n", profiles[i].name, profiles[i].key[0] ? " " : "", profiles[i].key,
                profiles[i].protected_key ? " protected" : "");
    fclose(file);
}

static void set_connected(const char *ssid)
{
    char path[1024];
    FILE *file;
    snprintf(path, sizeof path, "%s.connected", data_file());
    file = fopen(path, "w");
    if (file)
    {
        fputs(ssid, file);
        fclose(file);
    }
}

/* UTF-16 to a narrow string; the names here are ASCII. */
static void narrow(const WCHAR *text, char *out, size_t size)
{
    size_t i = 0;
    while (text && text[i] && i + 1 < size)
    {
        out[i] = (char)(text[i] < 0x80 ? text[i] : '?');
        i++;
    }
    out[i] = 0;
}

static void widen(const char *text, WCHAR *out, size_t size)
{
    size_t i = 0;
    while (text[i] && i + 1 < size)
    {
        out[i] = (unsigned char)text[i];
        i++;
    }
    out[i] = 0;
}

static int find_profile(const char *name)
{
    int i;
    for (i = 0; i < profile_count; i++)
        if (strcmp(profiles[i].name, name) == 0)
            return i;
    return -1;
}

static int find_network(const char *ssid)
{
    int i;
    for (i = 0; i < network_count; i++)
        if (strcmp(networks[i].ssid, ssid) == 0)
            return i;
    return -1;
}

/* The text between the first <name> and </name> of a profile XML (UTF-16). */
static int xml_name(const WCHAR *xml, char *out, size_t size)
{
    char text[4096], *start, *end;
    narrow(xml, text, sizeof text);
    start = strstr(text, "<name>");
    end = start ? strstr(start, "</name>") : NULL;
    if (!end)
        return 0;
    start += 6;
    snprintf(out, size, "%.*s", (int)(end - start), start);
    return 1;
}

static void notify(struct client *client, uint32_t code)
{
    WLAN_NOTIFICATION_DATA data = { SOURCE_ACM, code, interface_guid, 0, NULL };
    if (client && client->callback)
        client->callback(&data, client->context);
}

uint32_t WlanOpenHandle(uint32_t client_version, void *reserved, uint32_t *negotiated_version, void **handle)
{
    (void)client_version;
    (void)reserved;
    load();
    *negotiated_version = 2;
    *handle = calloc(1, sizeof(struct client));
    return ERROR_SUCCESS;
}

uint32_t WlanCloseHandle(void *handle, void *reserved)
{
    (void)reserved;
    free(handle);
    return ERROR_SUCCESS;
}

void WlanFreeMemory(void *memory)
{
    free(memory);
}

uint32_t WlanEnumInterfaces(void *handle, void *reserved, WLAN_INTERFACE_INFO_LIST **list)
{
    (void)handle;
    (void)reserved;
    *list = calloc(1, sizeof(WLAN_INTERFACE_INFO_LIST));
    (*list)->dwNumberOfItems = 1;
    (*list)->InterfaceInfo[0].InterfaceGuid = interface_guid;
    widen("WLAN stand-in adapter", (*list)->InterfaceInfo[0].strInterfaceDescription, NAME_LENGTH);
    (*list)->InterfaceInfo[0].isState = 4; /* disconnected */
    return ERROR_SUCCESS;
}

uint32_t WlanRegisterNotification(void *handle, uint32_t source, int32_t ignore_duplicate, WLAN_NOTIFICATION_CALLBACK function,
                                  void *context, void *reserved, uint32_t previous_source)
{
    struct client *client = handle;
    (void)ignore_duplicate;
    (void)reserved;
    (void)previous_source;
    if (!client)
        return ERROR_INVALID_PARAMETER;
    client->callback = source == 0 ? NULL : function;
    client->context = context;
    return ERROR_SUCCESS;
}

int32_t WlanScan(void *handle, const GUID *guid, const DOT11_SSID *ssid, const void *ie_data, void *reserved)
{
    (void)guid;
    (void)ssid;
    (void)ie_data;
    (void)reserved;
    load();
    notify(handle, ACM_SCAN_COMPLETE);
    return ERROR_SUCCESS;
}

/* One entry a network, and one more for each network that a stored profile names. */
int32_t WlanGetAvailableNetworkList(void *handle, const GUID *guid, uint32_t flags, void *reserved, WLAN_AVAILABLE_NETWORK_LIST **list)
{
    int i, count = 0;
    (void)handle;
    (void)guid;
    (void)flags;
    (void)reserved;
    *list = calloc(1, sizeof(WLAN_AVAILABLE_NETWORK_LIST) + 2 * MAX_ENTRIES * sizeof(WLAN_AVAILABLE_NETWORK));
    for (i = 0; i < network_count; i++)
    {
        int profile = find_profile(networks[i].ssid), copy;
        for (copy = profile >= 0 ? 0 : 1; copy < 2; copy++)
        {
            WLAN_AVAILABLE_NETWORK *network = &(*list)->Network[count++];
            if (copy == 0)
            {
                widen(profiles[profile].name, network->strProfileName, NAME_LENGTH);
                network->dwFlags = 2; /* has profile */
            }
            network->dot11Ssid.uSSIDLength = (uint32_t)strlen(networks[i].ssid);
            memcpy(network->dot11Ssid.ucSSID, networks[i].ssid, network->dot11Ssid.uSSIDLength);
            network->dot11BssType = 1;
            network->uNumberOfBssids = 1;
            network->bNetworkConnectable = 1;
            network->uNumberOfPhyTypes = 1;
            network->dot11PhyTypes[0] = 7;
            network->wlanSignalQuality = networks[i].signal;
        }
    }
    (*list)->dwNumberOfItems = (uint32_t)count;
    return ERROR_SUCCESS;
}

int32_t WlanGetProfileList(void *handle, const GUID *guid, void *reserved, WLAN_PROFILE_INFO_LIST **list)
{
    int i;
    (void)handle;
    (void)guid;
    (void)reserved;
    *list = calloc(1, sizeof(WLAN_PROFILE_INFO_LIST) + MAX_ENTRIES * sizeof(WLAN_PROFILE_INFO));
    for (i = 0; i < profile_count; i++)
        widen(profiles[i].name, (*list)->ProfileInfo[i].strProfileName, NAME_LENGTH);
    (*list)->dwNumberOfItems = (uint32_t)profile_count;
    return ERROR_SUCCESS;
}

/* The profile XML with CRLF line ends, as UTF-8: what Marshal.PtrToStringAuto reads here. */
int32_t WlanGetProfile(void *handle, const GUID *guid, const WCHAR *name, void *reserved, char **xml, uint32_t *flags, uint32_t *access)
{
    char wanted[NAME_LENGTH], security[512] = "";
    int index;
    struct profile *p;
    (void)handle;
    (void)guid;
    (void)reserved;
    narrow(name, wanted, sizeof wanted);
    index = find_profile(wanted);
    if (index < 0)
        return ERROR_NOT_FOUND;
    p = &profiles[index];
    if (p->key[0])
    {
        /* A protected key is handed out encrypted, here as the hex of its bytes. */
        char material[130] = "";
        size_t i;
        for (i = 0; p->key[i] && i < 64; i++)
            snprintf(material + strlen(material), sizeof material - strlen(material), p->protected_key ? "%02X" : "%c", p->key[i]);
        snprintf(security, sizeof security,
                 "\t\t\t<authEncryption>\r\n\t\t\t\t<authentication>WPA2PSK</authentication>\r\n\t\t\t\t<encryption>AES</encryption>\r\n"
                 "\t\t\t\t<useOneX>false</useOneX>\r\n\t\t\t</authEncryption>\r\n\t\t\t<sharedKey>\r\n\t\t\t\t<keyType>passPhrase</keyType>\r\n"
                 "\t\t\t\t<protected>%s</protected>\r\n\t\t\t\t<keyMaterial>%s</keyMaterial>\r\n\t\t\t</sharedKey>\r\n",
                 p->protected_key ? "true" : "false", material);
    }
    else
    {
        snprintf(security, sizeof security,
                 "\t\t\t<authEncryption>\r\n\t\t\t\t<authentication>open</authentication>\r\n\t\t\t\t<encryption>none</encryption>\r\n"
                 "\t\t\t\t<useOneX>false</useOneX>\r\n\t\t\t</authEncryption>\r\n");
    }
    *xml = malloc(4096);
    snprintf(*xml, 4096,
             "<?xml version=\"1.0\"?>\r\n<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">\r\n"
             "\t<name>%s</name>\r\n\t<SSIDConfig>\r\n\t\t<SSID>\r\n\t\t\t<name>%s</name>\r\n\t\t</SSID>\r\n\t</SSIDConfig>\r\n"
             "\t<connectionType>ESS</connectionType>\r\n\t<connectionMode>manual</connectionMode>\r\n"
             "\t<MSM>\r\n\t\t<security>\r\n%s\t\t</security>\r\n\t</MSM>\r\n</WLANProfile>\r\n",
             p->name, p->name, security);
    if (flags)
        *flags = 0;
    if (access)
        *access = 0;
    return ERROR_SUCCESS;
}

/* Stores an open profile under the XML's <name>; an existing name fails unless overwritten. */
int32_t WlanSetProfile(void *handle, const GUID *guid, uint32_t flags, const WCHAR *xml, const WCHAR *security, int32_t overwrite,
                       void *reserved, uint32_t *reason)
{
    char name[NAME_LENGTH];
    int index;
    (void)handle;
    (void)guid;
    (void)flags;
    (void)security;
    (void)reserved;
    if (reason)
        *reason = 0;
    if (!xml_name(xml, name, sizeof name))
        return ERROR_BAD_PROFILE;
    index = find_profile(name);
    if (index >= 0 && !overwrite)
        return ERROR_ALREADY_EXISTS;
    if (index < 0)
    {
        if (profile_count == MAX_ENTRIES)
            return ERROR_INVALID_PARAMETER;
        index = profile_count++;
    }
    memset(&profiles[index], 0, sizeof profiles[index]);
    snprintf(profiles[index].name, sizeof profiles[index].name, "%s", name);
    save();
    return ERROR_SUCCESS;
}

int32_t WlanDeleteProfile(void *handle, const GUID *guid, const WCHAR *name, void *reserved)
{
    char wanted[NAME_LENGTH];
    int index;
    (void)handle;
    (void)guid;
    (void)reserved;
    narrow(name, wanted, sizeof wanted);
    index = find_profile(wanted);
    if (index < 0)
        return ERROR_NOT_FOUND;
    memmove(&profiles[index], &profiles[index + 1], (size_t)(profile_count - index - 1) * sizeof profiles[0]);
    profile_count--;
    save();
    return ERROR_SUCCESS;
}

/* Connects to a stored profile (mode 0) or a temporary profile XML (mode 1) whose network is in range. */
uint32_t WlanConnect(void *handle, const GUID *guid, const WLAN_CONNECTION_PARAMETERS *parameters, void *reserved)
{
    char name[NAME_LENGTH] = "";
    (void)guid;
    (void)reserved;
    if (!parameters)
        return ERROR_INVALID_PARAMETER;
    if (parameters->wlanConnectionMode == 1)
        xml_name(parameters->strProfile, name, sizeof name);
    else
        narrow(parameters->strProfile, name, sizeof name);
    notify(handle, ACM_CONNECTION_START);
    if ((parameters->wlanConnectionMode == 1 || find_profile(name) >= 0) && find_network(name) >= 0)
    {
        set_connected(name);
        notify(handle, ACM_CONNECTION_COMPLETE);
    }
    else
    {
        notify(handle, ACM_CONNECTION_ATTEMPT_FAIL);
    }
    return ERROR_SUCCESS;
}

uint32_t WlanDisconnect(void *handle, const GUID *guid, void *reserved)
{
    (void)handle;
    (void)guid;
    (void)reserved;
    set_connected("");
    return ERROR_SUCCESS;
}
