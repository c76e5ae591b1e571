using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using FTD2XX_NET;
using J2534;

namespace MUTWrapper
{
    /// <summary>
    /// Drives one MUT session over the K-line through either an FTDI serial adapter or a J2534
    /// device. Its calls block, and some poll with Application.DoEvents, so they are meant to run
    /// on the UI thread.
    /// </summary>
#if NET5_0_OR_GREATER
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
#endif
    public class MUT
    {
        /// <summary>
        /// Flags to show we have talked with this ECU recently (sent a valid command)
        /// </summary>
        protected bool _KeepAlives = false;
        /// <summary>
        /// In J2534 mode this holds the detected device count until Open replaces it with the device
        /// id the driver assigns. A value of 0 tells Disconnect that no device was opened.
        /// </summary>
        private int _DeviceID = 0;
        /// <summary>
        /// A value of 0 tells Disconnect that no channel is open.
        /// </summary>
        private int _ChannelID = 0;
        private FTDI _FTDIdevice = new FTDI();
        private Interface _passThruDevice = new Interface();
        private MUTStatus _Status = new MUTStatus();

        #region "public fields"
        /// <summary>
        /// Holds the text of the most recent log message. It is set only when an OnAddToLog handler
        /// is attached.
        /// </summary>
        public string lastmessage = string.Empty;
        public string ECUID = string.Empty;
        /// <summary>
        /// 5 Baud init Keyword 1 sent from ECU/TCU device
        /// </summary>
        public byte bKeyword1 = 0;
        /// <summary>
        /// 5 Baud init Keyword 2 sent from ECU/TCU device
        /// </summary>
        public byte bKeyword2 = 0;

        /// <summary>
        /// Current address for output
        /// </summary>
        public MUTWrapper.ECUAddress ECUAddress = MUTWrapper.ECUAddress.ECU;

        /// <summary>
        /// Baud rate
        /// </summary>
        public uint BaudRate = 15625;

        /// <summary>
        /// Decides at Connect time between the normal diagnostic session and reflash mode.
        /// Disconnect reads it again to pick which pin to switch off, so it must not change while
        /// connected.
        /// </summary>
        public MUTWrapper.DataMode Mode = MUTWrapper.DataMode.Normal;
        #endregion


        #region "properties"
        /// <summary>
        /// Status of the system
        /// </summary>
        public MUTStatus Status
        {
            // Fills in the descriptions from the current step each time it is read.
            // ErrorDescription is only overwritten while Error is set, so after a clean step it
            // can still hold an older message.
            get
            {

                switch (_Status.Step)
                {
                    case MUTWrapper.Step.NO_ERROR:
                        _Status.StepDescription = string.Empty;
                        break;
                    case MUTWrapper.Step.LOAD_LIBRARY:
                        _Status.StepDescription = ("Loading Driver DLL");
                        if (_Status.Error != J2534.J2534Err.STATUS_NOERROR) _Status.ErrorDescription = "Unable to Load Driver DLL";
                        break;
                    case MUTWrapper.Step.OPEN_DEVICE:
                        _Status.StepDescription = ("Opening Device");
                        if (_Status.Error != J2534.J2534Err.STATUS_NOERROR) _Status.ErrorDescription = "Unable to Open Device";
                        break;
                    case MUTWrapper.Step.EARTH_PIN1:
                        _Status.StepDescription = ("Putting ECU to Diagnostic Mode");
                        if (_Status.Error != J2534.J2534Err.STATUS_NOERROR) _Status.ErrorDescription = "Unable to put ECU into Diagnostic Mode";
                        break;
                    case MUTWrapper.Step.APPLY_FILTER:
                        _Status.StepDescription = ("Apply J2534 Filter");
                        if (_Status.Error != J2534.J2534Err.STATUS_NOERROR) _Status.ErrorDescription = "Unable to Apply Data Filter";
                        break;
                    case MUTWrapper.Step.SET_OPTIONS:
                        _Status.StepDescription = ("Setting Comms Options");
                        if (_Status.Error != J2534.J2534Err.STATUS_NOERROR) _Status.ErrorDescription = "Unable to Set Comms Options";
                        break;
                    case MUTWrapper.Step.FIVE_BAUD_INIT:
                        _Status.StepDescription = ("Five Baud Init");
                        if (_Status.Error != J2534.J2534Err.STATUS_NOERROR) _Status.ErrorDescription = "Five Baud Init failed";
                        break;
                    case MUTWrapper.Step.READ_DATA:
                        _Status.StepDescription = ("Reading Data");
                        if (_Status.Error!= J2534.J2534Err.STATUS_NOERROR) _Status.ErrorDescription = "Unable to Read Data";
                        break;
                    case MUTWrapper.Step.WRITE_DATA:
                        _Status.StepDescription = ("Writing Data");
                        if (_Status.Error != J2534.J2534Err.STATUS_NOERROR) _Status.ErrorDescription = "Unable to Write Device";
                        break;
                    case MUTWrapper.Step.SET_BAUD:
                        _Status.StepDescription = ("Setting Baud Rate");
                        if (_Status.Error != J2534.J2534Err.STATUS_NOERROR) _Status.ErrorDescription = "Unable to set baud rate";
                        break;
                    case MUTWrapper.Step.NUMBER_OF_DEVICES:
                        _Status.StepDescription = ("Determining Number of Devices");
                        if (_Status.Error != J2534.J2534Err.STATUS_NOERROR) _Status.ErrorDescription = "Unable to find compatible devices";
                        break;
                    case MUTWrapper.Step.BREAK:
                        _Status.StepDescription = ("Five Baud Init (break)");
                        if (_Status.Error != J2534.J2534Err.STATUS_NOERROR) _Status.ErrorDescription = "Five Baud Init failed";
                        break;
                    case MUTWrapper.Step.CONNECT:
                        _Status.StepDescription = ("Connecting to ECU");
                        if (_Status.Error != J2534.J2534Err.STATUS_NOERROR) _Status.ErrorDescription = "Unable to connect to ECU";
                        break;
                   
                }
                return _Status;
            }
        }

