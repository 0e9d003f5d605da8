/*
 * NUnit tests that drive CAN through two adapters, opened as devices 0 and 1, and assert the
 * result code each call is expected to return. Frame builds messages and Ok asserts CAN_NO_ERROR.
 * The teardown closes both devices after every test.
 */
using System;
using NUnit.Framework;
using static CAN;

[TestFixture]
public class CANTests
{
    /// <summary>
    /// Copies data into a fresh 8-byte buffer and sets DataLen to its count; more than eight bytes
    /// makes CopyTo throw.
    /// </summary>
    static CAN_Message_type Frame(ushort id, params byte[] data)
    {
        CAN_Message_type msg = new CAN_Message_type();
        msg.MessageID = id;
        msg.DataLen = (byte)data.Length;
        msg.Data = new byte[8];
        data.CopyTo(msg.Data, 0);
        return msg;
    }

    static void Ok(byte result)
    {
        Assert.AreEqual(CAN_NO_ERROR, result);
    }

    static void Open500()
    {
        Ok(isCAN_DeviceInit(0, CAN_BAUD_500));
        Ok(isCAN_DeviceInit(1, CAN_BAUD_500));
    }

    [TearDown]
    public void CloseAll()
    {
        // Results are ignored because a test may not have opened both devices.
        isCAN_CloseDevice(0);
        isCAN_CloseDevice(1);
    }

    [Test]
    public void FindsAttachedAdapters()
    {
        Ok(isCAN_DeviceInit(1, CAN_BAUD_125));
        DeviceInfo_type info = new DeviceInfo_type();
        Ok(isCAN_AttachedDevices(FIND_ALL_DEVICES, info));
        // With device 1 open, the first adapter listed is expected to be DeviceID 1 and free, and
        // the second DeviceID 2 and in use.
        Assert.AreEqual(new object[] { DEVTYPE_USB, (ushort)1, true, false },
            new object[] { info.DeviceType, info.DeviceID, info.bAttached, info.bInUse });
        Ok(isCAN_AttachedDevices((byte)(FIND_ALL_DEVICES | FIND_NEXT), info));
        Assert.AreEqual(new object[] { DEVTYPE_USB, (ushort)2, true, true },
            new object[] { info.DeviceType, info.DeviceID, info.bAttached, info.bInUse });
        Assert.AreEqual(CAN_DEVICE_NOT_FOUND, isCAN_AttachedDevices((byte)(FIND_ALL_DEVICES | FIND_NEXT), info));
    }

    [Test]
    public void RenumbersAnAdapter()
    {
        DeviceInfo_type info = new DeviceInfo_type();
        Ok(isCAN_GetDriverConfiguration(0, info));
        Assert.AreEqual(1, info.DeviceID);
        // Renumbering device 0's adapter to 5 is expected to leave number 0 unknown.
        Ok(isCAN_SetDriverConfiguration(5, info, null));
        Assert.AreEqual(CAN_DEVICE_NOT_FOUND, isCAN_DeviceInit(0, CAN_BAUD_500));
        Ok(isCAN_DeviceInit(5, CAN_BAUD_500));
        isCAN_CloseDevice(5);
        // Gives the adapter number 0 back so later tests can still open device 0.
        Ok(isCAN_SetDriverConfiguration(0, info, null));
    }

    [Test]
    public void OpensAndCloses()
    {
        Ok(isCAN_DeviceInit(0, CAN_BAUD_250));
        Assert.AreEqual(CAN_DEVICE_ALREADY_IN_USE, isCAN_DeviceInit(0, CAN_BAUD_250));
        Ok(isCAN_CloseDevice(0));
        Assert.AreEqual(CAN_DEVICE_NOT_INITIALIZED, isCAN_SetBaud(0, CAN_BAUD_250));
    }

    [Test]
    public void SendsOnlyAtTheSameBitRate()
    {
        Ok(isCAN_DeviceInit(0, CAN_BAUD_125));
        Ok(isCAN_DeviceInit(1, CAN_BAUD_500));
        // At 125 and 500 the frame goes unacknowledged; after the register pair 0x00, 0x1C is
        // written to device 0, the same frame is expected to go through.
        Assert.AreEqual(CAN_SEND_NO_ACK, isCAN_TransmitMessage(0, Frame(0x10)));
        Ok(isCAN_SetBaudRegister(0, 0x00, 0x1C));
        Ok(isCAN_TransmitMessage(0, Frame(0x10)));
    }

    [Test]
    public void SendsAndReceivesAFrame()
    {
        Open500();
        // 0x7FF is the largest 11-bit identifier and eight bytes is the full payload, so these
        // extremes and the remote flag must round-trip.
        CAN_Message_type sent = Frame(0x7FF, 1, 2, 3, 4, 5, 6, 7, 8);
        sent.RemoteReq = true;
        Ok(isCAN_TransmitMessage(0, sent));
        CAN_Message_type got = new CAN_Message_type();
        Ok(isCAN_ReceiveMessage(1, got));
        Assert.AreEqual(new object[] { (ushort)0x7FF, true, (byte)8, sent.Data },
            new object[] { got.MessageID, got.RemoteReq, got.DataLen, got.Data });
        Assert.AreEqual(CAN_RECEIVE_BUFFER_EMPTY, isCAN_ReceiveMessage(1, got));
    }

    [Test]
    public void FiltersByTheUpperIdBitsOrExactly()
    {
        Open500();
        CAN_Message_type got = new CAN_Message_type();
        Ok(isCAN_SetMessageID(1, 0x200));
        // Transmit results are not checked here. With the default filter, an ID of 0x200 still
        // passes 0x201; after SETUP_FILTER_EXACT it does not.
        isCAN_TransmitMessage(0, Frame(0x201));
        Ok(isCAN_ReceiveMessage(1, got));
        Ok(isCAN_SetupDevice(1, SETUPCMD_FILTER, SETUP_FILTER_EXACT, null));
        Ok(isCAN_SetMessageID(1, 0x200));
        isCAN_TransmitMessage(0, Frame(0x201));
        Assert.AreEqual(CAN_RECEIVE_BUFFER_EMPTY, isCAN_ReceiveMessage(1, got));
    }

    [Test]
    public void CallsTheHandlerForEachStoredFrame()
    {
        string calls = "";
        pMessageHandler handler = delegate(byte nr, IntPtr context) { calls += nr + ":" + context + " "; };
        Open500();
        Ok(isCAN_StartMessageHandler(1, handler, (IntPtr)42));
        isCAN_TransmitMessage(0, Frame(0x10));
        isCAN_TransmitMessage(0, Frame(0x11));
        Ok(isCAN_StopMessageHandler(1));
        isCAN_TransmitMessage(0, Frame(0x12));
        // One call per frame, each with device number 1 and context 42. No call is expected for
        // 0x12, which is sent after the handler stopped.
        Assert.AreEqual("1:42 1:42 ", calls);
    }

    [Test]
    public void RegistersForPnPNotices()
    {
        Ok(isCAN_NotifyPnP((IntPtr)1, NOTIFY_SET));
        // NOTIFY_SET is accepted, while the flag value 9 is rejected.
        Assert.AreEqual(CAN_INVALID_PARAMETER, isCAN_NotifyPnP((IntPtr)1, 9));
    }
}
