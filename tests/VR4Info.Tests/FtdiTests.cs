using System.Linq;
using System.Windows.Forms;
using MUTWrapper;
using Xunit;

namespace VR4Info.Tests
{
    public class FtdiTests
    {
        public FtdiTests()
        {
            StandIns.UseCar();
        }

        [Fact]
        public void QueryLogsConnectionKeywordAndSccAnswers()
        {
            using (Window window = new Window())
            {
                window.Press("cmdQuery", "ECU", true);

                Assert.Contains("ECU Selected", window.Log);
                Assert.Contains("FTDI mode...", window.Log);
                Assert.Contains("Five Baud Init", window.Log);
                Assert.Contains("Number of Devices: 1", window.Log);
                Assert.Contains("Connected!", window.Log);
                Assert.Contains("Keyword: a127", window.Log);
                Assert.Equal(new[] { "a1", "27" }, window.Responses);
            }
        }

        [Fact]
        public void QueryReachesTclWhoseAddressHasBitSeven()
        {
            using (Window window = new Window())
            {
                window.Press("cmdQuery", "TCL", true);

                Assert.Contains("Keyword: 7833", window.Log);
            }
        }

        [Fact]
        public void ClearDtcsShowsTheCodesThenZeros()
        {
            using (Window window = new Window())
            {
                window.Press("btnClearDTCs", "SRS", true);

                string[] responses = window.Responses;
                Assert.Equal(27, responses.Length);
                Assert.Equal(new[] { "01", "02", "00", "01", "00", "03" }, responses.Skip(2).Take(6));
                Assert.Equal(new[] { "01", "00", "20", "00", "04", "00" }, responses.Skip(8).Take(6));
                Assert.Equal(Enumerable.Repeat("00", 6), responses.Skip(21));
            }
        }

        [Fact]
        public void UnitMissingFromTheCarFailsAndTheWindowGoesOn()
        {
            StandIns.UseCar("00 15625 94 94 FE=A1 FF=27");
            using (Window window = new Window())
            {
                window.Press("cmdQuery", "ABS", true);
                Assert.EndsWith("Failed to connect", window.Log.TrimEnd());

                window.Press("cmdQuery", "ECU", true);
                Assert.Contains("Keyword: a127", window.Log);
            }
        }

        [Fact]
        public void CopyPutsTheLogOnTheClipboardAndClearLogEmptiesIt()
        {
            using (Window window = new Window())
            {
                window.Press("cmdQuery", "ECU", true);
                window.Find<Button>("btnCopy").PerformClick();
                Assert.Equal(window.Log, Clipboard.GetText());

                window.Find<Button>("btnClearLog").PerformClick();
                Assert.Equal("", window.Log);
            }
        }

        [Fact]
        public void SendMutArrayReturnsOneAnswerPerByte()
        {
            MUT mut = new MUT { ECUAddress = ECUAddress.SRS, InterfaceType = InterfaceType.FTDI_MODE };
            mut.Connect();
            Assert.True(mut.Connected);

            Assert.Equal(new byte[] { 0x01, 0x00, 0x20, 0x02 }, mut.SendMUTArray(new byte[] { 0xA0, 0xA1, 0xA2, 0xB0 }));
            mut.Disconnect();
        }
    }
}
