// Stand-in for the RTU K60 controller: a plain Modbus slave that serves 65536 holding registers
// (functions 3, 6 and 16) on 127.0.0.1:PORT (MBAP) or on a serial device path (RTU, CRC-16).
// Usage: RTUK60Device PORT|DEVICE [ADDRESS=VALUE ...]. It prints one line for each write that it receives.
using System;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Modbus.Device;

namespace it.dratefen.rtuk60device
{
    public class Program
    {
        private static ushort[] _registers = new ushort[65536];

        public static void Main(string[] args)
        {
            for (int i = 1; i < args.Length; i++)
            {
                string[] pair = args[i].Split('=');
                _registers[Convert.ToUInt16(pair[0])] = Convert.ToUInt16(pair[1]);
            }

            if (int.TryParse(args[0], out int port))
                ServeTcp(port);
            else
                ServeSerial(args[0]);
        }

        private static void ServeTcp(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}", port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => ServeClient(client)) { IsBackground = true }.Start();
            }
        }

        private static void ServeClient(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] head = new byte[7];
                try
                {
                    while (true)
                    {
                        stream.ReadExactly(head, 0, 7);
                        byte[] request = new byte[((head[4] << 8) | head[5]) - 1];
                        stream.ReadExactly(request, 0, request.Length);
                        byte[] answer = Process(request);
                        byte[] frame = new byte[7 + answer.Length];
                        Array.Copy(head, frame, 7);
                        frame[4] = (byte)((answer.Length + 1) >> 8);
                        frame[5] = (byte)(answer.Length + 1);
                        answer.CopyTo(frame, 7);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        private static void ServeSerial(string device)
        {
            SerialPort port = new SerialPort(device, 115200, Parity.None, 8, StopBits.One);
            port.Open();
            Console.WriteLine("Listening on {0}", device);
            Stream stream = port.BaseStream;
            while (true)
            {
                byte[] head = new byte[2];
                stream.ReadExactly(head, 0, 2);
                int rest = head[1] == 3 || head[1] == 6 ? 6 : head[1] == 16 ? 5 : 0;
                byte[] frame = new byte[2 + rest];
                head.CopyTo(frame, 0);
                stream.ReadExactly(frame, 2, rest);
                if (head[1] == 16)
                {
                    Array.Resize(ref frame, frame.Length + frame[6] + 2);
                    stream.ReadExactly(frame, 7, frame[6] + 2);
                }
                if (rest == 0)
                {
                    Thread.Sleep(50);
                    port.DiscardInBuffer();
                }
                else if (Crc16.Compute(frame, frame.Length) != 0)
                {
                    Console.WriteLine("Bad CRC, request dropped");
                    continue;
                }
                byte[] answer = Process(frame.AsSpan(1, Math.Max(1, frame.Length - 3)).ToArray());
                byte[] reply = Crc16.Frame(head[0], answer);
                stream.Write(reply, 0, reply.Length);
            }
        }

        private static byte[] Process(byte[] pdu)
        {
            byte function = pdu[0];
            if (function != 3 && function != 6 && function != 16)
                return new byte[] { (byte)(function | 0x80), 1 };

            int address = (pdu[1] << 8) | pdu[2];
            int count = function == 6 ? 1 : (pdu[3] << 8) | pdu[4];
            if (count < 1 || address + count > _registers.Length)
                return new byte[] { (byte)(function | 0x80), 2 };

            lock (_registers)
            {
                if (function == 3)
                {
                    byte[] answer = new byte[2 + 2 * count];
                    answer[0] = 3;
                    answer[1] = (byte)(2 * count);
                    for (int i = 0; i < count; i++)
                    {
                        answer[2 + 2 * i] = (byte)(_registers[address + i] >> 8);
                        answer[3 + 2 * i] = (byte)_registers[address + i];
                    }
                    return answer;
                }

                int first = function == 6 ? 3 : 6;
                string[] values = new string[count];
                for (int i = 0; i < count; i++)
                {
                    _registers[address + i] = (ushort)((pdu[first + 2 * i] << 8) | pdu[first + 1 + 2 * i]);
                    values[i] = _registers[address + i].ToString();
                }
                Console.WriteLine("WRITE {0}: {1}", address, String.Join(" ", values));
                return function == 6 ? pdu : pdu.AsSpan(0, 5).ToArray();
            }
        }
    }
}
