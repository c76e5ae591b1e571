/*
 * Finds pass-thru devices by reading the local machine registry. Each subkey of
 * SOFTWARE\PassThruSupport.04.04 that has a FunctionLibrary string becomes one J2534Device holding
 * that value. Callers such as the example and the tests take the first entry and hand it to
 * Interface.LoadLibrary.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace J2534
{
    public static class Detect
    {
        /// <summary>
        /// Lists every device that registered its driver under PassThruSupport.04.04.
        /// </summary>
        public static List<J2534Device> ListDevices()
        {
            List<J2534Device> devices = new List<J2534Device>();
            RegistryKey passThruSupport = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PassThruSupport.04.04");
            // With no PassThruSupport key the method returns an empty list, not null.
            if (passThruSupport == null) return devices;

            foreach (string name in passThruSupport.GetSubKeyNames())
            {
                // A subkey without a FunctionLibrary value, or with a non-string one, fails the
                // as-cast and is skipped. Devices keep the order GetSubKeyNames gives.
                string functionLibrary = passThruSupport.OpenSubKey(name).GetValue("FunctionLibrary") as string;
                if (functionLibrary != null) devices.Add(new J2534Device { FunctionLibrary = functionLibrary });
            }
            return devices;
        }
    }
}
