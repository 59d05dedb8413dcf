/*
 * Stand-in for the Cypress USB-serial library (cyusbserial) off Windows, built as
 * libcyusbserial.so and libCyUSBSerial.so for the two spellings CyUsbSerial declares. It lists
 * the GEN2 charger stand-ins that announce themselves (stubs/charger.py --announce ... --product)
 * as *.pnp files in the working directory: the DeviceID on the first line (its last segment is
 * the serial), the Name on the second, the product name on the third.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CY_SUCCESS 0
#define CY_ERROR_DEVICE_NOT_FOUND 10
#define SERIAL_BLOCK_MFG 2
#define STRING_SIZE 256
#define MAX_DEVICES 64

typedef struct {
    uint16_t vid;
    uint16_t pid;
    uint8_t numInterfaces;
    uint8_t manufacturerName[STRING_SIZE];
    uint8_t productName[STRING_SIZE];
    uint8_t serialNum[STRING_SIZE];
    uint8_t deviceFriendlyName[STRING_SIZE];
    int32_t deviceType[5];
    int32_t deviceClass[5];
    int32_t deviceBlock;
} CY_DEVICE_INFO;

typedef struct {
    char serial[STRING_SIZE];
    char product[STRING_SIZE];
} device;

static int by_name(const struct dirent **a, const struct dirent **b)
{
    return strcmp((*a)->d_name, (*b)->d_name);
}

static int is_announcement(const struct dirent *entry)
{
    size_t length = strlen(entry->d_name);
    return length > 4 && strcmp(entry->d_name + length - 4, ".pnp") == 0;
}

static void chomp(char *line)
{
    line[strcspn(line, "\r\n")] = 0;
}

/* The announced devices that carry a product name, in file-name order. */
static int list_devices(device *devices)
{
    struct dirent **entries;
    int count = 0, n = scandir(".", &entries, is_announcement, by_name);

    for (int i = 0; i < n; i++) {
        char id[STRING_SIZE] = "", name[STRING_SIZE] = "", product[STRING_SIZE] = "";
        FILE *file = fopen(entries[i]->d_name, "r");
        if (file) {
            if (fgets(id, sizeof id, file) && fgets(name, sizeof name, file) && fgets(product, sizeof product, file)
                && count < MAX_DEVICES) {
                chomp(id);
                chomp(product);
                const char *serial = strrchr(id, '\\');
                snprintf(devices[count].serial, STRING_SIZE, "%s", serial ? serial + 1 : id);
                snprintf(devices[count].product, STRING_SIZE, "%s", product);
                count++;
            }
            fclose(file);
        }
        free(entries[i]);
    }
    if (n > 0)
        free(entries);
    return count;
}

int CyGetListofDevices(uint8_t *numberOfDevices)
{
    device devices[MAX_DEVICES];
    *numberOfDevices = (uint8_t)list_devices(devices);
    return CY_SUCCESS;
}

int CyGetDeviceInfo(uint8_t deviceNumber, CY_DEVICE_INFO *info)
{
    device devices[MAX_DEVICES];
    if (deviceNumber >= list_devices(devices))
        return CY_ERROR_DEVICE_NOT_FOUND;
    memset(info, 0, sizeof *info);
    info->numInterfaces = 1;
    info->deviceBlock = SERIAL_BLOCK_MFG;
    snprintf((char *)info->serialNum, STRING_SIZE, "%s", devices[deviceNumber].serial);
    snprintf((char *)info->productName, STRING_SIZE, "%s", devices[deviceNumber].product);
    return CY_SUCCESS;
}
