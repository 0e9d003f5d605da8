/*
 * Declares the native entry points of isCANdrv.dll for use from C#, together with the byte
 * constants passed to and returned from them and the classes laid out to match the native message
 * and device-info records. Each import returns a byte, which callers can compare against the
 * status constants such as CAN_NO_ERROR. Messages travel as CAN_Message_type objects through
 * isCAN_TransmitMessage and isCAN_ReceiveMessage. Device enumeration fills DeviceInfo_type
 * objects. Callback-driven reception goes through the pMessageHandler delegate.
 */
using System;

using System.Runtime.InteropServices;
using System.Windows.Forms;




public class CAN
{
    /* load dll functions
     * ==================
     */
    [DllImport("isCANdrv.dll")]
    public static extern byte isCAN_DeviceInit(byte DeviceNr, byte baud);

    [DllImport("isCANdrv.dll")]
    public static extern byte isCAN_SetBaud(byte DeviceNr, byte baud);

    [DllImport("isCANdrv.dll")]
    public static extern byte isCAN_SetBaudRegister(byte DeviceNr, byte regBTR0, byte regBTR1);

    [DllImport("isCANdrv.dll")]
    public static extern byte isCAN_SetMessageID(byte DeviceNr, ushort MessageID);

    [DllImport("isCANdrv.dll")]
    public static extern byte isCAN_TransmitMessage(byte DeviceNr, CAN_Message_type pMessage);

