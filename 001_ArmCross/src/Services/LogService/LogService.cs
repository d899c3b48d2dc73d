/*
 * Writes timestamped messages to the console and to a per-run file in the "Log" folder, one writer
 * at a time under a mutex. Print does nothing until Start has set HasReady and chosen FileName
 * through LogFilesCount. LogFilesCount prunes the oldest files by creation time, so that the new
 * file keeps the folder within App_LogFilesCount. Writing needs both App_LogJournalEnabled and a
 * non-blank Log_pathfile, yet the text goes to FileName; the constructor only deletes the file at
 * Log_pathfile.
 */
using System;

namespace ArmCross.Services.LogService
{
    public class LogService : IService, ILogService
    {
        public bool HasReady { get; set; } = false;
        public string pathName = "Log";
        /// <summary>
        /// Serialises appends to the log file, so that concurrent Print calls do not open the file
        /// at the same time.
        /// </summary>
        private System.Threading.Mutex m;

        public LogService()
        {
            m = new System.Threading.Mutex();
            // Удаляем Файл
            if (!string.IsNullOrWhiteSpace(App.ConfigurationService.Log_pathfile))
                System.IO.File.Delete(App.ConfigurationService.Log_pathfile);
        }

        ~LogService()
        {

        }

        public void Stop()
        {
            // The stop message is printed before HasReady is cleared, so it still reaches the
            // file.
            Print("Log Service Stoped", "LogService");
            HasReady = false;
        }
        public void Start()
        {
			HasReady = true;
            // HasReady is set before FileName is chosen. Any Print call before this point is
            // dropped.
            FileName = LogFilesCount();
        }

        public string FileName { get; set; }

        public void Print(string message, string tag = null, bool canPrint = true)
        {
            if (HasReady && canPrint)
            {
                DateTime time = DateTime.Now;
                // Fields are not zero-padded, so 9:07:04 appears as "9:7:4".
                string timeNow = $"{time.Day}.{time.Month}.{time.Year} {time.Hour}:{time.Minute}:{time.Second}";
                if (App.ConfigurationService.App_LogJournalEnabled)
                {
                    if (!string.IsNullOrWhiteSpace(App.ConfigurationService.Log_pathfile))
                    {
                        m.WaitOne();
                        try
                        {
                            // A new append-mode UTF-8 writer is opened and closed on each call.
                            System.IO.StreamWriter file = new System.IO.StreamWriter(FileName, true, System.Text.Encoding.UTF8);
                            if (tag == null)
                            {
                                // With no tag the console gets the line before the file; with a
                                // tag the file is written first.
                                Console.WriteLine($"[{timeNow}]\n{message }");
                                file.WriteLine($"[{timeNow}]\n{message }");
                            }
                            else
                            {
                                file.WriteLine($"[{timeNow}]-{tag}\n{message }");
                                Console.WriteLine($"[{timeNow}]-{tag}\n{message }");
                            }
                            file.Close();
                        }
                        catch (Exception e)
                        {
                            // On a write failure the exception and the message are echoed to the
                            // console only.
                            Console.WriteLine(e);
                            Console.WriteLine($"[{timeNow}]\n{message }");
                        }
                        // The mutex is released after the catch, so a failed write does not leave
                        // it held for later callers.
                        m.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// Builds the message from the exception's message and stack trace, then appends each inner
        /// exception's message after a space, and logs it under the tag "Exception Message".
        /// </summary>
        public void Print(Exception exc)
        {
            var msg = "";
            msg += exc.Message + "\n\r";
            msg += exc.StackTrace + "\n\r";
            for (Exception e = exc.InnerException; e is not null; e = e.InnerException)
            {
                msg += " " + e.Message;
            }

            Print(msg, "Exception Message");
        }

        /// <summary>
        /// Creates the folder if needed and counts every file in it, not only ".log" files. A limit
        /// of 0 is replaced by 5. The returned name is "Log/out_" plus the timestamp with '.', ' '
        /// and ':' turned into '_', so "d.m.y h:mi:s" becomes "Log/out_d_m_y_h_mi_s.log".
        /// </summary>
        public string LogFilesCount()
        {
            string result = "";
            if (!System.IO.Directory.Exists(pathName))
                System.IO.Directory.CreateDirectory(pathName);
            var files = System.IO.Directory.GetFiles(pathName);
            DateTime time = DateTime.Now;
            string timeNow = $"{time.Day}.{time.Month}.{time.Year} {time.Hour}:{time.Minute}:{time.Second}";
            if (App.ConfigurationService.App_LogFilesCount == 0)
            {
                App.ConfigurationService.App_LogFilesCount = 5;
            }
            if (files.Length < App.ConfigurationService.App_LogFilesCount)
            {
                result = pathName + "/out_" + timeNow;
                result = result.Replace('.', '_');
                result = result.Replace(' ', '_');
                result = result.Replace(':', '_') + ".log";
                return result;
            }
            else if (files.Length == App.ConfigurationService.App_LogFilesCount)
            {
                result = pathName + "/out_" + timeNow;
                result = result.Replace('.', '_');
                result = result.Replace(' ', '_');
                result = result.Replace(':', '_') + ".log";
                // At exactly the limit, one oldest file is deleted so that the new file keeps the
                // count at the limit.
                string oldestFile = files[0];
                foreach (string file in files)
                {
                    DateTime curr = System.IO.File.GetCreationTime(file);
                    DateTime old = System.IO.File.GetCreationTime(oldestFile);
                    if (curr < old)
                    {
                        oldestFile = file;
                    }
                }
                System.IO.File.Delete(oldestFile);
                return result;
            }
            else if (files.Length > App.ConfigurationService.App_LogFilesCount)
            {
                int kol = files.Length - App.ConfigurationService.App_LogFilesCount;

                // The loop runs kol+1 times and rescans the folder each time. With a limit of 5
                // and 8 files, kol is 3, so 4 files are deleted, leaving 4, and the new file makes
                // 5.
                for (int i = 0; i <= kol; i++)
                {
                    files = System.IO.Directory.GetFiles(pathName);
                    string oldestFile = files[0];
                    foreach (string file in files)
                    {
                        DateTime curr = System.IO.File.GetCreationTime(file);
                        DateTime old = System.IO.File.GetCreationTime(oldestFile);
                        if (curr < old)
                        {
                            oldestFile = file;
                        }
                    }
                    System.IO.File.Delete(oldestFile);
                }
                result = pathName + "/out_" + timeNow;
                result = result.Replace('.', '_');
                result = result.Replace(' ', '_');
                result = result.Replace(':', '_') + ".log";
                return result;
            }
            else return result;
        }
    }
}
