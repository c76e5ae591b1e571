/* Stand-in for a J2534 (v04.04) pass-thru device and its driver, written for this project: one
   device on the stand-in car of stubs/vehicle.txt (or the file named by VEHICLE), talking
   ISO 9141 to the unit that a five-baud init woke. Its exports are the J2534 API, with 32-bit
   fields as Windows' unsigned long. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define STATUS_NOERROR 0x00
#define ERR_NOT_SUPPORTED 0x01
#define ERR_INVALID_CHANNEL_ID 0x02
#define ERR_NULL_PARAMETER 0x04
#define ERR_FAILED 0x07
#define ERR_INVALID_IOCTL_ID 0x0F
#define ERR_BUFFER_EMPTY 0x10
#define ERR_BUFFER_FULL 0x11
#define ERR_PIN_INVALID 0x13
#define ERR_INVALID_DEVICE_ID 0x1A

#define GET_CONFIG 0x01
#define SET_CONFIG 0x02
#define READ_VBATT 0x03
#define FIVE_BAUD_INIT 0x04
#define FAST_INIT 0x05
#define CLEAR_RX_BUFFER 0x08
#define LOOPBACK 0x03
#define TX_MSG_TYPE 0x01
#define START_OF_MESSAGE 0x02
#define SHORT_TO_GROUND 0xFFFFFFFE
#define VOLTAGE_OFF 0xFFFFFFFF

typedef struct { uint32_t ProtocolID, RxStatus, TxFlags, Timestamp, DataSize, ExtraDataIndex; unsigned char Data[4128]; } PASSTHRU_MSG;
typedef struct { uint32_t Parameter, Value; } SCONFIG;
typedef struct { uint32_t NumOfParams; SCONFIG *ConfigPtr; } SCONFIG_LIST;
typedef struct { uint32_t NumOfBytes; unsigned char *BytePtr; } SBYTE_ARRAY;

typedef struct { int present; uint32_t baud; unsigned char keyword1, keyword2, answers[256]; } UNIT;

/* The id PassThruOpen assigns, unrelated to how many devices are registered. */
#define DEVICE_ID 0x10
#define CHANNEL_ID 1
#define QUEUE_SIZE 64

static int opened, connected, next_id = 1;
static uint32_t protocol, baud, battery, config[64];
static UNIT units[256];
static UNIT *woken;
static PASSTHRU_MSG queue[QUEUE_SIZE];
static int queued;
static char last_error[80];

static int fail(int status, const char *why)
{
    snprintf(last_error, sizeof last_error, "%s", why);
    return status;
}

/* One unit a line: address baud kw1 kw2 request=answer ..., all hex but the decimal baud; a
   line "battery <millivolts>"; '#' starts a comment. */
static void load_car(void)
{
    const char *path = getenv("VEHICLE") ? getenv("VEHICLE") : "stubs/vehicle.txt";
    FILE *file = fopen(path, "r");
    char line[1024];
    memset(units, 0, sizeof units);
    battery = 0;
    while (file != NULL && fgets(line, sizeof line, file) != NULL) {
        unsigned address, unit_baud, kw1, kw2, request, answer;
        int used;
        char *word;
        line[strcspn(line, "#")] = 0;
        if (sscanf(line, " battery %u", &battery) == 1) continue;
        if (sscanf(line, "%x %u %x %x%n", &address, &unit_baud, &kw1, &kw2, &used) < 4 || address > 255) continue;
        units[address] = (UNIT){ 1, unit_baud, (unsigned char)kw1, (unsigned char)kw2 };
        for (word = strtok(line + used, " \t\r\n"); word != NULL; word = strtok(NULL, " \t\r\n"))
            if (sscanf(word, "%x=%x", &request, &answer) == 2) units[address].answers[request & 0xFF] = (unsigned char)answer;
    }
    if (file != NULL) fclose(file);
}

static int push(uint32_t rx_status, const unsigned char *data, uint32_t size)
{
    if (queued == QUEUE_SIZE) return ERR_BUFFER_FULL;
    memset(&queue[queued], 0, sizeof queue[0]);
    queue[queued].ProtocolID = protocol;
    queue[queued].RxStatus = rx_status;
    queue[queued].DataSize = size;
    memcpy(queue[queued].Data, data, size);
    queued++;
    return STATUS_NOERROR;
}

static int channel_ok(uint32_t ChannelID)
{
    return connected && ChannelID == CHANNEL_ID;
}

