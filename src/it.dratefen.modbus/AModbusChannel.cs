/*
 * Declares the transport-independent contract that the serial RTU and TCP channels implement:
 * opening and closing a link, and reading or writing Modbus holding registers by start address.
 */
namespace it.dratefen.modbus
{
    internal abstract class AModbusChannel
    {
        public abstract bool Connected { get; }

        public abstract bool Connect();

        public abstract bool Close();

        public abstract ushort[] ReadHoldingRegisters(ushort from, ushort count);

        public abstract ushort ReadHoldingRegister(ushort from, ushort data);

        public abstract bool WriteHoldingRegisters(ushort from, ushort[] data);

        public abstract bool WriteHoldingRegister(ushort from, ushort data);

        public abstract string ConnectionDevice { get; }
    }
}
