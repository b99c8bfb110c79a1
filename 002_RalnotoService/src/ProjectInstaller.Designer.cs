namespace RalnotoService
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
            this.RalnotoServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.RalnotoServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // RalnotoServiceProcessInstaller
            // 
            this.RalnotoServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.RalnotoServiceProcessInstaller.Password = null;
            this.RalnotoServiceProcessInstaller.Username = null;
            // 
            // RalnotoServiceInstaller
            // 
            this.RalnotoServiceInstaller.Description = "Ralnoto scrubs your internet traffic, so you can work safely.";
            this.RalnotoServiceInstaller.DisplayName = "Ralnoto";
            this.RalnotoServiceInstaller.ServiceName = "Ralnoto";
            this.RalnotoServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.RalnotoServiceProcessInstaller,
            this.RalnotoServiceInstaller});

        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller RalnotoServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller RalnotoServiceInstaller;
    }
}
