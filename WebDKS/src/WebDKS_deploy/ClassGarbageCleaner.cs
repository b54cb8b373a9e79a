/*
 * Periodically removes old working folders under the application's base directory.
 * CleanTimerCallback has the TimerCallback signature. An Interlocked flag makes an overlapping
 * call return at once, and cleaning runs only during the 19:00 local hour. Before deleting
 * anything it checks that every required install subdirectory exists. It then deletes subfolders
 * of the listed directories that have not been accessed for more than three days. Progress goes to
 * LOGS\__CleanerLog.txt unless the debugState setting is "0".
 */
using System;
using System.IO;
using System.Threading;
using System.Configuration;
using System.Collections.Generic;

namespace WebDKS
{
    public static class GarbageCleaner
    {
        /// <summary>
        /// 0 means idle and 1 means a callback is running; the value is only swapped atomically.
        /// </summary>
        static int m_inTimerCallback;

        static string BaseDir
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }
        
        static string LogFileName
        {
            get
            {
                return BaseDir + @"\LOGS\__CleanerLog.txt";
            }
        }

        static IEnumerable<string> SubDirsForClean
        {
            get
            {
                return new string[] { "dbf", "out", @"temp\data", @"temp\data\sessions", "eod" };
            }
        }

        static IEnumerable<string> NeededSubDirs
        {
            get
            {
                return new string[] { @"\bin", @"\dbf", @"\eod", @"\ks_scripts", @"\logs", @"\maps", @"\out", @"\temp" };
            }
        }

        public static void CleanTimerCallback(Object state)
        {
            // Exchange returns the previous value, so a nonzero result means another call holds
            // the flag, and this call leaves it alone.
            if (Interlocked.Exchange(ref m_inTimerCallback, 1) !=Convert.ToInt32( 0))
                return;
            try
            {
                writeLogString("Cleaner timer called");
                // This return still passes through the finally block, which releases the flag.
                if (DateTime.Now.Hour != 19)
                    return;
                writeLogString("Start clean task");
                if (checkDir())
                {
                    DoClean();
                }
                else
                {
                    writeLogString("Install directory is corrupted");
                }
                writeLogString("End clean task");
            }
            catch (Exception ex)
            {
                Logger.ERROR(ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref m_inTimerCallback, 0);
            }
        }

        static void writeLogString(string line)
        {
            // A missing setting still allows logging; only the exact value "0" turns it off.
            if (ConfigurationManager.AppSettings["debugState"] == "0")
                return;

            using (StreamWriter sw = new StreamWriter(LogFileName, true))
            {
                try
                {
                    sw.WriteLine(string.Format(@"[{0:dd.MM.yyyy HH:mm:ss}] {1}", DateTime.Now, line));
                }
                finally
                {
                    sw.Close();
                }
                
            }
        }

        /// <summary>
        /// Checks every required directory and logs each one that is missing, not just the first.
        /// </summary>
        static bool checkDir()
        {
            bool ok = true;
            foreach (string subDir in NeededSubDirs)
            {
                DirectoryInfo di = new DirectoryInfo(BaseDir + subDir);
                if (!di.Exists)
                {
                    ok = false;
                    writeLogString(string.Format("Directory {0} not exists", subDir));                    
                }            
            }
            return ok;
        }


        static void DoClean()
        {
            foreach (string subFolder in SubDirsForClean)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(BaseDir + subFolder);
                // Only subdirectories are examined; files placed directly in the folder stay, and
                // the logged count is of subdirectories.
                DirectoryInfo[] dirs = dirInfo.GetDirectories();
                writeLogString(string.Format("Cleaning {0} ({1} files total)", subFolder, dirs.Length));
                int nDel = 0;
                foreach (DirectoryInfo di in dirs)
                {
                    DateTime dtAccess = di.LastAccessTime;
                    TimeSpan ts = DateTime.Now - dtAccess;
                    // More than 3 whole days since last access is required. ".svn" and "sessions"
                    // are kept, which keeps temp\data\sessions from being removed while cleaning
                    // temp\data; that directory is cleaned as its own entry.
                    if (ts.Days > 3 &&
                        !String.Equals(di.Name.ToLower(), ".svn") &&
                        !String.Equals(di.Name.ToLower(), "sessions"))
                    {
                        writeLogString(string.Format("Deleting {0} ({1} days old) ({2} deleted)", di.FullName, ts.Days, ++nDel));
                        // The deletion is recursive and removes everything below the folder.
                        Directory.Delete(BaseDir + subFolder + @"\" + di.Name, true);
                    }
                }
            }
        }
    }
}
