/*
 * Registers the Windows service for installation. The constructor calls InitializeComponent, which
 * sets the service to run as LocalSystem and start automatically under the name
 * UniversalPrintService, then adds both installers to Installers.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace UPS
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller UniversalPrintServiceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.UniversalPrintServiceInstaller = new ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceProcessInstaller1.AfterInstall += new InstallEventHandler(this.serviceProcessInstaller1_AfterInstall);
            // 
            // UniversalPrintServiceInstaller
            // 
            this.UniversalPrintServiceInstaller.Description = "Universal Print Service";
            this.UniversalPrintServiceInstaller.DisplayName = "UniversalPrintService";
            this.UniversalPrintServiceInstaller.ServiceName = "UniversalPrintService";
            this.UniversalPrintServiceInstaller.StartType = ServiceStartMode.Automatic;
            this.UniversalPrintServiceInstaller.AfterInstall += new InstallEventHandler(this.serviceInstaller1_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
            this.serviceProcessInstaller1,
            this.UniversalPrintServiceInstaller});
        }
    }
}
