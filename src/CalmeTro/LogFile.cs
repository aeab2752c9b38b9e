/*
 * Writes timestamped log lines to both the trace output and a per-day file. The constructor splits
 * the given name once into directory, prefix and extension. Each entry rebuilds today's path, so
 * writing moves to a new file when the date changes. After endLogging, entries are dropped.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;

namespace CalmeTro
{
    public class LogFile
    {
        private string szExt = null;
        private string filenamePrefix;
        private string szDir;

        public string TodaysPath() {
            // For example, "logs\app.txt" becomes "logs\app_" plus day-month-two-digit-year plus
            // ".txt".
            return Path.Combine(szDir, filenamePrefix+"_"+DateTime.Now.ToString("dd-MM-yy")+ szExt);
        }


        private bool bLogging = true;
        public LogFile(string strFileName)
        {
            if (String.IsNullOrWhiteSpace(strFileName))
                strFileName = "noname.log";
            string justFile = Path.GetFileName(strFileName);
            szExt = Path.GetExtension(strFileName);
            if (String.IsNullOrWhiteSpace(szExt))
            {
                szExt = ".log";
                filenamePrefix = justFile;
            }
            else
                filenamePrefix = justFile.Substring(0, justFile.Length - szExt.Length);
            // Only a backslash-separated name keeps its directory; otherwise the file goes in the
            // current directory.
            if (strFileName.Contains("\\"))
            {
                szDir = Path.GetDirectoryName(strFileName);
                if (szDir == null)
                    szDir = "";
            }
            else
                szDir = "";
            FileInfo fi = new FileInfo(TodaysPath());
            // Creates the folder up front so later appends can open the file there.
            if (!String.IsNullOrWhiteSpace(szDir))
                fi.Directory.Create();
        }

        public void addEntry(String strLogEntry)
        {
            try
            {
                if (bLogging)
                {
                    string szEntry = String.Format("{0} : {1}", DateTime.Now, strLogEntry);
                    System.Diagnostics.Trace.WriteLine(szEntry);
                    // Append creates the file if needed, and the file is opened for each entry, so
                    // no handle stays open between calls.
                    using (System.IO.Stream fileStream = new System.IO.FileStream(TodaysPath(), System.IO.FileMode.Append))
                        using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fileStream, Encoding.UTF8))
                        {
                            sw.WriteLine(szEntry);
                        }
                }
            }
            catch (Exception e)
            {
                // Write failures are only traced and never reach the caller.
                System.Diagnostics.Trace.WriteLine("Log Exception " + e.Message);
            }
        }

        public void endLogging()
        {
            if (bLogging)
            {
                addEntry("Shutting down");
                // Cleared after the final entry so "Shutting down" is still written; repeated
                // calls do nothing.
                bLogging = false;
            }
        }
    }
}
