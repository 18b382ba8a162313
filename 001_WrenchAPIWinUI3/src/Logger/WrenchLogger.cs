/*
 * Writes timestamped operation messages to a text file in a Logger folder beside the entry
 * assembly, and lets callers list, read and delete those files. Log only enqueues entries, so
 * callers never wait on disk I/O, and a background loop started by StartLogger drains the queue
 * into the current file. Both sides share the isLogging flag: StartLogger sets it and picks a new
 * file, StopLogger clears it, Log drops messages while it is false, and the writer loop exits
 * after its next drain once it sees false; a StartLogger before then keeps that loop, which
 * moves on to the new file. The file helpers report results through an ErrorCheck passed to their
 * callback instead of throwing.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Wrench.API.WinUI3.Models;

namespace Wrench.API.WinUI3.Logger
{
    /// <summary>
    /// Wrench Logger to log operations performed in Wrench
    /// </summary>
    public class WrenchLogger
    {
        private static WrenchLogger? instance = null;
        private static readonly object lockObject = new();

        /// <summary>
        /// Holds (time, execution point, message) entries from Log until WriteLog writes them; a
        /// concurrent queue lets any thread enqueue while the writer drains.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<DateTime, string, string>> loggerConcurrentQueue = new();
        private string logFilePath;
        private string loggerFolderPath;
        private bool isLogging = false;
        /// <summary>
        /// True while a WriteLog loop runs; cleared by that loop as it ends.
        /// </summary>
        private bool isWriting = false;

        /// <summary>
        /// Creates the Logger folder once, when Instance is first read, so later file calls can
        /// rely on it existing unless it is removed afterwards.
        /// </summary>
        private WrenchLogger()
        {
            string executableFilePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            loggerFolderPath = Path.Join(executableFilePath, "Logger");
            if (!Directory.Exists(loggerFolderPath))
            {
                Directory.CreateDirectory(loggerFolderPath);
            }
        }

        /// <summary>
        /// Start the logger creates a new file every time this method is called
        /// </summary>
        public void StartLogger()
        {
            // Calling start again while logging is on keeps the current file and does not launch a
            // second writer loop.
            if (isLogging)
            {
                return;
            }

            // The file name is the local start time down to milliseconds plus .txt, so each
            // session gets its own file and the names sort by start time.
            logFilePath = Path.Join(loggerFolderPath, DateTime.Now.ToString("yy_MM_dd_HH_mm_ss_fff") + ".txt");
            lock (lockObject)
            {
                isLogging = true;
                // A writer loop still in its last pause after a stop carries on into the new
                // file, so only one loop ever writes.
                if (isWriting)
                {
                    return;
                }
                isWriting = true;
            }
            Task.Run(() => WriteLog());
            return;
        }

        /// <summary>
        /// Stop the logger which will close the already opened logger
        /// </summary>
        public void StopLogger()
        {
            if (!isLogging)
            {
                return;
            }

            // Only clears the flag. The writer loop still writes the entries left in the queue,
            // flushes and then ends on its own, so the file may finish shortly after this returns.
            isLogging = false;
        }

        /// <summary>
        /// Read the log data from the file path
        /// </summary>
        /// <param name="filePath">File path of the log file. Must be supplied from the GetAllLogFiles method. Not supported to pass custom paths</param>
        /// <param name="readLogCallback">Callback is called whenver this function completes successfully or with errors</param>
        public void ReadLogData(string filePath, Action<string, ErrorCheck> readLogCallback)
        {
            if (readLogCallback == null)
            {
                throw new ArgumentNullException(nameof(readLogCallback));
            }

            // The callback runs inside the try here and in the other file helpers. If the callback
            // itself throws, the exception is caught and the callback is called again with that
            // exception's message.
            try
            {
                if (File.Exists(filePath))
                {
                    readLogCallback(File.ReadAllText(filePath),
                        new ErrorCheck
                        {
                            HasError = false,
                            Error = ""
                        });
                }
                else
                {
                    // A missing file gives null text with HasError set, rather than an exception.
                    readLogCallback(null,
                        new ErrorCheck
                        {
                            HasError = true,
                            Error = "File does not exist."
                        });
                }
            }
            catch (Exception ex)
            {
                readLogCallback(null, new ErrorCheck { HasError = true, Error = ex.Message });
            }
        }

        /// <summary>
        /// Get all the available log files in the current run from the logs directory
        /// </summary>
        /// <param name="logFilesCallback">Callback is called whenver this function completes successfully or with errors</param>
        public void GetAllLogFiles(Action<List<string>, ErrorCheck> logFilesCallback)
        {
            if (logFilesCallback == null)
            {
                throw new ArgumentNullException(nameof(logFilesCallback));
            }

            try
            {
                // Returns every file currently in the Logger folder, from any session, in the
                // order Directory.GetFiles gives.
                List<string> filePaths = Directory.GetFiles(loggerFolderPath).ToList();
                logFilesCallback(filePaths,
                     new ErrorCheck
                     {
                         HasError = false,
                         Error = ""
                     });
            }
            catch (Exception ex)
            {
                logFilesCallback(null, new ErrorCheck { HasError = true, Error = ex.Message });
            }
        }

        /// <summary>
        /// Delete the log file corresponding to the file path which needs to be passed from the GetAllLogFiles method
        /// </summary>
        /// <param name="filePath">File path of the log file. Must be supplied from the GetAllLogFiles method. Not supported to pass custom paths</param>
        /// <param name="deleteLogFileCallback">Callback is called whenver this function completes successfully or with errors</param>
        public void DeleteLogFile(string filePath, Action<ErrorCheck> deleteLogFileCallback)
        {
            if (deleteLogFileCallback == null)
            {
                throw new ArgumentNullException(nameof(deleteLogFileCallback));
            }

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    deleteLogFileCallback(
                        new ErrorCheck
                        {
                            HasError = false,
                            Error = ""
                        });
                }
                else
                {
                    deleteLogFileCallback(new ErrorCheck
                    {
                        HasError = true,
                        Error = "File does not exist."
                    });
                }
            }
            catch (Exception ex)
            {
                deleteLogFileCallback(new ErrorCheck { HasError = true, Error = ex.Message });
            }
        }

        internal void Log(string executionPoint, string message)
        {
            if (isLogging)
            {
                // The timestamp is taken when the message is queued, not when it is written, so
                // line times show when Log was called.
                loggerConcurrentQueue.Enqueue(new Tuple<DateTime, string, string>(DateTime.Now, executionPoint, message));
            }
        }

        private async void WriteLog()
        {
            while (true)
            {
                // The file is opened in append mode on every pass and closed at the end of it, so
                // it is not held open during the 100 ms pauses.
                using (StreamWriter w = File.AppendText(logFilePath))
                {
                    while (loggerConcurrentQueue.TryDequeue(out var dataToLog))
                    {
                        // Each line reads time - execution point - message, for example
                        // 14:05:09.123 - Connect - Started.
                        await w.WriteLineAsync(dataToLog.Item1.ToString("HH:mm:ss.fff") + " - " + dataToLog.Item2 + " - " + dataToLog.Item3);
                    }
                    // Flushing before the isLogging check makes sure everything drained in the
                    // final pass reaches disk before the loop ends.
                    w.Flush();

                    lock (lockObject)
                    {
                        if (!isLogging)
                        {
                            isWriting = false;
                            break;
                        }
                    }

                    Thread.Sleep(100); // Prevent a tight loop when isLogging is true but no logs are enqueued
                }
            }
        }

        #region WrenchLogger
        public static WrenchLogger Instance
        {
            get
            {
                if (instance == null) // if no instance has been created
                {
                    lock (lockObject) // restricts the execution of lock-body for one thread at a time
                    {
                        if (instance == null) // if during the wait for access to the lock body another thread has already created an instance
                        {
                            instance = new WrenchLogger(); // create a new instance
                        }
                    }
                }

                return instance; // return the only instance of this class
            }
        }
        #endregion
    }
}
