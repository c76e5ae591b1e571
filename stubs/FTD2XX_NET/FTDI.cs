// Stand-in for FTDI's FTD2XX_NET driver wrapper, written for this project: not FTDI's code.
// It acts as one FTDI adapter on a K-line plugged into the stand-in car (stubs/vehicle.txt, or
// the file named by the VEHICLE variable), with only the members MUTWrapper calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED }
        public enum FT_DATA_BITS : byte { FT_BITS_8 = 8 }
        public enum FT_STOP_BITS : byte { FT_STOP_BITS_1 = 0 }
        public enum FT_PARITY : byte { FT_PARITY_NONE = 0 }
        public enum FT_FLOW_CONTROL : ushort { FT_FLOW_NONE = 0 }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
        }

        private const string AdapterSerial = "STANDIN1";
        private bool _open;
        private uint _baud;
        private Vehicle _car;
        private Vehicle.Unit _unit;
        // Line levels of the five-baud init since its first low bit, true = high.
        private readonly List<bool> _bits = new List<bool>();
        private readonly Queue<byte> _rx = new Queue<byte>();

        public bool LoadLibrary() { return true; }

        public void FreeLibrary() { }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = 1;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            devicelist[0] = new FT_DEVICE_INFO_NODE { SerialNumber = AdapterSerial };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            if (serialnumber != AdapterSerial) return FT_STATUS.FT_DEVICE_NOT_FOUND;
            _open = true;
            _car = Vehicle.Load();
            _unit = null;
            _bits.Clear();
            _rx.Clear();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (!_open) return FT_STATUS.FT_INVALID_HANDLE;
            _open = false;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            _baud = BaudRate;
            return Opened();
        }

        public FT_STATUS SetDataCharacteristics(FT_DATA_BITS DataBits, FT_STOP_BITS StopBits, FT_PARITY Parity) { return Opened(); }

        public FT_STATUS SetFlowControl(FT_FLOW_CONTROL FlowControl, byte Xon, byte Xoff) { return Opened(); }

        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout) { return Opened(); }

        /// <summary>
        /// Holds the line for one bit time, low while Enable. Ten bits from the first low make the
        /// five-baud init: start (low), the address least significant bit first, stop (high).
        /// </summary>
        public FT_STATUS SetBreak(bool Enable)
        {
            if (!_open) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            if (Enable || _bits.Count > 0) _bits.Add(!Enable);
            if (_bits.Count == 10)
            {
                int address = 0;
                for (int i = 0; i < 8; i++) if (_bits[i + 1]) address |= 1 << i;
                _unit = _bits[9] ? _car.Find(address) : null;
                if (_unit != null && _unit.Baud != _baud) _unit = null;
                if (_unit != null)
                {
                    _rx.Enqueue(0x55);
                    _rx.Enqueue(_unit.Keyword1);
                    _rx.Enqueue(_unit.Keyword2);
                }
                _bits.Clear();
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Each byte sent is read back (the K-line echo), then the woken unit's answer to it.
        /// </summary>
        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            if (!_open) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            for (int i = 0; i < numBytesToWrite; i++)
            {
                _rx.Enqueue(dataBuffer[i]);
                if (_unit != null) _rx.Enqueue(_unit.Answer(dataBuffer[i]));
            }
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            if (!_open) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            numBytesRead = 0;
            while (numBytesRead < numBytesToRead && _rx.Count > 0) dataBuffer[numBytesRead++] = _rx.Dequeue();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            RxQueue = (uint)_rx.Count;
            return Opened();
        }

        private FT_STATUS Opened()
        {
            return _open ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }
    }

    /// <summary>
    /// The stand-in car: one unit a line, "address baud kw1 kw2 request=answer ...", all hex but
    /// the decimal baud; '#' starts a comment. A request a unit does not list answers 00, and FC
    /// sets its A0-A5 answers to 00.
    /// </summary>
    internal class Vehicle
    {
        internal class Unit
        {
            public uint Baud;
            public byte Keyword1, Keyword2;
            public Dictionary<byte, byte> Answers = new Dictionary<byte, byte>();

            public byte Answer(byte request)
            {
                if (request == 0xFC) for (byte code = 0xA0; code <= 0xA5; code++) Answers[code] = 0;
                byte answer;
                return Answers.TryGetValue(request, out answer) ? answer : (byte)0;
            }
        }

        private readonly Dictionary<int, Unit> _units = new Dictionary<int, Unit>();

        public Unit Find(int address)
        {
            Unit unit;
            return _units.TryGetValue(address, out unit) ? unit : null;
        }

        public static Vehicle Load()
        {
            Vehicle car = new Vehicle();
            string path = Environment.GetEnvironmentVariable("VEHICLE") ?? Path.Combine("stubs", "vehicle.txt");
            if (!File.Exists(path)) return car;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 4 || words[0] == "battery") continue;
                Unit unit = new Unit { Baud = uint.Parse(words[1]), Keyword1 = Hex(words[2]), Keyword2 = Hex(words[3]) };
                for (int i = 4; i < words.Length; i++)
                {
                    string[] pair = words[i].Split('=');
                    unit.Answers[Hex(pair[0])] = Hex(pair[1]);
                }
                car._units[int.Parse(words[0], NumberStyles.HexNumber)] = unit;
            }
            return car;
        }

        private static byte Hex(string text)
        {
            return byte.Parse(text, NumberStyles.HexNumber);
        }
    }
}
