/*
 * Collects timestamped log lines in an in-memory buffer and writes them to a file when logging
 * stops. StartLogging empties the buffer, turns logging on, records the start time and adds a
 * start banner. Log appends a line only while logging is on and does nothing otherwise.
 * StopLogging can add the elapsed time and a stop banner, write the whole buffer to a file, and
 * then turn logging off. A mutex guards the buffer and the enabled flag inside Log and
 * StopLogging.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Bravibex.IO
{
    public class Logger
    {
        public enum LogInfo { Info, Send, Received, Error };

        #region Member variabels

        StringBuilder logStringBuilder = new StringBuilder();
        bool logEnabled = false;
        /// <summary>
        /// The Mutex is owned per thread and can be re-entered by its owner, so StopLogging can
        /// call Log while it already holds it.
        /// </summary>
        Mutex logMutex = new Mutex();

        DateTime logStartTime;
        TimeSpan logTimeSpan;
        #endregion
        #region Construction and destruction
        /// <summary>
        /// The class constructor
        /// </summary>
        public Logger()
        {
        }
        #endregion
        #region Public Method(s)

        /// <summary>
        /// Log a message.
        /// </summary>
        /// <param name="msg">Message to log</param>
        public void Log(string msg, LogInfo eInfo)
        {
            logMutex.WaitOne();
            if (logEnabled)
            {
                // Produces a time such as 14:05:09,123, with a comma before the milliseconds.
                string strDateTime = String.Format("{0:HH:mm:ss,fff}", DateTime.Now);

                // The "00 " format pads the thread id to two digits and adds a space, so thread 7
                // gives "07 " and thread 123 gives "123 ".
                logStringBuilder.Append(Thread.CurrentThread.ManagedThreadId.ToString("00 "));
                logStringBuilder.Append(strDateTime);

                switch (eInfo)
                {
                    case LogInfo.Received:
                        {
                            logStringBuilder.Append(" RX: ");
                            break;
                        }
                    case LogInfo.Send:
                        {
                            logStringBuilder.Append(" TX: ");
                            break;
                        }
                    case LogInfo.Info:
                        {
                            logStringBuilder.Append(" INFO: ");
                            break;
                        }
                    case LogInfo.Error:
                        {
                            logStringBuilder.Append(" Error: ");
                            break;
                        }
                    default:
                        break;
                }

                // Each message ends with a line break, so every call makes one line in the saved
                // file.
                logStringBuilder.AppendLine(msg);
            }
            logMutex.ReleaseMutex();
        }
        /// <summary>
        /// Starts loging the communication.
        /// </summary>
        public void StartLogging()
        {
            // A second call while logging is on does nothing, so the first start time and buffer
            // are kept.
            if (logEnabled == false)
            {
                logStringBuilder.Length = 0;
                logEnabled = true;
                logStartTime = DateTime.Now;
                this.Log("**************** Start logging ****************", LogInfo.Info);
            }
        }

        /// <summary>
        /// Stops loging the communication.
        /// </summary>
        public void StopLogging(bool save, string path)
        {
            // Holds the mutex that Log takes, so no other thread appends while the buffer is
            // written and emptied; Log may take it again on this thread.
            logMutex.WaitOne();
            try
            {
                // Nothing is written when save is false, logging is off or the buffer is empty,
                // but the buffer is still cleared below.
                if (logStringBuilder.Length > 0 && logEnabled && save)
                {
                    logTimeSpan = DateTime.Now - logStartTime;
                    // The "F" format uses the culture's default number of decimals, so 12.5
                    // seconds usually prints as "12.50".
                    Log("Total logging time: " + logTimeSpan.TotalSeconds.ToString("F") + " sec", LogInfo.Info);
                    Log("**************** Stop logging *****************", LogInfo.Info);

                    // File.Create overwrites any existing file at path.
                    using (StreamWriter wr = new StreamWriter(System.IO.File.Create(path)))
                    {
                        wr.Write(logStringBuilder.ToString());
                    }
                }
                logEnabled = false;
                logStringBuilder.Length = 0;
            }
            finally
            {
                logMutex.ReleaseMutex();
            }
        }

        #endregion
    }
}
