using System;
using System.Runtime.InteropServices;
using MUTWrapper;


namespace J2534
{
    /// <summary>
    /// Wraps the driver loaded by LoadLibrary. LoadLibrary must run first, because it creates
    /// J2534Dll and every other method calls through it. Each call copies its arguments into
    /// unmanaged buffers and frees them before returning.
    /// </summary>
    public class Interface
    {
        private J2534Device JDevice;
        private J2534Native.J2534NativeAPI J2534Dll;

        /// <summary>
        /// Creates a connection to the device's J2534 function dll
        /// </summary>
        /// <param name="Device">The device to create the connection with</param>
        public bool LoadLibrary(J2534Device Device)
        {
            JDevice = Device;

            J2534Dll = new J2534Native.J2534NativeAPI();

			string path = JDevice.FunctionLibrary;

			// On a 64-bit OS the library path is redirected from system32 to syswow64.
			// String.Replace is ordinal and case-sensitive, so only the lowercase spelling is
			// rewritten and a path with "System32" is left unchanged.
			if (Environment.Is64BitOperatingSystem)
				path = path.Replace("system32", "syswow64");
			
            return J2534Dll.LoadJ2534Library(path);
        }


        /// <summary>
        /// Frees the library loaded by LoadLibrary
        /// </summary>
        public bool FreeLibrary()
        {
            // Nothing to free before LoadLibrary, which creates J2534Dll.
            return J2534Dll != null && J2534Dll.FreeLibrary();
        }


        /// <summary>
        /// Opens a connection to the PassThru interface.  This function must be successfully completed before any other API function can be used.
        /// </summary>
        /// <param name="DeviceID">Output: the device ID the driver assigns</param>
        /// <returns>J2534Err</returns>
        public J2534Err Open(ref int DeviceID)
        {
            J2534Err RetVal = J2534Err.STATUS_NOERROR;

            IntPtr ptrDeviceID = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(ptrDeviceID, DeviceID);

            // No device name is passed; the device ID is passed by pointer.
            RetVal = (J2534Err)J2534Dll.Open(IntPtr.Zero, ptrDeviceID);
            DeviceID = Marshal.ReadInt32(ptrDeviceID);

            Marshal.FreeHGlobal(ptrDeviceID);

            return RetVal;
        }


        /// <summary>
        /// Closes a connection to the PassThru interface.
        /// </summary>
        /// <param name="DeviceID"></param>
        /// <returns></returns>
        public J2534Err Close(int DeviceID)
        {
            // Close takes the device ID that Open produced.
            return (J2534Err)J2534Dll.Close(DeviceID);
        }


        /// <summary>
        /// Connects to a specified communication channel.
        /// </summary>
        /// <param name="DeviceID"></param>
        /// <param name="protocolId"></param>
        /// <param name="flags"></param>
        /// <param name="BaudRate"></param>
        /// <param name="ChannelID"></param>
        /// <returns></returns>
        public J2534Err Connect(int DeviceID, ProtocolID protocolId, int flags, int BaudRate, ref int ChannelID)
        {
            J2534Err RetVal = J2534Err.STATUS_NOERROR;

            IntPtr ptrChannelID = Marshal.AllocHGlobal(4);
            // The current ChannelID is written in, and the driver's value is copied back into the
            // ref argument. The caller uses that ID for later channel calls.
            Marshal.WriteInt32(ptrChannelID, ChannelID);

            RetVal = (J2534Err)J2534Dll.Connect(DeviceID, (int)protocolId, flags, BaudRate, ptrChannelID);
            ChannelID = Marshal.ReadInt32(ptrChannelID);

            Marshal.FreeHGlobal(ptrChannelID);

            return RetVal;
        }


        /// <summary>
        /// Disconnects from a communication channel.
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <returns></returns>
        public J2534Err Disconnect(int ChannelID)
        {
            return (J2534Err)J2534Dll.Disconnect(ChannelID);
        }


