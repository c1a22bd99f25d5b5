using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using it.dratefen.types;
using Xunit;

namespace it.dratefen.modbus.tests
{
    [Collection("device")]
    public class RTUK60Tests
    {
        private DeviceFixture _devices;
        private TestWorker _worker = new TestWorker();

        public RTUK60Tests(DeviceFixture devices)
        {
            _devices = devices;
        }

        /// <summary>
        /// Over TCP the port name is empty, and the link used is the one chosen by UseTcp or
        /// UseSerial.
        /// </summary>
        private bool Identify(string com)
        {
            return RTUK60.ConfigureCOM(com, 115200, 8, Parity.None, StopBits.One, _worker, 1000);
        }

        private bool IdentifyTcp(int port)
        {
            _devices.UseTcp(port);
            return Identify("");
        }

        // A firmware image of 0xFF but for its first bytes and its firmware info: machine 0x6701, code 4000, revision 101, build 30000.
        private static string MakeImage()
        {
            byte[] image = Enumerable.Repeat((byte)0xFF, 0x80000).ToArray();
            image[0] = (byte)'K';
            ushort[] info = { 0, 1, 0x6701, 4000, 101, 30000 };
            for (int i = 0; i < info.Length; i++)
                BitConverter.GetBytes(info[i]).CopyTo(image, 520176 + 2 * i);
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, image);
            return file;
        }

        [Fact]
        public void IdentifiesK60OnSerialPort()
        {
            _devices.UseSerial();
            ushort[] regs = RTUManager.Connect(_devices.LibraryTty, 115200, 8, Parity.None, StopBits.One, _worker, 1000, 0, 7);
            Assert.Equal(new ushort[] { 26368, 4000, 100, 30000, 0, 0, 7 }, regs);

            Assert.True(Identify(_devices.LibraryTty));
            Assert.True(RTUManager.IsConnected);
            Assert.Equal(new[] { 0x6700, 4000, 100, 30000, 7 }, new[] { RTUK60.DEV_MACHINE_ID, RTUK60.DEV_CODE, RTUK60.DEV_REV, RTUK60.DEV_BUILD, RTUK60.DEV_BUILD_CODE });
        }

        [Fact]
        public void IdentifiesK60OverTcp()
        {
            Assert.True(IdentifyTcp(DeviceFixture.K60_PORT));
            Assert.True(RTUManager.IsConnected);
            Assert.Equal(0x6700, RTUK60.DEV_MACHINE_ID);
            Assert.Equal(7, RTUK60.DEV_BUILD_CODE);
        }

        [Fact]
        public void GetDataReadsEveryTagDecodedByType()
        {
            _devices.UseSerial();
            Assert.True(Identify(_devices.LibraryTty));

            Dictionary<string, string> data = RTUManager.GetData(_worker);

            Assert.Equal(new[] { "SETPOINT", "COUNTER", "TOTAL", "TEMPERATURE", "ENERGY", "SERIAL", "NAME" }, data.Keys);
            Assert.Equal("-5", data["SETPOINT"]);
            Assert.Equal("321", data["COUNTER"]);
            Assert.Equal("65538", data["TOTAL"]);
            Assert.Equal(ModbusDataField.NULL_VALUE, data["NAME"]);
            Assert.Contains(85, _worker.Progress);
        }

        [Fact]
        public void SendDataWritesOnlyTheNamedTags()
        {
            Assert.True(IdentifyTcp(DeviceFixture.K60_PORT));
            int from = _devices.TcpWrites.Count;

            Assert.True(RTUManager.SendData(new Dictionary<string, string> { { "SETPOINT", "-5" }, { "TOTAL", "-70000" }, { "NAME", "pump-1" } }, _worker));

            List<string> writes = DeviceFixture.After(_devices.TcpWrites, from);
            // Only the three named tags are written, each in one request. -5 is 65531. -70000 as
            // 32 bits is 0xFFFEEE90, sent as high word 65534, then low word 61072. pump-1 fills 8
            // registers whose bytes, low byte first, are 6, the six characters and zeros.
            Assert.Equal(new[] { "WRITE 100: 65531", "WRITE 102: 65534 61072", "WRITE 114: 28678 28021 11632 49 0 0 0 0" }, writes);
            Dictionary<string, string> data = RTUManager.GetData(_worker);
            Assert.Equal("-5", data["SETPOINT"]);
            Assert.Equal("-70000", data["TOTAL"]);
            Assert.Equal("pump-1", data["NAME"]);
        }

