/*
 * Checks that db_controls.logging appends each message as its own timestamped line to log.txt in
 * the working directory, running inside a new temporary folder so the file starts absent.
 */
namespace Plugins.Tests
{
    using System.IO;
    using Xunit;

    public class LoggingTests
    {
        [Fact]
        public void Logging_appends_timestamped_lines_to_log_txt_in_the_working_directory()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string before = Directory.GetCurrentDirectory();
            // log.txt is found through the working directory, so an empty folder makes the
            // two-line count exact.
            Directory.SetCurrentDirectory(folder);
            try
            {
                db_controls db_controls = new db_controls();
                db_controls.logging("first");
                db_controls.logging("second");

                string[] lines = File.ReadAllLines(Path.Combine(folder, "log.txt"));
                Assert.Equal(2, lines.Length);
                Assert.Matches(@"^\d{2}/\d{2}/\d{4} \d{2}:\d{2}:\d{2} first$", lines[0]);
                Assert.Matches(@"^\d{2}/\d{2}/\d{4} \d{2}:\d{2}:\d{2} second$", lines[1]);
            }
            finally
            {
                // Restored first so the folder is no longer current when deleted.
                Directory.SetCurrentDirectory(before);
                Directory.Delete(folder, true);
            }
        }
    }
}
