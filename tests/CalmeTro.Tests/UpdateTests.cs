/*
 * Runs UpdateService for product folders under stubs/updates and checks what it writes to the
 * working directory. notes.txt is deleted first in the write tests, because the window's own
 * update check at start also writes it. One test writes a table of contents whose file cannot be
 * downloaded, and checks that its launch step never runs. The last test starts a copy of the built
 * program under mono as CalmeTroupdate.exe in a temporary folder. It then checks that the copy
 * puts itself in place as CalmeTro.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using CalmeTro;
using Xunit;

namespace CalmeTro.Tests
{
    public class UpdateTests
    {
        static string UpdatesFolder()
        {
            DirectoryInfo dir = new DirectoryInfo(Directory.GetCurrentDirectory());
            // Walks up from the working directory until a folder holding stubs/updates is found.
            // If none exists, Parent becomes null at the root and the loop throws.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "updates")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs", "updates", "CalmeTro");
        }

        [Fact]
        public void CheckForUpdateWritesTheNewerFilesOfTheTableOfContents()
        {
            // Without this delete, the window's start check could already have left a matching
            // notes.txt.
            File.Delete("notes.txt");
            UpdateService service = new UpdateService(TestApp.Form);

            service.CheckForUpdate("CalmeTro", true);

            Assert.Equal(File.ReadAllText(Path.Combine(UpdatesFolder(), "notes.txt")), File.ReadAllText("notes.txt"));
        }

        [Fact]
        public void NoUpdateIsWrittenWhenTheVersionIsCurrent()
        {
            File.Delete("notes.txt");
            // With the version set to 10000, the check finds nothing to install, so no notes.txt
            // is written.
            UpdateService service = new UpdateService(TestApp.Form) { strProductName = "CalmeTro", nVersionID = 10000 };

            service.PerformUpdate();

            Assert.False(File.Exists("notes.txt"));
        }

        [Fact]
        public void AFileThatFailsToDownloadStopsTheUpdateBeforeItsLaunchSteps()
        {
            string szProduct = Path.Combine(Path.GetDirectoryName(UpdatesFolder()), "CalmeTroBroken");
            Directory.CreateDirectory(szProduct);
            // One file whose source is absent from the folder, and one launch step that would run
            // touch to create launched.txt. A missing launched.txt shows the launch step was
            // skipped.
            File.WriteAllText(Path.Combine(szProduct, "toc.xml"), "<TOC><UPDATE><VERSIONID>10000</VERSIONID><MINVERID>0</MINVERID>"
                + "<FILE><OS>ALL</OS><SOURCE>missing.txt</SOURCE><SIZE>1</SIZE><TARGET>missing.txt</TARGET></FILE>"
                + "<LAUNCH><OS>ALL</OS><FILENAME>touch</FILENAME><PARM>launched.txt</PARM></LAUNCH></UPDATE></TOC>");
            try
            {
                new UpdateService(TestApp.Form) { strProductName = "CalmeTroBroken" }.PerformUpdate();

                Assert.False(File.Exists("launched.txt"));
            }
            finally
            {
                // Cleanup is in finally, so a failed assertion does not leave the product folder
                // or launched.txt for later runs.
                Directory.Delete(szProduct, true);
                File.Delete("launched.txt");
            }
        }

        [Fact]
        public void LaunchedAsTheUpdateTheProgramCopiesItselfOverTheProgram()
        {
            string szDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(szDir);
            // The test's own folder holds the program and the libraries it loads.
            string szBin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string szFile in Directory.GetFiles(szBin, "*.dll"))
            {
                File.Copy(szFile, Path.Combine(szDir, Path.GetFileName(szFile)));
            }
            // Only the exe is renamed. The libraries keep their names so the copy can load them.
            File.Copy(Path.Combine(szBin, "CalmeTro.exe"), Path.Combine(szDir, "CalmeTroupdate.exe"));
            ProcessStartInfo start = new ProcessStartInfo("mono", "CalmeTroupdate.exe") { WorkingDirectory = szDir, UseShellExecute = false };
            // Settings of its own, so that it does not take the test window's port.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = szDir;
            Process program = Process.Start(start);
            try
            {
                // This waits up to 30 s for the update-named exe to disappear. Then it checks that
                // the program now exists under its own name.
                TestApp.WaitFor(() => !File.Exists(Path.Combine(szDir, "CalmeTroupdate.exe")));

                Assert.True(File.Exists(Path.Combine(szDir, "CalmeTro.exe")));
            }
            finally
            {
                // The process is killed if still running and waited on before the folder is
                // deleted, so none of its files are still in use.
                if (!program.HasExited)
                {
                    program.Kill();
                }
                program.WaitForExit();
                Directory.Delete(szDir, true);
            }
        }
    }
}
