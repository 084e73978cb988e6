using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;
using Bravibex.IO;
using Xunit;

namespace Bravibex.Tests
{
    /// <summary>
    /// Runs the serial device stand-in (stubs/serial/start.sh) on a port name of its own.
    /// </summary>
    public sealed class SerialDevice : IDisposable
    {
        private readonly Process socat;

        /// <summary>
        /// A random suffix gives every fixture its own device path, so concurrent runs never share
        /// one.
        /// </summary>
        public string Port { get; } = "/tmp/ttyCOM-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public SerialDevice()
        {
            // Fail here with a readable message when the run was started without the modemlines.so
            // preload that this device setup relies on.
            Assert.Contains("modemlines.so", Environment.GetEnvironmentVariable("LD_PRELOAD") ?? "");
            socat = Process.Start(new ProcessStartInfo("bash", Path.Combine(NodeStub.StubsFolder, "serial", "start.sh") + " " + Port) { UseShellExecute = false });
            // start.sh creates the port in the background. Wait until the path exists before any
            // test connects.
            UI.Pump(() => File.Exists(Port));
        }

        public void Dispose()
        {
            socat.Kill();
            // Wait for the exit so the device is gone before the next fixture starts another one.
            socat.WaitForExit();
        }
    }

    public class SerialTests : IClassFixture<SerialDevice>
    {
        /// <summary>
        /// Reaches the protected receive path, since Mono never raises SerialPort.DataReceived.
        /// </summary>
        private class TestComPort : ComPort
        {
            public bool ErrorShown;

            public TestComPort(string portName) : base(portName, 115200) { }

            public SerialPort Port => serialPort;

            public void Receive(string expected)
            {
                // Only the length of expected is used: wait up to 5 s until at least that many
                // bytes arrived, then read them in one pass.
                UI.Pump(() => serialPort.BytesToRead > 0 && serialPort.BytesToRead >= expected.Length, 5000);
                ReadData(serialPort);
            }

            public void Feed(string input) => Parse(input);

            public override void ShowErrorMassage() => ErrorShown = true;
        }

        private readonly SerialDevice device;

        public SerialTests(SerialDevice device)
        {
            this.device = device;
        }

        [Fact]
        public void ComPortSendsReceivesParsesAndLogs()
        {
            TestComPort port = new TestComPort(device.Port);
            List<string> lines = new List<string>();
            List<string> batch = null;
            // The line arrives as sender, not in the event arguments.
            port.DataReceivedEventHandler += (sender, e) => lines.Add((string)sender);
            port.DataReceivedFinishedEventHandler += (sender, e) => batch = (List<string>)sender;
            string log = Path.GetTempFileName();
            port.StartLogging();

            Assert.True(port.Connect());
            Assert.True(port.Send("measure T=21.5(C)"));
            Assert.Equal("measure", port.ThisCommand.Name);
            port.Receive("OK measure T=21.5(C)\r\n");
            Assert.Equal("OK measure T=21.5(C)", port.DataLine);
            // Fields split at blanks, '=', '(' and ')', so this line gives five.
            Assert.Equal(new[] { "OK", "measure", "T", "21.5", "C" }, port.DataArray);
            Assert.Equal(new[] { "OK measure T=21.5(C)" }, lines);
            Assert.Equal(lines, batch);
            port.WaitFor("T=21.5");

            port.SendByte(Encoding.ASCII.GetBytes("raw\n"), 0, 4);
            port.Receive("OK raw\r\n");
            Assert.Equal("OK raw", port.DataLine);

            port.StopLogging(true, log);
            string text = File.ReadAllText(log);
            Assert.Contains("TX: measure T=21.5(C)", text);
            // The log keeps the ANSI colour codes that are put around "OK" in received lines.
            Assert.Contains("RX: \u001b[32mOK\u001b[0m raw", text);

            // A missing path leaves the port disconnected, but the new name is still taken.
            port.ChangePort("/tmp/ttyCOM-none");
            Assert.False(port.Connected);
            Assert.Equal("/tmp/ttyCOM-none", port.PortName);
            port.Disconnect();
        }

        [Fact]
        public void ComPortDisconnectClosesThePort()
        {
            TestComPort port = new TestComPort(device.Port);
            Assert.True(port.Connect());
            SerialPort serial = port.Port;
            port.Disconnect();
            Assert.False(port.Connected);
            Assert.False(serial.IsOpen);
        }

        [Fact]
        public void ComPortClosesItsPortWhenASendFails()
        {
            TestComPort port = new TestComPort(device.Port);
            Assert.True(port.Connect());
            SerialPort first = port.Port;
            // Registered before the send because the error box is modal and would block it.
            UI.AnswerMessageBox("OK");
            // Two bytes from a one-byte array make the write fail. The port must close, and the
            // following Send must still succeed.
            port.SendByte(new byte[1], 0, 2);
            Assert.False(first.IsOpen);
            Assert.True(port.Send("again"));
            port.Receive("OK again\r\n");
            Assert.Equal("OK again", port.DataLine);
            port.Disconnect();
        }

