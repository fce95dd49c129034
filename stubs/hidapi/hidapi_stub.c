/*
 * STAND-IN for the hidapi C library AND for one attached preamp.
 *
 * There is no preamp and no hidapi library on the build machines. This file implements the
 * hidapi functions that HIDInterface.HidApi declares and, behind them, one simulated preamp
 * (main board with FRONT with Bluetooth and DIGIN fitted, no PHONO or EQ) that answers the
 * requests of this program the way its C# readers decode them. It is not the real library and
 * not the real firmware. Built into libhidapi.so (see README.md) and found by DllImport("hidapi")
 * through LD_LIBRARY_PATH.
 *
 * Environment: PREAMP_STUB_PID=2002 makes it the OEM product (default 2000);
 * PREAMP_STUB_BOOTLOADER=1 starts the main board in its bootloader (no valid application);
 * PREAMP_STUB_SERIAL, read at each enumeration, replaces the board's USB serial.
 *
 * A request is the 65-byte buffer of the C# code: byte 1 is the command. A reply is read from
 * byte 1 on; byte 0 is left 0. State lives in memory for the life of the process.
 */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define VENDOR_ID 0x345E
#define REPORT_LEN 64
#define STUB_PATH "stub-preamp-0"
#define RESTART_MSECS 1000

/* Command codes, as DIYConfigToolDefines.cs and HidDevices.cs number them */
#define CMD_QUERY 0x01
#define CMD_EFFICIENCY 0x05
#define CMD_READEXTMEM 0x07
#define CMD_READLOGO 0x09
#define CMD_REQ_BUS 0x0B
#define CMD_REL_BUS 0x0C
#define CMD_FRONT_CONFIG 0x1E
#define CMD_DIGIN_CONFIG 0x20
#define CMD_PHONO_CONFIG 0x21
#define CMD_SERIALNUMBER 0x29
#define CMD_CALIBRATION 0x2A
#define CMD_GAINSHIFT 0x2B
#define CMD_UPDATELOG 0x2C
#define CMD_CONFIG_DATA 0x30
#define CMD_UPDATE_DATA 0x40
#define CMD_WRITEEXTMEM 0x5A
#define CMD_WRITELOGO 0x5C

#define QRY_GET_INFO 0x01
#define QRY_PC_APP_CLOSED 0x02
#define QRY_MAKE_MAIN_BUSMASTER 0x03
#define QRY_START_APPLICATION 0x62

#define ROC_RESET_TO_BOOTLOADER 0x01
#define ROC_SET_BUSMASTER 0x02
#define ROC_CALIBRATION_READ 0x10
#define ROC_CALIBRATION_LEFT 0x11
#define ROC_CALIBRATION_RIGHT 0x12
#define ROC_GAINSHIFT_VALUES 0x20
#define ROC_GAINSHIFT_SWITCH_VALUE 0x21
#define ROC_READ_SERIAL 0x01
#define ROC_WRITE_SERIAL 0x02
#define ROC_READ_LOG 0x03
#define ROC_WRITE_LOG 0x04

#define USC_INIT 0
#define USC_PGM 1
#define USC_VERIFY 2
#define USC_SHOW_ITEM 4
#define USC_SIGN 5

#define ACK 0x06
#define NAK 0x15
#define CCMD_COMMAND_ERROR (-20)
#define CCMD_NO_APPLICATION (-21)
#define CCMD_SIGN_APPLICATION_ERROR (-22)
#define CCMD_MODULE_SETUP_FAILURE (-53)
#define CCMD_HEX_REC_VERIFY_ERROR (-99)

#define MAX_RECORDS 4096
#define MAX_LOG 64
#define GLOBAL_SIZE 48
#define PRESET_SIZE 32
#define NR_OF_PRESETS 4

struct hid_device_info {
    char *path;
    unsigned short vendor_id;
    unsigned short product_id;
    char *serial_number;
    unsigned short release_number;
    char *manufacturer_string;
    char *product_string;
    unsigned short usage_page;
    unsigned short usage;
    int interface_number;
    struct hid_device_info *next;
};

typedef struct hid_device_ {
    int generation;                 /* the board's restart count when this handle was opened */
    int has_reply;
    unsigned char reply[REPORT_LEN];
} hid_device;