int32_t PassThruOpen(void *pName, uint32_t *pDeviceID)
{
    if (pDeviceID == NULL) return ERR_NULL_PARAMETER;
    load_car();
    opened = 1;
    *pDeviceID = DEVICE_ID;
    return STATUS_NOERROR;
}

int32_t PassThruClose(uint32_t DeviceID)
{
    if (!opened || DeviceID != DEVICE_ID) return fail(ERR_INVALID_DEVICE_ID, "device id not open");
    opened = connected = 0;
    return STATUS_NOERROR;
}

int32_t PassThruConnect(uint32_t DeviceID, uint32_t ProtocolID, uint32_t Flags, uint32_t BaudRate, uint32_t *pChannelID)
{
    if (!opened || DeviceID != DEVICE_ID) return fail(ERR_INVALID_DEVICE_ID, "device id not open");
    if (pChannelID == NULL) return ERR_NULL_PARAMETER;
    connected = 1;
    protocol = ProtocolID;
    baud = BaudRate;
    memset(config, 0, sizeof config);
    woken = NULL;
    queued = 0;
    *pChannelID = CHANNEL_ID;
    return STATUS_NOERROR;
}

int32_t PassThruDisconnect(uint32_t ChannelID)
{
    if (!channel_ok(ChannelID)) return fail(ERR_INVALID_CHANNEL_ID, "channel not connected");
    connected = 0;
    return STATUS_NOERROR;
}

int32_t PassThruReadMsgs(uint32_t ChannelID, PASSTHRU_MSG *pMsg, uint32_t *pNumMsgs, uint32_t Timeout)
{
    uint32_t count = 0;
    if (!channel_ok(ChannelID)) return fail(ERR_INVALID_CHANNEL_ID, "channel not connected");
    if (pMsg == NULL || pNumMsgs == NULL) return ERR_NULL_PARAMETER;
    while (count < *pNumMsgs && (int)count < queued) {
        pMsg[count] = queue[count];
        count++;
    }
    memmove(queue, queue + count, (queued - count) * sizeof queue[0]);
    queued -= count;
    *pNumMsgs = count;
    return count == 0 ? ERR_BUFFER_EMPTY : STATUS_NOERROR;
}

/* For each byte sent to the woken unit: a start-of-message indication, then its answer; with
   LOOPBACK on, the sent message first. */
int32_t PassThruWriteMsgs(uint32_t ChannelID, PASSTHRU_MSG *pMsg, uint32_t *pNumMsgs, uint32_t Timeout)
{
    int status = STATUS_NOERROR;
    if (!channel_ok(ChannelID)) return fail(ERR_INVALID_CHANNEL_ID, "channel not connected");
    if (pMsg == NULL || pNumMsgs == NULL) return ERR_NULL_PARAMETER;
    for (uint32_t i = 0; i < *pNumMsgs && status == STATUS_NOERROR; i++) {
        if (config[LOOPBACK]) status = push(TX_MSG_TYPE, pMsg[i].Data, pMsg[i].DataSize);
        for (uint32_t b = 0; b < pMsg[i].DataSize && woken != NULL && status == STATUS_NOERROR; b++) {
            unsigned char request = pMsg[i].Data[b];
            if (request == 0xFC) memset(woken->answers + 0xA0, 0, 6);
            status = push(START_OF_MESSAGE, NULL, 0);
            if (status == STATUS_NOERROR) status = push(0, &woken->answers[request], 1);
        }
    }
    return status;
}

int32_t PassThruStartPeriodicMsg(uint32_t ChannelID, PASSTHRU_MSG *pMsg, uint32_t *pMsgID, uint32_t TimeInterval)
{
    if (!channel_ok(ChannelID)) return fail(ERR_INVALID_CHANNEL_ID, "channel not connected");
    if (pMsg == NULL || pMsgID == NULL) return ERR_NULL_PARAMETER;
    *pMsgID = next_id++;
    return STATUS_NOERROR;
}

int32_t PassThruStopPeriodicMsg(uint32_t ChannelID, uint32_t MsgID)
{
    return channel_ok(ChannelID) ? STATUS_NOERROR : fail(ERR_INVALID_CHANNEL_ID, "channel not connected");
}

int32_t PassThruStartMsgFilter(uint32_t ChannelID, uint32_t FilterType, PASSTHRU_MSG *pMaskMsg, PASSTHRU_MSG *pPatternMsg, PASSTHRU_MSG *pFlowControlMsg, uint32_t *pMsgID)
{
    if (!channel_ok(ChannelID)) return fail(ERR_INVALID_CHANNEL_ID, "channel not connected");
    if (pMaskMsg == NULL || pPatternMsg == NULL || pMsgID == NULL) return ERR_NULL_PARAMETER;
    *pMsgID = next_id++;
    return STATUS_NOERROR;
}