    /// <summary>
    /// Because CAN_Message_type is a class, it is passed as a pointer. [Out] makes the marshaller
    /// copy the natively filled fields back into the caller's object. Imports without an explicit
    /// CallingConvention use the platform default instead of Cdecl.
    /// </summary>
    [DllImport("isCANdrv.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern byte isCAN_ReceiveMessage(byte DeviceNr, [Out]
        CAN_Message_type pMessage);

    [DllImport("isCANdrv.dll")]
    public static extern byte isCAN_CloseDevice(byte DeviceNr);


    /// <summary>
    /// AsAny lets pData be any blittable object or array, passed as a pointer to its data. This
    /// allows the payload shape to vary with setupcmd.
    /// </summary>
    [DllImport("isCANdrv.dll")]
    public static extern byte isCAN_SetupDevice(byte DeviceNr, Byte setupcmd,
        ushort property, [MarshalAs(UnmanagedType.AsAny)] object pData);

    [DllImport("isCANdrv.dll")]
    public static extern byte isCAN_GetDriverConfiguration(byte DeviceNr,
        [Out]  DeviceInfo_type pInfo);
    
    [DllImport("isCANdrv.dll")]
    public static extern byte isCAN_SetDriverConfiguration(byte DeviceNr,
        DeviceInfo_type pInfo, [MarshalAs(UnmanagedType.AsAny)] object pData);

    /// <summary>
    /// The flag argument takes the FIND_* values below.
    /// </summary>
    [DllImport("isCANdrv.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern byte isCAN_AttachedDevices(byte flag,
        [Out] DeviceInfo_type pInfo);

    /// <summary>
    /// The flag argument takes the NOTIFY_* values below.
    /// </summary>
    [DllImport("isCANdrv.dll")]
    public static extern byte isCAN_NotifyPnP(IntPtr hEvent, byte flag);

    [DllImport("isCANdrv.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern byte isCAN_StopMessageHandler(byte DeviceNr);

    /// <summary>
    /// The native side keeps only a function pointer to CallbackFunc. The caller must therefore
    /// hold a managed reference to the delegate for as long as the handler runs, or the garbage
    /// collector may reclaim it. pContext is handed back unchanged as the callback's second
    /// argument.
    /// </summary>
    [DllImport("isCANdrv.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern byte isCAN_StartMessageHandler(byte DeviceNr,
        pMessageHandler CallbackFunc,
        [In, Out] IntPtr pContext);



    // system defined constants

    public static readonly Byte MAX_NR_OF_CARDS = 16;
    /// <summary>
    /// 0xFFFF sets all 16 bits, covering the whole ushort range of the MessageID argument.
    /// </summary>
    public static readonly ushort CAN_ALL_MESSAGES = 0xFFFF;

    /// <summary>
    /// Baud selectors run contiguously from 0 to 9 and are passed as the baud byte. MAX_BAUD is the
    /// upper bound, so a valid value lies in CAN_OFFLINE..MAX_BAUD.
    /// </summary>
    public static readonly Byte CAN_OFFLINE = 0;
    public static readonly Byte CAN_BAUD_10 = 1;
    public static readonly Byte CAN_BAUD_20 = 2;
    public static readonly Byte CAN_BAUD_50 = 3;
    public static readonly Byte CAN_BAUD_100 = 4;
    public static readonly Byte CAN_BAUD_125 = 5;
    public static readonly Byte CAN_BAUD_250 = 6;
    public static readonly Byte CAN_BAUD_500 = 7;
    public static readonly Byte CAN_BAUD_800 = 8;
    public static readonly Byte CAN_BAUD_1000 = 9;
    public static readonly Byte MAX_BAUD = CAN_BAUD_1000;

    /// <summary>
    /// Status codes are not contiguous (for example, 14 and 21 to 29 are absent), so compare them
    /// against these names rather than by range.
    /// </summary>
    public static readonly Byte CAN_NO_ERROR = 0;
    public static readonly Byte CAN_OPEN_ERROR = 1;
    public static readonly Byte CAN_DEVICE_NOT_FOUND = 2;
    public static readonly Byte CAN_DRIVER_ERROR = 3;
    public static readonly Byte CAN_INVALID_PARAMETER = 4;
    public static readonly Byte CAN_DEVICE_NOT_ONLINE = 5;
    public static readonly Byte CAN_DEVICE_TIMEOUT = 6;
    public static readonly Byte CAN_TRANSMIT_BUFFER_BUSY = 7;
    public static readonly Byte CAN_RECEIVE_BUFFER_EMPTY = 8;
    public static readonly Byte CAN_THREAD_NOT_STARTED = 9;
    public static readonly Byte CAN_THREAD_ALREADY_STARTED = 10;
    public static readonly Byte CAN_BUFFER_OVERRUN = 11;
    public static readonly Byte CAN_DEVICE_NOT_INITIALIZED = 12;
    public static readonly Byte CAN_DEVICE_REMOVED = 13;
    public static readonly Byte CAN_DEVICE_ALREADY_IN_USE = 15;
    public static readonly Byte CAN_BUS_ERROR = 16;
    public static readonly Byte CAN_BUS_OFF = 17;
    public static readonly Byte CAN_ERROR_PASSIVE = 18;
    public static readonly Byte CAN_DATA_OVERRUN = 19;
    public static readonly Byte CAN_ERROR_WARNING = 20;
    public static readonly Byte CAN_SEND_ERROR = 30;
    public static readonly Byte CAN_SEND_NO_ACK = 31;
    public static readonly Byte CAN_ERR_CRITICAL_BUS = 32;
    public static readonly Byte CAN_THREAD_IS_BLOCKED = 35;
    public static readonly Byte CAN_DEVICE_NOT_LICENCED = 40;
    public static readonly Byte CAN_ACCESS_DENIED = 41;

    public static readonly Byte DEVTYPE_NO_DEV = 0x00;
    public static readonly Byte DEVTYPE_USB = 0x01;
    public static readonly Byte DEVTYPE_PCI = 0x02;
    public static readonly Byte DEVTYPE_PCMCIA = 0x03;
    public static readonly Byte DEVTYPE_NETCUBE = 0x04;
    /// <summary>
    /// NR_DEVTYPES equals the count of the type codes above, which run from 0x00 to 0x04.
    /// </summary>
    public static readonly Byte NR_DEVTYPES = 0x05;

    public static readonly Byte FIND_UNCONFIGURED = 0x20;
    public static readonly Byte FIND_CONFIGURED = 0x40;
    /// <summary>
    /// Each FIND_* flag occupies its own bit, so they combine with OR: 0x20 | 0x40 = 0x60.
    /// </summary>
    public static readonly Byte FIND_ALL_DEVICES = 0x60;  // FIND_UNCONFIGURED | FIND_CONFIGURED ;
    public static readonly Byte FIND_NEXT = 0x80;

    public static readonly Byte NOTIFY_SET = 0x01;
    public static readonly Byte NOTIFY_PULSE = 0x02;
    public static readonly Byte NOTIFY_END = 0x03;

    public static readonly Byte SETUPCMD_FILTER = 0x01;
    public static readonly Byte SETUPCMD_BAUDCHG = 0x02;
    public static readonly Byte SETUPCMD_TRANSMIT = 0x03;

    public static readonly Byte SETUP_FILTER_DEFAULT = 0x00;
    public static readonly Byte SETUP_FILTER_IMMEDIATELY = 0x04;
    public static readonly Byte SETUP_FILTER_EXACT = 0x02;
    public static readonly Byte SETUP_FILTER_CLEAR_BUFFER = 0x01;
    /// <summary>
    /// EXACT_WITH_CLEAR is EXACT | CLEAR_BUFFER: 0x02 | 0x01 = 0x03.
    /// </summary>
    public static readonly Byte SETUP_FILTER_EXACT_WITH_CLEAR = 0x03;

    public static readonly Byte SETUP_BAUDCHG_DEFAULT = 0x00;
    public static readonly Byte SETUP_BAUDCHG_CLEAR = 0x01;

    public static readonly Byte SETUP_TRANSMIT_SYNC = 0x00;
    public static readonly Byte SETUP_TRANSMIT_ASYNC = 0x01;


    /* data type definitions */
    [StructLayout(LayoutKind.Sequential, Pack = 4, Size = 12)]
    public class CAN_Message_type
    {
        /// <summary>
        /// The native layout is MessageID at bytes 0 to 1, RemoteReq at 2, DataLen at 3 and Data at
        /// 4 to 11, which gives the declared Size of 12.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]
        public ushort MessageID;

        /// <summary>
        /// I1 marshals the bool as one byte instead of the four-byte Win32 BOOL, which keeps
        /// DataLen at offset 3.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool RemoteReq;

        [MarshalAs(UnmanagedType.U1)]
        public byte DataLen;

        /// <summary>
        /// ByValArray copies exactly 8 bytes inline, so the managed array must have length 8 when
        /// marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[] Data;
    };

    /// <summary>
    /// With explicit offsets, DeviceID sits unaligned at byte 1 and the record spans 8 bytes,
    /// ending with the four-byte bInUse at offset 4.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 4)]
    public class DeviceInfo_type
    {
        [FieldOffset(0), MarshalAs(UnmanagedType.U1)]
        public Byte DeviceType;

        [FieldOffset(1), MarshalAs(UnmanagedType.U2)]
        public ushort DeviceID;

        [FieldOffset(3), MarshalAs(UnmanagedType.U1)]
        public bool bAttached;

        /// <summary>
        /// Unlike bAttached, this field marshals as a four-byte BOOL.
        /// </summary>
        [FieldOffset(4), MarshalAs(UnmanagedType.Bool)]
        public bool bInUse;

    };


    /// <summary>
    /// The calling convention must match the native caller, just as the matching imports declare
    /// Cdecl.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void pMessageHandler([MarshalAs(UnmanagedType.U1)] Byte DeviceNr,
      IntPtr pContext);
};
