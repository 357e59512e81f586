/*
 * Marked for the install tool; its designer part registers the service name, automatic start and
 * LocalSystem account.
 */
using System.ComponentModel;
using System.ServiceProcess;
using System.Configuration.Install;

namespace DUService.Installer {

    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer {
        public ProjectInstaller() {
            InitializeComponent();
        }
    }
}
