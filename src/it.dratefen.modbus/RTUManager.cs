/*
 * Static front end that drives a device through RTUModel: connection settings (serial or TCP,
 * chosen by Mode) and the model file path live in static fields, and CreateConnection builds and
 * configures a fresh RTUModel from them on every call. Connect, SendData and GetData each reset
 * LastError and then copy any error the model reports, so LastError describes only the latest
 * operation. RTUK60 adds device identification, a queue of pending register writes that
 * ReadTestRegs flushes before polling, and firmware-update helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modbus.Device;
using System.IO;
using it.dratefen.types;
using it.dratefen.logger;
using System.IO.Ports;

namespace it.dratefen.modbus
{
    public class RTUManager
    {
        /// <summary>
        /// Cached flag set by Connect, ConfigureCOM, ReadTestRegs and Close rather than a live
        /// check of the link.
        /// </summary>
        public static bool IsConnected { get => _connected; }

        public static string LastError = "";

        public static string RTUFileName = "";

        public static ConnectionMode Mode = ConnectionMode.SerialComm;

        public static bool RTUModelExists()
        {
            return File.Exists(RTUManager.RTUFileName);
        }

        protected static bool _connected = false;

        protected static string Com = "";
        protected static int Baud = 115200;
        protected static int Bit = 8;
        protected static Parity Parity = Parity.None;        
        protected static StopBits Stop = StopBits.One;

        public static string IP = "";
        public static int Port = 502;

        /// <summary>
        /// Stores the serial settings for later CreateConnection calls, then reads DEVICE_ID_LEN
        /// registers from DEVICE_ID_REG and returns them; a non-null result marks the manager
        /// connected. Exceptions are logged and give null with LastError set.
        /// </summary>
        public static ushort[] Connect(
                    string PORT,
                    int BaudRate,
                    int DataBits,
                    Parity ParityMode,
                    StopBits StopBitsData,
                    IWorkerForm Worker,
                    int Timeout,
                    ushort DEVICE_ID_REG,
                    ushort DEVICE_ID_LEN
            )
        {
            LastError = "";
            ushort[] data = null;
            try
            {
                Com = PORT;
                Baud = BaudRate;
                Bit = DataBits;
                Parity = ParityMode;
                Stop = StopBitsData;

                RTUModel Reg = CreateConnection(1000);
                if (Reg != null)
                {
                    data = Reg.ReadRegisters(DEVICE_ID_REG, DEVICE_ID_LEN);
                    if (Reg.LastError != null)
                        LastError = Reg.LastError.Message;

                    _connected = (data != null);
                }
                else
                {
                    LastError = "Unable to load model";
                    _connected = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Add(LogLevel.ERROR, ex.Message, ex);
                LastError = ex.Message;
                _connected = false;
            }

            return data;
        }

        public static void Close()
        {
            _connected = false;
        }

        /// <summary>
        /// Loads the register model from RTUFileName and sets up the RTU or TCP channel according
        /// to Mode; a load failure returns null with LastError set, while setup errors still return
        /// the model with LastError filled.
        /// </summary>
        public static RTUModel CreateConnection(int Timeout = 1000)
        {
            LastError = "";

            RTUModel Reg = new RTUModel();
            if (Reg.Load(RTUFileName))
            {
                if (Mode == ConnectionMode.SerialComm)
                {
                    Reg.SetupModbusRTU(Com, Baud, Bit, Parity, Stop, Timeout);
                }
                else
                {
                    Reg.SetupModbusTCP(IP, Port, Timeout);
                }

                if (Reg.LastError != null)
                    LastError = Reg.LastError.Message;

                return Reg;
            }
            else
            {
                LastError = "Unable to load model";
                return null;
            }
        }

        /// <summary>
        /// Assigns each name/value pair to the model register of that name and sends them all in
        /// one SendRegisters pass; returns that call's result, or false when the model cannot be
        /// loaded.
        /// </summary>
        public static bool SendData(Dictionary<string, string> Values, IWorkerForm Worker)
        {
            LastError = "";

            RTUModel Reg = CreateConnection(1000);
            if (Reg == null)
                return false;
            foreach (string Name in Values.Keys)
                Reg.SetRegister(Name, Values[Name]);

            bool res = Reg.SendRegisters(Worker);
            if (Reg.LastError != null)
                LastError = Reg.LastError.Message;

            return res;
        }

        /// <summary>
        /// Reads every register of a fresh model and returns the values as strings keyed by
        /// register name; Convert.ToString turns a null Value into an empty string. A load failure
        /// returns an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> GetData(IWorkerForm Worker)
        {
            LastError = "";

            Dictionary<string, string> res = new Dictionary<string, string>();

            RTUModel Reg = CreateConnection(1000);
            if (Reg == null)
                return res;
            bool ok = Reg.ReceiveRegister(Worker);
            if (!ok)
            {
                LastError = Reg.LastError.Message;
            }
            foreach (string name in Reg.Registers.Keys)
                res.Add(name, Convert.ToString(Reg.Registers[name].Value));

            if (Reg.LastError != null)
                LastError = Reg.LastError.Message;

            return res;
        }

    }


    /// <summary>
    /// Device-specific layer: identifies the device from the ID block and queues register commands
    /// for the next poll.
    /// </summary>
    public class RTUK60 : RTUManager
    {
        public static ushort REQ_EXE_ADDR = 9000;
        public static ushort MODBUS_EXE_FW_START = 64256;
        public static ushort MODBUS_EXE_FW_WRITE = 64257;
        public static ushort MODBUS_EXE_FW_END = 64258;
        public static ushort MODBUS_EXE_RESET = 1;
        public static ushort MODBUS_EXE_SD_UNMOUNT = 7;
        public static ushort MODBUS_EXE_RESET_CONFIG = 4;
        public static ushort MODBUS_EXE_SAVE_CONFIG = 5;

        public static int DEV_BUILD = 0;
        public static int DEV_BUILD_CODE = 0;
        public static int DEV_REV = 0;
        public static int DEV_CODE = 0;
        public static int DEV_MACHINE_ID = 0;

        /// <summary>
        /// Expected value of the first identity word; ConfigureCOM treats the device as connected
        /// only on a match.
        /// </summary>
        public static int MACHINE_ID = 0x6700;
        public static int FW_CODE = 4000;
        public static int FW_MIN_REV = 100;

        public static int FW_BUILD_RELEASE = 30000;
        public static int FW_BUILD_RC = 20000;
        public static int FW_BUILD_BETA = 10000;

        public static int FW_BOOT_READY = 0x9B1;

        public static string UNDEF = "UNKNOWN";

        public static ushort DEVICE_ID_REG = 0;
        public static ushort DEVICE_ID_LEN = 7;

        public static ushort DEVICE_TEST_REG = 0;
        public static ushort DEVICE_TEST_LEN = 32;

        /// <summary>
        /// Shared static queue: AppendCommand adds to it and ReadTestRegs sends its entries in
        /// insertion order and then empties it.
        /// </summary>
        protected static List<Command> _commands = new List<Command>();

        /// <summary>
        /// Connects over serial and validates the identity block: word 0 must equal MACHINE_ID,
        /// then words 1, 2, 3 and 6 give code, revision, build and build code, so DEVICE_ID_LEN
        /// must be at least 7.
        /// </summary>
        public static bool ConfigureCOM(
                        string COM,
                        int BaudRate,
                        int DataBits,
                        Parity ParityMode,
                        StopBits StopBitsData,
                        IWorkerForm Worker,
                        int Timeout
            )
        {
            LastError = "";

            try
            {
                Com = COM;
                Baud = BaudRate;
                Bit = DataBits;
                Parity = ParityMode;
                Stop = StopBitsData;

                Logger.Add(LogLevel.DEBUG, String.Format("READING FROM {0} LEN {1}", DEVICE_ID_REG, DEVICE_ID_LEN), null);
                ushort[] data = Connect(COM, BaudRate, DataBits, ParityMode, StopBitsData, Worker, Timeout, DEVICE_ID_REG, DEVICE_ID_LEN);
                // A null result from Connect makes this throw NullReferenceException, which the
                // catch below turns into a disconnected state like any other failure.
                if (data.Length == 0)
                    throw new Exception("No registers found!");

                if (data[0] == MACHINE_ID)
                {
                    DEV_MACHINE_ID = data[0];
                    DEV_CODE = data[1];
                    DEV_REV = data[2];
                    DEV_BUILD = data[3];
                    DEV_BUILD_CODE = data[6];

                    _connected = true;
                }
                else
                {
                    DEV_REV = 0;
                    DEV_MACHINE_ID = 0;
                    _connected = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Add(LogLevel.ERROR, ex.Message, ex);

                // Any failure clears the revision and machine id so identity values from an
                // earlier device do not linger.
                DEV_REV = 0;
                DEV_MACHINE_ID = 0;
                _connected = false;
            }

            return _connected;
        }

        /// <summary>
        /// Builds a fresh connection, flushes queued commands, then reads DEVICE_TEST_LEN registers
        /// from DEVICE_TEST_REG; returns null when the model cannot be loaded.
        /// </summary>
        public static ushort[] ReadTestRegs(IWorkerForm Worker)
        {
            RTUModel Reg = CreateConnection(1000);
            if (Reg == null)
                return null;
            if (_commands.Count > 0)
            {
                Logger.Add(LogLevel.DEBUG, String.Format("Sending commands: {0}", _commands.Count), null);
                foreach (Command c in _commands)
                {
                    // Type 0 writes the single Value to Reg; any other Type writes the Values
                    // array starting at Reg.
                    if (c.Type == 0)    //SET REGISTER
                        Reg.SendRegister(c.Reg, c.Value);
                    else
                        Reg.SendRegisters(c.Reg, c.Values, true);
                }
                // Once the loop completes the queue is emptied, so each command is sent on one
                // poll only.
                _commands.Clear();
            }
            else
                Logger.Add(LogLevel.DEBUG, "No commands to send.", null);

            ushort[] data = Reg.ReadRegisters(DEVICE_TEST_REG, DEVICE_TEST_LEN);

            // A model error after the poll marks the manager disconnected, which also makes
            // IsUpdatable false.
            if ( Reg.LastError != null )
            {
                _connected = false;
                LastError = Reg.LastError.Message;
            }

            return data;
        }

        public static void AppendCommand(Command Cmd)
        {
            _commands.Add(Cmd);
        }

        /// <summary>
        /// True when connected and the device revision is at most FW_MIN_REV: revision 100
        /// qualifies, 101 does not.
        /// </summary>
        public static bool IsUpdatable()
        {
            return ((DEV_REV <= FW_MIN_REV ) && _connected );
        }

        public static void UpdateFW(string Filename, IWorkerForm Worker)
        {
            RTUK60Updater Upd = new RTUK60Updater(Filename, Worker);            
            Upd.Run();
        }
    }




    /// <summary>
    /// One queued register write for ReadTestRegs, which decides from Type whether Value or Values
    /// is written at Reg.
    /// </summary>
    public class Command
    {
        int _type = 0;
        ushort _reg = 0;
        ushort _value = 0;
        ushort[] _values = null;

        public int Type { get => _type; set => _type = value; }
        public ushort Reg { get => _reg; set => _reg = value; }
        public ushort Value { get => _value; set => _value = value; }
        public ushort[] Values { get => _values; set => _values = value; }
    }

}
