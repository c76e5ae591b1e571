/*
 * Loads a J2534 pass-thru vendor DLL at runtime and exposes its fourteen exported functions as
 * StdCall delegates that callers invoke directly. LoadJ2534Library must run first: it keeps the
 * module handle in m_pDll, and Bind uses that handle to find each export by name and wrap it as a
 * typed delegate. An export that is not found leaves its delegate null and makes the load return
 * false, while m_pDll still holds the handle, so FreeLibrary can release it. Every pointer
 * parameter is a raw IntPtr, so callers allocate, marshal and read back structures and out values
 * themselves.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace J2534Native
{
    public class J2534NativeAPI
    {
        #region "private fields"
        /// <summary>
        /// Module handle returned by LoadLibrary. It is IntPtr.Zero when the load fails, and both
        /// Bind and FreeLibrary read it.
        /// </summary>
        private IntPtr m_pDll;
        #endregion

        #region "public fields, aka the Function Pointers"
        //
        //needs StdCall so the stack is cleaned up properly when these get called
        //after these function calls, EAX will be set to the return value from the J2534 dll
        //
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruOpen(
            IntPtr pName, 
            IntPtr pDeviceID);
        /// <summary>
        /// The driver writes the new device id through pDeviceID. The int returned by each delegate
        /// is a J2534 status code, where 0 means no error.
        /// </summary>
        public PassThruOpen Open;        

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruClose(int DeviceID);
        public PassThruClose Close;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruConnect(
            int DeviceID,
            int ProtocolID,
            int Flags,
            int Baudrate,
            IntPtr pChannelID);
        /// <summary>
        /// The driver writes the new channel id through pChannelID. Disconnect, ReadMsgs,
        /// WriteMsgs, the filter calls and Ioctl all take that id.
        /// </summary>
        public PassThruConnect Connect;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruDisconnect(int ChannelID);
        public PassThruDisconnect Disconnect;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruReadMsgs(
            int ChannelID,
            IntPtr pMsg,
            IntPtr pNumMsgs,
            int Timeout);
        /// <summary>
        /// pNumMsgs points to the number of messages wanted. The driver overwrites it with the
        /// number actually read, which can be lower when Timeout runs out.
        /// </summary>
        public PassThruReadMsgs ReadMsgs;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruWriteMsgs(
            int ChannelID,
            IntPtr pMsg,
            IntPtr pNumMsgs,
            int Timeout);
       /// <summary>
       /// pNumMsgs points to the number of messages at pMsg that should be sent, and Timeout is in
       /// milliseconds.
       /// </summary>
       public PassThruWriteMsgs WriteMsgs;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruStartPeriodicMsg(
            int ChannelID,
            IntPtr pMsg,
            IntPtr pMsgID,
            int TimeInterval);
        public PassThruStartPeriodicMsg StartPeriodicMsg;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruStopPeriodicMsg(
            int ChannelID,
            int MsgID);
        public PassThruStopPeriodicMsg StopPeriodicMsg;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruStartMsgFilter(
            int ChannelID,
            int FilterType,
            IntPtr pMaskMsg,
            IntPtr pPatternMsg,
            IntPtr pFlowControlMsg,
            IntPtr pMsgID);
        /// <summary>
        /// The driver writes the id of the new filter through pMsgID, and StopMsgFilter needs that
        /// id later.
        /// </summary>
        public PassThruStartMsgFilter StartMsgFilter;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruStopMsgFilter(int ChannelId, int MsgID);
        public PassThruStopMsgFilter StopMsgFilter;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruSetProgrammingVoltage(            
            int DeviceID,
            int Pin,
            int Voltage);
        public PassThruSetProgrammingVoltage SetProgrammingVoltage;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruReadVersion(
            int DeviceID, 
            IntPtr pFirmwareVersion, 
            IntPtr pDllVersion, 
            IntPtr pApiVersion);
        public PassThruReadVersion ReadVersion;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruGetLastError(IntPtr pErrorDescription);
        public PassThruGetLastError GetLastError;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PassThruIoctl(
            int ChannelID, 
            int IoctlID, 
            IntPtr pInput, 
            IntPtr pOutput);
        public PassThruIoctl Ioctl;
        #endregion

        #region "public methods"
        /// <summary>
        /// Loads the vendor DLL and binds every delegate to its export. False when the DLL does
        /// not load or lacks one of the J2534 functions.
        /// </summary>
        public bool LoadJ2534Library(string path)
        {
            // Binding is skipped when the load fails, so every delegate keeps the value it held
            // before this call.
            m_pDll = KernelMethods.LoadLibrary(path);
            if (m_pDll == IntPtr.Zero) return false;

            Open = Bind<PassThruOpen>("PassThruOpen");
            Close = Bind<PassThruClose>("PassThruClose");
            Connect = Bind<PassThruConnect>("PassThruConnect");
            Disconnect = Bind<PassThruDisconnect>("PassThruDisconnect");
            ReadMsgs = Bind<PassThruReadMsgs>("PassThruReadMsgs");
            WriteMsgs = Bind<PassThruWriteMsgs>("PassThruWriteMsgs");
            StartPeriodicMsg = Bind<PassThruStartPeriodicMsg>("PassThruStartPeriodicMsg");
            StopPeriodicMsg = Bind<PassThruStopPeriodicMsg>("PassThruStopPeriodicMsg");
            StartMsgFilter = Bind<PassThruStartMsgFilter>("PassThruStartMsgFilter");
            StopMsgFilter = Bind<PassThruStopMsgFilter>("PassThruStopMsgFilter");
            SetProgrammingVoltage = Bind<PassThruSetProgrammingVoltage>("PassThruSetProgrammingVoltage");
            ReadVersion = Bind<PassThruReadVersion>("PassThruReadVersion");
            GetLastError = Bind<PassThruGetLastError>("PassThruGetLastError");
            Ioctl = Bind<PassThruIoctl>("PassThruIoctl");

            // All fourteen lookups run before this check, so a single null export is enough to
            // return false.
            return new Delegate[] { Open, Close, Connect, Disconnect, ReadMsgs, WriteMsgs, StartPeriodicMsg, StopPeriodicMsg,
                StartMsgFilter, StopMsgFilter, SetProgrammingVoltage, ReadVersion, GetLastError, Ioctl }.All(d => d != null);
        }

        /// <summary>
        /// Returns null for a missing export instead of passing IntPtr.Zero on, because
        /// GetDelegateForFunctionPointer throws on a null pointer.
        /// </summary>
        private T Bind<T>(string name) where T : class
        {
            IntPtr pFunction = KernelMethods.GetProcAddress(m_pDll, name);
            return pFunction == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(pFunction);
        }

        /// <summary>
        /// Returns the Win32 result of releasing the handle that LoadJ2534Library stored.
        /// </summary>
        public bool FreeLibrary()
        {
            return KernelMethods.FreeLibrary(m_pDll);
        }
        #endregion
    }
}