        /// <summary>
        /// Transmits message(s) from the specified channel on the device.
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <param name="msgs"></param>
        /// <param name="numMsgs"></param>
        /// <param name="timeout"></param>
        /// <returns>J2534Err</returns>
        public J2534Err WriteMsgs(int ChannelID, ref PASSTHRU_MSG[] msgs, int numMsgs, int timeout)
        {
            J2534Err RetVal = J2534Err.STATUS_NOERROR;

            IntPtr[] ptrMsgs = { IntPtr.Zero };
            // All messages go into one contiguous block, msgs.Length structures long, and the
            // driver reads them as an array. With 3 messages of size S they sit at offsets 0, S
            // and 2S. The count passed to the driver is numMsgs, so it must not exceed
            // msgs.Length.
            ptrMsgs[0] = Marshal.AllocHGlobal(msgs.Length * Marshal.SizeOf(typeof(PASSTHRU_MSG)));
            // The address is stepped as a long so the arithmetic holds for 64-bit pointers.
            long MsgIndex = (long)ptrMsgs[0];

            for (int i = 0; i < msgs.Length; i++)
            {
                IntPtr tmp = new IntPtr(MsgIndex);
                // The block is freshly allocated and holds no earlier structure, so there is
                // nothing to release first.
                Marshal.StructureToPtr(msgs[i], tmp, false);
                MsgIndex += Marshal.SizeOf(typeof(PASSTHRU_MSG));
            }

            // The driver takes the message count by pointer.
            IntPtr ptrNumMsgs = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(ptrNumMsgs, numMsgs);

            RetVal = (J2534Err)J2534Dll.WriteMsgs(ChannelID, ptrMsgs[0], ptrNumMsgs, timeout);
            numMsgs = Marshal.ReadInt32(ptrNumMsgs);

            Marshal.FreeHGlobal(ptrNumMsgs);
            Marshal.FreeHGlobal(ptrMsgs[0]);

            return RetVal;
        }


        /// <summary>
        /// Reads message(s) from the specified channel. On return msgs holds the messages read and
        /// numMsgs their count.
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <param name="msgs"></param>
        /// <param name="numMsgs">Input: how many to read at most</param>
        /// <param name="timeout">miliseconds</param>
        /// <returns>J2534Err</returns>
        public J2534Err ReadMsgs(int ChannelID, ref PASSTHRU_MSG[] msgs, ref int numMsgs, int timeout)
        {
            int MsgSize = Marshal.SizeOf(typeof(PASSTHRU_MSG));
            IntPtr ptrMsgs = Marshal.AllocHGlobal(numMsgs * MsgSize);

            IntPtr ptrNumMsgs = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(ptrNumMsgs, numMsgs);

            J2534Err RetVal = (J2534Err)J2534Dll.ReadMsgs(ChannelID, ptrMsgs, ptrNumMsgs, timeout);
            numMsgs = Marshal.ReadInt32(ptrNumMsgs);

            msgs = new PASSTHRU_MSG[numMsgs];
            for (int i = 0; i < numMsgs; i++)
            {
                msgs[i] = (PASSTHRU_MSG)Marshal.PtrToStructure(new IntPtr((long)ptrMsgs + (long)i * MsgSize), typeof(PASSTHRU_MSG));
            }

            Marshal.FreeHGlobal(ptrNumMsgs);
            Marshal.FreeHGlobal(ptrMsgs);

            return RetVal;
        }


        /// <summary>
        /// Sets up periodic message(s).
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <param name="msg"></param>
        /// <param name="MsgID">Output</param>
        /// <param name="TimeInterval">miliseconds</param>
        /// <returns></returns>
        public J2534Err StartPeriodicMsg(int ChannelID, ref PASSTHRU_MSG msg, ref int MsgID, int TimeInterval)
        {
            IntPtr ptrMsg = Marshal.AllocHGlobal(Marshal.SizeOf(msg));
            Marshal.StructureToPtr(msg, ptrMsg, true);

            IntPtr ptrMsgID = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(ptrMsgID, MsgID);

            J2534Err err = (J2534Err)J2534Dll.StartPeriodicMsg(ChannelID, ptrMsg, ptrMsgID, TimeInterval);
            // The driver assigns this ID. StopPeriodicMsg needs it to cancel the message.
            MsgID = Marshal.ReadInt32(ptrMsgID);
            Marshal.FreeHGlobal(ptrMsg);

            Marshal.FreeHGlobal(ptrMsgID);
            return err;
        }


        /// <summary>
        /// Cancels periodic message scheduling
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <param name="MsgID"></param>
        /// <returns></returns>
        public J2534Err StopPeriodicMsg(int ChannelID, int MsgID)
        {
            return (J2534Err)J2534Dll.StopPeriodicMsg(ChannelID, MsgID);
        }


