/*
 * Installer found by installation tools through RunInstaller(true); the constructor's
 * InitializeComponent registers the elriDor service to run as LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace elriDor
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
        private void elriDorInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
