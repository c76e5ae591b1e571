namespace MUTWrapper
{
    /// <summary>
    /// Connect step that MUT.Status describes.
    /// </summary>
    public enum Step
    {
        NO_ERROR,
        LOAD_LIBRARY,
        OPEN_DEVICE,
        EARTH_PIN1,
        APPLY_FILTER,
        SET_OPTIONS,
        FIVE_BAUD_INIT,
        READ_DATA,
        WRITE_DATA,
        SET_BAUD,
        NUMBER_OF_DEVICES,
        BREAK,
        CONNECT
    }

    /// <summary>
    /// Address byte sent in the five-baud init of each control unit.
    /// </summary>
    public enum ECUAddress : byte
    {
        ECU = 0x00,
        TCU = 0x01,
        ABS = 0x04,
        SRS = 0x08,
        AYC = 0x0B,
        TCL = 0x85
    }

    public enum InterfaceType
    {
        FTDI_MODE,
        J2534
    }

    public enum DataMode
    {
        Normal,
        Reflash
    }

    public enum PinNumber
    {
        AUX_PIN = 0,
        J1962_PIN_1 = 1
    }

    /// <summary>
    /// Special programming voltages; any other value is in millivolts.
    /// </summary>
    public enum PinSettings : uint
    {
        SHORT_TO_GROUND = 0xFFFFFFFE,
        VOLTAGE_OFF = 0xFFFFFFFF
    }

    public enum ProtocolID
    {
        ISO9141 = 0x03
    }

    public enum FilterType
    {
        PASS_FILTER = 0x01
    }

    public enum ConfigOptions
    {
        LOOPBACK = 0x03,
        P1_MAX = 0x07,
        P3_MIN = 0x0A,
        P4_MIN = 0x0C,
        W1 = 0x0E,
        W2 = 0x0F,
        W3 = 0x10,
        W4 = 0x11,
        W0 = 0x19,
        FIVE_BAUD_MOD = 0x21
    }
}