        /// <summary>
        /// Signals FTDI or J2534 interface
        /// </summary>
        public MUTWrapper.InterfaceType InterfaceType { get; set; }

        /// <summary>
        /// Status of connection
        /// </summary>
        public bool Connected { get; set; }

        /// <summary>
        /// Show if we have a command in process
        /// </summary>
        public bool ExecutingCommand { get; set; }
        #endregion

        #region events
        public event EventHandler OnConnectionSuccessful;
        public event EventHandler OnConnectionFailed;
        public event EventHandler OnStatusChanged;
        public event EventHandler OnDisconnect;
        public event EventHandler OnAddToLog;
        #endregion

        #region "public methods"
        //------------------------------------------------------------------------------ 
        // Connect
        //------------------------------------------------------------------------------
        public void Connect()
        {
            // Both the Step and Error fields are reset before each attempt. Without that, an error
            // from a previous attempt would block the ECU ID read below.
            ExecutingCommand = true;
            _Status.Step = MUTWrapper.Step.NO_ERROR;
            _Status.Error = J2534.J2534Err.STATUS_NOERROR;

            // The SRS unit talks at 10400 baud and the other addresses at 15625 baud. Any BaudRate
            // set by the caller is overwritten here.
            if (ECUAddress == MUTWrapper.ECUAddress.SRS )
            {
                BaudRate = 10400;
            }
            else
            {
                BaudRate = 15625;
            }

            if (this.Mode== MUTWrapper.DataMode.Normal)
            {
                
                if(InterfaceType == MUTWrapper.InterfaceType.FTDI_MODE)
                {
                    ConnectFTDI();
                    // Gives the adapter time to settle after the keywords arrive, before the first
                    // command byte is sent.
                    Thread.Sleep(100);
                }
                else
                {
                    ConnectJ2534();
                }

                //Send keywords to device to verify connection.
                if (_Status.Error == J2534.J2534Err.STATUS_NOERROR)
                {
                    Connected = true;
                    // ECUID is the hex of the reply to 0xFE followed by the hex of the reply to
                    // 0xFF. Connected must already be true, otherwise SendMUTByte returns 0
                    // without sending.
                    ECUID = CommonRoutines.Change.ByteToHex(SendMUTByte(0xFE)) + CommonRoutines.Change.ByteToHex(SendMUTByte(0xFF));
                    ThrowConnectionSuccessfulEvent();
                }
            }
            else
            {
                ConnectReflashMode();
                if (_Status.Error == J2534.J2534Err.STATUS_NOERROR)
                {
                    Connected = true;
                    ThrowConnectionSuccessfulEvent();
                }
            }

            ExecutingCommand = false;
        }

        //------------------------------------------------------------------------------ 
        // Disconnect
        //------------------------------------------------------------------------------
        public void Disconnect()
        {
            // The FTDI branch only closes the port. The J2534 branch also drops the voltage on the
            // pin that Connect drove.
            if(InterfaceType == MUTWrapper.InterfaceType.FTDI_MODE)
            {
                this._FTDIdevice.Close();
                this._FTDIdevice.FreeLibrary();
            }
            else
            {
                if (_ChannelID != 0) _passThruDevice.Disconnect(_ChannelID);

                if (_DeviceID != 0)
                {
                    // Normal mode grounded J1962 pin 1, while reflash mode fed the AUX pin, so the
                    // pin switched off here has to match the one used when connecting.
                    if(this.Mode== MUTWrapper.DataMode.Normal)
                    {
                        _passThruDevice.SetProgrammingVoltage(_DeviceID, MUTWrapper.PinNumber.J1962_PIN_1, MUTWrapper.PinSettings.VOLTAGE_OFF);
                    }
                    else
                    {
                        _passThruDevice.SetProgrammingVoltage(_DeviceID, MUTWrapper.PinNumber.AUX_PIN, MUTWrapper.PinSettings.VOLTAGE_OFF);
                    }
                    _passThruDevice.Close(_DeviceID);
                }

                // All ids and keywords are cleared so that a second Disconnect, for example one
                // reached through a failed connect, skips the device calls.
                _passThruDevice.FreeLibrary();
                _DeviceID = 0;
                _ChannelID = 0;
                bKeyword1 = 0;
                bKeyword2 = 0;
            }
            
            Connected = false;
            ThrowDisconnectEvent();
        }

