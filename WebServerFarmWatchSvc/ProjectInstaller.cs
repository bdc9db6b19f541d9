/*
 * Installer that tools find through RunInstaller(true); it registers the service as
 * WebServerFarmWatcher, starting automatically.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace WebServerFarmWatchSvc
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;
        private ServiceInstaller WebSFWSvcInstaller;
        public ServiceProcessInstaller WSFWSvcProcessInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Username and Password are left empty and Account keeps its default of User, so
        /// installing asks for the credentials.
        /// </summary>
        private void InitializeComponent()
        {
            this.WSFWSvcProcessInstaller = new ServiceProcessInstaller();
            this.WebSFWSvcInstaller = new ServiceInstaller();
            // 
            // WSFWSvcProcessInstaller
            // 
            this.WSFWSvcProcessInstaller.Password = "";
            this.WSFWSvcProcessInstaller.Username = "";
            // 
            // WebSFWSvcInstaller
            // 
            this.WebSFWSvcInstaller.ServiceName = "WebServerFarmWatcher";
            this.WebSFWSvcInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
                this.WSFWSvcProcessInstaller,
                this.WebSFWSvcInstaller});
        }
    }
}