        /// <summary>
        /// Sets up a message filter on the specified channel
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <param name="FilterType"></param>
        /// <param name="maskMsg"></param>
        /// <param name="patternMsg"></param>
        /// <param name="filterId"></param>
        /// <returns></returns>
        public J2534Err StartMsgFilter(int ChannelID, FilterType FilterType, ref PASSTHRU_MSG maskMsg, ref PASSTHRU_MSG patternMsg, ref int filterId)
        {
            IntPtr ptrMaskMsg = Marshal.AllocHGlobal(Marshal.SizeOf(maskMsg));
            Marshal.StructureToPtr(maskMsg, ptrMaskMsg, true);

            IntPtr ptrPatternMsg = Marshal.AllocHGlobal(Marshal.SizeOf(patternMsg) + 4128);
            Marshal.StructureToPtr(patternMsg, ptrPatternMsg, true);

            IntPtr ptrFilterId = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(ptrFilterId, filterId);

            // The mask and pattern are passed by pointer. No flow-control message is passed.
            J2534Err RetVal = (J2534Err)J2534Dll.StartMsgFilter(ChannelID, (int)FilterType, ptrMaskMsg, ptrPatternMsg, IntPtr.Zero, ptrFilterId);
            // The driver-assigned filter ID is returned through the ref argument so StopMsgFilter
            // can remove this filter.
            filterId = Marshal.ReadInt32(ptrFilterId);

            Marshal.FreeHGlobal(ptrFilterId);
			Marshal.FreeHGlobal(ptrMaskMsg);
			Marshal.FreeHGlobal(ptrPatternMsg);

			return RetVal;
        }


        /// <summary>
        /// Stops a message filter.
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <param name="filterID"></param>
        /// <returns></returns>
        public J2534Err StopMsgFilter(int ChannelID, int filterID)
        {
            return (J2534Err)J2534Dll.StopMsgFilter(ChannelID, filterID);
        }


        /// <summary>
        /// Sets the programming voltage on selected pins
        /// </summary>
        /// <param name="DeviceID"></param>
        /// <param name="Pin"></param>
        /// <param name="Voltage"></param>
        /// <returns></returns>
        public J2534Err SetProgrammingVoltage(int DeviceID, PinNumber Pin, int Voltage)
        {
            // The voltage is passed through unchanged; J2534 takes it in millivolts.
            return (J2534Err)J2534Dll.SetProgrammingVoltage(DeviceID, (int)Pin, Voltage);
        }
        
        /// <summary>
        /// Sets the programming voltage on selected pins
        /// </summary>
        /// <param name="DeviceID"></param>
        /// <param name="Pin"></param>
        /// <param name="Voltage"></param>
        /// <returns></returns>
        public J2534Err SetProgrammingVoltage(int DeviceID, PinNumber Pin, PinSettings Voltage)
        {
            // The PinSettings value is passed as its integer code.
            return (J2534Err)J2534Dll.SetProgrammingVoltage(DeviceID, (int)Pin, (int)Voltage);
        }

        /// <summary>
        /// Retrieves the version of the firmware, DLL, and API for the device
        /// </summary>
        /// <param name="DeviceID"></param>
        /// <param name="FirmwareVersion"></param>
        /// <param name="DLLVersion"></param>
        /// <param name="APIVersion"></param>
        /// <returns></returns>
        public J2534Err ReadVersion(int DeviceID, ref string FirmwareVersion, ref string DLLVersion, ref string APIVersion)
        {
			J2534Err RetVal = J2534Err.STATUS_NOERROR;

			// Each buffer is 80 bytes, the fixed string size J2534 uses for version text.
			IntPtr ptrFirmwareVersion = Marshal.AllocHGlobal(80);
			IntPtr ptrDLLVersion = Marshal.AllocHGlobal(80);
			IntPtr ptrAPIVersion = Marshal.AllocHGlobal(80);

			RetVal = (J2534Err)J2534Dll.ReadVersion(DeviceID, ptrFirmwareVersion, ptrDLLVersion, ptrAPIVersion);

			// The strings are only replaced on success; on any error the ref arguments keep the
			// caller's values.
			if (RetVal == J2534Err.STATUS_NOERROR)
			{
				FirmwareVersion = Marshal.PtrToStringAnsi(ptrFirmwareVersion);
				DLLVersion = Marshal.PtrToStringAnsi(ptrDLLVersion);
				APIVersion = Marshal.PtrToStringAnsi(ptrAPIVersion);
			}

			Marshal.FreeHGlobal(ptrFirmwareVersion);
			Marshal.FreeHGlobal(ptrDLLVersion);
			Marshal.FreeHGlobal(ptrAPIVersion);

			return RetVal;
		}


