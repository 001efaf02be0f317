/*
 * Collects log lines in memory under section headers and writes them to scripts\MFLog.txt. Init
 * truncates the file and writes a Startup section. Log and LogError add lines to the buffer,
 * writing a header the first time a section name appears, and LogError flushes at once. Flush
 * appends the buffer to the file and empties it. One lock guards the buffer, the section set and
 * the file writes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MotorfestSpeedometer
{
    public static class MFLog
    {
        private static readonly string LogFilePath = @"scripts\MFLog.txt";
        
        // Thread-safe buffer and file locks
        private static readonly object _lockObj = new object();
        /// <summary>
        /// The capacity is only the starting size; the list keeps growing until Flush empties it.
        /// </summary>
        private static readonly List<string> _logBuffer = new List<string>(100);
        private static readonly HashSet<string> _writtenSections = new HashSet<string>();

        public static void Init()
        {
            try
            {
                lock (_lockObj)
                {
                    // Clearing both collections lets a second Init start a fresh file whose
                    // section headers are written again.
                    _writtenSections.Clear();
                    _logBuffer.Clear();
                    File.WriteAllText(LogFilePath, $"========== Startup ==========\n[{DateTime.Now:HH:mm:ss.fff}] [INFO] Motorfest HUD System initialized successfully.\n");
                    _writtenSections.Add("Startup");
                }
            }
            catch { }
        }

        public static void Log(string section, string message, string level = "INFO")
        {
            lock (_lockObj)
            {
                if (!_writtenSections.Contains(section))
                {
                    _logBuffer.Add($"\n========== {section} ==========");
                    _writtenSections.Add(section);
                }
                _logBuffer.Add($"[{DateTime.Now:HH:mm:ss.fff}] [{level}] {message}");
            }
        }

        public static void LogError(string context, Exception ex)
        {
            lock (_lockObj)
            {
                if (!_writtenSections.Contains("Errors"))
                {
                    _logBuffer.Add($"\n========== Errors ==========");
                    _writtenSections.Add("Errors");
                }
                _logBuffer.Add($"[{DateTime.Now:HH:mm:ss.fff}] [CRITICAL] In {context}: {ex.Message}");
                if (ex.StackTrace != null)
                {
                    _logBuffer.Add($"[TRACE] {ex.StackTrace}");
                }
            }
            Flush(); // Immediately flush on major errors just in case
        }

        public static void Flush()
        {
            try
            {
                lock (_lockObj)
                {
                    if (_logBuffer.Count > 0)
                    {
                        // If the append throws, the catch skips the Clear, so the buffered lines
                        // stay and are retried on the next Flush.
                        File.AppendAllLines(LogFilePath, _logBuffer);
                        _logBuffer.Clear();
                    }
                }
            }
            catch { }
        }

        public static void Close()
        {
            Flush();
        }
    }
}
