// Stand-in for NModbus4 (Modbus.Device): the RTU and TCP (MBAP) framing of Modbus requests and answers.
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace Modbus.Device
{
    public abstract class ModbusTransport
    {
        /// <summary>
        /// These defaults are applied to the stream on every request in this stub. NModbus4 instead
        /// passes timeouts through to the serial port or socket, which default to infinite.
        /// </summary>
        public int ReadTimeout { get; set; } = 1000;
        public int WriteTimeout { get; set; } = 1000;
        public int Retries { get; set; } = 3;

        protected abstract Stream Stream { get; }

        protected abstract void Send(byte slave, byte[] pdu);

        protected abstract byte[] Receive(byte slave);

        internal byte[] UnicastMessage(byte slave, byte[] pdu)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    Stream.ReadTimeout = ReadTimeout;
                    Stream.WriteTimeout = WriteTimeout;
                    Send(slave, pdu);
                    byte[] answer = Receive(slave);
                    // An exception answer (function code with bit 0x80 set) raises
                    // InvalidOperationException here, while NModbus4 raises SlaveException. It is
                    // not retried, because the filter below retries only IOException and
                    // TimeoutException.
                    if (answer[0] == (pdu[0] | 0x80))
                        throw new InvalidOperationException(String.Format("Modbus exception {0} from slave {1}", answer[1], slave));
                    if (answer[0] != pdu[0])
                        throw new IOException(String.Format("Unexpected function {0} in answer", answer[0]));
                    return answer;
                }
                catch (Exception ex) when ((ex is IOException || ex is TimeoutException) && attempt < Retries)
                {
                }
            }
        }

        protected static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            stream.ReadExactly(data, 0, count);
            return data;
        }
    }

    internal class RtuTransport : ModbusTransport
    {
        private SerialPort _port;

        public RtuTransport(SerialPort port)
        {
            _port = port;
        }

        protected override Stream Stream { get { return _port.BaseStream; } }

        protected override void Send(byte slave, byte[] pdu)
        {
            byte[] frame = Crc16.Frame(slave, pdu);
            _port.DiscardInBuffer();
            _port.Write(frame, 0, frame.Length);
        }

        protected override byte[] Receive(byte slave)
        {
            byte[] head = ReadExactly(Stream, 3);
            int function = head[1];
            int rest = (function & 0x80) != 0 ? 0 : function == 3 ? head[2] : 3;
            byte[] frame = new byte[3 + rest + 2];
            head.CopyTo(frame, 0);
            ReadExactly(Stream, rest + 2).CopyTo(frame, 3);
            if (Crc16.Compute(frame, frame.Length) != 0)
                throw new IOException("Bad CRC in answer");
            if (frame[0] != slave)
                throw new IOException(String.Format("Answer from slave {0} instead of {1}", frame[0], slave));
            return frame.AsSpan(1, frame.Length - 3).ToArray();
        }
    }

    internal class IpTransport : ModbusTransport
    {
        private TcpClient _client;
        private ushort _transaction = 0;

        public IpTransport(TcpClient client)
        {
            _client = client;
        }

        protected override Stream Stream { get { return _client.GetStream(); } }

        protected override void Send(byte slave, byte[] pdu)
        {
            _transaction++;
            byte[] frame = new byte[pdu.Length + 7];
            frame[0] = (byte)(_transaction >> 8);
            frame[1] = (byte)_transaction;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = slave;
            pdu.CopyTo(frame, 7);
            Stream.Write(frame, 0, frame.Length);
        }

        protected override byte[] Receive(byte slave)
        {
            byte[] head = ReadExactly(Stream, 7);
            byte[] pdu = ReadExactly(Stream, ((head[4] << 8) | head[5]) - 1);
            if (((head[0] << 8) | head[1]) != _transaction)
                throw new IOException("Answer to another transaction");
            return pdu;
        }
    }
}
