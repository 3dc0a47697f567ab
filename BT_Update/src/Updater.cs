/*
 * Upgrades a Windows service in place. Execute backs up the JSON settings, then stops the service
 * and the BT_Interface processes. It runs update.msi from the application folder and requires
 * BT_Interface.exe to change version. Success marks the state file "updated"; any failure restores
 * the settings and marks it "error"; either way the service is started again. Every step writes to
 * one shared static log writer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace BT_Update
{
	public static class Updater
	{
		public static string ServiceName = "EvdanorTransfer";

		public static string MainDirectory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

		/// <summary>
		/// Built at type load from logFile, which reads MainDirectory; that field is declared
		/// above, so it is set first.
		/// </summary>
		public static StreamWriter _logger = File.AppendText(logFile);

		private static string logFile
		{
			get
			{
				return Path.Combine(MainDirectory, "updater.log");
			}
		}

		public static void Stop()
		{
			ServiceController serviceController = new ServiceController(ServiceName);
			if (serviceController.Status == ServiceControllerStatus.Stopped)
			{
				return;
			}
			_logger.WriteLine("stopping ...");
			serviceController.Stop();
			Process[] interfaceProcesses = Process.GetProcessesByName("BT_Interface");
			foreach (Process process in interfaceProcesses)
			{
				process.Kill();
			}
			// ServiceController caches Status, so it is refreshed before the first check and on
			// each 250 ms poll; the loop ends once the status leaves StopPending, whatever it
			// becomes.
			serviceController.Refresh();
			while (serviceController.Status == ServiceControllerStatus.StopPending)
			{
				serviceController.Refresh();
				Thread.Sleep(250);
				_logger.WriteLine("waiting for stopping");
			}
			_logger.WriteLine("stopped :)");
		}

		public static void Uninstall(string msi, string exeFile = null)
		{
			try
			{
				Process process = Process.Start("Msiexec", "/q /norestart /x \"" + msi + "\"");
				while (!process.HasExited)
				{
					Thread.Sleep(250);
				}
			}
			catch (Exception removeError)
			{
				throw new Exception("Failed removing ( " + removeError.Message + " )", removeError);
			}
		}

		public static void Install(string msi, string exeFile = null)
		{
			try
			{
				// An unchanged FileVersion string counts as a failed update; that exception is
				// rewrapped by the catch below as "Failed updating ( Installation hasn't changed
				// ... )".
				FileVersionInfo versionBefore = null;
				if (exeFile != null)
				{
					versionBefore = FileVersionInfo.GetVersionInfo(exeFile);
				}
				Process process = Process.Start(msi, "/q /norestart TARGETDIR=\"" + MainDirectory + "\" INSTALLDIR=\"" + MainDirectory + "\"");
				while (!process.HasExited)
				{
					Thread.Sleep(250);
				}
				if (exeFile != null)
				{
					FileVersionInfo versionAfter = FileVersionInfo.GetVersionInfo(exeFile);
					if (versionBefore.FileVersion.Equals(versionAfter.FileVersion))
					{
						throw new Exception("Installation hasn't changed version : skipping the update !");
					}
				}
			}
			catch (Exception installError)
			{
				throw new Exception("Failed updating ( " + installError.Message + " )", installError);
			}
		}

		public static void TryStart(ServiceController sc)
		{
			try
			{
				// Start errors are swallowed; WaitStart decides success only by polling the
				// status.
				sc.Start();
			}
			catch
			{
			}
		}

		public static void WaitStart()
		{
			_logger.WriteLine("starting :D");
			int attempts = 1;
			ServiceController serviceController = new ServiceController(ServiceName);
			TryStart(serviceController);
			DateTime windowStart = DateTime.UtcNow;
			// Polls once a second. Each 30 s window without Running counts as an attempt and
			// restarts a Stopped service. Attempts starts at 1, so after the fifth window it
			// reaches 6 and the method throws, about 150 s in.
			while (serviceController.Status != ServiceControllerStatus.Running)
			{
				serviceController.Refresh();
				_logger.WriteLine("waiting for starting, status is " + serviceController.Status.ToString());
				Thread.Sleep(1000);
				if (DateTime.UtcNow.Subtract(windowStart).TotalSeconds > 30.0)
				{
					if (serviceController.Status == ServiceControllerStatus.Running)
					{
						break;
					}
					if (serviceController.Status == ServiceControllerStatus.Stopped)
					{
						TryStart(serviceController);
					}
					attempts++;
					windowStart = DateTime.UtcNow;
				}
				if (attempts > 5)
				{
					throw new Exception("failed restarting service !");
				}
			}
		}

		public static void ChangeState(string state)
		{
			string path = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "BT", "update_content.json");
			string content = File.ReadAllText(path);
			_logger.WriteLine("Changing state from updating to " + state);
			// Plain text replacement, not JSON parsing: every "updating" anywhere in the file
			// becomes state, and a file without it is rewritten unchanged.
			content = content.Replace("updating", state);
			File.WriteAllText(path, content);
		}

		public static void RestoreJson(string suffix)
		{
			_logger.WriteLine("restoring a json backup named " + suffix);
			string btDirectory = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "BT" + Path.DirectorySeparatorChar);
			string backupDirectory = Path.Combine(btDirectory, "backup" + Path.DirectorySeparatorChar);
			// Only names now present in BT are restored, each from BT\backup\<name>_<suffix>.json,
			// e.g. config.json from config_latest.json; a missing backup leaves the current file.
			FileInfo[] files = FileTools.GetFiles(btDirectory, "*.json");
			foreach (FileInfo fileInfo in files)
			{
				FileTools.TryCopy(Path.Combine(backupDirectory, Path.GetFileNameWithoutExtension(fileInfo.Name) + "_" + suffix + ".json"), Path.Combine(btDirectory, fileInfo.Name), force: true);
			}
		}

		public static void BackupJson(string suffix)
		{
			_logger.WriteLine("making a json backup named " + suffix);
			string btDirectory = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "BT" + Path.DirectorySeparatorChar);
			string backupDirectory = Path.Combine(btDirectory, "backup" + Path.DirectorySeparatorChar);
			// Each top-level .json in BT overwrites any earlier backup with the same suffix.
			FileInfo[] files = FileTools.GetFiles(btDirectory, "*.json");
			foreach (FileInfo fileInfo in files)
			{
				FileTools.TryCopy(Path.Combine(btDirectory, fileInfo.Name), Path.Combine(backupDirectory, Path.GetFileNameWithoutExtension(fileInfo.Name) + "_" + suffix + ".json"), force: true);
			}
		}

		public static void UpdateProcess()
		{
			string msi = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "update.msi");
			string exeFile = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "BT_Interface.exe");
			try
			{
				Stop();
			}
			catch (Exception stopError)
			{
				throw new Exception("Failed stopping service and user interface", stopError);
			}
			Install(msi, exeFile);
		}

		public static void Execute()
		{
			_logger?.Close();
			// The log is emptied and reopened with AutoFlush, so each line reaches disk even if a
			// later step throws.
			File.WriteAllText(logFile, "");
			_logger = File.AppendText(logFile);
			_logger.AutoFlush = true;
			// Taken outside the try, so a failed backup aborts before the service is touched.
			BackupJson("latest");
			try
			{
				_logger.WriteLine("Starting update process");
				UpdateProcess();
				_logger.WriteLine("Successfully updated :)");
				// Stopped again after the install so the state file changes while the service is
				// down.
				Stop();
				ChangeState("updated");
			}
			catch (Exception ex)
			{
				// The service is stopped again before the settings are restored, so the restored
				// files are not overwritten by a running service; a failing stop still restores.
				try
				{
					Stop();
				}
				catch (Exception stopError)
				{
					_logger.WriteLine("Error : " + stopError.Message);
				}
				_logger.WriteLine("Update is marked as failed !");
				_logger.WriteLine("Error : " + ex.Message);
				RestoreJson("latest");
				ChangeState("error");
			}
			WaitStart();
			_logger.WriteLine("Service should be up and running :)");
			_logger.Close();
		}

		private static void Main(string[] args)
		{
			Execute();
		}
	}
}
