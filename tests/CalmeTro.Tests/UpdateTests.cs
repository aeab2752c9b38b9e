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
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "updates")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs", "updates", "CalmeTro");
        }

        [Fact]
        public void CheckForUpdateWritesTheNewerFilesOfTheTableOfContents()
        {
            File.Delete("notes.txt");
            UpdateService service = new UpdateService(TestApp.Form);

            service.CheckForUpdate("CalmeTro", true);

            Assert.Equal(File.ReadAllText(Path.Combine(UpdatesFolder(), "notes.txt")), File.ReadAllText("notes.txt"));
        }

        [Fact]
        public void NoUpdateIsWrittenWhenTheVersionIsCurrent()
        {
            File.Delete("notes.txt");
            UpdateService service = new UpdateService(TestApp.Form) { strProductName = "CalmeTro", nVersionID = 10000 };

            service.PerformUpdate();

            Assert.False(File.Exists("notes.txt"));
        }
    }
}
