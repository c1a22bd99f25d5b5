/*
 * Serial Modbus RTU channel: the constructor only configures a SerialPort, Connect opens it and
 * wraps it in an RTU master, and every read or write goes through that master to unit 1. Close
 * drops the master and closes the port, so Connect must run before any register access and again
 * after each Close.
 */
using System.Linq;
using System.IO.Ports;
using Modbus.Device;

namespace it.dratefen.modbus
{
    internal class ModbusRTU : AModbusChannel
    {
        public override string ConnectionDevice { get { return _connectiondevice; } }

        private string _connectiondevice = "UNKNOWN";
        private SerialPort _port = null;
        private IModbusSerialMaster _Modbus = null;
        /// <summary>
        /// Unit address sent with every request; nothing in this class changes it from 1.
        /// </summary>
        private byte SlaveID = 1;

        public ModbusRTU(string COM, int BaudRate, int DataBits, Parity ParityMode, StopBits StopBitsData, int Timeout = 1000)
        {
            _connectiondevice = COM;
            _port = new SerialPort(COM);
            _port.BaudRate = BaudRate;
            _port.DataBits = DataBits;            
            _port.Parity = ParityMode;
            _port.StopBits = StopBitsData;
            _port.Handshake = Handshake.None;
            // The Timeout argument sets only the port's own read and write timeouts in
            // milliseconds; the transport timeouts are set separately in Connect.
            _port.ReadTimeout = Timeout;
            _port.WriteTimeout = Timeout;
            _port.DtrEnable = true;
            _port.RtsEnable = true;
        }

        public override bool Connected
        {
            get
            {
                return _port.IsOpen;
            }
        }

        public override bool Connect()
        {
            _port.Open();
            // Open throws if the port cannot be opened, and in that case no master is built.
            _Modbus = ModbusSerialMaster.CreateRtu(_port);
            _Modbus.Transport.ReadTimeout = 1000;
            _Modbus.Transport.WriteTimeout = 1000;
            // Transport timeouts are fixed here at 1000 ms whatever the constructor received, and
            // a failed request is retried up to three times before the library raises an error.
            _Modbus.Transport.Retries = 3;
            return true;
        }

        public override bool Close()
        {
            _Modbus = null;
            _port.Close();
            return true;
        }

        public override ushort[] ReadHoldingRegisters(ushort from, ushort count)
        {
            return _Modbus.ReadHoldingRegisters(SlaveID, from, count);
        }

        public override ushort ReadHoldingRegister(ushort from, ushort data)
        {
            return _Modbus.ReadHoldingRegisters(SlaveID, from, 1)[0];
        }

        public override bool WriteHoldingRegisters(ushort from, ushort[] data)
        {
            _Modbus.WriteMultipleRegisters(SlaveID, from, data);
            // Always true: failures surface as exceptions from the master rather than as a false
            // result.
            return true;
        }

        public override bool WriteHoldingRegister(ushort from, ushort data)
        {
            _Modbus.WriteSingleRegister(SlaveID, from, data);
            return true;
        }
    }
}