/* One module's firmware store: what was programmed since the last init, and the verify pass. */
struct module {
    int fitted;
    int bootloader;
    int bluetooth;
    int program_type;               /* of the session's first program-type record (0x81) */
    int nr_of_records;
    int nr_verified;
    int verify_failed;
    unsigned char *records[MAX_RECORDS];
};

enum { MOD_MAIN, MOD_FRONT, MOD_DIGIN, MOD_PHONO, MOD_EQ, NR_OF_MODULES };

static struct {
    pthread_mutex_t lock;
    pthread_cond_t reply_ready;
    int initialised;
    unsigned short product_id;
    int generation;
    long long absent_until;
    long long started;
    int main_application_valid;
    int bus_master;
    struct module modules[NR_OF_MODULES];
    unsigned char bundle_build, bundle_minor, bundle_major;
    char pcb_serial[64];
    unsigned char log[MAX_LOG][8];
    int nr_of_log_records;
    float calibration[4];           /* left offset, left factor, right offset, right factor */
    unsigned short gain_shift[2];
    int volume_index;
    unsigned char global_data[GLOBAL_SIZE];
    unsigned char presets[NR_OF_PRESETS][PRESET_SIZE];
    char bt_name[64];
    char source_names[3][64];
    unsigned char logo[1024];
    unsigned char logo_pending[1024];
} g = { PTHREAD_MUTEX_INITIALIZER, PTHREAD_COND_INITIALIZER };

