/*
 * Stand-in for refreshprodll, the RalleLor card-reader library (RalleLor's NativeMethods).
 * Built by Service/src/Service.csproj with gcc off Windows as librefreshprodll.dll.so, the name
 * under which DllImport("refreshprodll.dll") finds it on Linux. The readers it lists are the lines
 * of refreshprodll.conf beside it: drive letter, media type (SDC/CFS/CFX), sanitize supported (0/1),
 * health check supported (0/1), spare life and programming life (percent), reader name. It touches no
 * device: eject, sanitize and health check succeed for a listed reader that supports them, with fixed
 * health figures but the two life figures of its line.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define SUCCESS_RETVAL 0
#define GENERAL_ERROR -1
#define PRG_UNSUPPORTED_MEDIA -4
#define PRG_SANICAP_NOT_SUPPORTED -14
#define PRG_OP_NOT_IMPLEMENTED -11
#define MAX_DEVICES 16

#pragma pack(push, 1)
typedef struct
{
    int32_t interface_type;
    int32_t media_type;
    uint16_t vid;
    uint16_t pid;
    char name[64];
    int32_t sd_type;
    uint32_t location_id;
    char disk_name[64];
    uint32_t disk_size;
    int32_t device_id;
    char sd_name[64];
    int32_t sanitize_supported;
    int32_t healthcheck_supported;
    int32_t message;
    int32_t write_protected;
    int32_t ffu_available;
    char mount_point_name[64];
    char fw_version[64];
    int32_t fw_version_major;
    int32_t fw_version_minor;
    int32_t card_type;
    char drive_letter[64];
    int32_t tb_entry_id;
    char serial_number[64];
} prg_dev_t;

typedef struct
{
    int32_t SpareBlockCount;
    int32_t RTBBCount;
    int32_t AverageEraseCount;
    int32_t EraseCountRecommendedLimit;
    int32_t ValidSpareBlockCount;
    int32_t ReallocatedBlockCount;
    int32_t AveragePECycles;
    int32_t MaxEraseCount;
    int32_t AvailableSpare;
    int32_t AvailableSpareThreshold;
    int32_t PercentageUsed;
    float SpareLife;
    float ProgrammingLife;
} prg_health_check_data_t;
#pragma pack(pop)

_Static_assert(sizeof(prg_dev_t) == 512, "prg_dev_t must match RalleLor's Struct.cs");

static prg_dev_t devices[MAX_DEVICES];
static float spare_life[MAX_DEVICES], programming_life[MAX_DEVICES];

/* Reads refreshprodll.conf beside this library into devices; returns the count. */
static int load_devices(void)
{
    Dl_info info;
    char path[4096];
    char line[512];
    int count = 0;

    if (!dladdr((void *)load_devices, &info) || info.dli_fname == NULL)
        return 0;
    snprintf(path, sizeof(path), "%s", info.dli_fname);
    snprintf(line, sizeof(line), "%s", dirname(path));
    snprintf(path, sizeof(path), "%s/refreshprodll.conf", line);

    FILE *file = fopen(path, "r");
    if (file == NULL)
        return 0;

    memset(devices, 0, sizeof(devices));
    while (count < MAX_DEVICES && fgets(line, sizeof(line), file) != NULL)
    {
        char letter[16], media[16], name[64] = "";
        int sanitize, health;
        spare_life[count] = programming_life[count] = 0;
        if (line[0] == '#' || sscanf(line, "%15s %15s %d %d %f %f %63[^\n]", letter, media, &sanitize, &health,
                                     &spare_life[count], &programming_life[count], name) < 4)
            continue;

        prg_dev_t *dev = &devices[count];
        dev->interface_type = 1;
        dev->media_type = strcmp(media, "SDC") == 0 ? 1 : strcmp(media, "CFS") == 0 ? 2 : 3;
        dev->sanitize_supported = sanitize;
        dev->healthcheck_supported = health;
        dev->ffu_available = -1;
        dev->location_id = (uint32_t)count;
        snprintf(dev->name, sizeof(dev->name), "%s", name);
        snprintf(dev->drive_letter, sizeof(dev->drive_letter), "%s", letter);
        snprintf(dev->mount_point_name, sizeof(dev->mount_point_name), "%s:", letter);
        snprintf(dev->disk_name, sizeof(dev->disk_name), "disk%d", count + 2);
        snprintf(dev->serial_number, sizeof(dev->serial_number), "RL%04d", count + 1);
        count++;
    }
    fclose(file);
    return count;
}

/* The listed reader with the same drive letter, or NULL. */
static prg_dev_t *find_device(const prg_dev_t *dev)
{
    int count = load_devices();
    for (int i = 0; i < count; i++)
    {
        if (strcmp(devices[i].drive_letter, dev->drive_letter) == 0)
            return &devices[i];
    }
    return NULL;
}

int prg_lib_init(void *init_args, void *init_results)
{
    return SUCCESS_RETVAL;
}

int prg_lib_close(void *close_args, void *close_results)
{
    return SUCCESS_RETVAL;
}

int prg_list_devices(prg_dev_t **dev_list, uint32_t *cnt, void *list_args)
{
    *cnt = (uint32_t)load_devices();
    *dev_list = devices;
    return SUCCESS_RETVAL;
}

prg_dev_t *prg_get_device(int device_index, void *list_args)
{
    int count = load_devices();
    return device_index >= 0 && device_index < count ? &devices[device_index] : NULL;
}

int prg_eject(prg_dev_t *dev)
{
    return find_device(dev) != NULL ? SUCCESS_RETVAL : PRG_UNSUPPORTED_MEDIA;
}

int prg_sanitize(prg_dev_t *dev, void *sanitize_args, void *sanitize_results)
{
    prg_dev_t *found = find_device(dev);
    if (found == NULL)
        return PRG_UNSUPPORTED_MEDIA;
    return found->sanitize_supported ? SUCCESS_RETVAL : PRG_SANICAP_NOT_SUPPORTED;
}

int prg_health_check(prg_dev_t *dev, void *health_args, prg_health_check_data_t *health_data)
{
    memset(health_data, 0, sizeof(*health_data));
    prg_dev_t *found = find_device(dev);
    if (found == NULL)
        return PRG_UNSUPPORTED_MEDIA;
    if (!found->healthcheck_supported)
        return PRG_OP_NOT_IMPLEMENTED;

    health_data->SpareBlockCount = 12;
    health_data->RTBBCount = 1;
    health_data->AverageEraseCount = 150;
    health_data->EraseCountRecommendedLimit = 3000;
    health_data->ValidSpareBlockCount = 240;
    health_data->ReallocatedBlockCount = 2;
    health_data->AveragePECycles = 150;
    health_data->MaxEraseCount = 210;
    health_data->AvailableSpare = 95;
    health_data->AvailableSpareThreshold = 10;
    health_data->PercentageUsed = 5;
    health_data->SpareLife = spare_life[found - devices];
    health_data->ProgrammingLife = programming_life[found - devices];
    return SUCCESS_RETVAL;
}