        /// <summary>
        /// Returns 0 when the device leaves the value unset, because the status from the read is
        /// not checked.
        /// </summary>
        public decimal GetBatteryVoltage()
        {
            decimal result = 0;
            _passThruDevice.ReadBatteryVoltage(_DeviceID, ref result);
            return result;
        }

        //------------------------------------------------------------------------------ 
        // Send a single byte to the MUT device (ECU or TCU)
        //------------------------------------------------------------------------------
        public byte SendMUTByte(byte PID)
        {
            byte result = 0;
            // Reflash mode may send single bytes before Connected is set. Normal mode requires
            // Connected, and otherwise 0 is returned without anything being sent.
            if (Connected | this.Mode == MUTWrapper.DataMode.Reflash )
            {
                if (InterfaceType == MUTWrapper.InterfaceType.FTDI_MODE)
                {
                    result = SendFTDIByte(PID);
                }
                else
                {
                    result = SendJ2534Byte(PID);
                }
            }

            return result;
        }

        //------------------------------------------------------------------------------ 
        // Send an array of bytes to the MUT device (ECU or TCU)
        //------------------------------------------------------------------------------
        public byte[] SendMUTArray(byte[] bytCommands)
        {
            byte[] result = new byte[0];
            // Returns an empty array when not connected.
            if (Connected)
            {
                if(InterfaceType == MUTWrapper.InterfaceType.FTDI_MODE)
                {
                    result = SendFTDIArray(bytCommands);
                }
                else
                {
                    result = SendJ2534Array(bytCommands);
                }
            }
            return (result);
        }
        #endregion