static long long now_msecs(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static void init_state(void)
{
    const char *pid = getenv("PREAMP_STUB_PID");
    const char *bootloader = getenv("PREAMP_STUB_BOOTLOADER");
    int i;

    g.product_id = (pid != NULL && atoi(pid) == 2002) ? 2002 : 2000;
    g.started = now_msecs();
    g.modules[MOD_MAIN].fitted = 1;
    g.modules[MOD_FRONT].fitted = 1;
    g.modules[MOD_FRONT].bluetooth = 1;
    g.modules[MOD_DIGIN].fitted = 1;
    g.modules[MOD_MAIN].bootloader = (bootloader != NULL && atoi(bootloader) == 1);
    g.main_application_valid = !g.modules[MOD_MAIN].bootloader;
    g.bundle_major = 1;
    g.calibration[1] = 1.0f;
    g.calibration[3] = 1.0f;
    g.gain_shift[0] = 0x0200;
    g.gain_shift[1] = 0x01F8;
    g.volume_index = 57;
    for (i = 0; i < GLOBAL_SIZE; i++)
        g.global_data[i] = (unsigned char)i;
    for (i = 0; i < NR_OF_PRESETS * PRESET_SIZE; i++)
        g.presets[i / PRESET_SIZE][i % PRESET_SIZE] = (unsigned char)(i / PRESET_SIZE + 1);
    strcpy(g.bt_name, "PreAmp BT");
    strcpy(g.source_names[0], "Source 1");
    strcpy(g.source_names[1], "Source 2");
    strcpy(g.source_names[2], "Source 3");
    for (i = 0; i < 1024; i++)
        g.logo[i] = (i / 16) % 2 ? 0xAA : 0x55;
    g.initialised = 1;
}

static void ensure_init(void)
{
    pthread_mutex_lock(&g.lock);
    if (!g.initialised)
        init_state();
    pthread_mutex_unlock(&g.lock);
}

/* The main board restarts: open handles fail, and it is absent from the bus for a while. */
static void restart_main_board(int into_bootloader)
{
    g.modules[MOD_MAIN].bootloader = into_bootloader;
    g.bus_master = 0;
    g.generation++;
    g.absent_until = now_msecs() + RESTART_MSECS;
}

static const char *usb_serial(void)
{
    const char *serial = getenv("PREAMP_STUB_SERIAL");     /* a USB serial of the caller's choosing */
    if (serial != NULL)
        return serial;
    return g.modules[MOD_MAIN].bootloader ? "0509B1234" : "0509A1234";
}

static void put_u32(unsigned char *p, unsigned int value)
{
    p[0] = value & 0xFF;
    p[1] = (value >> 8) & 0xFF;
    p[2] = (value >> 16) & 0xFF;
    p[3] = (value >> 24) & 0xFF;
}

static unsigned char module_status(int m)
{
    struct module *mod = &g.modules[m];
    unsigned char status;
    if (!mod->fitted)
        return 0;
    status = 0x80;
    if (mod->bootloader)
        status |= 0x01;
    if (mod->bluetooth)
        status |= 0x02;
    if (m == MOD_MAIN && g.bus_master)
        status |= 0x20;
    return status;
}

static void board_info(unsigned char *r)
{
    r[1] = g.modules[MOD_MAIN].bootloader ? 2 : 1;
    r[3] = 0x12;                    /* main firmware 1.2 */
    r[4] = 0x10;                    /* hardware 1.0 */
    r[5] = 0x11;                    /* bootloader firmware 1.1 */
    r[6] = module_status(MOD_MAIN);
    r[12] = module_status(MOD_FRONT);
    r[19] = module_status(MOD_DIGIN);
    r[24] = module_status(MOD_PHONO);
    r[29] = module_status(MOD_EQ);
    r[58] = g.bundle_build;
    r[59] = g.bundle_minor;
    r[60] = g.bundle_major;
}

static void clear_records(struct module *mod)
{
    int i;
    for (i = 0; i < mod->nr_of_records; i++)
        free(mod->records[i]);
    mod->nr_of_records = 0;
    mod->nr_verified = 0;
    mod->verify_failed = 0;
    mod->program_type = 0;
}

/*
 * Firmware update of module m; rec is a binary Intel-hex record (length, address high, address
 * low, type, data, checksum). Returns the result code (0 = CCMD_OK).
 */
static int update_module(int m, int sub_command, const unsigned char *rec)
{
    struct module *mod = &g.modules[m];
    int length;
    switch (sub_command) {
    case USC_INIT:
        clear_records(mod);
        mod->bootloader = 1;
        if (m == MOD_MAIN)
            g.main_application_valid = 0;
        return 0;
    case USC_PGM:
        length = rec[0] + 5;
        if (mod->nr_of_records >= MAX_RECORDS)
            return CCMD_COMMAND_ERROR;
        if (rec[3] == 0x81 && mod->program_type == 0)
            mod->program_type = rec[4];
        mod->records[mod->nr_of_records] = malloc(length);
        memcpy(mod->records[mod->nr_of_records++], rec, length);
        /* SPI memory is written beside the application, which runs again after the last record */
        /* (PGM_FRONT_SPI_MEMORY, PGM_DIGIN_SPI_MEMORY) */
        if ((mod->program_type & 0x0F) == 0x02 && rec[3] == 0x01 && m != MOD_MAIN)
            mod->bootloader = 0;
        return 0;
    case USC_VERIFY:
        length = rec[0] + 5;
        if (mod->nr_verified >= mod->nr_of_records ||
            memcmp(mod->records[mod->nr_verified], rec, length) != 0) {
            mod->verify_failed = 1;
            return CCMD_HEX_REC_VERIFY_ERROR;
        }
        mod->nr_verified++;
        return 0;
    case USC_SIGN:
        if (mod->nr_of_records == 0 || mod->verify_failed || mod->nr_verified != mod->nr_of_records)
            return CCMD_SIGN_APPLICATION_ERROR;
        if (m == MOD_MAIN)
            g.main_application_valid = 1;
        else
            mod->bootloader = 0;
        return 0;
    case USC_SHOW_ITEM:
        return 0;
    default:
        return CCMD_COMMAND_ERROR;
    }
}

static void read_string(unsigned char *r, const char *s)
{
    strncpy((char *)r + 1, s, REPORT_LEN - 2);
}

static void write_string(char *dst, const unsigned char *src, int max)
{
    int i;
    for (i = 0; i < max - 1 && i < REPORT_LEN - 6 && src[i] != 0; i++)
        dst[i] = (char)src[i];
    dst[i] = 0;
}

/* The front's memory: extended memory slots, names, logo and the efficiency counters. */
static int front_memory(const unsigned char *d, unsigned char *r)
{
    int length = d[2] & 0x7F;
    int slot = d[4];
    unsigned int elapsed = (unsigned int)((now_msecs() - g.started) / 1000);
    switch (d[3]) {
    case CMD_EFFICIENCY:
        put_u32(r + 1, 864000 + elapsed);   /* time connected to mains */
        put_u32(r + 5, 18000 + elapsed);    /* active time */
        put_u32(r + 9, 42);                 /* times switched on */
        return 1;
    case CMD_READEXTMEM:
        if (length == 6) {                  /* a name: byte 4 = 1 Bluetooth, 2 source; byte 5 = index */
            if (slot == 1)
                read_string(r, g.bt_name);
            else if (slot == 2 && d[5] < 3)
                read_string(r, g.source_names[d[5]]);
            return 1;
        }
        if (slot == 0) {                    /* clone information */
            r[1] = 0x23;
            r[2] = 2;
            r[3] = GLOBAL_SIZE;
            r[4] = PRESET_SIZE;
            r[5] = NR_OF_PRESETS;
        } else if (slot == 1) {
            r[1] = g.volume_index & 0xFF;
            r[2] = (g.volume_index >> 8) & 0xFF;
        } else if (slot == 2) {
            memcpy(r + 1, g.global_data, GLOBAL_SIZE);
        } else if (slot >= 3 && slot < 3 + NR_OF_PRESETS) {
            memcpy(r + 1, g.presets[slot - 3], PRESET_SIZE);
        } else {
            return 0;
        }
        return 1;
    case CMD_WRITEEXTMEM:
        if (slot == 1 && length == 7)
            g.volume_index = d[5] + 256 * d[6];
        else if (slot == 1)
            write_string(g.bt_name, d + 6, sizeof(g.bt_name));
        else if (slot == 2 && length == 5 + GLOBAL_SIZE)
            memcpy(g.global_data, d + 5, GLOBAL_SIZE);
        else if (slot == 2 && d[5] < 3)
            write_string(g.source_names[d[5]], d + 6, sizeof(g.source_names[0]));
        else if (slot >= 3 && slot < 3 + NR_OF_PRESETS)
            memcpy(g.presets[slot - 3], d + 5, PRESET_SIZE);
        else
            return 0;
        r[1] = ACK;
        return 1;
    case CMD_READLOGO:
        if (d[5] >= 32)
            return 0;
        memcpy(r + 1, g.logo + 32 * d[5], 32);
        return 1;
    case CMD_WRITELOGO:
        if (d[5] == 100)
            memcpy(g.logo, g.logo_pending, sizeof(g.logo));
        else if (d[5] < 32)
            memcpy(g.logo_pending + 32 * d[5], d + 6, 32);
        else
            return 0;
        r[1] = ACK;
        return 1;
    }
    return 0;
}

/* A request that the main board passes on to a module (config data commands 0x1E/0x20/0x21). */
static void module_request(int m, const unsigned char *d, unsigned char *r)
{
    int result;
    if (!g.modules[m].fitted) {
        r[1] = NAK;
        r[2] = (unsigned char)CCMD_MODULE_SETUP_FAILURE;
        return;
    }
    if (d[3] == CMD_UPDATE_DATA) {
        result = update_module(m, d[4], d + 5);
        r[1] = result == 0 ? ACK : NAK;
        r[2] = (unsigned char)result;
    } else if (d[3] == CMD_CONFIG_DATA && d[4] == ROC_RESET_TO_BOOTLOADER) {
        g.modules[m].bootloader = 1;
        r[1] = ACK;
    } else if (m != MOD_FRONT || !front_memory(d, r)) {
        r[1] = NAK;
        r[2] = (unsigned char)CCMD_COMMAND_ERROR;
    }
}

static void log_request(const unsigned char *d, unsigned char *r)
{
    int index, count, i;
    if (d[2] == ROC_WRITE_LOG) {
        if (g.nr_of_log_records < MAX_LOG)
            memcpy(g.log[g.nr_of_log_records++], d + 4, 8);
        if (d[7] == 0) {                    /* CCMD_OK: this bundle is now installed */
            g.bundle_build = d[4];
            g.bundle_minor = d[5];
            g.bundle_major = d[6];
        }
        r[1] = 1;
    } else if (d[2] == ROC_READ_LOG) {
        index = d[3] + 256 * d[5];
        count = d[4] > 6 ? 6 : d[4];
        for (i = 0; i < count && index + i < g.nr_of_log_records; i++)
            memcpy(r + 3 + 8 * i, g.log[index + i], 8);
        r[1] = (index + count >= g.nr_of_log_records) ? 2 : 1;
    }
}

static void float_bytes(unsigned char *dst, float value)
{
    memcpy(dst, &value, 4);
}

/* Builds the reply to one request. Runs under the lock. */
static void handle_request(const unsigned char *d, unsigned char *r)
{
    int m, result;
    float volume;
    switch (d[1]) {
    case CMD_QUERY:
        switch (d[2]) {
        case QRY_PC_APP_CLOSED:
            r[1] = 0;
            break;
        case QRY_MAKE_MAIN_BUSMASTER:
            g.bus_master = 1;
            r[1] = 1;
            break;
        case QRY_START_APPLICATION:
            if (g.modules[MOD_MAIN].bootloader && g.main_application_valid) {
                r[1] = 0;
                restart_main_board(0);
            } else {
                r[1] = (unsigned char)CCMD_NO_APPLICATION;
            }
            break;
        default:                        /* GET_INFO, GET_MODULE_STATUS */
            board_info(r);
            break;
        }
        break;
    case CMD_REQ_BUS:
        g.bus_master = 1;
        r[1] = 1;
        break;
    case CMD_REL_BUS:
        g.bus_master = 0;
        r[1] = 1;
        break;
    case CMD_CONFIG_DATA:
        if (d[2] == ROC_SET_BUSMASTER) {
            g.bus_master = 1;
            r[1] = 1;
        } else if (d[2] == ROC_RESET_TO_BOOTLOADER) {
            r[1] = 1;
            restart_main_board(1);
        }
        break;
    case CMD_UPDATE_DATA:               /* the main board, in its bootloader only */
        result = g.modules[MOD_MAIN].bootloader ? update_module(MOD_MAIN, d[2], d + 3) : CCMD_COMMAND_ERROR;
        r[1] = (unsigned char)result;
        break;
    case CMD_FRONT_CONFIG:
    case CMD_DIGIN_CONFIG:
    case CMD_PHONO_CONFIG:
        m = d[1] == CMD_FRONT_CONFIG ? MOD_FRONT : d[1] == CMD_DIGIN_CONFIG ? MOD_DIGIN : MOD_PHONO;
        module_request(m, d, r);
        break;
    case CMD_SERIALNUMBER:
        if (d[2] == ROC_READ_SERIAL)
            strncpy((char *)r + 3, g.pcb_serial, REPORT_LEN - 4);
        else if (d[2] == ROC_WRITE_SERIAL)
            write_string(g.pcb_serial, d + 4, sizeof(g.pcb_serial));
        r[1] = 1;
        break;
    case CMD_UPDATELOG:
        log_request(d, r);
        break;
    case CMD_CALIBRATION:
        if (d[2] == ROC_CALIBRATION_READ) {
            for (m = 0; m < 4; m++)
                float_bytes(r + 3 + 4 * m, g.calibration[m]);
        } else {
            m = d[2] == ROC_CALIBRATION_LEFT ? 0 : 2;
            memcpy(&g.calibration[m], d + 4, 4);
            memcpy(&g.calibration[m + 1], d + 8, 4);
        }
        r[1] = 1;
        break;
    case CMD_GAINSHIFT:
        if (d[2] == ROC_GAINSHIFT_VALUES) {
            r[3] = g.gain_shift[0] & 0xFF;
            r[4] = g.gain_shift[0] >> 8;
            r[5] = g.gain_shift[1] & 0xFF;
            r[6] = g.gain_shift[1] >> 8;
        } else {
            /* hundredths of a dB to the switch level, on the 0.5 dB steps of the volume table;
             * 65535 (-0.01 dB) means no gain switch */
            m = d[4] + 256 * d[5];
            volume = m == 0xFFFF ? -0.01f : (float)(((m + 25) / 50) * 50) / 100.0f;
            float_bytes(r + 3, volume);
        }
        r[1] = 1;
        break;
    default:
        r[1] = 0xFF;
        break;
    }
}

int hid_init(void)
{
    ensure_init();
    return 0;
}

int hid_exit(void)
{
    return 0;
}

struct hid_device_info *hid_enumerate(unsigned short vendor_id, unsigned short product_id)
{
    struct hid_device_info *info;
    ensure_init();
    pthread_mutex_lock(&g.lock);
    if ((vendor_id != 0 && vendor_id != VENDOR_ID) || (product_id != 0 && product_id != g.product_id) ||
        now_msecs() < g.absent_until) {
        pthread_mutex_unlock(&g.lock);
        return NULL;
    }
    info = calloc(1, sizeof(*info));
    info->path = strdup(STUB_PATH);
    info->vendor_id = VENDOR_ID;
    info->product_id = g.product_id;
    info->serial_number = strdup(usb_serial());
    info->release_number = 0x0100;
    info->manufacturer_string = strdup("DIY audio (stand-in)");
    info->product_string = strdup("PreAmp (stand-in)");
    pthread_mutex_unlock(&g.lock);
    return info;
}

void hid_free_enumeration(struct hid_device_info *devs)
{
    while (devs != NULL) {
        struct hid_device_info *next = devs->next;
        free(devs->path);
        free(devs->serial_number);
        free(devs->manufacturer_string);
        free(devs->product_string);
        free(devs);
        devs = next;
    }
}

hid_device *hid_open_path(const char *path)
{
    hid_device *dev = NULL;
    ensure_init();
    pthread_mutex_lock(&g.lock);
    if (path != NULL && strcmp(path, STUB_PATH) == 0 && now_msecs() >= g.absent_until) {
        dev = calloc(1, sizeof(*dev));
        dev->generation = g.generation;
    }
    pthread_mutex_unlock(&g.lock);
    return dev;
}

void hid_close(hid_device *dev)
{
    free(dev);
}

int hid_write(hid_device *dev, const unsigned char *data, size_t length)
{
    unsigned char request[REPORT_LEN + 1];
    if (dev == NULL)
        return -1;
    memset(request, 0, sizeof(request));
    memcpy(request, data, length < sizeof(request) ? length : sizeof(request));
    pthread_mutex_lock(&g.lock);
    if (dev->generation != g.generation) {
        pthread_mutex_unlock(&g.lock);
        return -1;
    }
    memset(dev->reply, 0, sizeof(dev->reply));
    handle_request(request, dev->reply);
    dev->has_reply = 1;
    pthread_cond_broadcast(&g.reply_ready);
    pthread_mutex_unlock(&g.lock);
    return (int)length;
}

int hid_read_timeout(hid_device *dev, unsigned char *data, size_t length, int milliseconds)
{
    struct timespec deadline;
    int result = 0;
    if (dev == NULL)
        return -1;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (long)(milliseconds % 1000) * 1000000;
    if (deadline.tv_nsec >= 1000000000) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000;
    }
    pthread_mutex_lock(&g.lock);
    while (!dev->has_reply && dev->generation == g.generation &&
           pthread_cond_timedwait(&g.reply_ready, &g.lock, &deadline) == 0)
        ;
    if (dev->has_reply) {               /* a reply is delivered even when the board restarts after it */
        memcpy(data, dev->reply, length < REPORT_LEN ? length : REPORT_LEN);
        dev->has_reply = 0;
        result = (int)(length < REPORT_LEN ? length : REPORT_LEN);
    } else if (dev->generation != g.generation) {
        result = -1;                    /* as a pulled cable */
    }
    pthread_mutex_unlock(&g.lock);
    return result;
}

static int get_string(hid_device *dev, const char *s, char *buffer, size_t maxlen)
{
    if (dev == NULL || maxlen == 0)
        return -1;
    strncpy(buffer, s, maxlen - 1);
    buffer[maxlen - 1] = 0;
    return 0;
}

int hid_get_manufacturer_string(hid_device *dev, char *buffer, size_t maxlen)
{
    return get_string(dev, "DIY audio (stand-in)", buffer, maxlen);
}

int hid_get_product_string(hid_device *dev, char *buffer, size_t maxlen)
{
    return get_string(dev, "PreAmp (stand-in)", buffer, maxlen);
}

int hid_get_serial_number_string(hid_device *dev, char *buffer, size_t maxlen)
{
    int result;
    pthread_mutex_lock(&g.lock);
    result = get_string(dev, usb_serial(), buffer, maxlen);
    pthread_mutex_unlock(&g.lock);
    return result;
}
