/*
 * A console example that connects to a Modbus device and runs one job on it. The first argument is
 * either a serial device name or HOST:PORT, which switches to TCP/IP. It exits with 1 if
 * RTUK60.ConfigureCOM fails; otherwise it prints the firmware identity and runs the job named by
 * the third argument: a firmware update, a test-register read after queued commands, or a tag
 * write. Write and no job both end by printing every tag. ConsoleWorker is the IWorkerForm the
 * calls report to.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using it.dratefen.modbus;
using it.dratefen.types;

namespace it.dratefen.example
{
    // The caller's window: progress and messages on the console.
    public class ConsoleWorker : IWorkerForm
    {
        /// <summary>
        /// Set by the first message that is not a confirmation request, and never reset, so
        /// ShowForm blocks only until that message and returns at once afterwards.
        /// </summary>
        private ManualResetEventSlim _finished = new ManualResetEventSlim(false);

        public void Update(int Percentage, MessageID Id, string Text)
        {
            Console.WriteLine("{0,3}% {1} {2}", Percentage, Id, Text);
        }

        public MessageResult ShowMessage(MessageType Type, MessageID Id, string Text)
        {
            Console.WriteLine("{0} {1} {2}", Type, Id, Text);
            // ERROR and OK messages release ShowForm and answer CONFIRM without asking the user.
            if (Type != MessageType.CONFIRM)
            {
                _finished.Set();
                return MessageResult.CONFIRM;
            }
            Console.Write("Confirm? [y/n] ");
            // Only "y" confirms, after trimming and lowering; any other input, or end of input
            // (null), cancels.
            return Console.ReadLine()?.Trim().ToLower() == "y" ? MessageResult.CONFIRM : MessageResult.CANCEL;
        }

        public void ShowForm()
        {
            _finished.Wait();
        }

        public void HideForm()
        {
        }
    }

    public class Program
    {
        // Usage: example SERIAL_DEVICE|HOST:PORT MODEL [write TAG=VALUE ... | test REG=VALUE ... | update FILE]
        public static int Main(string[] args)
        {
            ConsoleWorker worker = new ConsoleWorker();
            // An argument with exactly one colon, such as host:502, selects TCP/IP; a non-numeric
            // port makes Convert.ToInt32 throw FormatException. Anything else leaves the mode
            // unchanged.
            string[] host = args[0].Split(':');
            if (host.Length == 2)
            {
                RTUManager.Mode = ConnectionMode.TCPIP;
                RTUManager.IP = host[0];
                RTUManager.Port = Convert.ToInt32(host[1]);
            }
            RTUManager.RTUFileName = args[1];

            // args[0] goes in as the port name in both modes, at 115200 baud with 8 data bits, no
            // parity and one stop bit.
            if (!RTUK60.ConfigureCOM(args[0], 115200, 8, Parity.None, StopBits.One, worker, 1000))
            {
                Console.WriteLine("Device not found: " + RTUManager.LastError);
                return 1;
            }
            // Built from the RTUK60 device fields, used only for its revision label.
            FirmwareInfo device = new FirmwareInfo { MACHINE_ID = RTUK60.DEV_MACHINE_ID, CODE = RTUK60.DEV_CODE, REVISION = RTUK60.DEV_REV, BUILD = RTUK60.DEV_BUILD };
            Console.WriteLine("Device {0:X4} code {1} revision {2} build {3} build code {4}: {5}, updatable {6}",
                RTUK60.DEV_MACHINE_ID, RTUK60.DEV_CODE, RTUK60.DEV_REV, RTUK60.DEV_BUILD, RTUK60.DEV_BUILD_CODE, device.GetRevisionLabel(), RTUK60.IsUpdatable());

            // With no third argument, or an unknown one, no job branch matches and only the tag
            // listing below runs.
            string job = args.Length > 2 ? args[2] : "";
            if (job == "update")
            {
                RTUK60.UpdateFW(args[3], worker);
                return 0;
            }
            if (job == "test")
            {
                for (int i = 3; i < args.Length; i++)
                {
                    // Each REG=VALUE gives two unsigned 16-bit numbers, so 40=7 queues Type 0, Reg
                    // 40, Value 7. A number over 65535 throws OverflowException.
                    string[] pair = args[i].Split('=');
                    RTUK60.AppendCommand(new Command { Type = 0, Reg = Convert.ToUInt16(pair[0]), Value = Convert.ToUInt16(pair[1]) });
                }
                ushort[] regs = RTUK60.ReadTestRegs(worker);
                Console.WriteLine("Test registers: " + String.Join(" ", regs));
                return 0;
            }
            if (job == "write")
            {
                Dictionary<string, string> values = new Dictionary<string, string>();
                for (int i = 3; i < args.Length; i++)
                {
                    // Splitting into at most two parts lets a value contain '=', so name=a=b
                    // stores "a=b" under "name". A repeated tag keeps its last value.
                    string[] pair = args[i].Split('=', 2);
                    values[pair[0]] = pair[1];
                }
                RTUManager.SendData(values, worker);
            }
            foreach (KeyValuePair<string, string> tag in RTUManager.GetData(worker))
                Console.WriteLine("{0}={1}", tag.Key, tag.Value);
            return 0;
        }
    }
}
