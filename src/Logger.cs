/*
 * Appends timestamped info and exception entries to a text file per day in a Logs folder relative
 * to the current working directory. The folder is created when needed, and any entry that cannot
 * be written is silently dropped.
 */
using System;
using System.IO;

namespace BriviTro
{
    public static class Logger
    {
        // Loglar çalışma dizinindeki 'Logs' klasörüne yazılır
        private static readonly string LogDirectory = "Logs";
        
        /// <summary>
        /// Evaluated on every write, so entries logged after midnight go to the new day's file
        /// without a restart.
        /// </summary>
        private static string LogFileName => $"{DateTime.Now:yyyyMMdd}_IBOF.log";

        public static void LogException(Exception ex, string context = "Genel Hata")
        {
            string message = $"{DateTime.Now:HH:mm:ss.fff} [EXCEPTION] - Konteks: {context}{Environment.NewLine}" +
                             $"Hata Mesajı: {ex.Message}{Environment.NewLine}" +
                             $"Stack Trace: {ex.StackTrace}{Environment.NewLine}" +
                             $"--------------------------------------------------";
            
            WriteLog(message);
        }

        public static void LogInfo(string message)
        {
            string logMsg = $"{DateTime.Now:HH:mm:ss.fff} [INFO] - {message}";
            WriteLog(logMsg);
        }

        private static void WriteLog(string logMessage)
        {
            try
            {
                string fullPath = Path.Combine(LogDirectory, LogFileName);
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }

                // AppendAllText opens, appends and closes the file on each call, creating it if
                // absent. Any I/O error is caught below, so logging never throws to the caller.
                File.AppendAllText(fullPath, logMessage + Environment.NewLine);
            }
            catch (Exception)
            {
                // Logger'ın kendisi hata verirse patlamaması için boş pas geçilir.
            }
        }
    }
}