        #region "Helper Function"
        /// <summary>
        /// Opens the first FTDI device found, configures it as 8N1 with no flow control, and
        /// performs the five-baud wake-up by toggling break. Each failure calls
        /// ThrowConnectionFailedEvent, which also runs Disconnect.
        /// </summary>
        private void ConnectFTDI()
        {
            uint numberOfDevices = 0;
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OK;
            
            _Status.Step = Step.LOAD_LIBRARY;
            ThrowStatusChangedEvent();

            //We will use the first device we find

            //   Load the library
            if (!_FTDIdevice.LoadLibrary())
            {
                _Status.Error = J2534.J2534Err.ERR_FAILED;
                ThrowConnectionFailedEvent();
            }
            else
            {
                _Status.Step = Step.NUMBER_OF_DEVICES;
                ThrowStatusChangedEvent();

                // Determine the number of FTDI devices connected to the machine
                status = _FTDIdevice.GetNumberOfDevices(ref numberOfDevices);
                ThrowAddToLog("Number of Devices: " + numberOfDevices.ToString());
                // The non-short-circuit | evaluates both checks. Either a failed count or zero
                // devices stops the connection before ftdiDeviceList[0] is read.
                if (status != FTDI.FT_STATUS.FT_OK | numberOfDevices <= 0)
                {
                    _Status.Error = J2534.J2534Err.ERR_FAILED;
                    ThrowConnectionFailedEvent();
                }
                else
                {
                    FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[numberOfDevices];

                    _Status.Step = Step.OPEN_DEVICE;
                    ThrowStatusChangedEvent();

                    //Get list of found devices
                    status = _FTDIdevice.GetDeviceList(ftdiDeviceList);

                    // Open the first device
                    status = _FTDIdevice.OpenBySerialNumber(ftdiDeviceList[0].SerialNumber);
                    ThrowAddToLog("Serial: " + ftdiDeviceList[0].SerialNumber);
                    if (status != FTDI.FT_STATUS.FT_OK)
                    {
                        _Status.Error = J2534.J2534Err.ERR_FAILED;
                        ThrowConnectionFailedEvent();
                    }
                    else
                    {
                        // Set the baud rate for the device
                        _Status.Step = Step.SET_BAUD;
                        ThrowStatusChangedEvent();
                        status = _FTDIdevice.SetBaudRate(BaudRate);
                        if (status != FTDI.FT_STATUS.FT_OK)
                        {
                            _Status.Error = J2534.J2534Err.ERR_FAILED;
                            ThrowConnectionFailedEvent();
                        }
                        else
                        {
                            // Character size 8 bits no parity one stop bit
                            _Status.Step = Step.SET_OPTIONS;
                            ThrowStatusChangedEvent();
                            status = _FTDIdevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                            if (status != FTDI.FT_STATUS.FT_OK)
                            {
                                _Status.Error = J2534.J2534Err.ERR_FAILED;
                                ThrowConnectionFailedEvent();
                            }
                            else
                            {
                                // No flow control
                                _Status.Step = Step.SET_OPTIONS;
                                ThrowStatusChangedEvent();
                                status = _FTDIdevice.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                                if (status != FTDI.FT_STATUS.FT_OK)
                                {
                                    _Status.Error = J2534.J2534Err.ERR_FAILED;
                                    ThrowConnectionFailedEvent();
                                }
                                else
                                {
                                    // Set read timeout to 2 seconds, write timeout to 200 ms
                                    _Status.Step = Step.SET_OPTIONS;
                                    ThrowStatusChangedEvent();
                                    // The read timeout is 2000 ms, so each Read in the wake-up
                                    // loops can block for up to 2 s.
                                    status = _FTDIdevice.SetTimeouts(2000, 200);
                                    if (status != FTDI.FT_STATUS.FT_OK)
                                    {
                                        _Status.Error = J2534.J2534Err.ERR_FAILED;
                                        ThrowConnectionFailedEvent();
                                    }
                                    else
                                    {
                                        // The address is written as an 8-character binary string,
                                        // most significant bit first. For example, 0x11 becomes
                                        // "00010001".
                                        string ECUAddressBits = Convert.ToString((byte)this.ECUAddress,  2).PadLeft(8, '0');

                                        //5 baud address init
                                        _Status.Step = Step.FIVE_BAUD_INIT;
                                        ThrowStatusChangedEvent();

                                        // Break pulls the line low, which forms the start bit.
                                        // Each bit then lasts 200 ms, which gives 5 baud.
                                        status = _FTDIdevice.SetBreak(true);
                                        if (status != FTDI.FT_STATUS.FT_OK)
                                        {
                                            _Status.Error = J2534.J2534Err.ERR_FAILED;
                                            ThrowConnectionFailedEvent();
                                        }
                                        else
                                        {

                                            Thread.Sleep(200); //wait break
                                            // Walks from index 7 down to 0, so all eight bits go
                                            // out least significant bit first. For "00010001" the
                                            // order is 1,0,0,0,1,0,0,0. A '1' releases the line and
                                            // a '0' holds break.
                                            for (int i = 7; i >= 0; i--)
                                            {
                                                if (ECUAddressBits.Substring(i, 1) == "1")
                                                {
                                                    status = _FTDIdevice.SetBreak(false);
                                                }
                                                else
                                                {
                                                    status = _FTDIdevice.SetBreak(true);
                                                }
                                                Thread.Sleep(200); // to be able to see each bit transition
                                            }
                                            status = _FTDIdevice.SetBreak(false); // Stop bit

                                            // Waits up to 2000 ms for the 0x55 sync byte from the
                                            // ECU. The check happens only after each Read returns,
                                            // so the real wait can reach the 2 s read timeout plus
                                            // the 2000 ms limit.
                                            Stopwatch Time = Stopwatch.StartNew();
                                            uint numBytes = 0;
                                            byte[] inBuffer = new byte[10];
                                            do
                                            {
                                                status = _FTDIdevice.Read(inBuffer, 1, ref numBytes);
                                                if (status != FTDI.FT_STATUS.FT_OK)
                                                {
                                                    _Status.Error = J2534.J2534Err.ERR_FAILED;
                                                    ThrowConnectionFailedEvent();
                                                    return;
                                                }
                                                // Keeps the form responsive while this loop runs on
                                                // the UI thread.
                                                Application.DoEvents();
                                                Thread.Sleep(10);

                                                if (Time.ElapsedMilliseconds >= 2000)
                                                {
                                                    _Status.Error = J2534.J2534Err.ERR_TIMEOUT;
                                                    ThrowConnectionFailedEvent();
                                                    return;
                                                }
                                            } while (inBuffer[0] != 0x55);

                                            // Zero bytes are skipped so that line noise after the
                                            // sync byte is not taken as a keyword. Only the status
                                            // of the last Read reaches the check below.
                                            do
                                            {
                                                status = _FTDIdevice.Read(inBuffer, 1, ref numBytes);
                                            } while (inBuffer[0] == 0x00);
                                            bKeyword1 = inBuffer[0];

                                            do
                                            {
                                                status = _FTDIdevice.Read(inBuffer, 1, ref numBytes);
                                            } while (inBuffer[0] == 0);
                                            bKeyword2 = inBuffer[0];

                                            if (status != FTDI.FT_STATUS.FT_OK)
                                            {
                                                _Status.Error = J2534.J2534Err.ERR_FAILED;
                                                ThrowConnectionFailedEvent();
                                            }
                                            else
                                            {
                                                ThrowStatusChangedEvent();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Opens the first detected J2534 device, grounds J1962 pin 1, connects ISO 9141 at
        /// BaudRate, passes all traffic, applies timing settings, and runs the five-baud init on
        /// ECUAddress.
        /// </summary>
        private void ConnectJ2534()
        {
            J2534.J2534Err status;

            List<J2534Device> deviceList = J2534.Detect.ListDevices();
            _Status.Step = Step.NUMBER_OF_DEVICES;

            // The count stands in for the device id until Open returns the driver's.
            _DeviceID = deviceList.Count; 
            if (_DeviceID == 0)
            {
                _Status.Error = J2534.J2534Err.ERR_FAILED;
                ThrowConnectionFailedEvent();
                return;
            }
            else
            {
                ThrowStatusChangedEvent();
                // Select the Vendor Library
                _Status.Step = Step.LOAD_LIBRARY;
                if (_passThruDevice.LoadLibrary(deviceList[0]) == false)
                {
                    _Status.Error = J2534.J2534Err.ERR_FAILED;
                    ThrowConnectionFailedEvent();
                    return;
                }
                else
                {
                    ThrowStatusChangedEvent();
                    // Open the device
                    _Status.Step = Step.OPEN_DEVICE;
                    status = _passThruDevice.Open(ref _DeviceID);
                    if (status != J2534.J2534Err.STATUS_NOERROR)
                    {
                        _Status.Error = J2534.J2534Err.ERR_FAILED;
                        ThrowConnectionFailedEvent();
                    }
                    else
                    {
                        ThrowStatusChangedEvent();
                        // Set EARTH PIN 1 to GROUND (puts into diagnostics mode)
                        _Status.Step = Step.EARTH_PIN1;
                        status = _passThruDevice.SetProgrammingVoltage(_DeviceID, MUTWrapper.PinNumber.J1962_PIN_1, MUTWrapper.PinSettings.SHORT_TO_GROUND);
                        if (status != J2534.J2534Err.STATUS_NOERROR)
                        {
                            _Status.Error = J2534.J2534Err.ERR_FAILED;
                            ThrowConnectionFailedEvent();
                        }
                        else
                        {
                            ThrowStatusChangedEvent();
                            //Connect to ECU via ISO 9141
                            _Status.Step = Step.CONNECT;
                            // _ChannelID receives the channel id. From here on, every Disconnect
                            // call also disconnects this channel.
                            status = _passThruDevice.Connect(_DeviceID, MUTWrapper.ProtocolID.ISO9141, 0x1200, (int)BaudRate, ref _ChannelID);
                            if (status != J2534.J2534Err.STATUS_NOERROR)
                            {
                                _Status.Error = J2534.J2534Err.ERR_FAILED;
                                ThrowConnectionFailedEvent();
                            }
                            else
                            {
                                ThrowStatusChangedEvent();
                                // Start the Pass filter
                                _Status.Step = Step.APPLY_FILTER;
                                // A mask of all zeros matches every byte, so this pass filter lets
                                // every received message through. Without a pass filter, J2534
                                // delivers no received messages at all.
                                PASSTHRU_MSG MaskMsg = new PASSTHRU_MSG();
                                PASSTHRU_MSG PatternMsg = new PASSTHRU_MSG();

                                MaskMsg.ProtocolID = (int)MUTWrapper.ProtocolID.ISO9141;
                                MaskMsg.Data = new byte[4128];
                                MaskMsg.Data[0] = 0x00;
                                MaskMsg.Data[1] = 0x00;
                                MaskMsg.TxFlags = 0;
                                MaskMsg.DataSize = 2;

                                PatternMsg.ProtocolID = (int)MUTWrapper.ProtocolID.ISO9141;
                                PatternMsg.Data = new byte[4128];
                                PatternMsg.Data[0] = 0x00;
                                PatternMsg.Data[1] = 0x00;
                                PatternMsg.TxFlags = 0;
                                PatternMsg.DataSize = 2;
                                int MsgID = 0;
                                status = _passThruDevice.StartMsgFilter(_ChannelID, MUTWrapper.FilterType.PASS_FILTER, ref MaskMsg, ref PatternMsg, ref MsgID);
                                if (status != J2534.J2534Err.STATUS_NOERROR)
                                {
                                    _Status.Error = J2534.J2534Err.ERR_FAILED;
                                    ThrowConnectionFailedEvent();
                                }
                                else
                                {
                                    ThrowStatusChangedEvent();
                                    //Set Configuration parameters
                                    _Status.Step = Step.SET_OPTIONS;
                                    // Timing values for the K-line, written to the device one
                                    // parameter at a time.
                                    SCONFIG[] scp = new SCONFIG[8];
                                    scp[0].Parameter = MUTWrapper.ConfigOptions.FIVE_BAUD_MOD;
                                    scp[0].Value = 0x0;

                                    scp[1].Parameter = MUTWrapper.ConfigOptions.LOOPBACK;
                                    scp[1].Value = 0;

                                    scp[2].Parameter = MUTWrapper.ConfigOptions.P1_MAX;
                                    scp[2].Value = 30;

                                    scp[3].Parameter = MUTWrapper.ConfigOptions.P3_MIN;
                                    scp[3].Value = 20;

                                    scp[4].Parameter = MUTWrapper.ConfigOptions.P4_MIN;
                                    scp[4].Value = 0x05; //5

                                    scp[5].Parameter = MUTWrapper.ConfigOptions.W1;
                                    scp[5].Value = 400;

                                    scp[6].Parameter = MUTWrapper.ConfigOptions.W2;
                                    scp[6].Value = 0x5A; //90

                                    scp[7].Parameter = MUTWrapper.ConfigOptions.W3;
                                    scp[7].Value = 0x5A;  //90  

                                    // Each parameter goes in its own SCONFIG_LIST whose unmanaged
                                    // copy is freed straight after the call. The status checked
                                    // after the loop is that of the last parameter only.
                                    for (int x = 0; x < scp.Length; x++)
                                    {
                                        SCONFIG item = scp[x];
                                        IntPtr ptrItem = Marshal.AllocHGlobal(Marshal.SizeOf(item));
                                        Marshal.StructureToPtr(item, ptrItem, true);

                                        SCONFIG_LIST newParam = new SCONFIG_LIST();
                                        newParam.NumOfParams = 1;
                                        newParam.ConfigPtr = ptrItem;

                                        status = _passThruDevice.SetConfig(_ChannelID, newParam);
                                        Marshal.FreeHGlobal(ptrItem);
                                    }
                                    if (status != J2534.J2534Err.STATUS_NOERROR)
                                    {
                                        _Status.Error = J2534.J2534Err.ERR_FAILED;
                                        ThrowConnectionFailedEvent();
                                    }
                                    else
                                    {
                                        ThrowStatusChangedEvent();
                                        _Status.Step = Step.FIVE_BAUD_INIT;
                                        // The keywords returned by the ECU are written straight
                                        // into bKeyword1 and bKeyword2.
                                        status = _passThruDevice.FiveBaudInit(_ChannelID, (byte)(this.ECUAddress), ref bKeyword1, ref bKeyword2);
                                        if (status != J2534.J2534Err.STATUS_NOERROR)
                                        {
                                            _Status.Error = J2534.J2534Err.ERR_FAILED;
                                            string errorDesc = string.Empty;
                                            // The description text is fetched but not stored
                                            // anywhere.
                                            _passThruDevice.GetLastError(ref errorDesc);
                                            ThrowConnectionFailedEvent();
                                        }
                                        else
                                        {
                                            ThrowStatusChangedEvent();
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
            }
        }

        //------------------------------------------------------------------------------
        // Open connection to the ECU or the TCU module
        //------------------------------------------------------------------------------
        private void ConnectReflashMode()
        {
            J2534.J2534Err status;

            List<J2534Device> deviceList = J2534.Detect.ListDevices();
            _Status.Step = Step.NUMBER_OF_DEVICES;

            _DeviceID = deviceList.Count; 
            if (_DeviceID == 0)
            {
                _Status.Error = J2534.J2534Err.ERR_FAILED;
                ThrowConnectionFailedEvent();
            }
            else
            {
                ThrowStatusChangedEvent();
                // Select the Vendor Library
                _Status.Step = Step.LOAD_LIBRARY;
                if (_passThruDevice.LoadLibrary(deviceList[0]) == false )
                {
                    _Status.Error = J2534.J2534Err.ERR_FAILED;
                    ThrowConnectionFailedEvent();
                }
                else
                {
                    ThrowStatusChangedEvent();
                    // Open the device
                    _Status.Step = Step.OPEN_DEVICE;
                    status = _passThruDevice.Open(ref _DeviceID);
                    if (status != J2534.J2534Err.STATUS_NOERROR)
                    {
                        _Status.Error = J2534.J2534Err.ERR_FAILED;
                        ThrowConnectionFailedEvent();
                    }
                    else
                    {
                        ThrowStatusChangedEvent();
                        // Apply programming voltage to the AUX pin
                        _Status.Step = Step.EARTH_PIN1;
                        // The voltage is in millivolts, so 15000 is 15 V. Disconnect switches this
                        // pin off only while Mode is still Reflash.
                        status = _passThruDevice.SetProgrammingVoltage(_DeviceID, MUTWrapper.PinNumber.AUX_PIN, 15000 );
                        if (status != J2534.J2534Err.STATUS_NOERROR)
                        {
                            _Status.Error = J2534.J2534Err.ERR_FAILED;
                            ThrowConnectionFailedEvent();
                        }
                        else
                        {
                            ThrowStatusChangedEvent();
                            //Connect to ECU via ISO 9141
                            _Status.Step = Step.CONNECT;
                            // Unlike normal mode, the baud rate here is fixed at 9600 and BaudRate
                            // is ignored.
                            status = _passThruDevice.Connect(_DeviceID, MUTWrapper.ProtocolID.ISO9141, 0x1200, 9600, ref _ChannelID);
                            if (status != J2534.J2534Err.STATUS_NOERROR)
                            {
                                _Status.Error = J2534.J2534Err.ERR_FAILED;
                                ThrowConnectionFailedEvent();
                            }
                            else
                            {
                                ThrowStatusChangedEvent();
                                // Start the Pass filter
                                _Status.Step = Step.APPLY_FILTER;
                                PASSTHRU_MSG MaskMsg = new PASSTHRU_MSG();
                                PASSTHRU_MSG PatternMsg = new PASSTHRU_MSG();

                                MaskMsg.ProtocolID = (int)MUTWrapper.ProtocolID.ISO9141;
                                MaskMsg.Data = new byte[4128];
                                MaskMsg.Data[0] = 0x00;
                                MaskMsg.Data[1] = 0x00;
                                MaskMsg.TxFlags = 0;
                                MaskMsg.DataSize = 2;

                                PatternMsg.ProtocolID = (int)MUTWrapper.ProtocolID.ISO9141;
                                PatternMsg.Data = new byte[4128];
                                PatternMsg.Data[0] = 0x00;
                                PatternMsg.Data[1] = 0x00;
                                PatternMsg.TxFlags = 0;
                                PatternMsg.DataSize = 2;
                                int MsgID = 0;

                                status = _passThruDevice.StartMsgFilter(_ChannelID, MUTWrapper.FilterType.PASS_FILTER, ref MaskMsg, ref PatternMsg, ref MsgID);
                                if (status != J2534.J2534Err.STATUS_NOERROR)
                                {
                                    _Status.Error = J2534.J2534Err.ERR_FAILED;
                                    ThrowConnectionFailedEvent();
                                }
                                else
                                {
                                    ThrowStatusChangedEvent();
                                    //Set Configuration parameters
                                    _Status.Step = Step.SET_OPTIONS;
                                    SCONFIG[] scp = new SCONFIG[10];
                                    scp[0].Parameter = MUTWrapper.ConfigOptions.FIVE_BAUD_MOD;
                                    scp[0].Value = 0x0;

                                    scp[1].Parameter = MUTWrapper.ConfigOptions.LOOPBACK;
                                    scp[1].Value = 0;

                                    scp[2].Parameter = MUTWrapper.ConfigOptions.P1_MAX;
                                    scp[2].Value = 30;

                                    scp[3].Parameter = MUTWrapper.ConfigOptions.P3_MIN;
                                    scp[3].Value = 20;

                                    scp[4].Parameter = MUTWrapper.ConfigOptions.P4_MIN;
                                    scp[4].Value = 0x05; //5

                                    scp[5].Parameter = MUTWrapper.ConfigOptions.W0;
                                    scp[5].Value = 300 ;

                                    scp[6].Parameter = MUTWrapper.ConfigOptions.W1;
                                    scp[6].Value = 400 ;

                                    scp[7].Parameter = MUTWrapper.ConfigOptions.W2;
                                    scp[7].Value = 100 ;

                                    scp[8].Parameter = MUTWrapper.ConfigOptions.W3;
                                    scp[8].Value = 100 ;

                                    scp[9].Parameter = MUTWrapper.ConfigOptions.W4;
                                    scp[9].Value = 150 ;

                                    for (int x = 0; x < scp.Length; x++)
                                    {
                                        SCONFIG item = scp[x];
                                        IntPtr ptrItem = Marshal.AllocHGlobal(Marshal.SizeOf(item));
                                        Marshal.StructureToPtr(item, ptrItem, true);

                                        SCONFIG_LIST newParam = new SCONFIG_LIST();
                                        newParam.NumOfParams = 1;
                                        newParam.ConfigPtr = ptrItem;

                                        status = _passThruDevice.SetConfig(_ChannelID, newParam);
                                        Marshal.FreeHGlobal(ptrItem);
                                    }
                                    // As in normal mode, only the last SetConfig status is
                                    // checked.
                                    if (status != J2534.J2534Err.STATUS_NOERROR)
                                    {
                                        _Status.Error = J2534.J2534Err.ERR_FAILED;
                                        ThrowConnectionFailedEvent();
                                    }
                                    else
                                    {
                                        ThrowStatusChangedEvent();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        //------------------------------------------------------------------------------
        // Send a byte to the MUT and return the answer
        //------------------------------------------------------------------------------
        private byte SendFTDIByte(byte Value)
        {
            // Returns 255 on any write, poll or read failure.
            byte[] OutBuffer = { Value };
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OK;

            uint numbytes = 0;
            status = _FTDIdevice.Write(OutBuffer, 1, ref numbytes);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                return (255);
            }
            else
            {
                uint rxbytes = 0;
                // Waits up to 2000 ms, the read timeout, until at least one byte is waiting in the
                // receive buffer.
                Stopwatch Time = Stopwatch.StartNew();
                do
                {
                    status = _FTDIdevice.GetRxBytesAvailable(ref rxbytes);
                    if (status != FTDI.FT_STATUS.FT_OK)
                    {
                        return (255);
                    }
                    if (rxbytes < 1 && Time.ElapsedMilliseconds >= 2000)
                    {
                        return (255);
                    }
                    Application.DoEvents();
                } while (rxbytes < 1); //wait for the character to be sent

                byte[] inBuffer = new byte[10];
                uint readbytes = 0;
                status = _FTDIdevice.Read(inBuffer, 10, ref readbytes);
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    return (255);
                }
                else
                {
                    // The adapter reads back the byte it sent, so the unit's answer is the last
                    // byte read. For example, with 2 bytes read it returns inBuffer[1].
                    return (inBuffer[readbytes - 1]);
                }

            }

        }

        //------------------------------------------------------------------------------
        // Send a byte to the MUT and return the answer
        //------------------------------------------------------------------------------
        private byte SendJ2534Byte(byte Value)
        {
            J2534.J2534Err status;
            PASSTHRU_MSG[] TxMsgs = new PASSTHRU_MSG[1];
            PASSTHRU_MSG[] RxMsgs;
            PASSTHRU_MSG TxMsg;
            int numMsgs;

            // Drops stale input so that the messages read below belong to this request.
            status = _passThruDevice.ClearRxBuffer(_ChannelID);
            TxMsg = new PASSTHRU_MSG();
            TxMsg.ProtocolID = (int)MUTWrapper.ProtocolID.ISO9141;
            TxMsg.Data = new byte[4128];
            TxMsg.Data[0] = Value;
            TxMsg.DataSize = 1;
            TxMsgs[0] = TxMsg;

            status = _passThruDevice.WriteMsgs(_ChannelID, ref TxMsgs, 1, 0);

            // Asks for at least two messages and takes the data of the second. When RxMsgs does
            // not come back with exactly two entries, 0 is returned.
            numMsgs = 2;
            RxMsgs = new PASSTHRU_MSG[numMsgs];
            // Waits at most 250 ms for the messages.
            status = _passThruDevice.ReadMsgs(_ChannelID, ref RxMsgs, ref numMsgs, 250);
            if (RxMsgs.Length == 2)
            {
                return (RxMsgs[1].Data[0]);
            }
            else
            {
                return (0);
            }
        }

        //------------------------------------------------------------------------------
        // Send an array of bytes to the MUT and return the answers
        //------------------------------------------------------------------------------
        private byte[] SendFTDIArray(byte[] Values)
        {
            byte[] Result = new byte[Values.Length];
            for (int x = 0; x < Values.Length; x++)
            {
                Result[x] = SendFTDIByte(Values[x]);
            }
            return (Result);
        }

        //------------------------------------------------------------------------------
        // Send an array of bytes to the MUT and return the answers
        //------------------------------------------------------------------------------
        private byte[] SendJ2534Array(byte[] Values)
        {
            J2534.J2534Err status;
            // Holds at most 8 outgoing bytes, and more than 8 throws here. Only the slots set below
            // are counted for WriteMsgs; those left unset when Values is shorter are not sent.
            PASSTHRU_MSG[] TxMsgs = new PASSTHRU_MSG[8];
            PASSTHRU_MSG[] RxMsgs;
            PASSTHRU_MSG TxMsg;
            byte[] Result;
            int numMsgs;

            status = _passThruDevice.ClearRxBuffer(_ChannelID);
            for (int x = 0; x < Values.Length; x++)
            {
                TxMsg = new PASSTHRU_MSG();
                TxMsg.ProtocolID = (int)MUTWrapper.ProtocolID.ISO9141;
                TxMsg.Data = new byte[4128];
                TxMsg.Data[0] = Values[x];
                TxMsg.DataSize = 1;
                TxMsgs[x] = TxMsg;
            }

            status = _passThruDevice.WriteMsgs(_ChannelID, ref TxMsgs, Values.Length, 500);
            // Each answer comes as a start-of-message indication and then the answer, so two
            // messages are requested per byte sent and the data of every second one is kept.
            // Result is sized by the count actually returned.
            numMsgs = Values.Length * 2;

            RxMsgs = new PASSTHRU_MSG[numMsgs];
            status = _passThruDevice.ReadMsgs(_ChannelID, ref RxMsgs, ref numMsgs, 500);
            Result = new byte[numMsgs / 2];

            for (int i = 0; i < Result.Length; i++)
            {
                Result[i] = RxMsgs[i * 2 + 1].Data[0];
            }
            return (Result);
        }

       
        #endregion

        #region "events"
        private void ThrowStatusChangedEvent()
        {
            if (OnStatusChanged != null) OnStatusChanged(new object(), new EventArgs());
        }

        private void ThrowAddToLog(string message)
        {
            if (OnAddToLog != null)
            {
                lastmessage = message;
                OnAddToLog(new object(), new EventArgs());
            }
        }

        protected void ThrowConnectionSuccessfulEvent()
        {
            if (OnConnectionSuccessful != null) OnConnectionSuccessful(new object(), new EventArgs());
        }

        private void ThrowConnectionFailedEvent()
        {
            // Disconnect runs first, so OnDisconnect fires before OnConnectionFailed and any open
            // device is closed by the time handlers run.
            Disconnect();
            if (OnConnectionFailed != null) OnConnectionFailed(new object(), new EventArgs());
        }

        protected void ThrowDisconnectEvent()
        {
            if (OnDisconnect != null) OnDisconnect(new object(), new EventArgs());
        }
        #endregion
    }
}