        /// <summary>
        /// Retrieves the description of the most recent error which occurred on the specified device.
        /// </summary>
        /// <param name="errorDescription"></param>
        /// <returns></returns>
        public J2534Err GetLastError(ref string errorDescription)
        {
            // 80 bytes is the J2534 error-text size.
            IntPtr ptrErrorDescription = Marshal.AllocHGlobal(80);

            J2534Err RetVal = (J2534Err)J2534Dll.GetLastError(ptrErrorDescription);
            // The description is read whatever the return code is.
            errorDescription = Marshal.PtrToStringAnsi(ptrErrorDescription);

            Marshal.FreeHGlobal(ptrErrorDescription);

            return RetVal;
        }


        /// <summary>
        /// Retrieves one or more configuration parameters on the communication channel specified
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <param name="ConfigList"></param>
        /// <returns></returns>
        public J2534Err GetConfig(int ChannelID, ref SCONFIG_LIST ConfigList)
        {
            J2534Err RetVal;

            IntPtr ptrConfig = Marshal.AllocHGlobal(Marshal.SizeOf(ConfigList));
            // The list is copied in so the driver knows which parameters to report.
            Marshal.StructureToPtr(ConfigList, ptrConfig, true);

            RetVal = (J2534Err)J2534Dll.Ioctl(ChannelID, (int)IoctlID.GET_CONFIG, ptrConfig, IntPtr.Zero);

            // The driver writes the values into the same buffer, so the whole list is copied back
            // into the ref argument.
            ConfigList = (SCONFIG_LIST)Marshal.PtrToStructure(ptrConfig, typeof(SCONFIG_LIST));

            Marshal.FreeHGlobal(ptrConfig);

            return RetVal;
        }


        /// <summary>
        /// Sets one or more configuration parameters on the communication channel specified
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <param name="ConfigList"></param>
        /// <returns></returns>
        public J2534Err SetConfig(int ChannelID, SCONFIG_LIST ConfigList)
        {
            J2534Err RetVal;

            IntPtr ptrConfig = Marshal.AllocHGlobal(Marshal.SizeOf(ConfigList));
            Marshal.StructureToPtr(ConfigList, ptrConfig, true);

            RetVal = (J2534Err)J2534Dll.Ioctl(ChannelID, (int)IoctlID.SET_CONFIG, ptrConfig, IntPtr.Zero);

            Marshal.FreeHGlobal(ptrConfig);

            return RetVal;
        }


        /// <summary>
        /// Retrieves the battery voltage on pin 16 (OBDII)
        /// </summary>
        /// <param name="DeviceID"></param>
        /// <param name="voltage"></param>
        /// <returns></returns>
        public J2534Err ReadBatteryVoltage(int DeviceID, ref decimal voltage)
        {
            J2534Err RetVal = J2534Err.STATUS_NOERROR;

            // READ_VBATT takes no input and writes a 32-bit millivolt value to the output pointer.
            IntPtr ptrBatteryVoltage = Marshal.AllocHGlobal(4);

            RetVal = (J2534Err)J2534Dll.Ioctl(DeviceID, (int)IoctlID.READ_VBATT, IntPtr.Zero, ptrBatteryVoltage);

            // Millivolts are converted to volts, e.g. 12450 becomes 12.450. The value is read even
            // when the call fails, so check RetVal before trusting it.
            voltage = Marshal.ReadInt32(ptrBatteryVoltage) / 1000m;

            Marshal.FreeHGlobal(ptrBatteryVoltage);

            return RetVal;
        }


        /// <summary>
        /// Initiates the fast initialization sequence as required per ISO 14230 (KWP fast init)
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <param name="txMsg"></param>
        /// <param name="rxMsg"></param>
        /// <returns></returns>
        public J2534Err FastInit(int ChannelID, ref PASSTHRU_MSG txMsg, ref PASSTHRU_MSG rxMsg)
        {
            J2534Err RetVal;

            // The response buffer is sized from rxMsg, and the request is copied into its own
            // buffer.
            IntPtr ptrInMsg = Marshal.AllocHGlobal(Marshal.SizeOf(rxMsg));
            IntPtr ptrOutMsg = Marshal.AllocHGlobal(Marshal.SizeOf(txMsg));
            Marshal.StructureToPtr(txMsg, ptrOutMsg, true);

            RetVal = (J2534Err)J2534Dll.Ioctl(ChannelID, (int)IoctlID.FAST_INIT, ptrOutMsg, ptrInMsg);
            // rxMsg is only overwritten when the driver reports success.
            if (RetVal == J2534Err.STATUS_NOERROR)
            {
                rxMsg = (PASSTHRU_MSG)Marshal.PtrToStructure(ptrInMsg, typeof(PASSTHRU_MSG));
            }

            Marshal.FreeHGlobal(ptrOutMsg);
            Marshal.FreeHGlobal(ptrInMsg);
            
            return RetVal;
        }


