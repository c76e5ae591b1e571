// A short example of CommonRoutines.Change: evaluates a formula in x, then takes a number and a
// byte given in hex through the conversions.
// Usage: CommonRoutinesExample <formula in x> <x> <hex number> <hex byte> [round]
using System;
using CommonRoutines;

static class Program
{
    static void Main(string[] args)
    {
        bool round = args.Length > 4 && args[4] == "round";
        Console.WriteLine("Evaluate: " + Change.Evaluate(args[0], args[1], round));

        int number = Change.HexToInt(args[2]);
        byte msb = Change.ReturnMSB(number);
        byte lsb = Change.ReturnLSB(number);
        Console.WriteLine($"HexToInt: {number}  IntToHex: {Change.IntToHex(number)}  ReturnMSB: {msb}  ReturnLSB: {lsb}  ReturnInt: {Change.ReturnInt(msb, lsb)}");

        byte value = Change.HexToByte(args[3]);
        Console.WriteLine($"HexToByte: {value}  ByteToHex: {Change.ByteToHex(value)}");
    }
}
