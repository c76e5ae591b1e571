/*
 * Declares the J2534 status and ioctl codes and the sequential-layout structs that the wrappers
 * hand to the pass-thru driver. These cover messages, configuration parameter lists and byte
 * buffers. It also declares J2534Device, which carries the function library that Detect reads from
 * the registry.
 */
using System;
using System.Runtime.InteropServices;
using MUTWrapper;

namespace J2534
{
    public enum J2534Err
    {
        STATUS_NOERROR = 0x00,
        ERR_FAILED = 0x07,
        ERR_TIMEOUT = 0x09
    }

    public enum IoctlID
    {
        GET_CONFIG = 0x01,
        SET_CONFIG = 0x02,
        READ_VBATT = 0x03,
        FIVE_BAUD_INIT = 0x04,
        FAST_INIT = 0x05,
        CLEAR_TX_BUFFER = 0x07,
        CLEAR_RX_BUFFER = 0x08,
        CLEAR_PERIODIC_MSGS = 0x09,
        CLEAR_MSG_FILTERS = 0x0A,
        CLEAR_FUNCT_MSG_LOOKUP_TABLE = 0x0B,
        ADD_TO_FUNCT_MSG_LOOKUP_TABLE = 0x0C,
        DELETE_FROM_FUNCT_MSG_LOOKUP_TABLE = 0x0D
    }

    /// <summary>
    /// One J2534 message. RxStatus 0x01 marks a loopback of a sent message and 0x02 the
    /// indication that a message starts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PASSTHRU_MSG
    {
        public int ProtocolID;
        public int RxStatus;
        public int TxFlags;
        public int Timestamp;
        public int DataSize;
        public int ExtraDataIndex;
        /// <summary>
        /// The marshaller copies a fixed 4128 bytes here, so the example and tests allocate Data at
        /// exactly that length. DataSize says how many of those bytes are in use.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)]
        public byte[] Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SCONFIG
    {
        /// <summary>
        /// Parameter is an int-sized enum, so Value sits at byte offset 4; the example relies on
        /// that offset when it reads and writes the value directly.
        /// </summary>
        public ConfigOptions Parameter;
        public int Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SCONFIG_LIST
    {
        public int NumOfParams;
        /// <summary>
        /// ConfigPtr must point at NumOfParams SCONFIG items in memory that stays fixed for the
        /// whole call. The caller owns that memory: the example uses AllocHGlobal and FreeHGlobal,
        /// and the tests use a pinned GCHandle.
        /// </summary>
        public IntPtr ConfigPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SBYTE_ARRAY
    {
        public int NumOfBytes;
        /// <summary>
        /// BytePtr follows the same rule as ConfigPtr: it points at NumOfBytes bytes that the
        /// caller keeps fixed and later frees.
        /// </summary>
        public IntPtr BytePtr;
    }

    /// <summary>
    /// A pass-thru device registered under PassThruSupport.04.04.
    /// </summary>
    public class J2534Device
    {
        public string FunctionLibrary;
    }
}
