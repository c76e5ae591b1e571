using System;
using System.Collections.Generic;
using J2534;
using Microsoft.Win32;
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
        public void QueryLogsConnectionKeywordAndSccAnswers()
        {
            using (Window window = new Window())
            {
                window.Press("cmdQuery", "ECU", false);

                Assert.Contains("J2534 mode...", window.Log);
                Assert.Contains("Opening Device", window.Log);
                Assert.Contains("Connected!", window.Log);
                Assert.Contains("Keyword: a127", window.Log);
                Assert.Equal(new[] { "a1", "27" }, window.Responses);
            }
        }

        [Fact]
        public void ClearDtcsShowsTheCodesThenZeros()
        {
            using (Window window = new Window())
            {
                window.Press("btnClearDTCs", "SRS", false);

                string[] responses = window.Responses;
                Assert.Equal(27, responses.Length);
                Assert.Equal(new[] { "01", "00", "20", "00", "04", "00" }, new ArraySegment<string>(responses, 8, 6));
                Assert.Equal(new[] { "00", "00", "00", "00", "00", "00" }, new ArraySegment<string>(responses, 21, 6));
            }
        }

        [Fact]
        public void NoDeviceRegisteredFailsAndTheWindowGoesOn()
        {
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
            mut.Connect();

            Assert.True(mut.Connected);
            Assert.Equal(new[] { "Determining Number of Devices", "Loading Driver DLL", "Opening Device", "Putting ECU to Diagnostic Mode",
                "Connecting to ECU", "Apply J2534 Filter", "Setting Comms Options" }, steps);
            mut.Disconnect();
        }

        [Fact]
        public void FailedReflashConnectFiresOnlyConnectionFailed()
        {
            MUT mut = new MUT { Mode = DataMode.Reflash, InterfaceType = InterfaceType.J2534 };
            List<string> events = new List<string>();
            mut.OnConnectionSuccessful += (s, e) => events.Add("successful");
            mut.OnConnectionFailed += (s, e) => events.Add("failed");
            using (StandIns.NoDevice()) mut.Connect();

            Assert.False(mut.Connected);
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
        public void ReadVersionPutsEachVersionInItsOwnArgument()
        {
            Interface device = new Interface();
            Assert.True(device.LoadLibrary(Detect.ListDevices()[0]));
            Assert.Equal(J2534Err.STATUS_NOERROR, device.Open(1));
            string firmware = "", dll = "", api = "";

            Assert.Equal(J2534Err.STATUS_NOERROR, device.ReadVersion(1, ref firmware, ref dll, ref api));
            Assert.Equal(new[] { "stand-in firmware 1.0", "stand-in driver 1.0", "04.04" }, new[] { firmware, dll, api });
            device.Close(1);
            device.FreeLibrary();
        }
    }
}
