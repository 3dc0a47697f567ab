/*
 * Install-time setup for the service, found by installer tools through the RunInstaller attribute.
 * It registers the service to run as LocalSystem, start automatically, and depend on the Tcpip,
 * Dnscache and LanmanServer services. Before each install it first tries to uninstall any service
 * already registered under the same name.
 */
using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;

using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Core;
using System;
using System.IO;

namespace Com.Evdanor.Evdanor_transfer.Service
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;

        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {

        }

        /// <summary>
        /// Before installation function. Uninstall the service if it is already installed
        /// </summary>
        /// <param name="savedState">Not used</param>
        protected override void OnBeforeInstall(IDictionary savedState)
        {
            // The log is deleted first so it holds only output from this uninstall attempt.
            FileTools.RemoveFile("C:\\BT.log");

            try
            {
                ServiceInstaller previousInstaller = new ServiceInstaller();
                InstallContext uninstallContext = new InstallContext("C:\\BT.log", null);
                previousInstaller.Context = uninstallContext;
                // Uses the same name as the main service installer, so it targets the copy about
                // to be replaced.
                previousInstaller.ServiceName = TransferManager.ServiceName;
                previousInstaller.Uninstall(null);
            }
            catch (Exception e)
            {
                // Any uninstall exception is appended to that log and swallowed, so the install
                // goes on.
                FileInfo finfo = new FileInfo("C:\\BT.log");
                StreamWriter sw = finfo.AppendText();
                sw.Write(e.ToString());
                sw.Close();
            }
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
        /// Initialize the service installers
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
			this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller.Password = null;
			this.serviceProcessInstaller.Username = null;
			this.serviceInstaller.Description = "File transfering tool that allow transfering data to evdanor's server";
			this.serviceInstaller.DisplayName = "Evdanor Transfer Service";
			this.serviceInstaller.ServiceName = TransferManager.ServiceName;
			this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			this.serviceInstaller.ServicesDependedOn = new string[] {
        "Tcpip",
        "Dnscache",
        "LanmanServer"};
            this.serviceInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});

        }
    }
}
