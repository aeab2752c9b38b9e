using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Xml.Linq;
using System.IO.Compression;



namespace CalmeTro
{
    /// <summary>
    /// Fetches an XML table of contents from the update host, picks one UPDATE block, writes its
    /// FILE entries, then runs its LAUNCH entries.
    /// </summary>
    internal class UpdateService
    {
        private XDocument m_Toc;
        public string strProductName;
        /// <summary>
        /// Compared against VERSIONID and MINVERID. With the default 9999, only blocks with
        /// VERSIONID above 9999 and MINVERID at most 9999 qualify.
        /// </summary>
        public int nVersionID = 9999;
        private string strType = "";
        private string strUpdateHost = "www.updateserver.example";
        private string strUpdatePath = "updates";
        private OperatingSystem os = Environment.OSVersion;
        /// <summary>
        /// The product name becomes a URL path segment and the User-Agent, so it must be set before
        /// PerformUpdate runs.
        /// </summary>
        public void CheckForUpdate(string strProductName, bool bAuto)
        {
            this.strProductName = strProductName;
            PerformUpdate();
        }
        private Form1 parent;
        
        /// <summary>
        /// ctor - pass in the parent form, used for logging and for requesting close down.
        /// </summary>
        /// <param name="parentForm"></param>
        public UpdateService(Form1 parentForm)
        {
            parent = parentForm;
        }

        /// <summary>
        /// Checks for the latest update on the server, downloads and performs update.
        /// </summary>
        public void PerformUpdate()
        {
            Debug.WriteLine("starting update for " + strProductName);
            parent.Log.addEntry("Checking for update");
            if (!GetTableOfContents())
            {
                Debug.WriteLine("update failed");
                parent.Log.addEntry("Update Failed");
                return;
            }

            // Null means no newer block accepts this version. The method returns without a log
            // entry.
            XElement latestUpdate = GetApplicableUpdate();
            if (latestUpdate == null)
            {
                return;
            }            
            
            // Files are written in document order. The first failure returns, so files already
            // written stay in place and no LAUNCH entry runs.
            foreach (XElement file in latestUpdate.Descendants("FILE"))
            {
                if (!IsFileApplicable(file))
                    continue;

                try
                {
                    string strSource = file.Element("SOURCE").Value;
                    // A missing SOURCE or SIZE, or a non-integer SIZE, throws and is caught below
                    // as a failed update.
                    Stream sourceStream = GetFile(strSource, int.Parse(file.Element("SIZE").Value));
                    GZipStream zipStream;

                    // The target is created or truncated before any data is copied.
                    FileStream targetStream = File.Create(file.Element("TARGET").Value);
                    if (strSource.EndsWith(".gz")) // source ends in .gz, so uncompress it on stream.
                    {
                        // Closing the GZipStream also closes the response stream it wraps.
                        zipStream = new GZipStream(sourceStream, CompressionMode.Decompress);
                        zipStream.CopyTo(targetStream);
                        zipStream.Close();
                        zipStream.Dispose();
                    }
                    else // source is not compressed, just copy! 
                    {
                        sourceStream.CopyTo(targetStream);
                    }
                    sourceStream.Close();
                    sourceStream.Dispose();
                    targetStream.Flush();
                    targetStream.Close();
                    targetStream.Dispose();

                }
                catch (Exception ex)
                {

                    Debug.WriteLine(ex.Message);
                    parent.Log.addEntry("Update Failed: " + ex.Message);
                    return;
                }

            }

            // Each launch has its own try, so a failure is logged and the next entry still runs.
            foreach (XElement file in latestUpdate.Descendants("LAUNCH"))
            {
                if (!IsFileApplicable(file))
                    continue;

                try
                {
                    // Only the element's presence matters. <DELETE/> and <DELETE>false</DELETE>
                    // both set the flag.
                    bool bDelete = file.Element("DELETE") != null;
                    bool bNoWait = file.Element("NOWAIT") != null;
                    bool bCloseDown = file.Element("CLOSEDOWN") != null;

                    Process launchCmd = new Process();
                    launchCmd.StartInfo.FileName = file.Element("FILENAME").Value;
                    if (file.Element("PARM") != null)
                    {
                        launchCmd.StartInfo.Arguments = file.Element("PARM").Value;
                    }


                    launchCmd.Start();
                    if (!bNoWait)
                    {
                        launchCmd.WaitForExit();
                        // Deletion happens only after waiting for the process to exit. With
                        // NOWAIT, DELETE has no effect.
                        if (bDelete)
                        {
                            File.Delete(file.Element("FILENAME").Value);
                        }
                    }
                    if (bCloseDown)
                    {
                        // Only a flag is set; the parent form decides when to shut down.
                        parent.bPleaseClose = true;
                    }
                    launchCmd.Dispose();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                    parent.Log.addEntry("Update Failed: " + ex.Message);

                }
            }

        }

