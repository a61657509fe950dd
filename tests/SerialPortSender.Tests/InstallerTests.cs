/*
 * Checks that the installer's after-uninstall step removes the activity log, the licence file, the
 * settings file and the error logs, nested folders included, from the folder of the program's
 * assembly. It creates each file, calls the non-public handler by reflection, then asserts that
 * none of them survive and that the Logs folder is left empty.
 */
namespace SerialPortSender.Tests
{
    using System.Collections;
    using System.IO;
    using System.Reflection;
    using SerialPortFileTransfer;
    using Xunit;

    public class InstallerTests
    {
        [Fact]
        public void AfterUninstallDeletesLogsLicenceAndSettingsBesideTheProgram()
        {
            // The test expects the installer to clean the folder that holds the assembly under
            // test.
            string folder = Path.GetDirectoryName(typeof(SenderInstaller).Assembly.Location);
            string[] files =
            {
                Path.Combine(folder, "LogFile.txt"),
                Path.Combine(folder, "Serial Com File Transporter - Sender.lic"),
                Path.Combine(folder, "ConfigurationDetails.xml"),
                Path.Combine(folder, "Logs", "ErrorLog.txt"),
                Path.Combine(folder, "Logs", "Old", "ErrorLog.txt"),
            };
            foreach (string file in files)
            {
                // Logs and Logs/Old are created as needed; CreateDirectory does nothing if a
                // folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "x");
            }

            // OnAfterUninstall is not public, so it is found with NonPublic and invoked with an
            // empty Hashtable as its saved-state argument.
            typeof(SenderInstaller).GetMethod("OnAfterUninstall", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(new SenderInstaller(), new object[] { new Hashtable() });

            foreach (string file in files)
            {
                Assert.False(File.Exists(file), file);
            }

            // The Logs folder must be empty, so the Old subfolder has to be removed as well as the
            // files.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "Logs")));
        }
    }
}