        [Fact]
        public void SendDataSkipsAnUnknownTagWithAWarning()
        {
            Assert.True(IdentifyTcp(DeviceFixture.K60_PORT));
            int from = _devices.TcpWrites.Count;
            StringWriter log = new StringWriter();
            TextWriter stderr = Console.Error;
            // Console.Error is process-wide, so the finally block puts it back even if SendData
            // throws.
            Console.SetError(log);
            try
            {
                Assert.True(RTUManager.SendData(new Dictionary<string, string> { { "BOGUS", "1" } }, _worker));
            }
            finally
            {
                Console.SetError(stderr);
            }

            Assert.Empty(DeviceFixture.After(_devices.TcpWrites, from));
            Assert.Contains("WARN   TAG BOGUS NOT FOUND", log.ToString());
        }

        [Fact]
        public void ReadTestRegsSendsTheQueuedCommands()
        {
            Assert.True(IdentifyTcp(DeviceFixture.K60_PORT));
            RTUK60.AppendCommand(new Command { Type = 0, Reg = 20, Value = 5 });
            RTUK60.AppendCommand(new Command { Type = 1, Reg = 21, Values = new ushort[] { 6, 7 } });

            // The values 5, 6 and 7 at registers 20 to 22 show that both queued commands reached
            // the device before ReadTestRegs read its 32 registers from 0.
            ushort[] regs = RTUK60.ReadTestRegs(_worker);

            Assert.Equal(32, regs.Length);
            Assert.Equal(26368, regs[0]);
            Assert.Equal(new ushort[] { 5, 6, 7 }, regs.Skip(20).Take(3));
        }

        [Fact]
        public void UpdateFWWritesTheChunksThatAreNotEmpty()
        {
            Assert.True(IdentifyTcp(DeviceFixture.K60_PORT));
            Assert.True(RTUK60.IsUpdatable());
            int from = _devices.TcpWrites.Count;

            RTUK60.UpdateFW(MakeImage(), _worker);

            // Revision 100 of the identified K60 and revision 101 in the image give the labels
            // v01.00 and v01.01.
            Assert.Equal(new[] { "CONFIRM UPDATING_ASK_CONFIRM v01.00 > v01.01", "OK UPDATING_DONE " }, _worker.Messages);
            List<string> writes = DeviceFixture.After(_devices.TcpWrites, from);
            // Three writes come before the data and two after. Of the 4096 blocks of 128 bytes,
            // only the two that are not all 0xFF are sent.
            Assert.Equal(new[] { "WRITE 9000: 7", "WRITE 9000: 4", "WRITE 9000: 64256" }, writes.Take(3));
            Assert.StartsWith("WRITE 9000: 64257 0 0 19455 65535 ", writes[3]);
            Assert.StartsWith("WRITE 9000: 64257 61312 7 65535 ", writes[4]);
            // A block write holds 67 values: 64257, two address words with the low word first, and
            // 64 data words with each word's first byte high. The first block starts with 19455,
            // which is 0x4BFF from 'K' and 0xFF. The second block's address is 7 * 65536 + 61312 =
            // 520064, the block that holds the info at 520176.
            Assert.Equal(2 + 67, writes[4].Split(' ').Length);
            Assert.Equal(new[] { "WRITE 9000: 64258", "WRITE 9000: 1" }, writes.Skip(5));
            Assert.Contains(100, _worker.Progress);
        }

