using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using it.dratefen.types;
using Xunit;

namespace it.dratefen.modbus.tests
{
    // The device stand-in at the other end: a K60 on TCP and on the serial link, another machine on TCP.
    public class DeviceFixture : IDisposable
    {
        public const int K60_PORT = 15021;
        public const int OTHER_PORT = 15022;
        public static readonly string[] K60_IDENTITY = { "0=26368", "1=4000", "2=100", "3=30000", "6=7" };

        public string LibraryTty = Environment.GetEnvironmentVariable("LIBRARY_TTY");
        public List<string> TcpWrites;
        public List<string> SerialWrites;
        private List<Process> _devices = new List<Process>();

        public DeviceFixture()
        {
            Assert.False(String.IsNullOrEmpty(LibraryTty), "run the tests under stubs/serial-link");
            TcpWrites = Start(K60_PORT.ToString());
            Start(OTHER_PORT.ToString(), "0=4660");
            // The GetData test reads these back. 65531 is -5 as a 16-bit two's complement, and
            // 102=1, 103=2 give TOTAL as 1 * 65536 + 2 = 65538, high word first.
            SerialWrites = Start(Environment.GetEnvironmentVariable("DEVICE_TTY"), "100=65531", "101=321", "102=1", "103=2");
        }

        private List<string> Start(string where, params string[] presets)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RTUK60Device.dll"));
            info.ArgumentList.Add(where);
            foreach (string preset in K60_IDENTITY)
                info.ArgumentList.Add(preset);
            foreach (string preset in presets)
                info.ArgumentList.Add(preset);

            List<string> writes = new List<string>();
            ManualResetEventSlim listening = new ManualResetEventSlim(false);
            Process device = Process.Start(info);
            // The handler is attached before BeginOutputReadLine, so no line is missed. It runs on
            // another thread, hence the lock that After also takes. The Listening line is stored
            // as well, so every list starts with one line.
            device.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null)
                    return;
                if (e.Data.StartsWith("Listening"))
                    listening.Set();
                lock (writes)
                    writes.Add(e.Data);
            };
            device.BeginOutputReadLine();
            _devices.Add(device);
            Assert.True(listening.Wait(20000), "device stand-in did not start on " + where);
            return writes;
        }

        // The lines that the device printed after the first 'from' ones.
        public static List<string> After(List<string> writes, int from)
        {
            Thread.Sleep(300);
            lock (writes)
                return writes.GetRange(from, writes.Count - from);
        }

        // Stops the K60 on TCP and starts it again after a second, as when it is switched off and on.
        public void RestartTcpK60()
        {
            // Index 0 is the TCP K60 because the constructor starts it first. TcpWrites becomes a
            // new list, so a reference kept from before holds only the old process's lines.
            _devices[0].Kill();
            _devices[0].WaitForExit();
            Thread.Sleep(1000);
            TcpWrites = Start(K60_PORT.ToString());
        }

        public void UseTcp(int port)
        {
            RTUManager.Mode = ConnectionMode.TCPIP;
            RTUManager.IP = "127.0.0.1";
            RTUManager.Port = port;
            RTUManager.RTUFileName = Path.Combine(AppContext.BaseDirectory, "model.csv");
        }

        public void UseSerial()
        {
            RTUManager.Mode = ConnectionMode.SerialComm;
            RTUManager.RTUFileName = Path.Combine(AppContext.BaseDirectory, "model.csv");
        }

        public void Dispose()
        {
            foreach (Process device in _devices)
                device.Kill();
        }
    }

    // The caller's window, answering a confirmation with Answer.
    public class TestWorker : IWorkerForm
    {
        public MessageResult Answer = MessageResult.CONFIRM;
        public List<string> Messages = new List<string>();
        public List<int> Progress = new List<int>();
        private ManualResetEventSlim _finished = new ManualResetEventSlim(false);

        public void Update(int Percentage, MessageID Id, string Text)
        {
            lock (Progress)
                Progress.Add(Percentage);
        }

        public MessageResult ShowMessage(MessageType Type, MessageID Id, string Text)
        {
            // Every message is recorded and answered with Answer. Any type but CONFIRM releases
            // the 60 s wait in ShowForm.
            Messages.Add(Type + " " + Id + " " + Text);
            if (Type != MessageType.CONFIRM)
                _finished.Set();
            return Answer;
        }

        public void ShowForm()
        {
            Assert.True(_finished.Wait(60000), "update did not end");
        }

        public void HideForm()
        {
        }
    }

    /// <summary>
    /// xUnit builds one DeviceFixture for every class marked with this collection and runs those
    /// classes one at a time, since they share the processes and RTUManager's static settings.
    /// </summary>
    [CollectionDefinition("device", DisableParallelization = true)]
    public class DeviceCollection : ICollectionFixture<DeviceFixture>
    {
    }
}
