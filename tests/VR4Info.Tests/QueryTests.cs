/*
 * Runs Query and Clear DTCs through the main window over both interfaces, then checks the log
 * text. The checks cover the steps logged, the keyword, and the ordered answers that
 * Window.Responses pulls out of lines containing "response: ".
 */
using System.Linq;
using Xunit;

namespace VR4Info.Tests
{
    /// <summary>
    /// Query and Clear DTCs through frmMain, over FTDI (true) and over J2534 (false).
    /// </summary>
    public class QueryTests
    {
        public QueryTests()
        {
            StandIns.UseCar();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void QueryLogsConnectionKeywordAndSccAnswers(bool ftdi)
        {
            using (Window window = new Window())
            {
                window.Press("cmdQuery", "ECU", ftdi);

                Assert.Contains("ECU Selected", window.Log);
                Assert.Contains(ftdi ? "FTDI mode..." : "J2534 mode...", window.Log);
                // Only the FTDI path logs a device count. The J2534 path logs its diagnostic-mode
                // step at that point instead.
                Assert.Contains(ftdi ? "Number of Devices: 1" : "Putting ECU to Diagnostic Mode", window.Log);
                Assert.Contains("Opening Device", window.Log);
                Assert.Contains("Five Baud Init", window.Log);
                Assert.Contains("Connected!", window.Log);
                Assert.Contains("Keyword: a127", window.Log);
                // A query logs exactly two answers, a1 then 27, which are the bytes joined into
                // the keyword.
                Assert.Equal(new[] { "a1", "27" }, window.Responses);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ClearDtcsShowsTheCodesThenZeros(bool ftdi)
        {
            using (Window window = new Window())
            {
                window.Press("btnClearDTCs", "SRS", ftdi);

                string[] responses = window.Responses;
                // Clear DTCs on SRS logs 27 answers in all. Positions 2 to 7 and 8 to 13 hold the
                // codes read before clearing, and positions 21 to 26 hold the six answers read
                // afterwards.
                Assert.Equal(27, responses.Length);
                Assert.Equal(new[] { "01", "02", "00", "01", "00", "03" }, responses.Skip(2).Take(6));
                Assert.Equal(new[] { "01", "00", "20", "00", "04", "00" }, responses.Skip(8).Take(6));
                // All six answers after the clear must be 00.
                Assert.Equal(Enumerable.Repeat("00", 6), responses.Skip(21));
            }
        }
    }
}