        /// <summary>
        /// Gets the first update block from the TOC that is newer than this version and whose minimum version is met.
        /// </summary>
        private XElement GetApplicableUpdate()
        {
            // The first qualifying block in document order wins, not the highest one. At version
            // 100, blocks 105 then 110 (both with MINVERID met) select 105.
            foreach (XElement update in m_Toc.Descendants("UPDATE"))
            {
                // check for newer version
                if ((int.Parse(update.Element("VERSIONID").Value) <= this.nVersionID))
                    continue;

                // make sure min version has been met.
                if ((int.Parse(update.Element("MINVERID").Value) > this.nVersionID))
                    continue;

                return update;
            }

            return null;
        }

        /// <summary>
        /// Checks to see if this application should use the indicated update instructions based on OS.
        /// </summary>
        private bool IsFileApplicable(XElement file)
        {
            // Matching ignores case. Any value starting with WINCE matches a CE platform.
            string strOS = file.Element("OS").Value.ToUpper();
            if (strOS == "ALL")
                return true;

            else if (strOS == "WIN32" && os.Platform == PlatformID.Win32NT)
            {
                return true;
            }
            else if (strOS.StartsWith("WINCE") && os.Platform == PlatformID.WinCE)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Loads the table of contents from the server into an XDocument.
        /// </summary>
        private bool GetTableOfContents()
        {
            Debug.WriteLine("getting TOC");
            try
            {

                using (Stream tocStream = GetFile("gettoc.php", 0))
                {
                    m_Toc = XDocument.Load(tocStream);
                }

            }
            catch (Exception ex)
            {
                Debug.WriteLine("get toc failed "+ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets a file from the update server.
        /// </summary>
        private Stream GetFile(string strFileName, int nExpectedSize)
        {
            Debug.WriteLine("getting " + strFileName);
            string url =
            String.Format("https://{0}/{1}/{2}/{3}?ver={4}", strUpdateHost, strUpdatePath, strProductName, strFileName, nVersionID);

            if (strType == "")
            {
                url += String.Format("&type={0}", strType);
            }

                     HttpWebRequest fileReq =
                      (HttpWebRequest)HttpWebRequest.Create(url);
                    fileReq.Method = "GET";
                    fileReq.UserAgent = strProductName;
                    fileReq.Headers.Add(HttpRequestHeader.From, "updateservice@updateserver.example");
                    HttpWebResponse fileResp =
                        (HttpWebResponse)fileReq.GetResponse();
                    Stream sourceStream = fileResp.GetResponseStream();
                     return sourceStream;
        }


        /// <summary>
        /// Returns true if we were launched under the name update.exe. 
        /// </summary>
        public bool CheckIfLaunchedAsUpdate()
        {
            string exe = Application.ExecutablePath;

            // find the last /
            int i = exe.Length - 1;
            // Leaves i at the last backslash, or -1 if there is none, so i + 1 is where the file
            // name starts.
            for (; i >= 0; i--)
            {
                if (exe[i] == '\\')
                    break;
            }

            // if we are under this name, then copy ourselves over the app, delete us and return true
            if(exe.EndsWith("update.exe"))
            {
                // Strips the 10-character "update.exe" suffix from the file name: "Fooupdate.exe"
                // gives "Foo", so Fooupdate.exe is copied over Foo.exe.
                string copyAsName = exe.Substring(i + 1, exe.Length - i - 11);
                try
                {
                    File.Copy(copyAsName + "update.exe", copyAsName + ".exe", true);
                    File.Delete(copyAsName + "update.exe");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                    parent.Log.addEntry("Couldn't copy update");
                    parent.Log.addEntry(ex.Message);
                    //returning false can cause an update loop, if we were looking for
                    //an update when we noticed we should be the new version
                    return true;
                }
                return true;
            }
            else
            {
                return false;
            }
        }
    }

}