        [Fact]
        public void UpdateFWGetsThroughAFailedTryAndADeviceRestart()
        {
            string image = Path.GetTempFileName();
            File.WriteAllBytes(image, new byte[0x80000]);
            TestWorker failed = new TestWorker();
            // The other machine fails identification, so UpdateFW only reports an error.
            Assert.False(IdentifyTcp(DeviceFixture.OTHER_PORT));
            RTUK60.UpdateFW(image, failed);
            Assert.Equal("ERROR ERROR_GENERIC RTU not found! [00]", failed.Messages.Last());

            Assert.True(IdentifyTcp(DeviceFixture.K60_PORT));
            List<string> before = _devices.TcpWrites;
            int from = before.Count;
            // Once 100 lines follow the noted count, the K60 is killed and restarted in
            // mid-update, and the update must go on against the new process.
            Task restart = Task.Run(() =>
            {
                while (DeviceFixture.After(before, from).Count < 100) { }
                _devices.RestartTcpK60();
            });
            RTUK60.UpdateFW(image, _worker);
            restart.Wait();

            Assert.Equal("OK UPDATING_DONE ", _worker.Messages.Last());
            List<string> after = DeviceFixture.After(_devices.TcpWrites, 1);
            Assert.Equal(new[] { "WRITE 9000: 64258", "WRITE 9000: 1" }, after.Skip(after.Count - 2));
            // An all-zero image has no block that is all 0xFF, so 524288 / 128 = 4096 blocks are
            // written. The count is the old process's lines less the three leading writes, plus
            // the new process's lines less its Listening line and the two closing writes. One
            // extra write around the restart is allowed.
            Assert.InRange(DeviceFixture.After(before, from).Count - 3 + after.Count - 2, 4096, 4097);
        }

        [Fact]
        public void DeclinedUpdateWritesNothing()
        {
            Assert.True(IdentifyTcp(DeviceFixture.K60_PORT));
            int from = _devices.TcpWrites.Count;
            // This change stays within the test, because each test has its own TestWorker.
            _worker.Answer = MessageResult.CANCEL;

            RTUK60.UpdateFW(MakeImage(), _worker);

            Assert.Single(_worker.Messages);
            Assert.Empty(DeviceFixture.After(_devices.TcpWrites, from));
        }

        [Fact]
        public void ConfigureCOMRefusesAnotherMachineAndAMissingModel()
        {
            // The other machine reads 4660 at register 0, so identification fails and
            // DEV_MACHINE_ID is left at 0.
            Assert.False(IdentifyTcp(DeviceFixture.OTHER_PORT));
            Assert.False(RTUManager.IsConnected);
            Assert.Equal(0, RTUK60.DEV_MACHINE_ID);

            _devices.UseTcp(DeviceFixture.K60_PORT);
            RTUManager.RTUFileName = "missing.csv";
            // Without a model file, identification fails, and SendData, GetData and ReadTestRegs
            // fail after it with the same LastError.
            Assert.False(Identify(""));
            Assert.Equal("Unable to load model", RTUManager.LastError);
            Assert.False(RTUManager.SendData(new Dictionary<string, string> { { "SETPOINT", "1" } }, _worker));
            Assert.Empty(RTUManager.GetData(_worker));
            Assert.Null(RTUK60.ReadTestRegs(_worker));
            Assert.Equal("Unable to load model", RTUManager.LastError);
        }

