/*
 * Modbus TCP channel to unit 1 at a given host and port: Connect lazily opens a TcpClient and
 * builds an IP master over it, Close disposes both, and each register operation first checks
 * Connected. When not connected, the block read returns null and the writes return false without
 * touching the network; every Connect and Close is logged.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using Modbus.Device;
using it.dratefen.logger;

namespace it.dratefen.modbus
{
    internal class ModbusTCPIP : AModbusChannel
    {
        public int Port { get => _Port; set => _Port = value; }
        public string Address { get => _Address; set => _Address = value; }
        public override string ConnectionDevice { get { return _connectiondevice; } }

        private byte SlaveID = 1;
        private int _Port = 502;
        private int _Timeout = 1000;
        private string _Address = "";
        private TcpClient _TCPClient = null;
        private ModbusIpMaster _Master = null;
        private string _connectiondevice = "UNKNOWN";

        public ModbusTCPIP(string IP, int Port, int Timeout = 1000)
        {
            _connectiondevice = String.Format("{0}:{1}", IP, Port);
            _Address = IP;
            _Port = Port;
            _Timeout = Timeout;
        }

        public override bool Connected
        {
            get
            {
                if (_TCPClient != null)
                    return _TCPClient.Connected;

                return false;
            }
        }

        public override bool Connect()
        {
            // A client that has dropped is discarded through Close so a new one is created below
            // instead of reusing a dead socket.
            if (_TCPClient != null && !_TCPClient.Connected)
                Close();
            if (_TCPClient == null)
                _TCPClient = new TcpClient(_Address, _Port);

            // The master is built once per client; Close nulls it so the next Connect pairs a
            // fresh master with the fresh client.
            if (_Master == null)
            {
                _Master = ModbusIpMaster.CreateIp(_TCPClient);
                _Master.Transport.ReadTimeout = _Timeout;
                _Master.Transport.WriteTimeout = _Timeout;
            }
            Logger.Add(LogLevel.INFO, String.Format("Connected to {0}:{1}", _Address, _Port), null);
            return true;
        }

        public override bool Close()
        {
            if (_TCPClient != null)
            {
                _TCPClient.Close();
                _TCPClient = null;
            }
            _Master = null;
            Logger.Add(LogLevel.INFO, String.Format("Disconnected from {0}:{1}", _Address, Port), null);
            return true;
        }

        public override ushort[] ReadHoldingRegisters(ushort from, ushort count)
        {
            ushort[] data = null;

            if (Connected)
                data = _Master.ReadHoldingRegisters(SlaveID, from, count);

            return data;
        }

        public override ushort ReadHoldingRegister(ushort from, ushort data)
        {
            ushort[] values = null;

            if (Connected)
                values = _Master.ReadHoldingRegisters(SlaveID, from, 1);

            return values[0];
        }

        public override bool WriteHoldingRegisters(ushort from, ushort[] data)
        {
            if (Connected)
            {
                _Master.WriteMultipleRegisters(SlaveID, from, data);
                return true;
            }
            else
                return false;
        }

        public override bool WriteHoldingRegister(ushort from, ushort data)
        {
            if (Connected)
            {
                // A single value is sent as a one-element multiple-register write rather than a
                // single-register write.
                _Master.WriteMultipleRegisters(SlaveID, from, new ushort[] { data });
                return true;
            }
            else
                return false;
        }
    }
}
