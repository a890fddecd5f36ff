/*
 * Writes log messages to the console and, depending on the LogLevel app setting, appends
 * timestamped lines to log.txt in the application base folder. A level of 0, or a missing or
 * invalid setting, sends only errors to the file; 1 adds warnings, and 2 or more adds plain
 * messages. A lock keeps writes from the updater's threads apart, and the file starts over when
 * its last write is more than two days old.
 */
using System;
using System.Configuration;
using System.IO;

namespace CalriZo.GalsaTra.Updater {
    public class Debug
    {
        private static readonly object lockObj =new object();

        private static FileInfo LogFile {
            get {
                if (__logFile != null) return __logFile;
                var baseDirectory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                __logFile = new FileInfo(Path.Combine(baseDirectory, "log.txt"));
                return __logFile;
            }
        }

        private static FileInfo __logFile = null;
        private static int __logLevel = -1;

        /// <summary>
        /// Read once and cached, with -1 meaning not yet read; a missing or non-numeric value
        /// becomes 0.
        /// </summary>
        private static int LogLevel {
            get {
                if (__logLevel != -1) return __logLevel; 
                var level = ConfigurationSettings.AppSettings["LogLevel"];
                if (int.TryParse(level, out __logLevel)) {
                    return __logLevel;
                }
                __logLevel = 0;
                return __logLevel;
            }
        }

        public static void Log(string log) {
           Console.WriteLine(log);
            if (LogLevel < 2) return;
            WriteLogToFile(log);
        }

        public static void LogFormat(string format, params string[] args) {
            Log(string.Format(format, args));
        }

        public static void LogWarning(string log) {
            Console.WriteLine(log);
            if (LogLevel < 1) return;
            WriteLogToFile(log);
        }

        /// <summary>
        /// Writes to the console only, whatever the level.
        /// </summary>
        public static void LogWarningFormat(string format, params string[] args) {
            Console.WriteLine(format, args);
        }

        public static void LogError(string log) {
            Console.WriteLine(log);
            if (LogLevel < 0) return;
            WriteLogToFile(log);
        }

        public static void LogErrorFormat(string format, params string[] args) {
            LogError(string.Format(format, args));
        }

        private static void WriteLogToFile(string log) {
            lock (lockObj) {
                log = string.Format("{0}:{1}\n", DateTime.Now.ToString(), log);
                LogFile.Refresh();
                // Compares calendar dates only. Example: a file last written three days ago is
                // deleted and restarted with this line, while two days or less appends.
                if ((DateTime.Now.Date - LogFile.LastWriteTime.Date).TotalDays > 2) {
                    File.Delete(LogFile.FullName);
                    File.AppendAllText(LogFile.FullName, log);
                    return;
                }
                File.AppendAllText(LogFile.FullName, log);
            }
        }
    }
}