        [Fact]
        public void ComPortWithoutAComPortNameReportsTheDeviceOff()
        {
            // Unlike the fixture's /tmp/ttyCOM- names, this one has no "COM" in it. Connect must
            // fail and show the error.
            TestComPort port = new TestComPort("/tmp/ttyUSB0");
            Assert.False(port.Connect());
            Assert.True(port.ErrorShown);
        }

        [Fact]
        public void ComPortParseSplitsLinesAndStripsAnsiCodes()
        {
            TestComPort port = new TestComPort(device.Port);
            // Feed parses without a port. Cursor and colour escapes are dropped, and trailing text
            // without a line end still counts as a line.
            port.Feed("\u001b[2J\u001b[1;1Hfirst: 1,2\r\n\u001b[31mU=3.3\tV\u001b[0m");
            Assert.Equal(new[] { "first: 1,2", "U=3.3\tV" }, port.DataLineList);
            Assert.Equal(new[] { "U", "3.3", "V" }, port.DataArray);
            // ':' and ',' split too, and empty fields are dropped.
            Assert.Equal(new[] { "first", "1", "2" }, port.DataArrayList[0]);
        }

        [Fact]
        public void ComPortWaitsAnswerAndTimeOut()
        {
            TestComPort port = new TestComPort(device.Port);
            port.Feed("busy\r\nready 2\r\n");
            // Returns the first line that holds any of the words and skips "busy".
            Assert.Equal("ready 2", port.WaitForOR(new[] { "ready", "error" }));
            // With timeout 0 and no further match it returns "" rather than throwing, yet for
            // "#get_data" it throws.
            Assert.Equal("", port.WaitForOR(new[] { "ready" }, 0));
            Assert.Throws<Exception>(() => port.WaitForOR(new[] { "#get_data" }, 0));

            Stopwatch watch = Stopwatch.StartNew();
            Exception timeout = Assert.Throws<Exception>(() => port.WaitFor("never", 1));
            // The timeout is in seconds: 1 must take between 1 and 1.9 s.
            Assert.InRange(watch.Elapsed.TotalSeconds, 1, 1.9);
            Assert.Equal("No response: never", timeout.Message);
        }

        private static void ReceiveNew(ComPortNew port)
        {
            // ComPortNew keeps its port and handler private, and its receive path is not raised by
            // itself here, so both are reached by reflection.
            SerialPort serial = (SerialPort)typeof(ComPortNew).GetField("serialPort", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(port);
            UI.Pump(() => serial.BytesToRead > 0, 5000);
            // Only the first byte is waited for. The pause lets the rest of the reply arrive
            // before one read.
            Thread.Sleep(100);
            typeof(ComPortNew).GetMethod("DataReceived", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(port, new object[] { serial, null });
        }

        [Fact]
        public void ComPortNewConnectsSendsReceivesAndLogs()
        {
            ComPortNew port = new ComPortNew(device.Port, 115200);
            int changes = 0;
            List<string> log = new List<string>();
            List<string> lines = new List<string>();
            port.ConnectionChanged += sender => changes++;
            port.LogEvent += (sender, e) => log.Add(e.LogInfo + " " + e.Msg);
            port.DataLineReceived += e => lines.Add(e.DataReceived);

            Assert.True(port.Connect());
            // ConnectionChanged fires once on Connect and once on Disconnect.
            Assert.Equal(1, changes);
            Assert.True(port.Send("status"));
            ReceiveNew(port);
            Assert.Equal(new[] { "OK status" }, lines);
            Assert.True(port.WaitFor("OK status"));

            Assert.True(port.SendByte(Encoding.ASCII.GetBytes("raw\n"), 0, 4));
            ReceiveNew(port);
            Assert.Equal("OK raw", port.WaitForOR(new[] { "error", "raw" }));

            port.SetRTS();
            port.SetDTR();
            Assert.True(port.Disconnect());
            Assert.Equal(2, changes);
            Assert.False(port.Connected);
            // Entries are "TX"/"RX" plus the line without its end. SetRTS and SetDTR add none.
            Assert.Equal(new[] { "TX status", "RX OK status", "RX OK raw" }, log);
        }

        [Fact]
        public void ComPortNewTimesOutAndRejectsBadPorts()
        {
            ComPortNew port = new ComPortNew(device.Port, 115200);
            // Unlike ComPort, a timeout gives false here instead of an exception.
            Assert.False(port.WaitFor("never", 0));
            Assert.Equal("", port.WaitForOR(new[] { "never" }, 0));
            List<string> errors = new List<string>();
            port.LogEvent += (sender, e) => errors.Add(e.LogInfo + " " + e.Msg);
            // A bad port name makes ChangePort return false and log the error rather than throw.
            Assert.False(port.ChangePort("/tmp/ttyUSB0", 115200));
            Assert.StartsWith("Error InitPort wrong parameter", errors[0]);
        }
    }
}
