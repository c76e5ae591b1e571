// A short example of MUTWrapper over J2534: a MUT session with a unit, reflash mode, then
// J2534.Interface's device and channel calls, each with the device's answer.
// Usage: MUTWrapperExample <ECU|TCU|SRS|AYC|ABS|TCL> [hex byte ...]
using System;
using System.Linq;
using System.Runtime.InteropServices;
using CommonRoutines;
using J2534;
using MUTWrapper;

static class Program
{
    static void Main(string[] args)
    {
        // Enum.Parse takes the unit name exactly as given in args[0], such as SRS. An unknown name
        // or a missing argument throws before any connection is tried.
        MUT mut = new MUT { InterfaceType = InterfaceType.J2534, ECUAddress = (ECUAddress)Enum.Parse(typeof(ECUAddress), args[0]) };
        // The handlers read mut.Status when each event fires, so they print the step or error
        // current at that moment.
        mut.OnStatusChanged += (s, e) => Console.WriteLine("Status: " + mut.Status.StepDescription);
        mut.OnConnectionFailed += (s, e) => Console.WriteLine("Connection failed: " + mut.Status.ErrorDescription);
        mut.OnConnectionSuccessful += (s, e) => Console.WriteLine("Connected");
        mut.OnDisconnect += (s, e) => Console.WriteLine("Disconnected");

        mut.Connect();
        if (mut.Connected)
        {
            Console.WriteLine("ECUID: " + mut.ECUID);
            // Every argument after the unit is parsed as one hex byte, and SendMUTArray returns
            // one answer per byte sent. For example, A0 A1 A2 B0 to SRS gives 01 00 20 02 in the
            // tests.
            byte[] answers = mut.SendMUTArray(args.Skip(1).Select(Change.HexToByte).ToArray());
            Console.WriteLine("SendMUTArray: " + string.Join(" ", answers.Select(Change.ByteToHex)));
            // The driver is only loaded while connected.
            Console.WriteLine("GetBatteryVoltage: " + mut.GetBatteryVoltage() + " V");
            mut.Disconnect();
        }

        Console.WriteLine("Reflash mode:");
        // Reflash mode changes the connect steps. Connecting and then disconnecting at once prints
        // only the status and connection events.
        mut.Mode = DataMode.Reflash;
        mut.Connect();
        mut.Disconnect();

        // Open gives back the device id that the driver assigns, for the calls that follow.
        int deviceID = 0;
        Interface device = new Interface();
        // Takes the first registered device. If no device is registered, the indexer throws.
        Console.WriteLine("LoadLibrary: " + device.LoadLibrary(Detect.ListDevices()[0]));
        Print("Open", device.Open(ref deviceID), "id " + deviceID);
        string firmware = "", dll = "", api = "", error = "";
        Print("ReadVersion", device.ReadVersion(deviceID, ref firmware, ref dll, ref api), firmware + " / " + dll + " / " + api);
        // Closing an id that Open never returned fails. GetLastError is called straight afterwards
        // so that it reports the text of that failure.
        Print("Close(99)", device.Close(99));
        Print("GetLastError", device.GetLastError(ref error), error);
        int channel = 0;
        // ISO9141 at 10400 baud with no connect flags; the driver writes the new channel id into
        // channel.
        Print("Connect", device.Connect(deviceID, ProtocolID.ISO9141, 0, 10400, ref channel));

        SCONFIG item = new SCONFIG { Parameter = ConfigOptions.P1_MAX, Value = 30 };
        // The SCONFIG is copied into unmanaged memory so the driver can read and write it through
        // list.ConfigPtr.
        IntPtr ptrItem = Marshal.AllocHGlobal(Marshal.SizeOf(item));
        Marshal.StructureToPtr(item, ptrItem, false);
        SCONFIG_LIST list = new SCONFIG_LIST { NumOfParams = 1, ConfigPtr = ptrItem };
        Print("SetConfig P1_MAX 30", device.SetConfig(channel, list));
        // Offset 4 is Value, after the 4-byte Parameter. Zeroing it means the printed value can
        // only come from the driver's GetConfig write.
        Marshal.WriteInt32(ptrItem, 4, 0);
        Print("GetConfig", device.GetConfig(channel, ref list), "P1_MAX = " + Marshal.ReadInt32(ptrItem, 4));
        // The memory is freed only after both SetConfig and GetConfig, because both use
        // list.ConfigPtr.
        Marshal.FreeHGlobal(ptrItem);

        PASSTHRU_MSG message = new PASSTHRU_MSG { ProtocolID = (int)ProtocolID.ISO9141, Data = new byte[4128], DataSize = 1 };
        // The struct copies share the one Data array, so a change to any one's bytes shows in all
        // three.
        PASSTHRU_MSG pattern = message, reply = message;
        int id = 0;
        // 100 is the repeat interval. The id that StartPeriodicMsg writes is used to stop the
        // message, and then StartMsgFilter overwrites id with the filter's id.
        Print("StartPeriodicMsg", device.StartPeriodicMsg(channel, ref message, ref id, 100), "id " + id);
        Print("StopPeriodicMsg", device.StopPeriodicMsg(channel, id));
        Print("StartMsgFilter", device.StartMsgFilter(channel, FilterType.PASS_FILTER, ref message, ref pattern, ref id), "id " + id);
        Print("StopMsgFilter", device.StopMsgFilter(channel, id));
        Print("FastInit", device.FastInit(channel, ref message, ref reply));
        Print("ClearTxBuffer", device.ClearTxBuffer(channel));
        Print("ClearRxBuffer", device.ClearRxBuffer(channel));
        Print("ClearPeriodicMsgs", device.ClearPeriodicMsgs(channel));
        Print("ClearMsgFilters", device.ClearMsgFilters(channel));
        Print("ClearFunctMsgLookupTable", device.ClearFunctMsgLookupTable(channel));
        Print("AddToFunctMsgLookupTable", device.AddToFunctMsgLookupTable(channel));
        Print("DeleteFromFunctMsgLookupTable", device.DeleteFromFunctMsgLookupTable(channel));
        // The channel is disconnected before its device is closed, and the library is freed last.
        Print("Disconnect", device.Disconnect(channel));
        Print("Close", device.Close(deviceID));
        Console.WriteLine("FreeLibrary: " + device.FreeLibrary());
    }

    /// <summary>
    /// status prints by its enum name when the value is a named J2534Err code.
    /// </summary>
    static void Print(string call, J2534Err status, string result = "")
    {
        Console.WriteLine(call + ": " + status + " " + result);
    }
}
