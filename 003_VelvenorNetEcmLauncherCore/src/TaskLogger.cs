/*
 * Appends timestamped lines to one log file and reopens it for each entry, so nothing is held open
 * between calls. Each line has the form timestamp; Level; arg1; arg2. Error also keeps the last
 * two error texts in LastText and PreviousText.
 */
using System;
using System.IO;
using System.Linq;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class TaskLogger
    {
        private string fileName = null;
        public string LogFile => this.fileName;
        public string LastText { get;private set; }
        public string PreviousText { get; private set; }

        public TaskLogger(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// A call with no arguments writes nothing. Any write failure, such as a missing directory
        /// or a locked file, is swallowed so that logging does not reach the caller. Example:
        /// Info("start", "x='1'") appends "&lt;timestamp&gt;; Info; start; x='1'".
        /// </summary>
        private void Log(LogLevel logLevel, params string[] args)
        {
            if (args.Length != 0)
            {
                string text = string.Join("; ", args);
                try
                {
                    using (TextWriter textWriter = new StreamWriter(this.fileName, true))
                    {
                        // DateTime.Now is local time, and the format puts a comma before the
                        // milliseconds.
                        string value = string.Format("{0}; {1}; {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff"), logLevel, text);
                        textWriter.WriteLine(value);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public void Info(params string[] args)
        {
            Log(LogLevel.Info, args);
        }

        public void Warn(params string[] args)
        {
            Log(LogLevel.Warn, args);
        }

        /// <summary>
        /// Shifts the previous error into PreviousText before storing the new one. This happens even
        /// when there are no arguments, which stores an empty text.
        /// </summary>
        public void Error(params string[] args)
        {
            string text = string.Join("; ", args);
            PreviousText = LastText;
            LastText = text;

            Log(LogLevel.Error, args);
        }
    }
}
