/*
 * Stand-in for the native PCL bridge DLLs (PCLService.dll and PclUtilities.dll), used so the
 * library's Bluetooth-tunnel code (src/PclIO.cs, BaxiCtrl.StartBluetoothCompanion) runs on this
 * machine. It is not the real bridge: it reports one paired companion, "PCL-Companion-1" at
 * address "0012A3B4C5D6", and a bridge service that is running once started. Nothing is opened
 * or forwarded.
 *
 * Mono maps both DLL names to this one library through src/Baxi.dll.config. Written from the
 * callers in src/PclIO.cs:
 *   - C# bool return values are marshalled as a 4-byte Win32 BOOL, so they are int here.
 *   - byte[] arguments arrive as pointers to the (pinned) array data.
 *   - A device entry is UTF-16: address in characters 0..13 (null-terminated, at most 13
 *     characters are read back), a 4-byte activated BOOL at byte 28, the name in characters
 *     16..263. 528 bytes in all.
 * Build: gcc -shared -fPIC -o <outdir>/libpclbridge.so stubs/PclBridge/pclbridge.c
 */
#include <stdint.h>
#include <string.h>

#define ERROR_SUCCESS 0u
#define ERROR_NOT_ENOUGH_MEMORY 8u /* PclIO takes exactly 8 from the size probe to mean "data present" */

#define ADDR_CHARS 14
#define NAME_CHARS 248
#define ENTRY_SIZE (ADDR_CHARS * 2 + 4 + NAME_CHARS * 2) /* 528 */

static const char companion_address[] = "0012A3B4C5D6";
static const char companion_name[] = "PCL-Companion-1";

static int service_running = 0;
static int companion_activated = 0;

static void put_wide(uint8_t *dst, const char *src, int max_chars)
{
    for (int i = 0; i < max_chars - 1 && src[i] != '\0'; ++i) {
        dst[2 * i] = (uint8_t)src[i];
        dst[2 * i + 1] = 0;
    }
}

/* Shared by both enumerations: one entry, with the Win32-style "ask for the size first" protocol. */
static uint32_t list_devices(uint8_t *buffer, uint8_t *pdwSize, uint8_t *pdwEntries)
{
    uint32_t have = 0, needed = ENTRY_SIZE, entries = 1;

    if (pdwSize == NULL || pdwEntries == NULL)
        return 87u; /* ERROR_INVALID_PARAMETER */
    memcpy(&have, pdwSize, 4);
    memcpy(pdwSize, &needed, 4);
    memcpy(pdwEntries, &entries, 4);
    if (buffer == NULL || have < needed)
        return ERROR_NOT_ENOUGH_MEMORY;

    memset(buffer, 0, ENTRY_SIZE);
    put_wide(buffer, companion_address, ADDR_CHARS);
    buffer[ADDR_CHARS * 2] = (uint8_t)(companion_activated ? 1 : 0);
    put_wide(buffer + ADDR_CHARS * 2 + 4, companion_name, NAME_CHARS);
    return ERROR_SUCCESS;
}

/* PclIO passes the address as UTF-16 with no terminating null, so compare at most our length
 * and stop at the first difference. */
static int activate(const uint8_t *pAddr)
{
    size_t n = strlen(companion_address);

    if (pAddr == NULL)
        return 0;
    for (size_t i = 0; i < n; ++i)
        if (pAddr[2 * i] != (uint8_t)companion_address[i] || pAddr[2 * i + 1] != 0)
            return 0;
    companion_activated = 1;
    return 1;
}

/* ---- PCLService.dll ---- */

int startPclService(void)
{
    service_running = 1;
    return 1;
}

int stopPclService(void)
{
    int was_running = service_running;
    service_running = 0;
    return was_running;
}

/* result is a 1-byte array on the C# side: only result[0] is written. */
int serverStatus(uint8_t *result)
{
    if (result == NULL)
        return 0;
    result[0] = (uint8_t)(service_running ? 1 : 0);
    return 1;
}

/* 0 = bridge added (PclIO also accepts -2, "already there"). */
int addDynamicBridge(int port, int direction)
{
    (void)direction;
    if (!service_running || port <= 0 || port > 65535)
        return -1;
    return 0;
}

/* ---- PclUtilities.dll ---- */

uint32_t getPairedDevices(uint8_t *pCompanions, uint8_t *pdwSize, uint8_t *pdwEntries)
{
    return list_devices(pCompanions, pdwSize, pdwEntries);
}

uint32_t getUSBDevices(uint8_t *pCompanions, uint8_t *pdwSize, uint8_t *pdwEntries)
{
    return list_devices(pCompanions, pdwSize, pdwEntries);
}

int activateBTCompanion(uint8_t *pAddr)
{
    return activate(pAddr);
}

int activateUSBDevice(uint8_t *pAddr)
{
    return activate(pAddr);
}
