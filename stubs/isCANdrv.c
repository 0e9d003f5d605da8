/* Stand-in for the isCAN driver isCANdrv.dll and its adapters: two USB adapters,
 * IDs 1 and 2, always attached, on one CAN bus inside the process. Codes and
 * constants are those of src/CAN.cs. */
#include <stdint.h>
#include <string.h>

typedef uint8_t u8;
typedef struct { uint16_t id; u8 rtr, len, data[8]; } Msg;   /* CAN_Message_type */
typedef void (*Handler)(u8 nr, void *context);

static struct Adapter
{
    int nr, open;           /* configured device number (-1: none), open */
    long rate;              /* bit/s, 0 off the bus */
    uint16_t filter, mask;  /* accepts id when (id & mask) == (filter & mask) */
    u8 setup[3];            /* property of SETUPCMD_FILTER, _BAUDCHG, _TRANSMIT */
    Msg buf[64];
    int n;
    Handler handler;
    void *context;
} ad[2] = { { .nr = 0 }, { .nr = 1 } };

static const long kbit[] = { 0, 10, 20, 50, 100, 125, 250, 500, 800, 1000 };
static int last = -1;       /* adapter found last by isCAN_AttachedDevices */
static void *event;         /* never signalled: these adapters are never plugged in or removed */

/* 0 and the adapter configured as device nr, or CAN_INVALID_PARAMETER or CAN_DEVICE_NOT_FOUND */
static u8 find(u8 nr, struct Adapter **a)
{
    *a = ad[0].nr == nr ? ad : ad[1].nr == nr ? ad + 1 : 0;
    return nr >= 16 ? 4 : *a ? 0 : 2;
}
/* device nr must be open, else CAN_DEVICE_NOT_INITIALIZED */
#define OPEN(nr) struct Adapter *a; u8 e = find(nr, &a); if (e || !a->open) return e == 4 ? 4 : 12

static int accepts(struct Adapter *a, uint16_t id)
{
    return (id & a->mask) == (a->filter & a->mask);
}

static void fill(u8 *info, struct Adapter *a)
{
    memset(info, 0, 8);
    info[0] = 1;                                /* DEVTYPE_USB */
    info[1] = a - ad + 1;
    info[3] = 1;
    info[4] = a->open;
}

static u8 set_rate(struct Adapter *a, long rate)
{
    a->rate = rate;
    if (a->setup[1] & 1)                        /* SETUP_BAUDCHG_CLEAR */
        a->n = 0;
    return 0;
}

u8 isCAN_AttachedDevices(u8 flag, u8 *info)
{
    for (int i = flag & 0x80 ? last + 1 : 0; i < 2; i++)
        if ((flag & (ad[i].nr < 0 ? 0x20 : 0x40)) && (flag & 0x1F) <= 1)
        {
            last = i;
            fill(info, &ad[i]);
            return 0;
        }
    return 2;
}

u8 isCAN_GetDriverConfiguration(u8 nr, u8 *info)
{
    struct Adapter *a;
    u8 e = find(nr, &a);
    if (!e)
        fill(info, a);
    return e;
}

u8 isCAN_SetDriverConfiguration(u8 nr, u8 *info, void *data)
{
    struct Adapter *a, *old;
    if (find(nr, &old) == 4)
        return 4;
    if (info[0] != 1 || info[2] || info[1] < 1 || info[1] > 2)
        return 2;
    a = &ad[info[1] - 1];
    if (a->open || (old && old->open))
        return 15;                              /* CAN_DEVICE_ALREADY_IN_USE */
    if (old)
        old->nr = -1;
    a->nr = nr;
    return 0;
}

u8 isCAN_DeviceInit(u8 nr, u8 baud)
{
    struct Adapter *a;
    u8 e = find(nr, &a);
    if (e)
        return e;
    if (a->open)
        return 15;
    if (baud > 9)
        return 4;
    memset(a, 0, sizeof *a);
    a->nr = nr;
    a->open = 1;
    a->rate = kbit[baud] * 1000;
    return 0;
}

u8 isCAN_CloseDevice(u8 nr)
{
    OPEN(nr);
    a->open = 0;
    a->handler = 0;
    return 0;
}

u8 isCAN_SetBaud(u8 nr, u8 baud)
{
    OPEN(nr);
    return baud > 9 ? 4 : set_rate(a, kbit[baud] * 1000);
}

u8 isCAN_SetBaudRegister(u8 nr, u8 btr0, u8 btr1)
{
    OPEN(nr);
    return set_rate(a, 8000000L / ((btr0 & 0x3F) + 1) / (3 + (btr1 & 0x0F) + ((btr1 >> 4) & 7)));
}

u8 isCAN_SetMessageID(u8 nr, uint16_t id)
{
    OPEN(nr);
    a->filter = id;
    a->mask = id == 0xFFFF ? 0 : a->setup[0] & 2 ? 0x7FF : 0x7F8;   /* SETUP_FILTER_EXACT */
    if (a->setup[0] & 1)                        /* SETUP_FILTER_CLEAR_BUFFER */
        a->n = 0;
    if (a->setup[0] & 4)                        /* SETUP_FILTER_IMMEDIATELY */
    {
        int kept = 0;
        for (int i = 0; i < a->n; i++)
            if (accepts(a, a->buf[i].id))
                a->buf[kept++] = a->buf[i];
        a->n = kept;
    }
    return 0;
}

u8 isCAN_SetupDevice(u8 nr, u8 cmd, uint16_t property, void *data)
{
    OPEN(nr);
    if (cmd < 1 || cmd > 3 || property > (cmd == 1 ? 7 : 1))
        return 4;
    a->setup[cmd - 1] = property;
    return 0;
}

u8 isCAN_TransmitMessage(u8 nr, Msg *m)
{
    int ack = 0;
    OPEN(nr);
    if (!a->rate)
        return 5;                               /* CAN_DEVICE_NOT_ONLINE */
    if (m->id > 0x7FF || m->len > 8)
        return 4;
    for (struct Adapter *b = ad; b < ad + 2; b++)
        if (b != a && b->open && b->rate == a->rate)
        {
            ack = 1;
            if (accepts(b, m->id) && b->n < 64)
            {
                b->buf[b->n++] = *m;
                if (b->handler)
                    b->handler(b->nr, b->context);
            }
        }
    return ack || a->setup[2] ? 0 : 31;         /* CAN_SEND_NO_ACK unless SETUP_TRANSMIT_ASYNC */
}

u8 isCAN_ReceiveMessage(u8 nr, Msg *m)
{
    OPEN(nr);
    if (!a->n)
        return 8;                               /* CAN_RECEIVE_BUFFER_EMPTY */
    *m = a->buf[0];
    memmove(a->buf, a->buf + 1, --a->n * sizeof(Msg));
    return 0;
}

u8 isCAN_StartMessageHandler(u8 nr, Handler handler, void *context)
{
    OPEN(nr);
    if (a->handler)
        return 10;                              /* CAN_THREAD_ALREADY_STARTED */
    a->handler = handler;
    a->context = context;
    return 0;
}

u8 isCAN_StopMessageHandler(u8 nr)
{
    OPEN(nr);
    if (!a->handler)
        return 9;                               /* CAN_THREAD_NOT_STARTED */
    a->handler = 0;
    return 0;
}

u8 isCAN_NotifyPnP(void *hEvent, u8 flag)
{
    if (flag < 1 || flag > 3)
        return 4;
    event = flag == 3 ? 0 : hEvent;
    return 0;
}
