/*
 * Holds one named Modbus value with its data-type tag, start register and register count, and
 * converts it both ways: SetValue(object) coerces an application value with Convert,
 * SetValue(ushort[]) decodes raw registers through RTUHelper, and GetValue encodes the stored
 * value back into registers. Value is kept boxed, so it must hold exactly the CLR type that Type
 * implies for GetValue's casts to succeed.
 */
using System;

namespace it.dratefen.modbus
{
    public class ModbusRegister
    {
        #region Class methods

        private string _tag;
        private string _type;
        private ushort _regAddress;
        private ushort _length;
        private object _value;
        private bool _updated = false;

        public string Tag { get => _tag; set => _tag = value; }
        public string Type { get => _type; set => _type = value; }
        public ushort RegAddress { get => _regAddress; set => _regAddress = value; }
        /// <summary>
        /// Register count passed as Size to the string encoders; numeric types ignore it.
        /// </summary>
        public ushort Lenght { get => _length; set => _length = value; }
        public object Value { get => _value; set => _value = value; }
        public bool Updated { get => _updated; set => _updated = value; }

        /// <summary>
        /// Coerces any convertible input to the CLR type matching Type, e.g. the string "12" with
        /// INT16 stores a boxed short 12; out-of-range input makes Convert throw OverflowException
        /// before Value is assigned.
        /// </summary>
        public void SetValue(object NewValue)
        {
            switch(Type)
            {
                case ModbusDataType.INT16:
                    Value = Convert.ToInt16(NewValue);
                    break;
                case ModbusDataType.UINT16:
                    Value = Convert.ToUInt16(NewValue);
                    break;
                case ModbusDataType.INT32:
                    Value = Convert.ToInt32(NewValue);
                    break;
                case ModbusDataType.FLOAT32:
                    Value = Convert.ToSingle(NewValue);
                    break;
                case ModbusDataType.FLOAT64:
                    Value = Convert.ToDouble(NewValue);
                    break;
                case ModbusDataType.LSTRING:
                    Value = Convert.ToString(NewValue);
                    break;
                case ModbusDataType.STRING:
                    Value = Convert.ToString(NewValue);
                    break;
                // An unrecognised Type clears Value before throwing, so the failed call leaves
                // null rather than the old value.
                default:
                    Value = null;
                    throw new Exception("UNKNOWN TYPE " + Type);
            }
        }

        public void SetValue(ushort[] NewValue)
        {
            switch (Type)
            {
                case ModbusDataType.INT16:
                    // Reinterprets the word's bits as signed, so 0xFFFF becomes -1.
                    Value = (short)NewValue[0];
                    break;
                case ModbusDataType.UINT16:
                    Value = NewValue[0];
                    break;
                case ModbusDataType.INT32:
                    // Multi-register types need at least as many words as RTUHelper reads: two for
                    // INT32 and FLOAT32, four for FLOAT64.
                    Value = RTUHelper.RegToInt32(NewValue);
                    break;
                case ModbusDataType.FLOAT32:
                    Value = RTUHelper.RegToFloat32(NewValue);
                    break;
                case ModbusDataType.FLOAT64:
                    Value = RTUHelper.RegToFloat64(NewValue);
                    break;
                case ModbusDataType.LSTRING:
                    Value = RTUHelper.RegToLString(NewValue);
                    break;
                case ModbusDataType.STRING:
                    Value = RTUHelper.RegToString(NewValue);
                    break;
                default:
                    Value = null;
                    throw new Exception("UNKNOWN TYPE " + Type);
            }
        }

        /// <summary>
        /// Encodes Value with the RTUHelper converter for Type; the unboxing casts throw
        /// InvalidCastException if Value holds another type, for example a boxed int while Type is
        /// INT16.
        /// </summary>
        public ushort[] GetValue()
        {
            switch (Type)
            {
                case ModbusDataType.INT16:
                    return RTUHelper.Int16ToReg((short)Value);
                case ModbusDataType.UINT16:
                    return RTUHelper.UInt16ToReg((ushort)Value);
                case ModbusDataType.INT32:
                    return RTUHelper.Int32ToReg((int)Value);
                case ModbusDataType.FLOAT32:
                    return RTUHelper.Float32ToReg((float)Value);
                case ModbusDataType.FLOAT64:
                    return RTUHelper.Float64ToReg((double)Value);
                case ModbusDataType.LSTRING:
                    return RTUHelper.LStringToReg((string)Value, Lenght);
                case ModbusDataType.STRING:
                    return RTUHelper.StringToReg((string)Value, Lenght);
                // An unknown type yields null here instead of the exception SetValue throws.
                default:
                    return null;
            }
        }
        #endregion
    }
}
