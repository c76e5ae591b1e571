/*
 * Fixes the behaviour of CommonRoutines.Change: converting between bytes and hex, between ints and
 * hex, splitting a 16-bit value into two bytes and joining them back, and evaluating a formula in
 * x with optional rounding.
 */
using System;
using CommonRoutines;
using Xunit;

namespace VR4Info.Tests
{
    public class ChangeTests
    {
        [Fact]
        public void ByteAndHexRoundTripKeepingTheLowByte()
        {
            Assert.Equal("0a", Change.ByteToHex(Change.HexToByte("0A")));
            // Input wider than a byte keeps only its low byte, so 1FF becomes 0xFF.
            Assert.Equal(0xFF, Change.HexToByte("1FF"));
        }

        [Fact]
        public void IntAndHexConvertBothWays()
        {
            Assert.Equal("12c", Change.IntToHex(300));
            // Output is lower case and padded to at least two digits, so 5 gives 05 while 300
            // gives the three-digit 12c.
            Assert.Equal("05", Change.IntToHex(5));
            Assert.Equal(300, Change.HexToInt("12C"));
            // A negative value throws OverflowException instead of producing hex.
            Assert.Throws<OverflowException>(() => Change.IntToHex(-1));
        }

        [Fact]
        public void MsbAndLsbRebuildA16BitValue()
        {
            Assert.Equal(0x12, Change.ReturnMSB(0x1234));
            Assert.Equal(0x34, Change.ReturnLSB(0x1234));
            Assert.Equal(0x1234, Change.ReturnInt(Change.ReturnMSB(0x1234), Change.ReturnLSB(0x1234)));
            // 0x10000 needs 17 bits, so splitting it throws instead of dropping the top bit.
            Assert.Throws<OverflowException>(() => Change.ReturnMSB(0x10000));
        }

        [Fact]
        public void EvaluateReplacesXAndRoundsOnlyWhenAsked()
        {
            Assert.Equal(4.5, Change.Evaluate("x*1.5", "3", false));
            // With rounding on, 3*1.5 = 4.5 comes back as 4, not 5.
            Assert.Equal(4.0, Change.Evaluate("x*1.5", "3", true));
        }
    }
}
