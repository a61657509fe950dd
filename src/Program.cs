/*
 * Runs the sender as a Windows service, but only when the license file beside the executable
 * validates against the application version. If it does not, the license message is logged as an
 * error and Main returns without starting anything.
 */
namespace SerialPortFileTransfer
{
    using System.ServiceProcess;
    using System.IO;
    using System.Windows.Forms;
    using SerialPortSender.Utility;

    /// <summary>
    /// Main class
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Main entry point of the application
        /// </summary>
        static void Main()
        {
            ServiceHelper.SetApplicationCulture();
            string licPath = Path.Combine(Application.StartupPath, "Serial Com File Transporter - Sender.lic");
            LicenseKeyManager.LicenseManager licenseInfo = new LicenseKeyManager.LicenseManager(licPath);
            string licenseMessage = string.Empty;

            // IsValidLicense returns the explanation text through licenseMessage, and that is the
            // text the else branch logs.
            if (licenseInfo.IsValidLicense(ServiceHelper.GetVersionNumber(), out licenseMessage))
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new SerialPortSenderService() };
                // ServiceBase.Run blocks until the service stops.
                ServiceBase.Run(ServicesToRun);
            }

            else
            {
                SerialPortSender.Utility.Log.SaveLog(licenseMessage, "Serial Com File Transporter - Sender", SerialPortSender.Utility.Log.LogMessageType.Error);
            }
        }
    }
}
