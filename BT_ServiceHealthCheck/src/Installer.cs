using Com.Evdanor.Evdanor_transfer;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;

namespace BT_ServiceHealthCheck
{
    /// <summary>
    /// Installer class.
    /// </summary>
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Initialize a new instance.
        /// </summary>
        public Installer()
        {
            this.InitializeComponent();
        }

        // ############################################################################

        /// <summary>
        /// Configures the logging system.
        /// </summary>
        /// <param name="dir">The directory where to put the log file.</param>
        private void SetupLogger(string dir)
        {
            string logPath = Path.Combine(dir, "log_install.txt");

            LoggerManager.Log.SetFile(logPath);
            LoggerManager.Log.SetOutputLevel(LoggerLevel.Info);
            LoggerManager.Log.EnableLogArchive(false);
        }

        /// <summary>
        /// Performs the operations to install the service.
        /// </summary>
        /// <param name="stateSaver">The saver of state.</param>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // The install log is written next to the installed assembly.
            string installDirectory = FileTools.GetDirectoryName(Context.Parameters["assemblypath"]);
            SetupLogger(installDirectory);

            try
            {
                // The configuration is checked before the service is started, so a bad file fails
                // setup first.
                checkJson();
                checkService();
            }
            catch (Exception ex)
            {
                LoggerManager.Log.Error(ex);
                // Throwing InstallException fails the install, which leads the framework to call
                // Rollback.
                throw new InstallException("Installation error :", ex); 
            }
        }

        /// <summary>
        /// Performs the operations to rollback a failed install.
        /// </summary>
        /// <param name="savedState">The saver of state.</param>
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);

            try
            {
                // Any failure here is swallowed so the rollback itself still completes, after up
                // to five minutes of waiting.
                checkService();
            }
            catch
            {
                // Post-rollback failed, so we ignore the exception
            }
        }

        /// <summary>
        /// Verifies if the json file is valid.
        /// </summary>
        private void checkJson()
        {
            string installDirectory = FileTools.GetDirectoryName(Context.Parameters["assemblypath"]);
            SetupLogger(installDirectory);
            string jsonPath = Path.Combine(installDirectory, TransferManager.DefaultJsonFile);

            // A missing file is not an error; only a file that exists has to load.
            if (!FileTools.CheckFile(jsonPath))
            {
                // No json file, do not "fix" it
                return;
            }

            // A load failure throws up to Install, which logs it and fails setup.
            ConfigurationManager.LoadFrom<TransferManager>(jsonPath, false);
        }

        /// <summary>
        /// Verifies if the service is running.
        /// </summary>
        private void checkService()
        {
            // Only a stopped service is started here; any other state is left to the polling
            // below.
            if (ServiceHandler.IsStopped(TransferManager.ServiceName))
            {
                ServiceHandler.Start(TransferManager.ServiceName);
            }

            // Test if the service is running, do a few retries with some perdiod
            BrainTask thCheck = BrainTask.Root.AddBrainTask("service starter");
            // 300000 ms is the five-minute limit; at 250 ms per poll that is about 1200 checks at
            // most.
            thCheck.SetTimeout(300000);

            do
            {
                // Wait a quarter before retrying
                if (thCheck.WaitStop(250)) break;
            }
            while (!ServiceHandler.IsRunning(TransferManager.ServiceName));

            // The loop can also end through the break while the service is still not running, so
            // this final check alone decides success.
            if (ServiceHandler.IsRunning(TransferManager.ServiceName)) return;

            throw new Exception("Failed to start/test the service");
        }

        // ############################################################################

        /// <summary>
        /// Releases all the resources used.
        /// </summary>
        /// <param name="disposing">
        /// A value indicating whether managed
        /// as well as unmanaged resources should be disposed.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        // ----------------------------------------------------------------------------

#region Component Designer generated code
        /// <summary>
        /// A required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
#endregion
    }
}
