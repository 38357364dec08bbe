// Stand-in for the maker's DalnoVo.Logging library (not served by any registry): a small logger
// written from its callers. Each line carries its time, level and logger name; it goes to the
// console and, when asked, to a log file named after the logger. Safe to call from many threads.
using System;
using System.IO;

namespace DalnoVo.Logging {
    public class Logger {
        private static readonly object writeLock = new object();

        public readonly string name;
        public readonly bool logToDisk;
        public readonly bool logToConsole;
        public readonly string filePath;

        public Logger(string name, bool logToDisk, bool logToConsole) {
            this.name         = name;
            this.logToDisk    = logToDisk;
            this.logToConsole = logToConsole;
            if (logToDisk) {
                string folder = System.Environment.GetEnvironmentVariable("DALNOVO_LOG_PATH") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                Directory.CreateDirectory(folder);
                filePath = Path.Combine(folder, name + ".log");
            }
        }

        public void Trace(object message) { Write("TRACE", message); }
        public void Debug(object message) { Write("DEBUG", message); }
        public void Info(object message)  { Write("INFO",  message); }
        public void Warn(object message)  { Write("WARN",  message); }
        public void Error(object message) { Write("ERROR", message); }

        private void Write(string level, object message) {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, level, name, message);
            lock (writeLock) {
                if (logToConsole) Console.WriteLine(line);
                if (logToDisk) File.AppendAllText(filePath, line + System.Environment.NewLine);
            }
        }
    }
}
