/*
 * Lets the install tools register the service, which runs as LocalSystem and starts automatically.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace RalnotoService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
