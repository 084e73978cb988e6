/*
 * Wraps a SerialPort opened at 8 data bits, no parity and one stop bit, and turns its incoming
 * text into complete CRLF-terminated lines with ANSI escape sequences removed. Each cleaned line
 * goes into a shared queue, is logged as RX and is raised through DataLineReceived. Callers send
 * with Send, which opens the port on demand and empties the queue first, then poll WaitFor or
 * WaitForOR, which take lines from that queue until one matches or the time runs out. The queue is
 * filled on the serial event thread and drained on the caller's thread, and every enqueue, dequeue
 * and clear happens under a lock on the queue itself. InitPort builds the port and attaches the
 * receive handler, and ChangePort swaps in a new port the same way.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management; // you must add a refence to assembly >> System.Management
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Bravibex.IO
{
    public class ComPortNew
    {
        /// <summary>
        /// Stays null when the constructor's parameters are rejected, which is why Connected,
        /// PortName and BaudRate fall back to false, an empty string and 0.
        /// </summary>
        protected SerialPort serialPort;
        
        /// <summary>
        /// Raised on the serial event thread once per cleaned line, after that line has been queued
        /// and logged.
        /// </summary>
        public event DataReceivedEventHandler DataLineReceived;
        public delegate void DataReceivedEventHandler(DataReceivedEventArgs args);
        public class DataReceivedEventArgs : EventArgs
        {
            public string DataReceived;

            public DataReceivedEventArgs(string dataReceived)
            {
                DataReceived = dataReceived;
            }
        }
        /// <summary>
        /// Raised only when Connect or Disconnect actually changes the open state, not when the
        /// port is already in the requested state.
        /// </summary>
        public event ConnectionChangedEventHandler ConnectionChanged;
        public delegate void ConnectionChangedEventHandler(object sender);

        /// <summary>
        /// The sender is the current SerialPort, which is null if logging happens before any port
        /// was created.
        /// </summary>
        public event LogEventHandler LogEvent;
        public delegate void LogEventHandler(object sender, LogEventArgs args);
        public class LogEventArgs : EventArgs
        {
            /// <summary>
            /// RX is used per received line, TX per Send command (SendByte logs nothing), and Info
            /// and Error for LogInfo, LogError and caught exceptions.
            /// </summary>
            public enum PortLogInfo { Info, RX, TX, Error }

            public string Msg;
            public PortLogInfo LogInfo;

            public LogEventArgs(string msg, PortLogInfo logInfo)
            {
                Msg = msg;
                LogInfo = logInfo;
            }
        }

        /// <summary>
        /// Holds completed lines for WaitFor and WaitForOR, and also serves as the lock object; it
        /// is emptied by Send and whenever more than 200 unread lines pile up.
        /// </summary>
        protected Queue<string> dataReceivedQueue = new Queue<string>();
        /// <summary>
        /// The incomplete tail after the last CRLF, kept so that the next chunk can complete it; in
        /// this class only DataReceived reads and writes it.
        /// </summary>
        protected string inputReceived = "";

        /// <summary>
        /// Invalid arguments do not throw: InitPort logs an error and leaves serialPort null, so a
        /// later Connect fails inside its try block, logs the error and returns false.
        /// </summary>
        public ComPortNew(string portName, int baudRate)
        {
            InitPort(portName, baudRate);
        }

        public bool Connected
        {
            get
            {
                return serialPort != null && serialPort.IsOpen;
            }
        }

        public string PortName
        {
            get
            {
                if (serialPort != null)
                    return serialPort.PortName;
                else
                    return "";
            }
        }

        public int BaudRate
        {
            get
            {
                if (serialPort != null)
                    return serialPort.BaudRate;
                else
                    return 0;
            }
        }


        /// <summary>
        /// Returns true when the port is already open, so repeated calls are harmless; Send and
        /// SendByte call it themselves.
        /// </summary>
        public bool Connect()
        {
            try
            {
                if (!Connected)
                {
                    serialPort.Open();
                    if (ConnectionChanged != null)
                        ConnectionChanged(this);
                }

                return true;
            }
            catch (Exception e)
            {
                Log(e.Message, LogEventArgs.PortLogInfo.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the port is already closed.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                if (Connected)
                {
                    serialPort.Close();
                    if (ConnectionChanged != null)
                        ConnectionChanged(this);
                }
                return true;
            }
            catch (Exception e)
            {
                Log(e.Message, LogEventArgs.PortLogInfo.Error);
                return false;
            }
        }

        /// <summary>
        /// The new port is not opened here, and the next Connect or Send opens it. If the
        /// parameters are rejected, the old port stays in place untouched.
        /// </summary>
        public bool ChangePort(string portName, int baudrate)
        {
            return InitPort(portName, baudrate);
        }

        public void Dispose()
        {
            try
            {
                if (serialPort != null)
                {
                    Disconnect();
                    serialPort.Dispose();
                }
            }
            catch (Exception e)
            {
                Log(e.Message, LogEventArgs.PortLogInfo.Error);
            }
        }

        /// <summary>
        /// Clearing the queue before writing means a following WaitFor only sees lines that arrive
        /// after the clear. WriteLine appends the port's NewLine, which InitPort leaves at its
        /// default.
        /// </summary>
        public bool Send(string command)
        {
            try
            {
                if (Connect())
                {
                    lock (dataReceivedQueue) dataReceivedQueue.Clear();

                    serialPort.WriteLine(command);
                    Log(command, LogEventArgs.PortLogInfo.TX);

                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Log(e.Message, LogEventArgs.PortLogInfo.Error);
                return false;
            }
        }

        /// <summary>
        /// Writes raw bytes straight to the stream, skipping the encoding and NewLine, and neither
        /// clears the queue nor logs TX.
        /// </summary>
        public bool SendByte(byte[] buffer, int offset, int count)
        {
            try
            {
                if (Connect())
                {
                    serialPort.BaseStream.Write(buffer, offset, count);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Log(e.Message, LogEventArgs.PortLogInfo.Error);
                return false;
            }
        }

        /// <summary>
        /// Pulses RTS high for 500 ms, blocking the caller meanwhile; failures, such as having no
        /// port, are logged rather than thrown.
        /// </summary>
        public void SetRTS()
        {
            try
            {
                serialPort.RtsEnable = true;
                Thread.Sleep(500);
                serialPort.RtsEnable = false;
            }
            catch (Exception e)
            {
                Log(string.Format("SetRTS: {0}", e.Message), LogEventArgs.PortLogInfo.Error);
            }
        }

        /// <summary>
        /// Same 500 ms blocking pulse as SetRTS, on DTR.
        /// </summary>
        public void SetDTR()
        {
            try
            {
                serialPort.DtrEnable = true;
                Thread.Sleep(500);
                serialPort.DtrEnable = false;
            }
            catch (Exception e)
            {
                Log(string.Format("SetDTR: {0}", e.Message), LogEventArgs.PortLogInfo.Error);
            }
        }

        /// <summary>
        /// The timeout is in whole seconds. Lines are consumed as they are checked, so lines that
        /// do not match are lost, and the match is a substring test. For example, with response
        /// "OK" the line "+OK 1" returns true. Cancellation and timeout both return false.
        /// </summary>
        public bool WaitFor(string response, int timeout = 1, CancellationToken cancellationToken = default)
        {
            string dataLine = "";
            DateTime time = DateTime.Now;

            while (true)
            {
                if (dataReceivedQueue.Count > 0)
                {
                    // DataReceived fills the queue on the serial event thread, so it is only
                    // touched under its lock.
                    lock (dataReceivedQueue) dataLine = dataReceivedQueue.Count > 0 ? dataReceivedQueue.Dequeue() : null;
                    if (dataLine != null)
                        if (dataLine.Contains(response))
                            return true;
                }

                // Checked once per loop pass, so with timeout 1 the method gives up at the first
                // check after more than one second has passed, at most one 5 ms sleep late.
                if ((DateTime.Now - time).TotalSeconds > timeout || cancellationToken.IsCancellationRequested)
                    return false;

                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Returns the matching line itself, or "" on timeout or cancellation. For example, with
        /// {"OK","ERROR"}, the line "ERROR 5" is returned because it contains "ERROR". As in
        /// WaitFor, lines that do not match are discarded.
        /// </summary>
        public string WaitForOR(string[] response, int timeout = 1, CancellationToken cancellationToken = default)
        {
            string dataLine = "";
            DateTime time = DateTime.Now;

            while (true)
            {
                if (dataReceivedQueue.Count > 0)
                {
                    lock (dataReceivedQueue) dataLine = dataReceivedQueue.Count > 0 ? dataReceivedQueue.Dequeue() : null;
                    if (dataLine != null)
                        if (response.Contains(dataLine) || response.Any(s => dataLine.Contains(s)))
                            return dataLine;
                }

                if ((DateTime.Now - time).TotalSeconds > timeout || cancellationToken.IsCancellationRequested)
                    return "";

                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Queries WMI for Plug and Play devices whose caption contains "(COM", keeps those whose
        /// Name contains searchDevice (a case-sensitive test), and returns the text in their last
        /// parentheses. This needs Windows and System.Management.
        /// </summary>
        public static string[] SearchPorts(string searchDevice)
        {
            string GetPort(string deviceName)
            {
                // For example, "USB Serial Device (COM3)" gives start 19 and end 23, so
                // Substring(19, 4) returns "COM3".
                int start = deviceName.LastIndexOf("(") + 1;
                int end = deviceName.LastIndexOf(")");
                return deviceName.Substring(start, end - start);
            }

            List<string> retList = new List<string>();
            string query = "SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'";
            string port;

            ManagementObjectCollection devices;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                devices = searcher.Get();

            foreach (ManagementBaseObject queryObj in devices)
            {
                string deviceName = (string)queryObj.GetPropertyValue("Name");

                if (deviceName.Contains(searchDevice))
                {
                    port = GetPort(deviceName);
                    // Drops matches whose last parentheses hold something other than a COM name.
                    if (port.ToLower().Contains("com"))
                        retList.Add(port);
                }
            }

            devices.Dispose();

            // Callers get {"None"} rather than an empty array when nothing matches.
            if (retList.Count == 0)
                retList.Add("None");

            return retList.ToArray();
        }

        public void LogInfo(string msg)
        {
            Log(msg, LogEventArgs.PortLogInfo.Info);
        }

        public void LogError(string msg)
        {
            Log(msg, LogEventArgs.PortLogInfo.Error);
        }
        #region Helper

        /// <summary>
        /// Accepts any name containing "com" in any case and any positive baud rate. An existing
        /// port is closed first, which raises ConnectionChanged if it was open, and its handler is
        /// removed, so the discarded port no longer feeds this object's queue. The removal works
        /// with a new delegate because delegate equality compares target and method.
        /// </summary>
        protected bool InitPort(string portName, int baudRate)
        {
            try
            {
                if (portName.ToLower().Contains("com") && baudRate > 0)
                {
                    if (serialPort != null)
                    {
                        Disconnect();
                        serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceived);
                        serialPort = null;
                    }

                    serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                    serialPort.ReadTimeout = 5000;
                    // ISO-8859-1 maps each byte to exactly one char from 0 to 255, so any byte
                    // survives ReadExisting without replacement.
                    serialPort.Encoding = Encoding.GetEncoding("iso-8859-1");
                    serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceived);

                    return true;
                }
                else
                {
                    Log(string.Format("InitPort wrong parameter (Portname: {0}, Baudrate: {1})", portName, baudRate), LogEventArgs.PortLogInfo.Error);
                    return false;
                }

            }
            catch (Exception e)
            {
                Log(e.Message, LogEventArgs.PortLogInfo.Error);
                return false;
            }
        }

        protected void Log(string msg, LogEventArgs.PortLogInfo portLogInfo)
        {
            if (LogEvent != null)
                LogEvent(serialPort, new LogEventArgs(msg, portLogInfo));
        }
       
        /// <summary>
        /// Runs on the SerialPort's event thread. For example, the buffer "A\r\nB\r\nC" has its
        /// last CRLF at index 4, so "A\r\nB" is processed and "C" is kept for the next call. The
        /// lines are split on CR or LF with empty entries dropped, giving "A" and "B", and each is
        /// queued, logged and raised in that order.
        /// </summary>
        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort port = (SerialPort)sender;

            if (port != null && port.IsOpen)
            {
                // A guard against unbounded growth when nobody waits: once more than 200 lines are
                // unread, all of them are discarded.
                if (dataReceivedQueue.Count > 200)
                    lock (dataReceivedQueue) dataReceivedQueue.Clear();

                string readString = port.ReadExisting();

                if (readString.Length > 0)
                {
                    inputReceived += readString;

                    int index = inputReceived.LastIndexOf("\r\n");

                    if (index != -1)
                    {
                        string dataReceived = inputReceived.Remove(index);
                        inputReceived = inputReceived.Remove(0, index + "\r\n".Length);

                        // Removes ANSI control sequences: ESC, "[", optional numeric parameters
                        // separated by ';', then one of A B C D H J K f m s u. For example,
                        // "\e[1;32mOK\e[0m" becomes "OK".
                        string str = Regex.Replace(dataReceived, "\\e\\[(\\d+;)*(\\d+)?[ABCDHJKfmsu]", "");
                        string[] retList = str.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                        for (int i = 0; i < retList.Count(); i++)
                        {
                            lock (dataReceivedQueue) dataReceivedQueue.Enqueue(retList[i]);

                            Log(retList[i], LogEventArgs.PortLogInfo.RX);

                            if (DataLineReceived != null)
                                DataLineReceived(new DataReceivedEventArgs(retList[i]));
                        }
                    }
                }
            }
        }
        #endregion
    }
}
