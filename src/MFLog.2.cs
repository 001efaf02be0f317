/*
 * Appends session logs to scripts\MotorfestSpeedometer.log through one static writer. Init opens
 * the file and writes a session header; Log buffers lines that reach disk on Flush or Close; after
 * Close, Log does nothing until Init runs again. Log, Flush and Close swallow their own
 * exceptions, and Init reports failure only as an on-screen notification.
 */
using System;
using System.IO;
using GTA;

namespace MotorfestSpeedometer
{
    public static class MFLog
    {
        private static TextWriter _writer;
        private static string _logFilePath;
        private static bool _isClosed = false;
        private static bool _isFirstLog = true;

        public static void Init()
        {
            try
            {
                // Relative path, resolved against the process working directory.
                string pluginsFolder = "scripts";
                if (!Directory.Exists(pluginsFolder))
                {
                    Directory.CreateDirectory(pluginsFolder);
                }

                _logFilePath = Path.Combine(pluginsFolder, "MotorfestSpeedometer.log");
                
                // Append mode, so each session adds to the log of earlier ones.
                _writer = new StreamWriter(_logFilePath, append: true) { AutoFlush = false };
                _writer.WriteLine();
                _writer.WriteLine($"SESSION START - {DateTime.Now}");
                _writer.WriteLine("------------------------------------------");
                _writer.Flush();
                // Resetting both flags lets Init reopen logging after Close.
                _isFirstLog = true;
                _isClosed = false;
                GTA.UI.Notification.Show("~g~Motorfest Speedometer: Logger initialized.");
            }
            catch (Exception e)
            {
                GTA.UI.Notification.Show($"~r~MotorfestSpeedometer Log Init Exception: {e.Message}");
            }
        }

        public static void Log(string category, string message, string level = "INFO")
        {
            if (_writer == null || _isClosed) return;
            try
            {
                // The first entry after Init goes straight under the session header without a
                // category line; every later entry gets a blank line and an upper-cased [CATEGORY
                // - LEVEL] header.
                if (!_isFirstLog)
                {
                    _writer.WriteLine();
                    _writer.WriteLine($"[{category.ToUpper()} - {level.ToUpper()}]");
                }
                _isFirstLog = false;

                // Each line of a multi-line message is trimmed and gets its own timestamp;
                // trimming also drops the carriage return of \r\n endings.
                string[] lines = message.Split('\n');
                foreach (var line in lines)
                {
                    _writer.WriteLine($"{DateTime.Now:HH:mm:ss} - {line.Trim()}");
                }
            }
            catch { }
        }

        public static void LogError(string section, Exception e)
        {
            Log(section, $"Exception: {e.Message}\nStack Trace:\n{e.StackTrace}", "ERROR");
        }

        public static void Flush()
        {
            try
            {
                _writer?.Flush();
            }
            catch { }
        }

        public static void Close()
        {
            try
            {
                // Repeated calls do nothing once closed.
                if (_isClosed) return;
                _isClosed = true;
                _writer?.Flush();
                _writer?.Close();
                _writer = null;
            }
            catch { }
        }
    }
}
