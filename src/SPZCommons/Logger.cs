/*
 * Appends timestamped lines to one log file per local day in a logs folder under the application
 * base directory, and deletes day files older than a given number of days. Every LogFile shares
 * one static lock and one folder, so writers with different names interleave into the same daily
 * file. Logger is a static front for a single LogFile named "Logger". A failed write is printed to
 * the console and never thrown to the caller.
 */
using System;
using System.IO;

namespace SPZCommons
{
    /// <summary>
    /// Log of one writer: one file a day in logs/ beside the program, each line with the time and the writer's name
    /// </summary>
    public class LogFile
    {
        /// <summary>
        /// Static, so all instances serialize their appends to the shared daily file.
        /// </summary>
        static readonly object m_lock = new object();
        static readonly string m_dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        private string m_name;

        public LogFile(string name)
        {
            m_name = name;
        }

        public void Log(string message)
        {
            try
            {
                lock (m_lock)
                {
                    // Called on every write, so a deleted logs folder is made again by the next
                    // line logged.
                    Directory.CreateDirectory(m_dir);
                    // Each line has the form "HH:mm:ss.fff [name] message".
                    File.AppendAllText(Path.Combine(m_dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                        DateTime.Now.ToString("HH:mm:ss.fff") + " [" + m_name + "] " + message + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }

        public void Log(Exception ex)
        {
            Log(ex.ToString());
        }

        public void Log(Exception ex, string message)
        {
            Log(message + " " + ex);
        }

        public void RemoveLogsOlderThan(int days)
        {
            DateTime day;
            // Returns without creating the folder when it is missing.
            if (!Directory.Exists(m_dir))
                return;
            // Only names that parse exactly as yyyy-MM-dd count; with days = 1 a file dated two
            // days back is deleted, while yesterday's is kept because the comparison is strict.
            foreach (string f in Directory.GetFiles(m_dir, "*.log"))
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out day)
                    && day < DateTime.Today.AddDays(-days))
                    File.Delete(f);
        }
    }

    public static class Logger
    {
        static readonly LogFile m_log = new LogFile("Logger");

        public static void Log(string message)
        {
            m_log.Log(message);
        }

        public static void Log(Exception ex)
        {
            m_log.Log(ex);
        }

        public static void Log(Exception ex, string message)
        {
            m_log.Log(ex, message);
        }
    }
}
