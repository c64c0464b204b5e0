namespace elriDor
{
    partial class ProjectInstaller
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.elriDorProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.elriDorInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // elriDorProcessInstaller
            // 
            this.elriDorProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.elriDorProcessInstaller.Password = null;
            this.elriDorProcessInstaller.Username = null;
            // 
            // elriDorInstaller
            // 
            this.elriDorInstaller.ServiceName = "elriDor";
            this.elriDorInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.elriDorInstaller_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.elriDorProcessInstaller,
            this.elriDorInstaller});

        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller elriDorProcessInstaller;
        private System.ServiceProcess.ServiceInstaller elriDorInstaller;
    }
}