int32_t PassThruStopMsgFilter(uint32_t ChannelID, uint32_t MsgID)
{
    return channel_ok(ChannelID) ? STATUS_NOERROR : fail(ERR_INVALID_CHANNEL_ID, "channel not connected");
}

/* Pin 1 can be grounded or off; the AUX pin (0) takes 5000-20000 millivolts or off. */
int32_t PassThruSetProgrammingVoltage(uint32_t DeviceID, uint32_t PinNumber, uint32_t Voltage)
{
    if (!opened || DeviceID != DEVICE_ID) return fail(ERR_INVALID_DEVICE_ID, "device id not open");
    if (PinNumber == 1 && (Voltage == SHORT_TO_GROUND || Voltage == VOLTAGE_OFF)) return STATUS_NOERROR;
    if (PinNumber == 0 && (Voltage == VOLTAGE_OFF || (Voltage >= 5000 && Voltage <= 20000))) return STATUS_NOERROR;
    return fail(ERR_PIN_INVALID, "pin or voltage not supported");
}

int32_t PassThruReadVersion(uint32_t DeviceID, char *pFirmwareVersion, char *pDllVersion, char *pApiVersion)
{
    if (!opened || DeviceID != DEVICE_ID) return fail(ERR_INVALID_DEVICE_ID, "device id not open");
    strcpy(pFirmwareVersion, "stand-in firmware 1.0");
    strcpy(pDllVersion, "stand-in driver 1.0");
    strcpy(pApiVersion, "04.04");
    return STATUS_NOERROR;
}

int32_t PassThruGetLastError(char *pErrorDescription)
{
    if (pErrorDescription == NULL) return ERR_NULL_PARAMETER;
    strcpy(pErrorDescription, last_error);
    return STATUS_NOERROR;
}

int32_t PassThruIoctl(uint32_t ChannelID, uint32_t IoctlID, void *pInput, void *pOutput)
{
    if (IoctlID == READ_VBATT) {
        if (!opened || ChannelID != DEVICE_ID) return fail(ERR_INVALID_DEVICE_ID, "device id not open");
        if (pOutput == NULL) return ERR_NULL_PARAMETER;
        *(uint32_t *)pOutput = battery;
        return STATUS_NOERROR;
    }
    if (!channel_ok(ChannelID)) return fail(ERR_INVALID_CHANNEL_ID, "channel not connected");
    if (IoctlID == GET_CONFIG || IoctlID == SET_CONFIG) {
        SCONFIG_LIST *list = pInput;
        if (list == NULL) return ERR_NULL_PARAMETER;
        for (uint32_t i = 0; i < list->NumOfParams; i++) {
            SCONFIG *item = &list->ConfigPtr[i];
            if (item->Parameter >= 64) return fail(ERR_NOT_SUPPORTED, "parameter not supported");
            if (IoctlID == GET_CONFIG) item->Value = config[item->Parameter];
            else config[item->Parameter] = item->Value;
        }
        return STATUS_NOERROR;
    }
    if (IoctlID == FIVE_BAUD_INIT) {
        SBYTE_ARRAY *in = pInput, *out = pOutput;
        if (in == NULL || out == NULL || in->NumOfBytes != 1 || out->NumOfBytes < 2) return ERR_NULL_PARAMETER;
        UNIT *unit = &units[in->BytePtr[0]];
        if (!unit->present || unit->baud != baud) return fail(ERR_FAILED, "no unit answered the five-baud init");
        woken = unit;
        out->BytePtr[0] = unit->keyword1;
        out->BytePtr[1] = unit->keyword2;
        out->NumOfBytes = 2;
        return STATUS_NOERROR;
    }
    if (IoctlID == FAST_INIT) {
        if (pOutput == NULL) return ERR_NULL_PARAMETER;
        memset(pOutput, 0, sizeof(PASSTHRU_MSG));
        ((PASSTHRU_MSG *)pOutput)->ProtocolID = protocol;
        return STATUS_NOERROR;
    }
    if (IoctlID == CLEAR_RX_BUFFER) queued = 0;
    return IoctlID >= 0x07 && IoctlID <= 0x0D ? STATUS_NOERROR : fail(ERR_INVALID_IOCTL_ID, "ioctl not supported");
}
