// Stand-in for NModbus4 (Modbus.Device): the Modbus masters, with the functions 3, 6 and 16 that the library calls.
using System.IO.Ports;
using System.Net.Sockets;

namespace Modbus.Device
{
    public interface IModbusSerialMaster
    {
        ModbusTransport Transport { get; }

        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);

        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    public abstract class ModbusMaster
    {
        private ModbusTransport _transport;

        protected ModbusMaster(ModbusTransport transport)
        {
            _transport = transport;
        }

        public ModbusTransport Transport { get { return _transport; } }

        /// <summary>
        /// Unlike NModbus4, which throws ArgumentException for more than 125 points, this stub
        /// sends any count and sizes the result from the answer's byte count, not from
        /// numberOfPoints.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] answer = _transport.UnicastMessage(slaveAddress, new byte[] { 3, (byte)(startAddress >> 8), (byte)startAddress, (byte)(numberOfPoints >> 8), (byte)numberOfPoints });
            ushort[] data = new ushort[answer[1] / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = (ushort)((answer[2 + 2 * i] << 8) | answer[3 + 2 * i]);
            return data;
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            _transport.UnicastMessage(slaveAddress, new byte[] { 6, (byte)(registerAddress >> 8), (byte)registerAddress, (byte)(value >> 8), (byte)value });
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] pdu = new byte[6 + 2 * data.Length];
            pdu[0] = 16;
            pdu[1] = (byte)(startAddress >> 8);
            pdu[2] = (byte)startAddress;
            pdu[3] = (byte)(data.Length >> 8);
            pdu[4] = (byte)data.Length;
            pdu[5] = (byte)(2 * data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                pdu[6 + 2 * i] = (byte)(data[i] >> 8);
                pdu[7 + 2 * i] = (byte)data[i];
            }
            _transport.UnicastMessage(slaveAddress, pdu);
        }
    }

    public class ModbusSerialMaster : ModbusMaster, IModbusSerialMaster
    {
        private ModbusSerialMaster(ModbusTransport transport) : base(transport)
        {
        }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(new RtuTransport(serialPort));
        }
    }

    public class ModbusIpMaster : ModbusMaster
    {
        private ModbusIpMaster(ModbusTransport transport) : base(transport)
        {
        }

        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return new ModbusIpMaster(new IpTransport(tcpClient));
        }
    }
}
