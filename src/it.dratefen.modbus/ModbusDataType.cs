/*
 * Holds string constants: seven Modbus data type names, each equal to its own identifier, and the
 * NULL_VALUE text of ModbusDataField.
 */
namespace it.dratefen.modbus
{
    public class ModbusDataType
    {
        public const string INT16 = "INT16";
        public const string UINT16 = "UINT16";
        public const string INT32 = "INT32";
        public const string FLOAT32 = "FLOAT32";
        public const string FLOAT64 = "FLOAT64";
        public const string LSTRING = "LSTRING";
        public const string STRING = "STRING";
    }

    public class ModbusDataField
    {
        public const string NULL_VALUE = "<NULL>";
    }
}
