/*
 * Tests the FTDI path through the main window and through MUT directly, against the car described
 * by the vehicle file. Each test first resets that file with StandIns.UseCar. One test swaps in a
 * one-line car to show that a failed query does not stop later ones.
 */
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
        public void QueryReachesTclWhoseAddressHasBitSeven()
        {
            using (Window window = new Window())
            {
                window.Press("cmdQuery", "TCL", true);

                // TCL's address 0x85 has bit seven set, so this passes only if all eight address
                // bits reach the car during the five-baud init.
                Assert.Contains("Keyword: 7833", window.Log);
            }
        }

        [Fact]
        public void UnitMissingFromTheCarFailsAndTheWindowGoesOn()
        {
            // This car has a single unit, at address 00 on 15625 baud, answering FE with A1 and FF
            // with 27. ABS is therefore absent.
            StandIns.UseCar("00 15625 94 94 FE=A1 FF=27");
            using (Window window = new Window())
            {
                window.Press("cmdQuery", "ABS", true);
                Assert.EndsWith("Failed to connect", window.Log.TrimEnd());

                window.Press("cmdQuery", "ECU", true);
                // The logged keyword a127 is the FE and FF answers joined, not the 94 94 keywords
                // from the init.
                Assert.Contains("Keyword: a127", window.Log);
            }
        }

        [Fact]
        public void CopyPutsTheLogOnTheClipboardAndClearLogEmptiesIt()
        {
            using (Window window = new Window())
            {
                window.Press("cmdQuery", "ECU", false);
                window.Find<Button>("btnCopy").PerformClick();
                // Copy must put the log text on the clipboard unchanged.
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

            // Four requests give exactly four answers, in order; the J2534 test expects the same
            // bytes.
            Assert.Equal(new byte[] { 0x01, 0x00, 0x20, 0x02 }, mut.SendMUTArray(new byte[] { 0xA0, 0xA1, 0xA2, 0xB0 }));
            mut.Disconnect();
        }
    }
}
