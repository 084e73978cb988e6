/*
 * Wraps a Windows serial port for a line-based text protocol. Send writes one command line, and
 * incoming text is read on the port's event thread. Each chunk is cut at its last CRLF, then
 * cleaned and split into lines and tokens. Each line is stored as the latest line, queued for
 * WaitFor and WaitForOR, and raised through DataReceivedEventHandler, with
 * DataReceivedFinishedEventHandler raised after each batch. Connect opens the port lazily and,
 * when opening fails, looks up a COM port through WMI by SearchDeviceName and retries there. The
 * line queue is shared between the event thread and waiting callers, and Send clears it, so waits
 * only see replies that arrive after the latest send.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Management;
using System.Windows.Forms;
using Bravibex.Forms;
using Bravibex.Properties;

namespace Bravibex.IO
{
    public class ComPort
    {
        /// <summary>
        /// State of the last command sent: Send replaces it with a new instance, sets Name to the
        /// command's first space-separated token and sets Active to true after writing.
        /// </summary>
        public class Command
        {
            public bool         Active;
            public string       Name;

            public Command() 
            {
                Active = false;
                Name = "";
            }
        }

        public class ParsedData
        {
            public Command              Command = new Command();
        }


        protected int           baudRate;

        protected SerialPort    serialPort;
        protected string        portName = "";
        protected Mutex         mutex = new Mutex();
        /// <summary>
        /// Receives every sent command and every received line through Log; StartLogging and
        /// StopLogging control it.
        /// </summary>
        protected Logger        logger = new Logger();

        /// <summary>
        /// Tokens of the most recent parsed line, as produced by Split; overwritten for each line.
        /// </summary>
        protected string[]      dataArray;
        protected string        dataLine;
        /// <summary>
        /// Length of the receive buffer after the latest chunk was appended, measured before
        /// complete lines are cut off, so it includes the lines just parsed.
        /// </summary>
        protected int           inputCnt;

        /// <summary>
        /// dataArrayList and dataLineList hold only the latest batch, because Parse clears both
        /// before filling them; dataLineQueue instead keeps lines until a wait dequeues them or
        /// Send clears it.
        /// </summary>
        protected List<string[]>   dataArrayList   = new List<string[]>();
        protected List<string>     dataLineList    = new List<string>();
        protected List<string>     commandList     = new List<string>();
        protected Queue<string>    dataLineQueue   = new Queue<string>();

        protected string            command         = "";
        /// <summary>
        /// inputReceived carries the text after the last CRLF seen, an unfinished line kept for the
        /// next read; input holds the complete lines handed to Parse.
        /// </summary>
        protected string            inputReceived   = "";
        protected string            input           = "";

        /// <summary>
        /// When a derived class subscribes here, DataReceived stops reading and leaves reads to
        /// that handler. InitPort attaches the delegate value present when it runs, so handlers
        /// added later reach the port only after InitPort runs again.
        /// </summary>
        protected event SerialDataReceivedEventHandler SerialDataReceivedEventHandler;

        public virtual event EventHandler DataReceivedEventHandler;
        public virtual event EventHandler DataReceivedFinishedEventHandler;

        /// <summary>
        /// Null until the first Send that gets past Connect.
        /// </summary>
        public Command ThisCommand;

        /// <summary>
        /// Device-name filter for Connect's fallback search; the empty default matches every
        /// device, so the first COM device found is used.
        /// </summary>
        public virtual string SearchDeviceName { get; protected set; } = "";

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
                return portName; 
            }
        }
        public int BaudRate
        {
            get 
            {
                return baudRate; 
            }
        }

        /// <summary>
        /// Tokens of the last sent command, as the live list that the next Send clears and refills.
        /// </summary>
        public List<string> CommandList
        {
            get
            {
                return commandList;
            }
        }
        public string CurrentCommand
        {
            get
            {
                return command;
            }
        }

        public int InputCnt
        {
            get 
            { 
                return inputCnt; 
            }
        }

        /// <summary>
        /// Returns the live list, which the next parsed batch clears and refills; copy it to keep
        /// its contents.
        /// </summary>
        public List<string[]> DataArrayList
        {
            get
            {
                return dataArrayList;
            }
        }
        public string[] DataArray
        {
            get
            {
                return dataArray;
            }
        }

        public List<string> DataLineList
        {
            get
            {
                return dataLineList;
            }
        }
        public string DataLine
        {
            get 
            { 
                return dataLine; 
            }
        }

        /// <summary>
        /// Only builds the port; opening happens in Connect. A failure here shows a message box
        /// instead of throwing, and Connect calls InitPort again whenever the port is still null.
        /// </summary>
        public ComPort(string portName, int baudRate)
        {
            this.portName = portName;
            this.baudRate = baudRate;
            try
            {
                this.InitPort(portName, baudRate);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, BasicResource.Str_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns whether the port is open afterwards; an already open port is left as is and the
        /// info form is not shown. If InitPort leaves no port, because the name lacks "com" or the
        /// baud rate is not positive, the error message is shown and false returned.
        /// </summary>
        public bool Connect()
        {
            try
            {
                FormInfoMessage formInfo = new FormInfoMessage();

                if (serialPort == null)
                {
                    this.InitPort(portName, baudRate);
                }

                if (serialPort != null)
                {
                    if (!serialPort.IsOpen)
                    {
                        formInfo.Show();
                        formInfo.Refresh();

                        try
                        {
                            serialPort.Open();
                        }
                        catch
                        {
                            // SearchPorts returns at least one element, "None" when nothing
                            // matches, so [0] exists and the "com" check below rejects that
                            // placeholder.
                            string foundPort = SearchPorts(SearchDeviceName)[0];
                            if (foundPort.ToLower().Contains("com"))
                            {
                                this.portName = foundPort;
                                try
                                {
                                    this.InitPort(portName, baudRate);
                                    serialPort.Open();
                                }
                                catch
                                {
                                    this.ShowErrorMassage();
                                }
                            }
                            else
                            {
                                this.ShowErrorMassage();
                            }
                        }
                        finally
                        {
                            // The info form closes whether the open or the fallback succeeded or
                            // failed.
                            formInfo.Close();
                        }
                    }

                    return serialPort.IsOpen;
                }

                this.ShowErrorMassage();
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, BasicResource.Str_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Rebuilding the port after an unexpected error gives the next Connect a fresh
                // SerialPort object.
                this.InitPort(portName, baudRate);
                return false;
            }
        }

        /// <summary>
        /// Detaches both handlers before disposing so no further reads reach this object, and nulls
        /// the port so the next Connect rebuilds it through InitPort.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (serialPort != null)
                {
                    this.serialPort.DataReceived -= this.SerialDataReceivedEventHandler;
                    this.serialPort.DataReceived -= this.DataReceived;
                    this.serialPort.Dispose();
                    this.serialPort = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, BasicResource.Str_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only records the new name; because serialPort is null afterwards, the next Connect
        /// builds the port for it.
        /// </summary>
        public void ChangePort(string portName)
        {
            if (Connected)
            {
                this.Disconnect();
            }
            this.portName = portName;
            serialPort = null;
        }

        /// <summary>
        /// Returns true once the line is written. Example: "SET 5" gives commandList ["SET", "5"]
        /// and ThisCommand.Name "SET". Any exception shows a message, rebuilds the port and returns
        /// false.
        /// </summary>
        public bool Send(string command)
        {
            try
            {
                if (this.Connect())
                {
                    try
                    {
                        serialPort.DiscardOutBuffer();
                    }
                    catch
                    {
                        // If discarding the output buffer fails and a reconnect also fails, the
                        // port is dropped, the user is told, and one more Connect is tried before
                        // writing.
                        if (!this.Connect())
                        {
                            serialPort.Close();
                            serialPort = null;
                            ShowErrorMassage();
                            this.Connect();
                        }
                    }

                    ThisCommand = new Command();

                    this.command = command;

                    string[] cmd = command.Split(' ');

                    commandList.Clear();
                    // Clearing the queue before writing drops lines from earlier exchanges, so a
                    // following WaitFor only matches replies to this command.
                    lock (dataLineQueue) dataLineQueue.Clear();
                    commandList.AddRange(cmd);
                    
                    serialPort.WriteLine(command);
                    this.Log(command, Logger.LogInfo.Send);

                    ThisCommand.Name = commandList[0];
                    ThisCommand.Active = true;

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, BasicResource.Str_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.InitPort(portName, baudRate);
                return false;
            }
        }

        /// <summary>
        /// Writes raw bytes to the base stream, bypassing the text encoding and NewLine; unlike
        /// Send it keeps no command state, leaves the queue as is and logs nothing.
        /// </summary>
        public void SendByte(byte[] buffer, int offset, int count)
        {
            try
            {
                this.Connect();
                if (serialPort.IsOpen)
                {
                    serialPort.BaseStream.Write(buffer, offset, count);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, BasicResource.Str_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.InitPort(portName, baudRate);
            }
        } 


        /// <summary>
        /// Discards queued lines until one contains response as a substring, e.g. "OK" matches "OK
        /// 12"; lines that do not match are lost to later waits. Throws a no-response exception on
        /// timeout, given in whole seconds.
        /// </summary>
        public void WaitFor(string response, int timeout = 1)
        {
            string dataLine;

            DateTime dtm = DateTime.Now;
            while (true)
            {
                // The count is read without the lock as a cheap hint and checked again under it
                // before dequeuing.
                if (dataLineQueue.Count > 0)
                {
                    // The serial event thread enqueues and Send clears, so the queue is only
                    // touched under its lock.
                    lock (dataLineQueue) dataLine = dataLineQueue.Count > 0 ? dataLineQueue.Dequeue() : null;
                    if (dataLine != null)
                    {
                        dtm = DateTime.Now;
                        if (dataLine.Contains(response))
                        {
                            break;
                        }
                    }
                }
                // The timeout restarts after every dequeued line, so it measures silence, not
                // total wait time. With the default of 1, it throws after about 1 second without
                // a new line.
                if ((DateTime.Now - dtm).TotalSeconds > timeout)
                {
                    throw new Exception(BasicResource.Str_NoResponse + ": " + response);
                }
                // Polls every 5 ms rather than blocking on a signal.
                Thread.Sleep(5);
            }
        }
        /// <summary>
        /// Returns the first queued line that equals or contains any entry of response; e.g. {"OK",
        /// "ERR"} returns "ERR 3". An empty entry matches any line.
        /// </summary>
        public string WaitForOR(string[] response, int timeout = 1)
        {
            string dataLine = "";

            DateTime dtm = DateTime.Now;
            while (true)
            {
                if (dataLineQueue.Count > 0)
                {
                    lock (dataLineQueue) dataLine = dataLineQueue.Count > 0 ? dataLineQueue.Dequeue() : null;
                    if (dataLine != null)
                    {
                        dtm = DateTime.Now;
                        if (response.Contains(dataLine) || response.Any(s => dataLine.Contains(s)))
                        {
                            return dataLine;
                        }
                    }
                }
                // After silence past timeout, returns "" so the caller can branch, but throws when
                // response holds the exact entry "#get_data".
                if ((DateTime.Now - dtm).TotalSeconds > timeout)
                {
                    if (response.Contains("#get_data"))
                    {
                        throw new Exception(BasicResource.Str_NoResponse);
                    }
                    else
                    {
                        return "";
                    }
                }
                Thread.Sleep(5);
            } 
        }


        /// <summary>
        /// Virtual so a derived class can replace the message shown when the device cannot be
        /// reached.
        /// </summary>
        public virtual void ShowErrorMassage()
        {
            MessageBox.Show(BasicResource.Str_DeviceSwitchedOff, BasicResource.Str_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        
        /// <summary>
        /// Creates the port only when portName contains "com" in any case and baudRate is positive;
        /// otherwise serialPort stays null, which Connect reports as an error. The new port is not
        /// opened here.
        /// </summary>
        protected void InitPort(string portName, int baudRate)
        {
            // Both handlers are detached before the old port is replaced, so a stale port cannot
            // raise reads into this object. The old port is closed, so it holds no handle.
            if (this.serialPort != null)
            {
                this.serialPort.DataReceived -= this.SerialDataReceivedEventHandler;
                this.serialPort.DataReceived -= this.DataReceived;
                serialPort.Dispose();
                serialPort = null;
            }

            if (portName.ToLower().Contains("com") && (baudRate > 0))
            {
                serialPort = new SerialPort(portName, baudRate);
                // Applies to blocking reads; ReadExisting in ReadData returns at once with
                // whatever is buffered.
                serialPort.ReadTimeout = 5000;
                serialPort.DataReceived += this.SerialDataReceivedEventHandler;
                serialPort.DataReceived += this.DataReceived;
                // ISO-8859-1 maps each byte to one char, so byte values 0 to 255 pass through
                // reads and writes unchanged.
                serialPort.Encoding = Encoding.GetEncoding("iso-8859-1");
            }
        }

        /// <summary>
        /// Turns a line into tokens: removes ":" and "%", turns parentheses, tabs, "=" and commas
        /// into spaces, trims and collapses runs of spaces. Example: "Temp: 25.3 (C)" becomes "Temp
        /// 25.3  C " and then ["Temp", "25.3", "C"]. An empty line gives one empty token.
        /// </summary>
        protected string[] Split(string str)
        {
            str = str.Replace(":", "");
            str = str.Replace("(", " ");
            str = str.Replace(")", " ");
            str = str.Replace("%", "");
            str = str.Replace("\t", " ");
            str = str.Replace("=", " ");
            str = str.Replace(",", " ");
            str = str.TrimStart(' ');
            str = str.TrimEnd(' ');

            // Repeats until nothing changes, because one Replace pass turns three spaces into two.
            string tmp;
            do
            {
                tmp = str;
                str = str.Replace("  ", " ");
            }
            while (tmp != str);

            return str.Split(' ');
        }

        /// <summary>
        /// Runs on the port's event thread. The chunk is appended to the carried remainder, only
        /// the part before the last CRLF goes to Parse, and the rest waits for the next chunk.
        /// Example: remainder "A" plus "1\r\nB\r\nC" parses "A1\r\nB" and keeps "C".
        /// </summary>
        protected void ReadData(SerialPort port)
        {
            try
            {
                if (port != null && port.IsOpen)
                {
                    string readString = port.ReadExisting();
                    if (readString.Length > 0)
                    {
                        // Logging uses the raw chunk, so a line split across chunks is logged in
                        // pieces, and text ended by a lone CR or LF is logged as a line even
                        // though parsing waits for CRLF.
                        var readLines = readString.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var readLine in readLines)
                        {
                            Log(readLine, Logger.LogInfo.Received);
                        }

                        inputReceived += readString;
                        inputCnt = inputReceived.Length;
 
                        int lastLineEnd = -1;
                        lastLineEnd = inputReceived.LastIndexOf("\r\n");
                        if (lastLineEnd != -1)
                        {
                            input = inputReceived.Remove(lastLineEnd);
                            inputReceived = inputReceived.Remove(0, lastLineEnd + 2);

                            Parse(input);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }


        /// <summary>
        /// Strips ANSI escape sequences such as cursor moves and colors, then handles each
        /// CRLF-separated line in order: tokens, lists, queue, and the per-line event, whose sender
        /// is a copy of the line. The finished event's sender is a copy of the batch's lines. Any
        /// exception, including one from a subscriber, is swallowed and ends the batch early, so
        /// the finished event is then not raised.
        /// </summary>
        protected void Parse(string input)
        {
            try
            {
                input = Regex.Replace(input, "\\e\\[(\\d+;)*(\\d+)?[ABCDHJKfmsu]", "");

                string[] spl = input.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                dataLineList.Clear();
                dataArrayList.Clear();

                foreach (string line in spl)
                {
                    // Removes any CR or LF still inside a line after splitting on CRLF pairs.
                    this.dataLine = line.Replace("\r", "");
                    this.dataLine = this.dataLine.Replace("\n", "");

                    this.dataArray = this.Split(this.dataLine);
                    dataLineList.Add(this.dataLine);
                    lock (dataLineQueue) dataLineQueue.Enqueue(this.dataLine);
                    dataArrayList.Add(this.dataArray);

                    if (DataReceivedEventHandler != null)
                    {
                        DataReceivedEventHandler(string.Copy(this.dataLine), EventArgs.Empty);
                    }
                }


                if (DataReceivedFinishedEventHandler != null)
                {
                    DataReceivedFinishedEventHandler(dataLineList.ToList(), EventArgs.Empty);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first COM port found for any device, or "None" when there is none.
        /// </summary>
        public static string SearchPort()
        {
            string[] ports = SearchPorts("");
            if (ports != null && ports.Length > 0)
            {
                return ports[0];
            }

            return "None";
        }

        public static string[] SearchPorts()
        {
            return SearchPorts("");
        }

        /// <summary>
        /// Queries WMI for Plug and Play devices whose caption contains "(COM", keeps those whose
        /// Name contains searchDevice (case-sensitive; "" keeps all), and returns their port names
        /// in the order WMI gives them. When none match, returns the single element "None" rather
        /// than an empty array.
        /// </summary>
        public static string[] SearchPorts(string searchDevice)
        {
            List<string> ports = new List<string>();
            string port;

            string query = "SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'";
            ManagementObjectCollection AvailableSerialDevices;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                AvailableSerialDevices = searcher.Get();
            }

            foreach (var obj in AvailableSerialDevices)
            {
                string name = (string)obj.GetPropertyValue("Name");
                if (name.Contains(searchDevice))
                {
                    port = GetPort(name);
                    // Keeps only extracted names containing "com" in any case, skipping devices
                    // whose last parentheses hold something else.
                    if (port.ToLower().Contains("com"))
                    {
                        ports.Add(port);
                    }
                }
            }
            AvailableSerialDevices.Dispose();

            if (ports.Count == 0)
            {
                ports.Add("None");
            }

            return ports.ToArray();

            string GetPort(string deviceName)
            {
                // The port is taken from between the last "(" and the last ")" of the name. For
                // example, "USB Serial (COM3)" gives "COM3".
                int iStart = deviceName.LastIndexOf("(") + 1;
                int iEnd = deviceName.LastIndexOf(")");
                return deviceName.Substring(iStart, iEnd - iStart);
            }
        }


        #region Logging
        protected void Log(string msg, Logger.LogInfo eInfo)
        {
            logger.Log(msg, eInfo);
        }

        public void StartLogging()
        {
            logger.StartLogging();
        }

        public void StopLogging(bool save, string path)
        {
            logger.StopLogging(save, path);
        }
        #endregion

        #region Event handling

        /// <summary>
        /// Reads only when no derived handler is attached to SerialDataReceivedEventHandler;
        /// otherwise that handler does the reading. A failed read shows a message box from the
        /// serial event thread instead of throwing there.
        /// </summary>
        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (this.SerialDataReceivedEventHandler == null)
            {
                try
                {
                    this.ReadData((SerialPort)sender);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, BasicResource.Str_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        #endregion

    }
}
