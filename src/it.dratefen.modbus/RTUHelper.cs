/*
 * Static converters between .NET values and arrays of 16-bit Modbus register words, used by
 * ModbusRegister to encode and decode its values. Every converter branches on MSB_MCU, which
 * selects which word (and, for strings, which byte) comes first; with MSB_MCU false the branches
 * taken put the most significant word first and carry a string's length in the low byte of the
 * first word. Numeric encoders pick bytes according to the host's endianness, so the register
 * layout does not depend on the machine running the code.
 */
using System;
using System.Text;

namespace it.dratefen.modbus
{
    public class RTUHelper
    {
        /// <summary>
        /// Word-order switch read by every converter; it starts false and nothing in this class
        /// assigns it, so the non-MSB_MCU branches are the ones in effect.
        /// </summary>
        private static bool MSB_MCU = false;

        #region class converters
        /// <summary>
        /// Splits the IEEE 754 single into two words; with MSB_MCU false, 1.0f (bits 0x3F800000)
        /// gives {0x3F80, 0x0000}, high word first.
        /// </summary>
        public static ushort[] Float32ToReg(Single Value)
        {
            ushort[] data = new ushort[2];
            byte[] dbyte = BitConverter.GetBytes(Value);
            //check little endianness
            if (BitConverter.IsLittleEndian)
            {
                if (RTUHelper.MSB_MCU)
                {
                    data[1] = (ushort)(dbyte[2] + (dbyte[3] << 8));
                    data[0] = (ushort)(dbyte[0] + (dbyte[1] << 8));
                }
                else
                {
                    data[1] = (ushort)(dbyte[0] + (dbyte[1] << 8));
                    data[0] = (ushort)(dbyte[2] + (dbyte[3] << 8));
                }
            }
            else
            {
                if (RTUHelper.MSB_MCU)
                {
                    data[1] = (ushort)(dbyte[1] + (dbyte[0] << 8));
                    data[0] = (ushort)(dbyte[3] + (dbyte[2] << 8));
                }
                else
                {
                    data[1] = (ushort)(dbyte[3] + (dbyte[2] << 8));
                    data[0] = (ushort)(dbyte[1] + (dbyte[0] << 8));
                }
            }
            return data;
        }

        /// <summary>
        /// Same scheme over eight bytes: with MSB_MCU false, 1.0 (bits 0x3FF0000000000000) gives
        /// {0x3FF0, 0, 0, 0}.
        /// </summary>
        public static ushort[] Float64ToReg(Double Value)
        {
            ushort[] data = new ushort[4];
            byte[] dbyte = BitConverter.GetBytes(Value);
            //check little endianness
            if (BitConverter.IsLittleEndian)
            {
                if (RTUHelper.MSB_MCU)
                {
                    data[3] = (ushort)(dbyte[6] + (dbyte[7] << 8));
                    data[2] = (ushort)(dbyte[4] + (dbyte[5] << 8));
                    data[1] = (ushort)(dbyte[2] + (dbyte[3] << 8));
                    data[0] = (ushort)(dbyte[0] + (dbyte[1] << 8));
                }
                else
                {
                    data[3] = (ushort)(dbyte[0] + (dbyte[1] << 8));
                    data[2] = (ushort)(dbyte[2] + (dbyte[3] << 8));
                    data[1] = (ushort)(dbyte[4] + (dbyte[5] << 8));
                    data[0] = (ushort)(dbyte[6] + (dbyte[7] << 8));
                }
            }
            else
            {
                if (RTUHelper.MSB_MCU)
                {
                    data[3] = (ushort)(dbyte[1] + (dbyte[0] << 8));
                    data[2] = (ushort)(dbyte[3] + (dbyte[2] << 8));
                    data[1] = (ushort)(dbyte[5] + (dbyte[4] << 8));
                    data[0] = (ushort)(dbyte[7] + (dbyte[6] << 8));
                }
                else
                {
                    data[3] = (ushort)(dbyte[7] + (dbyte[6] << 8));
                    data[2] = (ushort)(dbyte[5] + (dbyte[4] << 8));
                    data[1] = (ushort)(dbyte[3] + (dbyte[2] << 8));
                    data[0] = (ushort)(dbyte[1] + (dbyte[0] << 8));
                }
            }
            return data;
        }
        public static ushort[] Int16ToReg(Int16 Value)
        {
            ushort[] data = new ushort[1];
            // The cast keeps the two's-complement bits, so -1 becomes 0xFFFF.
            data[0] = (ushort)Value;
            return data;
        }

        /// <summary>
        /// With MSB_MCU false the high half goes first: -2 (0xFFFFFFFE) gives {0xFFFF, 0xFFFE}.
        /// </summary>
        public static ushort[] Int32ToReg(Int32 Value)
        {
            uint val = (uint)Value;
            ushort[] data = new ushort[2];
            if (RTUHelper.MSB_MCU)
            {
                data[1] = (ushort)((val >> 16) & 0xFFFF);
                data[0] = (ushort)(val & 0xFFFF);
            }
            else
            {
                data[1] = (ushort)(val & 0xFFFF);
                data[0] = (ushort)((val >> 16) & 0xFFFF);
            }
            return data;
        }