        [Fact]
        public void FirmwareCompatibilityWithTheIdentifiedDevice()
        {
            Assert.True(IdentifyTcp(DeviceFixture.K60_PORT));

            // Each refused case below differs from this accepted one: model 2, code 4001, revision
            // 99, or machine 0x6801.
            FirmwareInfo firmware = new FirmwareInfo { MACHINE_ID = 0x6701, MODEL = 1, CODE = 4000, REVISION = 101, BUILD = 30000 };
            Assert.True(firmware.IsFirmwareMachineCompatible);
            Assert.True(firmware.IsRtuModelCompatible(1));
            Assert.False(firmware.IsRtuModelCompatible(2));
            Assert.False(new FirmwareInfo { MACHINE_ID = 0x6701, MODEL = 1, CODE = 4001, REVISION = 101 }.IsRtuModelCompatible(1));
            Assert.False(new FirmwareInfo { MACHINE_ID = 0x6701, MODEL = 1, CODE = 4000, REVISION = 99 }.IsRtuModelCompatible(1));
            FirmwareInfo other = new FirmwareInfo { MACHINE_ID = 0x6801, MODEL = 1, CODE = 4000, REVISION = 101 };
            Assert.False(other.IsFirmwareMachineCompatible);
            Assert.False(other.IsRtuModelCompatible(1));
        }

        /// <summary>
        /// Per these cases, build 30000 gives a plain v label. A lower build gives x and a letter
        /// taken from its ten-thousands digit (0 to A, 1 to B, 2 to C), then the remaining digits
        /// as two two-digit fields, so 20304 becomes C03.04. Revision 101 shows as 01.01, and a
        /// different code or machine gives UNKNOWN.
        /// </summary>
        [Theory]
        [InlineData(0x6701, 4000, 101, 30000, "v01.01")]
        [InlineData(0x6701, 4000, 101, 20304, "x01.01 C03.04")]
        [InlineData(0x6701, 4000, 101, 10304, "x01.01 B03.04")]
        [InlineData(0x6701, 4000, 101, 304, "x01.01 A03.04")]
        [InlineData(0x6701, 4000, 99, 30000, "v00.99")]
        [InlineData(0x6701, 4001, 101, 30000, "UNKNOWN")]
        [InlineData(0x6801, 4000, 101, 30000, "UNKNOWN")]
        public void RevisionLabel(int machine, int code, int revision, int build, string label)
        {
            Assert.Equal(label, new FirmwareInfo { MACHINE_ID = machine, CODE = code, REVISION = revision, BUILD = build }.GetRevisionLabel());
        }

        [Theory]
        [InlineData(ModbusDataType.INT16, "-5", 1)]
        [InlineData(ModbusDataType.UINT16, "65000", 1)]
        [InlineData(ModbusDataType.INT32, "-70000", 2)]
        [InlineData(ModbusDataType.FLOAT32, "21.5", 2)]
        [InlineData(ModbusDataType.FLOAT64, "-1234.5678", 4)]
        [InlineData(ModbusDataType.STRING, "AB12CD34", 4)]
        [InlineData(ModbusDataType.LSTRING, "pump-1", 8)]
        public void RegisterRoundTrip(string type, string value, int length)
        {
            ModbusRegister sent = new ModbusRegister { Type = type, Lenght = (ushort)length };
            // The cast to object picks the overload that parses text, while the array overload
            // below decodes registers.
            sent.SetValue((object)value);
            ushort[] regs = sent.GetValue();
            Assert.Equal(length, regs.Length);

            ModbusRegister read = new ModbusRegister { Type = type, Lenght = (ushort)length };
            read.SetValue(regs);
            Assert.Equal(sent.Value, read.Value);
        }

        [Fact]
        public void LoadReadsALineOfEachType()
        {
            RTUModel model = new RTUModel();
            Assert.True(model.Load(Path.Combine(AppContext.BaseDirectory, "model.csv")));

            Assert.Equal(new[] { "INT16", "UINT16", "INT32", "FLOAT32", "FLOAT64", "STRING", "LSTRING" }, model.Registers.Values.Select(r => r.Type));
            Assert.Equal(new ushort[] { 1, 1, 2, 2, 4, 4, 8 }, model.Registers.Values.Select(r => r.Lenght));
            // Each address is the previous one plus that register's length: 100, 101, 102, 104,
            // 106, 110, 114.
            Assert.Equal(new ushort[] { 100, 101, 102, 104, 106, 110, 114 }, model.Registers.Values.Select(r => r.RegAddress));
        }
    }
}
