/*
 * Writes timestamped entries as "[date time] entry" to a file opened for appending and,
 * optionally, to the console, with the date formatted by WiRNSMain.dtf. Constructors open the
 * writer and Close ends file output. Formatting and I/O exceptions are caught and ignored.
 */
using System;
using System.IO;
using System.Text;

namespace WiRNS.Logger {
    public class FileLogger {

        private bool consoleLogger = true; // logger to console
        public bool fileLogger = true; // logger to file
        private StreamWriter logWriter;
        private bool msecTime = false;

        /// <summary>
        /// A bad format string or too few arguments makes String.Format throw, and the entry is
        /// then dropped silently.
        /// </summary>
        public void Log(string format, object[] args) {
            try {
                Log(String.Format(format, args));
            } catch (Exception) {}
        }

        public void Log(string entry) {
            DateTime now = DateTime.Now;
            string time = now.ToString("HH:mm:ss") ;
            // With msecTime on, a time such as 14:05:09 becomes 14:05:09.123.
            if (msecTime) time = now.ToString("HH:mm:ss.fff");
            try {
                if (fileLogger) {
                    // If the writer failed to open, logWriter is null and this write throws, but
                    // the console output below still runs because it has its own try.
                    logWriter.WriteLine("[{0} {1}] {2}", now.ToString("d", WiRNSMain.dtf), time, entry);
                    // Flushing each line keeps the file current even if Close is never called.
                    logWriter.Flush();
                }
            } catch (Exception) {}
            try {
                if (consoleLogger) {
                    Console.WriteLine("[{0} {1}] {2}", now.ToString("d", WiRNSMain.dtf), time, entry);
                }
            } catch (Exception) {}
        }

        public void Close() {
            try {
                logWriter.Close();
            } catch (Exception) {}
            // Later Log calls then skip the closed writer and write only to the console.
            fileLogger = false;
        }

        public FileLogger() {
            // Turns on millisecond times in debug mode.
            string fileName = WiRNSMain.aPath + "\\wirns.log";
            if (WiRNSMain.debugMode) msecTime = true;
            try {
                logWriter = new StreamWriter(fileName, true, Encoding.Default);
            } catch (Exception) {}
        }

        public FileLogger(string fileName) {
            try {
                logWriter = new StreamWriter(fileName, true, Encoding.Default);
            } catch (Exception) {}
        }

        public FileLogger(string fileName, bool consoleLogger, bool fileLogger) {
            this.fileLogger = fileLogger;
            this.consoleLogger = consoleLogger;
            // With both outputs off, no file is opened and logWriter stays null.
            if (!fileLogger && !consoleLogger) return;
            try {
                logWriter = new StreamWriter(fileName, true, Encoding.Default);
            } catch (Exception) {}
        }

        public FileLogger(string fileName, bool consoleLogger, bool fileLogger, bool msecTime) {
            this.fileLogger = fileLogger;
            this.consoleLogger = consoleLogger;
            this.msecTime = msecTime;
            if (!fileLogger && !consoleLogger) return;
            try {
                logWriter = new StreamWriter(fileName, true, Encoding.Default);
            } catch (Exception) {}
        }

    }
}