        /// <summary>
        /// Initiates the five-baud initialization on the address (ISO 9141) and returns the two
        /// keywords the unit answers with
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <param name="Address"></param>
        /// <param name="Keyword1"></param>
        /// <param name="Keyword2"></param>
        /// <returns></returns>
        public J2534Err FiveBaudInit(int ChannelID, byte Address, ref byte Keyword1, ref byte Keyword2)
        {
            SBYTE_ARRAY Input = new SBYTE_ARRAY();
            Input.NumOfBytes = 1;
            Input.BytePtr = Marshal.AllocHGlobal(1);
            Marshal.WriteByte(Input.BytePtr, Address);

            SBYTE_ARRAY Output = new SBYTE_ARRAY();
            Output.NumOfBytes = 2;
            Output.BytePtr = Marshal.AllocHGlobal(2);

            IntPtr ptrInput = Marshal.AllocHGlobal(Marshal.SizeOf(Input));
            Marshal.StructureToPtr(Input, ptrInput, false);
            IntPtr ptrOutput = Marshal.AllocHGlobal(Marshal.SizeOf(Output));
            Marshal.StructureToPtr(Output, ptrOutput, false);

            J2534Err RetVal = (J2534Err)J2534Dll.Ioctl(ChannelID, (int)IoctlID.FIVE_BAUD_INIT, ptrInput, ptrOutput);
            if (RetVal == J2534Err.STATUS_NOERROR)
            {
                Keyword1 = Marshal.ReadByte(Output.BytePtr, 0);
                Keyword2 = Marshal.ReadByte(Output.BytePtr, 1);
            }

            Marshal.FreeHGlobal(ptrInput);
            Marshal.FreeHGlobal(ptrOutput);
            Marshal.FreeHGlobal(Input.BytePtr);
            Marshal.FreeHGlobal(Output.BytePtr);

            return RetVal;
        }


        /// <summary>
        /// Clears the transmit buffer of the specified channel
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <returns></returns>
        public J2534Err ClearTxBuffer(int ChannelID)
        {
            // This Ioctl takes no input or output structure, so both pointers are null.
            return (J2534Err)J2534Dll.Ioctl(ChannelID, (int)IoctlID.CLEAR_TX_BUFFER, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Clears the receive buffer of the specified channel
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <returns></returns>
        public J2534Err ClearRxBuffer(int ChannelID)
        {
            return (J2534Err)J2534Dll.Ioctl(ChannelID, (int)IoctlID.CLEAR_RX_BUFFER, IntPtr.Zero, IntPtr.Zero);
        }


        /// <summary>
        /// Removes all periodic messages from a channel
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <returns></returns>
        public J2534Err ClearPeriodicMsgs(int ChannelID)
        {
            return (J2534Err)J2534Dll.Ioctl(ChannelID, (int)IoctlID.CLEAR_PERIODIC_MSGS, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Clears all message filters on a channel
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <returns></returns>
        public J2534Err ClearMsgFilters(int ChannelID)
        {
            return (J2534Err)J2534Dll.Ioctl(ChannelID, (int)IoctlID.CLEAR_MSG_FILTERS, IntPtr.Zero, IntPtr.Zero);
        }


        /// <summary>
        /// Clears the functional message lookup table
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <returns></returns>
        public J2534Err ClearFunctMsgLookupTable(int ChannelID)
        {
            return (J2534Err)J2534Dll.Ioctl(ChannelID, (int)IoctlID.CLEAR_FUNCT_MSG_LOOKUP_TABLE, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Adds arbitration IDs to an ECU to a lookup table
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <returns></returns>
        public J2534Err AddToFunctMsgLookupTable(int ChannelID)
        {
            return (J2534Err)J2534Dll.Ioctl(ChannelID, (int)IoctlID.ADD_TO_FUNCT_MSG_LOOKUP_TABLE, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Deletes arbitration IDs from an ECU in a lookup table
        /// </summary>
        /// <param name="ChannelID"></param>
        /// <returns></returns>
        public J2534Err DeleteFromFunctMsgLookupTable(int ChannelID)
        {
            return (J2534Err)J2534Dll.Ioctl(ChannelID, (int)IoctlID.DELETE_FROM_FUNCT_MSG_LOOKUP_TABLE, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
