namespace SerialPortFileTransfer
{
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;

    public partial class SenderInstaller : Installer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;
        /// <summary>
        /// Service process intaller.
        /// </summary>
        private ServiceProcessInstaller serviceProcessInstaller1;
        /// <summary>
        /// Service intaller.
        /// </summary>
        private ServiceInstaller serviceInstaller1;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            // serviceProcessInstaller1
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            // serviceInstaller1
            this.serviceInstaller1.Description = "Send files to 'elnovel Serial Com File Transporter - Receiver' via serial com port.";
            this.serviceInstaller1.ServiceName = "elnovel Serial Com File Transporter - Sender";

            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
        }
    }
}
