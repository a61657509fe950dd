/*
 * Runs the program's entry point with no licence file and expects the licence refusal in the error
 * log, with nothing written to standard error.
 */
namespace SerialPortSender.Tests
{
    using System;
    using System.IO;
    using System.Windows.Forms;
    using SerialPortFileTransfer;
    using Xunit;

    public class ProgramTests
    {
        [Fact]
        public void StartWithoutLicenceSavesRefusalAndRunsNoService()
        {
            string logFolder = Path.Combine(Application.StartupPath, "Logs");
            // File.Delete does not throw when the file is absent; with no licence file the check
            // reports "Licence file not found".
            File.Delete(Path.Combine(Application.StartupPath, "Serial Com File Transporter - Sender.lic"));
            if (Directory.Exists(logFolder))
            {
                // Clearing Logs means the assertion can only see this run's entry.
                Directory.Delete(logFolder, true);
            }

            TextWriter error = Console.Error;
            StringWriter serviceHostOutput = new StringWriter();
            Console.SetError(serviceHostOutput);
            try
            {
                // Passing null for the arguments works only if Main takes no parameters.
                typeof(SerialPortSenderService).Assembly.EntryPoint.Invoke(null, null);
            }
            finally
            {
                // Restored in finally, so later tests write to the real standard error even if
                // Main throws.
                Console.SetError(error);
            }

            Assert.Contains("Licence file not found", File.ReadAllText(Path.Combine(logFolder, "ErrorLog.txt")));
            Assert.Equal(string.Empty, serviceHostOutput.ToString());
        }
    }
}
