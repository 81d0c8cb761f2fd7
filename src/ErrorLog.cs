/*
 * Appends a timestamped entry, either an exception or a plain message, to a per-day text file in
 * the folder named by the ErrorLogPath app setting, then echoes it to the console. All the work
 * happens in the constructors, so callers write new ErrorLog(...) and discard the object.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web;

namespace SafetokenEnrolmentAPI
{
    class ErrorLog
    {
        /// <summary>
        /// Static, so one lock covers every constructor call on every thread in this process; it
        /// does not guard against other processes writing the same file.
        /// </summary>
        private static readonly object fileLock = new object();

        /// <summary>
        /// The exception is written through its ToString, which includes its type, message and
        /// stack trace.
        /// </summary>
        public ErrorLog(Exception ex)
        {
            #region Activity Log
            string sPathName = ConfigurationManager.AppSettings["ErrorLogPath"];
            if (!Directory.Exists(sPathName))
            {
                Directory.CreateDirectory(sPathName);
            }
            DateTime dt = DateTime.Now;
            // The date is appended directly to the configured value, giving a name of the form
            // yyyy_MM_dd.txt by local time, so the setting needs a trailing separator for the file
            // to sit inside the folder.
            sPathName = sPathName + dt.ToString("yyyy") + "_" + dt.ToString("MM") + "_" + dt.ToString("dd") + ".txt";
            lock (fileLock)
            {
                // The existence check runs inside the lock, so two threads cannot both take the
                // create branch; either branch writes the entry and then a spacer line.
                if (!File.Exists(sPathName))
                {
                    using (StreamWriter sw = File.CreateText(sPathName))
                    {
                        sw.WriteLine(dt.ToString() + " : " + ex);
                        sw.WriteLine(" ");
                        sw.Close();
                        sw.Dispose();
                    }
                }
                else
                {
                    using (StreamWriter sw = File.AppendText(sPathName))
                    {
                        sw.WriteLine(dt.ToString() + " : " + ex);
                        sw.WriteLine(" ");
                        sw.Close();
                        sw.Dispose();
                    }
                }
            }
            #endregion
            Console.WriteLine(ex.ToString());
        }

        /// <summary>
        /// Follows the same steps as the exception overload, but writes and echoes the message as
        /// given.
        /// </summary>
        public ErrorLog(string message)
        {
            #region Activity Log
            string sPathName = ConfigurationManager.AppSettings["ErrorLogPath"];
            if (!Directory.Exists(sPathName))
            {
                Directory.CreateDirectory(sPathName);
            }
            DateTime dt = DateTime.Now;
            sPathName = sPathName + dt.ToString("yyyy") + "_" + dt.ToString("MM") + "_" + dt.ToString("dd") + ".txt";
            lock (fileLock)
            {
                if (!File.Exists(sPathName))
                {
                    using (StreamWriter sw = File.CreateText(sPathName))
                    {
                        sw.WriteLine(dt.ToString() + " : " + message);
                        sw.WriteLine(" ");
                        sw.Close();
                        sw.Dispose();
                    }
                }
                else
                {
                    using (StreamWriter sw = File.AppendText(sPathName))
                    {
                        sw.WriteLine(dt.ToString() + " : " + message);
                        sw.WriteLine(" ");
                        sw.Close();
                        sw.Dispose();
                    }
                }
            }
            #endregion
            Console.WriteLine(message);
        }
    }
}
