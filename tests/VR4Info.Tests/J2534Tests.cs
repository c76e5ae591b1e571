/*
 * Tests the J2534 path two ways. Through MUT it checks the order of status and connection events,
 * failure when no device is registered, and the voltage and answers from the device. Through
 * Interface directly it calls each device and channel function and checks that the driver's
 * results come back through the wrapper. StandIns.NoDevice removes the registered device only
 * until its handle is disposed, so later tests still find it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using J2534;
using MUTWrapper;
using Xunit;

namespace VR4Info.Tests
{
    public class J2534Tests
    {
        public J2534Tests()
        {
            StandIns.UseCar();
        }

        [Fact]
        public void NoDeviceRegisteredFailsAndTheWindowGoesOn()
        {
            // The device key is deleted before the window is built and restored when this using
            // block ends.
            using (StandIns.NoDevice())
            using (Window window = new Window())
            {
                window.Press("cmdQuery", "ECU", false);
                Assert.EndsWith("Failed to connect", window.Log.TrimEnd());
            }
        }

        [Fact]
        public void ReflashConnectRunsEveryStep()
        {
            MUT mut = new MUT { Mode = DataMode.Reflash, InterfaceType = InterfaceType.J2534 };
            List<string> steps = new List<string>();
            mut.OnStatusChanged += (s, e) => steps.Add(mut.Status.StepDescription);
            mut.OnConnectionSuccessful += (s, e) => steps.Add("successful");
            mut.OnDisconnect += (s, e) => steps.Add("disconnected");
            mut.Connect();

            Assert.True(mut.Connected);
            mut.Disconnect();
            // The list fixes the exact order of the status steps. OnConnectionSuccessful must come
            // after the last step, and OnDisconnect only when Disconnect is called.
            Assert.Equal(new[] { "Determining Number of Devices", "Loading Driver DLL", "Opening Device", "Putting ECU to Diagnostic Mode",
                "Connecting to ECU", "Apply J2534 Filter", "Setting Comms Options", "successful", "disconnected" }, steps);
        }

        [Fact]
        public void FailedReflashConnectFiresOnlyConnectionFailed()
        {
            MUT mut = new MUT { Mode = DataMode.Reflash, InterfaceType = InterfaceType.J2534 };
            List<string> events = new List<string>();
            mut.OnConnectionSuccessful += (s, e) => events.Add("successful");
            mut.OnConnectionFailed += (s, e) => events.Add("failed");
            // The device is missing only while Connect runs; disposal restores it on the next
            // statement.
            using (StandIns.NoDevice()) mut.Connect();

            Assert.False(mut.Connected);
            // A failed connect must raise OnConnectionFailed and never OnConnectionSuccessful.
            Assert.Equal(new[] { "failed" }, events);
            Assert.Equal("Unable to find compatible devices", mut.Status.ErrorDescription);
        }

        [Fact]
        public void BatteryVoltageAndArraysComeFromTheDevice()
        {
            MUT mut = new MUT { ECUAddress = ECUAddress.SRS, InterfaceType = InterfaceType.J2534 };
            mut.Connect();

            Assert.Equal(12.45m, mut.GetBatteryVoltage());
            Assert.Equal(new byte[] { 0x01, 0x00, 0x20, 0x02 }, mut.SendMUTArray(new byte[] { 0xA0, 0xA1, 0xA2, 0xB0 }));
            mut.Disconnect();
        }

        [Fact]
        public void DeviceCallsReturnTheDriversAnswers()
        {
            Interface device = new Interface();
            Assert.True(device.LoadLibrary(Detect.ListDevices()[0]));
            int deviceID = 0;
            Assert.Equal(J2534Err.STATUS_NOERROR, device.Open(ref deviceID));
            string firmware = "", dll = "", api = "", error = "";
            decimal voltage = 0;

            Assert.Equal(J2534Err.STATUS_NOERROR, device.ReadVersion(deviceID, ref firmware, ref dll, ref api));
            Assert.Equal(new[] { "stand-in firmware 1.0", "stand-in driver 1.0", "04.04" }, new[] { firmware, dll, api });
            Assert.Equal(J2534Err.STATUS_NOERROR, device.ReadBatteryVoltage(deviceID, ref voltage));
            Assert.Equal(12.45m, voltage);
            // deviceID + 1 was never opened, so Close must fail. GetLastError itself then succeeds
            // and returns the text of that failure.
            Assert.NotEqual(J2534Err.STATUS_NOERROR, device.Close(deviceID + 1));
            Assert.Equal(J2534Err.STATUS_NOERROR, device.GetLastError(ref error));
            Assert.Equal("device id not open", error);
            device.Close(deviceID);
            device.FreeLibrary();
        }

        [Fact]
        public void ChannelCallsReachTheDriver()
        {
            Interface device = new Interface();
            device.LoadLibrary(Detect.ListDevices()[0]);
            int deviceID = 0, channel = 0, id = 0;
            device.Open(ref deviceID);
            Assert.Equal(J2534Err.STATUS_NOERROR, device.Connect(deviceID, ProtocolID.ISO9141, 0, 10400, ref channel));

            SCONFIG[] item = { new SCONFIG { Parameter = ConfigOptions.P1_MAX, Value = 30 } };
            // Pinning stops the garbage collector from moving the array while the driver holds its
            // address through ConfigPtr.
            GCHandle pinned = GCHandle.Alloc(item, GCHandleType.Pinned);
            SCONFIG_LIST list = new SCONFIG_LIST { NumOfParams = 1, ConfigPtr = pinned.AddrOfPinnedObject() };
            Assert.Equal(J2534Err.STATUS_NOERROR, device.SetConfig(channel, list));
            // Zeroing the managed copy means the later check of 30 proves that GetConfig wrote
            // into the pinned memory.
            item[0].Value = 0;
            Assert.Equal(J2534Err.STATUS_NOERROR, device.GetConfig(channel, ref list));
            // The array stays readable after Free; freeing only lets the collector move it again.
            pinned.Free();
            Assert.Equal(30, item[0].Value);

            PASSTHRU_MSG message = new PASSTHRU_MSG { ProtocolID = (int)ProtocolID.ISO9141, Data = new byte[4128], DataSize = 1 };
            PASSTHRU_MSG pattern = message, reply = new PASSTHRU_MSG();
            Assert.Equal(J2534Err.STATUS_NOERROR, device.StartPeriodicMsg(channel, ref message, ref id, 100));
            Assert.Equal(J2534Err.STATUS_NOERROR, device.StopPeriodicMsg(channel, id));
            Assert.Equal(J2534Err.STATUS_NOERROR, device.StartMsgFilter(channel, FilterType.PASS_FILTER, ref message, ref pattern, ref id));
            Assert.Equal(J2534Err.STATUS_NOERROR, device.StopMsgFilter(channel, id));
            Assert.Equal(J2534Err.STATUS_NOERROR, device.FastInit(channel, ref message, ref reply));
            // reply starts empty, so ProtocolID can be ISO9141 only if FastInit filled the reply.
            Assert.Equal((int)ProtocolID.ISO9141, reply.ProtocolID);
            // Each of the seven ioctl wrappers must succeed on the connected channel and fail on
            // channel + 1, which was never connected.
            foreach (Func<int, J2534Err> call in new Func<int, J2534Err>[] { device.ClearTxBuffer, device.ClearRxBuffer, device.ClearPeriodicMsgs,
                device.ClearMsgFilters, device.ClearFunctMsgLookupTable, device.AddToFunctMsgLookupTable, device.DeleteFromFunctMsgLookupTable })
            {
                Assert.Equal(J2534Err.STATUS_NOERROR, call(channel));
                Assert.NotEqual(J2534Err.STATUS_NOERROR, call(channel + 1));
            }
            // Teardown runs in reverse of setup: channel, then device, then library.
            device.Disconnect(channel);
            device.Close(deviceID);
            device.FreeLibrary();
        }
    }
}
