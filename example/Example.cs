/*
 * Both devices are opened at the same bit rate before device 1 gets its ID filter and handler. The
 * handler is stopped before the devices are closed, and only transmit results are printed.
 */
using System;

/* Example of class CAN: lists the adapters, then sends frames from device 0 to
 * device 1, whose filter lets some through to its message handler. */
public class Example
{
    /// <summary>
    /// Static, so the delegate passed to isCAN_StartMessageHandler stays referenced until the
    /// handler is stopped.
    /// </summary>
    static CAN.pMessageHandler handler = OnMessage;

    static void OnMessage(byte DeviceNr, IntPtr pContext)
    {
        CAN.CAN_Message_type msg = new CAN.CAN_Message_type();
        // Drains all stored frames in one call, reusing one message object until the receive stops
        // returning CAN_NO_ERROR.
        while (CAN.isCAN_ReceiveMessage(DeviceNr, msg) == CAN.CAN_NO_ERROR)
            Console.WriteLine("  device {0} received 0x{1:X3}: {2}", DeviceNr, msg.MessageID,
                BitConverter.ToString(msg.Data, 0, msg.DataLen));
    }

    public static void Main()
    {
        CAN.DeviceInfo_type info = new CAN.DeviceInfo_type();
        // After the first call FIND_NEXT is ORed in, so each later call returns the next adapter.
        for (byte flag = CAN.FIND_ALL_DEVICES; CAN.isCAN_AttachedDevices(flag, info) != CAN.CAN_DEVICE_NOT_FOUND;
            flag |= CAN.FIND_NEXT)
            Console.WriteLine("adapter type {0}, ID {1}, in use: {2}", info.DeviceType, info.DeviceID, info.bInUse);

        CAN.isCAN_DeviceInit(0, CAN.CAN_BAUD_500);
        CAN.isCAN_DeviceInit(1, CAN.CAN_BAUD_500);
        CAN.isCAN_SetMessageID(1, 0x100);   // accepts 0x100 to 0x107
        CAN.isCAN_StartMessageHandler(1, handler, IntPtr.Zero);

        foreach (ushort id in new ushort[] { 0x100, 0x105, 0x200 })
        {
            CAN.CAN_Message_type msg = new CAN.CAN_Message_type();
            msg.MessageID = id;
            msg.DataLen = 2;
            // With DataLen 2, only 0xCA and the low byte of id are sent, so 0x105 gives CA-05 and
            // 0x200 gives CA-00.
            msg.Data = new byte[] { 0xCA, (byte)id, 0, 0, 0, 0, 0, 0 };
            Console.WriteLine("device 0 sent 0x{0:X3}: result {1}", id, CAN.isCAN_TransmitMessage(0, msg));
        }

        CAN.isCAN_StopMessageHandler(1);
        CAN.isCAN_CloseDevice(0);
        CAN.isCAN_CloseDevice(1);
    }
};
