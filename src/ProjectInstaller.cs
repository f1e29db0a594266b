/*
 * Registers this program as a Windows service at install time: installation tools find the class
 * through the RunInstaller attribute, and it adds a process installer that runs the service as
 * LocalSystem and a service installer named torreRio.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace torreRio
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

       

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

       
        private void InitializeComponent()
        {
            this.serviceProcessInstallerTrsfExecution = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstallerTrsfExecution = new System.ServiceProcess.ServiceInstaller();
           

            this.serviceProcessInstallerTrsfExecution.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstallerTrsfExecution.Password = null;
            this.serviceProcessInstallerTrsfExecution.Username = null;


            this.serviceInstallerTrsfExecution.ServiceName = "torreRio";
            this.Installers.AddRange(new Installer[] {
            this.serviceProcessInstallerTrsfExecution,
            this.serviceInstallerTrsfExecution});

        }

        private ServiceProcessInstaller serviceProcessInstallerTrsfExecution;
        private ServiceInstaller serviceInstallerTrsfExecution;
        private System.ComponentModel.IContainer components = null;
    }
}
