/*
 * Turns raw control-unit reply text into readable values. CaseID maps a two-digit code string to a
 * short label, and DTCs turns a string of '0'/'1' flags into trouble-code descriptions by
 * position.
 */
using System.Collections.Generic;

namespace VR4Info
{
    class ParseResponses
    {
        /// <summary>
        /// Only the five listed codes give a label; any other code, including null, gives
        /// string.Empty.
        /// </summary>
        private string CaseID(string Code)
        {

            switch (Code)
            {
                case "10":
                    return "MB";
                case "20":
                    return "MD";
                case "30":
                    return "MR";
                case "60":
                    return "MN";
                case "80":
                    return "1860";
                default:
                    return string.Empty;
            }
        }
        private List<string> DTCs(string BinaryString)
        {

            // For each '1' flag, the entry at the same index is copied into listRet.
            List<string> listRet = new List<string>();
            List<string> DTCs = new List<string>();
            DTCs.Add("11 - Oxygen Sensor");
            DTCs.Add("12 - Intake air flow sensor");
            DTCs.Add("13 - Intake air temperature sensor");
            DTCs.Add("14 - Throttle position sensor");
            DTCs.Add("15 - ISC motor position sensor");
            DTCs.Add("21 - Engine coolant temperature sensor");
            DTCs.Add("22 - Engine speed sensor");
            DTCs.Add("23 - TDC sensor");
            DTCs.Add("24 - Vehicle speed sensor");
            DTCs.Add("25 - Barometric pressure sensor");
            DTCs.Add("31 - Knock sensor");
            DTCs.Add("41 - Injector circuit");
            DTCs.Add("42 - Fuel pump relay");
            DTCs.Add("43 - EGR");
            DTCs.Add("44 - Ignition coil");
            // Lookup is by index, not by code number, so this entry (code 36) answers flag 15 even
            // though it comes after code 44.
            DTCs.Add("36 - Ignition circuit");


            // BinaryString must be at least 16 characters long, or Substring throws; characters
            // past 16 are ignored. For example, "1000000000000001" yields the oxygen sensor and
            // ignition circuit entries.
            for (int i = 0; i < 16; i++)
            {
                if (BinaryString.Substring(i, 1) == "1")
                {
                    listRet.Add(DTCs[i]);
                }
            }
            return listRet;

        }


    }
}
