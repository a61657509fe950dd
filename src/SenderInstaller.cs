/*
 * Installs and uninstalls the sender service through the installer framework. Install grants the
 * Everyone group read-and-execute rights on the install folder and its Logs subfolder, then runs
 * the base install, then launches an external tool from the install folder that grants Everyone
 * rights on the newly registered service. Before uninstall, a running service is asked to stop.
 * After uninstall, the Logs contents and the log, license and configuration files beside the
 * assembly are deleted. Cleanup failures are logged and swallowed, while install failures are
 * rethrown as InstallException.
 */
namespace SerialPortFileTransfer
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using SerialPortSender.Utility;

    [RunInstaller(true)]
    public partial class SenderInstaller : Installer
    {
        /// <summary>
        /// Name of the sender service.
        /// </summary>
        private const string SenderService = "elnovel Serial Com File Transporter - Sender";

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SenderInstaller()
        {
            // Builds the process and service installers in the designer part; without this call
            // Installers stays empty and no service is registered.
            this.InitializeComponent();
        }

        /// <summary>
        /// Called when [before uninstall].
        /// </summary>
        /// <param name="savedState">State of the saved.</param>
        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            try
            {
                // Any exception from the lookup, the Status read or Stop is logged rather than
                // rethrown, so uninstall continues; in that case the base call below is skipped.
                System.ServiceProcess.ServiceController senderService = new System.ServiceProcess.ServiceController(SenderService);

                if (senderService != null)
                {
                    // Stop is only requested for a running service, and Stop returns without
                    // waiting for the stopped state.
                    if (senderService.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        senderService.Stop();
                    }
                }

                base.OnBeforeUninstall(savedState);
            }
            catch (Exception ex)
            {
                SerialPortSender.Utility.Log.SaveLog(ex.Message, "OnBeforeUninstall", SerialPortSender.Utility.Log.LogMessageType.Error);
            }
        }

        /// <summary>
        /// Stops the service before starting the uninstall action.
        /// </summary>
        /// <param name="sender">Service.</param>
        /// <param name="e">Event arguments.</param>
        private void SenderInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                // Unlike OnBeforeUninstall, this calls Stop without checking Status first, so
                // stopping a service that is not running raises an exception here, which is
                // logged.
                System.ServiceProcess.ServiceController senderService = new System.ServiceProcess.ServiceController(SenderService);
                senderService.Stop();
            }
            catch (Exception ex)
            {
                SerialPortSender.Utility.Log.SaveLog(ex.Message, "SenderInstaller_BeforeUninstall", SerialPortSender.Utility.Log.LogMessageType.Error);
            }
        }

        /// <summary>
        /// Deletes the log directory and log file after Uninstalling the service.
        /// </summary>
        /// <param name="savedState">State of the saved.</param>
        protected override void OnAfterUninstall(System.Collections.IDictionary savedState)
        {
            try
            {
                // All cleanup paths are built relative to the folder that holds the executing
                // assembly.
                string assemblyLocPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                assemblyLocPath = Path.GetDirectoryName(assemblyLocPath);
                // Only the contents of Logs are removed; DeleteDirectoryandFiles leaves the Logs
                // folder itself in place. Each delete call catches its own errors, so one failure
                // does not stop the later deletions.
                this.DeleteDirectoryandFiles(assemblyLocPath + "\\Logs");
                this.DeleteFile(assemblyLocPath + "\\LogFile.txt");
                this.DeleteFile(System.IO.Path.Combine(assemblyLocPath, "Serial Com File Transporter - Sender.lic"));
                this.DeleteFile(assemblyLocPath + "\\ConfigurationDetails.xml");
            }
            catch (Exception ex)
            {
                SerialPortSender.Utility.Log.SaveLog(ex.Message, "OnAfterUninstall", SerialPortSender.Utility.Log.LogMessageType.Error);
            }
        }

        /// <summary>
        /// Deletes the log directory and its content.
        /// </summary>
        /// <param name="path">directory path for log file location.</param>
        private void DeleteDirectoryandFiles(string path)
        {
            try
            {
                // A missing directory is a no-op. Otherwise the top-level files are deleted one by
                // one, then each subdirectory is deleted recursively; the first failure ends the
                // rest of the work and is logged.
                if (Directory.Exists(path))
                {
                    DirectoryInfo di = new DirectoryInfo(path);

                    FileInfo[] fi = di.GetFiles();

                    if (fi != null && fi.Length > 0)
                    {
                        for (int i = 0; i < fi.Length; i++)
                        {
                            fi[i].Delete();
                        }
                    }

                    string[] dir = System.IO.Directory.GetDirectories(path);

                    if (dir != null && dir.Length > 0)
                    {
                        for (int i = 0; i < dir.Length; i++)
                        {
                            System.IO.Directory.Delete(dir[i], true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SerialPortSender.Utility.Log.SaveLog(ex.Message, "DeleteDirectoryandFiles", SerialPortSender.Utility.Log.LogMessageType.Error);
            }
        }

        /// <summary>
        /// Deletes specified file.
        /// </summary>
        /// <param name="fileLocation">file path.</param>
        private void DeleteFile(string fileLocation)
        {
            try
            {
                // A missing file is silently skipped; other failures, such as a locked or
                // read-only file, are logged and swallowed.
                if (System.IO.File.Exists(fileLocation))
                {
                    System.IO.File.Delete(fileLocation);
                }
            }
            catch (Exception ex)
            {
                SerialPortSender.Utility.Log.SaveLog(ex.Message, "DeleteFile", SerialPortSender.Utility.Log.LogMessageType.Error);
            }
        }

        /// <summary>
        /// Install a Service.
        /// </summary>
        /// <param name="stateSaver">The state saver.</param>
        public override void Install(IDictionary stateSaver)
        {
            string assemblyLocPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            assemblyLocPath = Path.GetDirectoryName(assemblyLocPath);
            // ACLs are applied before base.Install. AddEveryoneSecurity skips folders that do not
            // exist, so the Logs rule is only added if that folder is already present at install
            // time.
            AddEveryoneSecurity(assemblyLocPath);
            AddEveryoneSecurity(Path.Combine(assemblyLocPath, "Logs"));
            // base.Install registers the service, which has to exist before the external tool can
            // change its permissions.
            base.Install(stateSaver);

            string filename = Path.Combine(assemblyLocPath, "subinacl.exe");

            try
            {
                // The tool is started but not waited for, so its exit code never reaches the
                // installer. Disposing the Process object only releases the handle; it does not
                // end the tool.
                using (Process process = new Process())
                {
                    process.StartInfo.WorkingDirectory = assemblyLocPath;
                    process.StartInfo.FileName = filename;
                    // Produces arguments of the form /SERVICE "<service name>"
                    // /Grant=Everyone=TOP. The name is quoted because it contains spaces.
                    process.StartInfo.Arguments = " /SERVICE \"" + SenderService + "\" /Grant=Everyone=" + "TOP";
                    process.StartInfo.UseShellExecute = false;
                    process.Start();
                }
            }
            catch (Exception ex)
            {
                // A failure to start the tool, for example because the file is absent, becomes
                // InstallException, so the install is reported as failed.
                throw new InstallException(ex.Message);
            }
        }

        /// <summary>
        /// Adds read and execute permissions to Everyone
        /// </summary>
        /// <param name="path">Constant/User folder path.</param>
        public static void AddEveryoneSecurity(params string[] path)
        {
            try
            {
                // Everyone is resolved through the well-known World SID rather than by account
                // name, so the lookup does not depend on the system language.
                SecurityIdentifier account = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                // This gives read and execute rights
                FileSystemAccessRule accessRule = new FileSystemAccessRule(account, FileSystemRights.ReadAndExecute, AccessControlType.Allow);

                // Each existing path gets the rule appended to its current ACL, which is then
                // written back; nonexistent paths are skipped, and an empty argument list does
                // nothing.
                for (int i = 0; i < path.Length; i++)
                {
                    DirectoryInfo folderInfo = new DirectoryInfo(path[i]);

                    if (folderInfo.Exists)
                    {
                        DirectorySecurity folderSecurity = folderInfo.GetAccessControl();
                        folderSecurity.AddAccessRule(accessRule);
                        folderInfo.SetAccessControl(folderSecurity);
                        folderInfo.Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                // An ACL read or write failure stops processing of the remaining paths and
                // surfaces as InstallException, which fails the install.
                throw new InstallException(ex.Message);
            }
        }
    }
}