        /// <summary>
        /// Encodes a length-prefixed ASCII string into exactly Size words; with MSB_MCU false, word
        /// 0 holds the byte count in its low byte and the first character in its high byte, and
        /// later words hold two characters low byte first. "AB" with Size 2 gives {0x4102, 0x0042}.
        /// </summary>
        public static ushort[] LStringToReg(String Value, Int32 Size)
        {
            ushort[] data = new ushort[Size];
            int i, k;

            // An empty string or the NULL_VALUE marker is written as all-zero words, which
            // RegToLString reads back as NULL_VALUE.
            if (Value.Length == 0 || Value == ModbusDataField.NULL_VALUE)
            {
                for (i = 0; i < Size; i++)
                    data[i] = 0;
            }
            else
            {
                byte[] bute = Encoding.ASCII.GetBytes(Value);
                if (RTUHelper.MSB_MCU)
                {
                    // The string fits only if its byte count is below Size*2, since one byte of
                    // word 0 carries the length; a longer string leaves the freshly allocated
                    // array all zeros.
                    if (bute.Length > 0 && bute.Length < Size * 2)
                    {
                        k = 1;
                        data[0] = (ushort)((bute.Length << 8) + bute[0]);
                        for (i = 1; i < Size; i++)
                        {
                            if (k < bute.Length)
                            {
                                data[i] = (ushort)(bute[k++] << 8);
                                if (k < bute.Length)
                                    data[i] += bute[k++];
                            }
                            else
                                data[i] = 0;
                        }
                    }
                }
                else
                {
                    if (bute.Length > 0 && bute.Length < Size * 2)
                    {
                        k = 1;
                        data[0] = (ushort)(bute.Length + (bute[0] << 8));
                        for (i = 1; i < Size; i++)
                        {
                            if (k < bute.Length)
                            {
                                data[i] = bute[k++];
                                if (k < bute.Length)
                                    data[i] += (ushort)(bute[k++] << 8);
                            }
                            else
                                data[i] = 0;
                        }
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Packs ASCII bytes two per word with no length prefix; with MSB_MCU false the first
        /// character of each pair goes in the high byte, so "ABC" with Size 2 gives {0x4142,
        /// 0x4300}, the unused byte and any further words staying zero.
        /// </summary>
        public static ushort[] StringToReg(String Value, Int32 Size)
        {
            ushort[] data = new ushort[Size];
            byte[] bute = Encoding.ASCII.GetBytes(Value);
            int i, k;

            if (RTUHelper.MSB_MCU == false)
            {
                // In this branch up to Size*2 bytes fit; an empty or longer string yields all-zero
                // words.
                if (bute.Length > 0 && bute.Length <= Size * 2)
                {
                    k = 0;
                    for (i = 0; i < Size; i++)
                    {
                        if (k < bute.Length)
                        {
                            data[i] = (ushort)(bute[k++] << 8);
                            if (k < bute.Length)
                                data[i] += bute[k++];
                        }
                        else
                            data[i] = 0;
                    }
                }
            }
            else
            {
                if (bute.Length > 0 && bute.Length < Size * 2)
                {
                    k = 0;
                    for (i = 0; i < Size; i++)
                    {
                        if (k < bute.Length)
                        {
                            data[i] = bute[k++];
                            if (k < bute.Length)
                                data[i] += (ushort)(bute[k++] << 8);
                        }
                        else
                            data[i] = 0;
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Reverses LStringToReg: the length comes from word 0, the first character from its other
        /// byte, then two characters per following word until that many bytes are collected.
        /// {0x4102, 0x0042} gives "AB"; a zero length returns NULL_VALUE, and if the array runs out
        /// first the remaining bytes stay zero.
        /// </summary>
        public static String RegToLString(ushort[] Value)
        {
            int sizeString;
            byte[] datas;
            int j, i;

            if (RTUHelper.MSB_MCU)
            {
                sizeString = Value[0] >> 8;
                if (sizeString > 0)
                {
                    datas = new byte[sizeString];
                    datas[0] = (byte)(Value[0] & 0xff);
                    j = 1;
                    i = 1;
                    while (i < Value.Length)
                    {
                        if (j < sizeString)
                            datas[j++] = (byte)((Value[i] >> 8) & 0xff);
                        // Stopping once the length is reached ignores any padding words after the
                        // string.
                        if (j < sizeString)
                            datas[j++] = (byte)(Value[i] & 0xff);
                        else break;
                        i++;
                    }
                    return Encoding.ASCII.GetString(datas);
                }
                else return ModbusDataField.NULL_VALUE;
            }
            else
            {
                sizeString = Value[0] & 0xff;
                if (sizeString > 0)
                {
                    datas = new byte[sizeString];
                    datas[0] = (byte)(Value[0] >> 8);
                    j = 1;
                    i = 1;
                    while (i < Value.Length)
                    {
                        if (j < sizeString)
                            datas[j++] = (byte)(Value[i] & 0xff);
                        if (j < sizeString)
                            datas[j++] = (byte)((Value[i] >> 8) & 0xff);
                        else break;
                        i++;
                    }
                    return Encoding.ASCII.GetString(datas);
                }
                else return ModbusDataField.NULL_VALUE;
            }
        }

        /// <summary>
        /// Reverses StringToReg for the non-MSB_MCU layout by emitting every word's high then low
        /// byte, so zero padding survives as '\0' characters: {0x4142, 0x4300} gives "ABC\0". The
        /// MSB_MCU branch instead reads a length from word 0 as RegToLString does.
        /// </summary>
        public static String RegToString(ushort[] Value)
        {
            int sizeString;
            byte[] datas;
            int i;

            if (RTUHelper.MSB_MCU)
            {
                sizeString = Value[0] >> 8;
                if (sizeString > 0)
                {
                    datas = new byte[sizeString];
                    datas[0] = (byte)(Value[0] & 0xff);
                    int j = 1, k = 1;
                    while (k < Value.Length)
                    {
                        if (j < sizeString)
                            datas[j++] = (byte)((Value[k] >> 8) & 0xff);
                        if (j < sizeString)
                            datas[j++] = (byte)(Value[k] & 0xff);
                        else break;
                        k++;
                    }
                    return Encoding.ASCII.GetString(datas);
                }
                else
                    return "";
            }
            else
            {
                // All words are decoded, two bytes each; an empty array returns an empty string.
                sizeString = Value.Length;
                if (sizeString > 0)
                {
                    datas = new byte[sizeString * 2];
                    for (i = 0; i < Value.Length; i++)
                    {
                        datas[i * 2] = (byte)(Value[i] >> 8);
                        datas[i * 2 + 1] = (byte)Value[i];
                    }
                    return Encoding.ASCII.GetString(datas);
                }
                else return "";
            }
        }

        /// <summary>
        /// Joins two words into a 32-bit pattern, high word first when MSB_MCU is false, then
        /// reinterprets it, so {0x3F80, 0x0000} gives 1.0f. GetBytes on the long returns eight
        /// bytes and ToSingle reads the first four, which on a little-endian host are the low 32
        /// bits.
        /// </summary>
        public static float RegToFloat32(ushort[] Value)
        {
            long val;

            if (RTUHelper.MSB_MCU)
            {
                val = ((Value[1] & 0xffff) << 16) + (Value[0] & 0xffff);
           }
            else
            {
                val = ((Value[0] & 0xffff) << 16) + (Value[1] & 0xffff);
            }
            byte[] bytes = BitConverter.GetBytes(val);
            return BitConverter.ToSingle(bytes, 0);
        }

        /// <summary>
        /// Joins two words high first when MSB_MCU is false; the addition wraps, so {0xFFFF,
        /// 0xFFFE} gives -2. A null array returns -1.
        /// </summary>
        public static Int32 RegToInt32(ushort[] Value)
        {
            if (RTUHelper.MSB_MCU)
            {
                if (Value != null)
                {
                    return ((Value[1] & 0xffff) << 16) + (Value[0] & 0xffff);
                }
                return -1;
            }
            else
            {
                if (Value != null)
                {
                    return ((Value[0] & 0xffff) << 16) + (Value[1] & 0xffff);
                }
                return -1;
            }
        }

        /// <summary>
        /// Builds the 64-bit pattern from four words, most significant first when MSB_MCU is false,
        /// and reinterprets it as a double, so {0x3FF0, 0, 0, 0} gives 1.0. The casts to long are
        /// needed because an int shifted by 32 or 48 would use the count modulo 32. A null array
        /// returns -1.
        /// </summary>
        public static Double RegToFloat64(ushort[] Value)
        {
            long val;

            if (RTUHelper.MSB_MCU)
            {
                if (Value != null)
                {
                    val = ((long)(Value[3] & 0xffff) << 48) + ((long)(Value[2] & 0xffff) << 32) +
                            ((long)(Value[1] & 0xffff) << 16) + (Value[0] & 0xffff);
                }
                else
                    return -1;
            }
            else
            {

                if (Value != null)
                {
                    val = ((long)(Value[0] & 0xffff) << 48) + ((long)(Value[1] & 0xffff) << 32) +
                            ((long)(Value[2] & 0xffff) << 16) + (Value[3] & 0xffff);
                }
                else
                    return -1;
            }
            byte[] bytes = BitConverter.GetBytes(val);
            return BitConverter.ToDouble(bytes, 0);
        }

        public static ushort[] UInt16ToReg(UInt16 Value)
        {
            ushort[] data = new ushort[1];
            data[0] = Value;
            return data;
        }
        #endregion
    }

    
}
