/*
 * Converts between bytes, ints and lowercase hex strings of at least two digits, splits a 16-bit
 * value into high and low bytes and rejoins them, and evaluates an arithmetic expression in x
 * through a DataTable computed column. All members are static and share no state.
 */
using System;
using System.Data;

namespace CommonRoutines
{
    public class Change
    {
        public static string ByteToHex(Byte Value)
        {
            return String.Format("{0:x2}", Value);
        }
        public static string IntToHex(int Value)
        {
            // Convert.ToUInt32 throws OverflowException for negative input; x2 only sets a minimum
            // width, so 300 gives "12c".
            return String.Format("{0:x2}", Convert.ToUInt32(Value));
        }

        public static Byte HexToByte(String Value)
        {
            // The cast keeps only the low byte, so "1ff" gives 255.
            return (Byte)int.Parse(Value, System.Globalization.NumberStyles.HexNumber);
        }

        public static int HexToInt(String Value)
        {
            return int.Parse(Value, System.Globalization.NumberStyles.HexNumber);
        }

        public static Byte ReturnMSB(int Value)
        {
            // Convert.ToByte throws when the shifted value exceeds 255, so 0x1234 gives 0x12 but
            // 0x12345 fails.
            return Convert.ToByte(Value >> 8);
        }
        public static Byte ReturnLSB(int Value)
        {
            return (Byte)Value;
        }
        public static int ReturnInt(Byte MSB, Byte LSB)
        {
            int res;

            res = (MSB << 8);
            res += LSB;

            return res;
        }

        public static double Evaluate(string expression, string x, bool round)
        {
            double res = 0.0;
            // Every "x" character is replaced as plain text, including any inside other words of
            // the expression.
            expression = expression.Replace("x", x);

            DataTable dt = new DataTable();
            DataColumn dc = new DataColumn("Eval", typeof(double), expression);
            dt.Columns.Add(dc);
            // A row must exist before the computed column yields a value.
            dt.Rows.Add(0);
            
            if (!round)
            {
                res = (double)dt.Rows[0]["Eval"];
            }
            else
            {
                // Math.Round defaults to rounding halves to even, so 2.5 gives 2.
                res = Math.Round((double)dt.Rows[0]["Eval"]);
            }

            return res;
        }

    }

}
