/*
 * Buffers log lines in memory and lets a one-second repeating timer append them to a file, so
 * Write never touches the disk. Write and the timer share LineHistory under LineHistoryLock. File
 * errors are not thrown; they are reported through the Exception property and the OnError event.
 */
using System;
using System.IO;

namespace ZALDENEX.Libiray.Logger
{
    public class LoggerManager
    {
        private System.Timers.Timer TimerWriter { get; set; } = null;

        #region Variables

        private System.Exception _exception = null;

        /// <summary>
        /// Assigning this property is how failures are reported: each assignment also fires OnError
        /// with the new exception.
        /// </summary>
        public System.Exception Exception
        {
            get
            {
                if (_exception == null)
                    return null;

                return _exception;
            }
            private set
            {
                _exception = value;
                if (OnError != null)
                    OnError(_exception);
            }
        }

        public string Path { get; private set; }
        public string Name { get; private set; }
        public event Action<System.Exception> OnError = null;

        #endregion Variables

        #region Constructor

        public bool IsDateTimeForName { get; set; } = true;
        public bool IsDateTimeForText { get; set; } = true;

        public LoggerManager(string path, string name, bool dateTimeForName, bool dateTimeForText)
        {
            Name = name;
            Path = path;

            IsDateTimeForName = dateTimeForName;
            IsDateTimeForText = dateTimeForText;
            TimerWriter = Helper.setInterval(PoolToFile, 1);
        }

        public LoggerManager(string path, string name = "Log", bool dateTimeForName = true)
        {
            Name = name;
            Path = path;

            IsDateTimeForName = dateTimeForName;
            IsDateTimeForText = true;
            TimerWriter = Helper.setInterval(PoolToFile, 1);
        }

        ~LoggerManager()
        {
            Name = null;
            Path = null;
            TimerWriter.Stop();
            TimerWriter.Dispose();
            TimerWriter = null;
        }

        #endregion Constructor

        #region Work

        private string LineHistory = string.Empty;
        private readonly object LineHistoryLock = new object();

        /// <summary>
        /// Runs on the timer thread. With IsDateTimeForName set, the target is Path, a slash, Name,
        /// an underscore, the local day as dd-MM-yyyy, then ".log". A new file therefore starts
        /// each day, and the default name "Log" gives files beginning "Log_".
        /// </summary>
        private void PoolToFile()
        {
            string fullLine;
            lock (LineHistoryLock)
            {
                if (LineHistory.Length <= 0)
                    return;

                // Taking the text and emptying the buffer inside the lock lets Write keep adding
                // lines while the slower file append runs outside it.
                fullLine = LineHistory;
                LineHistory = string.Empty;
            }

            try
            {
                File.AppendAllText(Path + "/" + string.Format("{0}", Name) + (IsDateTimeForName ? string.Format("_{0}", DateTime.Now.ToString("dd-MM-yyyy")) : "") + ".log", fullLine);
            }
            catch (Exception exc)
            {
                // Prepending keeps the failed text ahead of lines written meanwhile, so order is
                // kept when the next tick retries.
                lock (LineHistoryLock)
                    LineHistory = fullLine + LineHistory;
                Exception = exc;
            }
            fullLine = null;
        }

        /// <summary>
        /// Only appends to the buffer, so the line reaches the file on a later tick, about a second
        /// afterwards. With IsDateTimeForText set, the prefix looks like [14:05:09], with no space
        /// before the text.
        /// </summary>
        public void Write(string line)
        {
            string ConcatLine = string.Empty;

            if (IsDateTimeForText)
                ConcatLine += string.Format("[{0}]", DateTime.Now.ToString("HH:mm:ss"));


            lock (LineHistoryLock)
                LineHistory += ConcatLine + line + "\n";

        }

        /// <summary>
        /// Drops unflushed lines and truncates the current day's file. The file name is built the
        /// same way as in PoolToFile.
        /// </summary>
        public void Clear()
        {
            try
            {
                lock (LineHistoryLock)
                    LineHistory = string.Empty;
                File.WriteAllText(Path + "/" + string.Format("{0}", Name) + (IsDateTimeForName ? string.Format("_{0}", DateTime.Now.ToString("dd-MM-yyyy")) : "") + ".log", "");
            }
            catch (Exception exc) { Exception = exc; }
        }

        #endregion Work
    }
}
