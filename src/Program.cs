/*
 * Installs or uninstalls a reporting client on Windows 10 or newer, chosen by the command line.
 * Install stops any running client, copies the setup package into a fixed folder under Program
 * Files, may run a vendor driver setup, registers an Add/Remove Programs entry keyed by the
 * assembly GUID, creates a startup scheduled task and launches the client. Uninstall reverses
 * those steps and ends by spawning a batch file that removes what is left. Main must set
 * m_EapiSetup before either path runs, because both read it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Linq;

namespace LorbeTix
{
	class Program
	{
		#region private enum
		/// <summary>
		/// Values Main returns as the process exit code.
		/// </summary>
		enum ExitCode : int
		{
			Success = 0,
			OsNotSupported = 1,
			InvalidParams = 2,
			UserCanceledInstall = 3,
			UserCanceledUninstall = 4,
		}
		#endregion

		#region private member fields
		/// <summary>
		/// Stays null until Main builds it from m_TargetDir, so Install and Uninstall are only
		/// valid after Main has set it.
		/// </summary>
		private static string m_EapiSetup = null;

		private static string m_ProgDir = @"C:\Program Files";
		/// <summary>
		/// Static initializers run in textual order, so m_ProgDir must stay declared above this
		/// field or the concatenation would see null.
		/// </summary>
		private static string m_TargetDir = m_ProgDir + @"\Obsalin Touch Solutions\ServiceReporting";

		/// <summary>
		/// Relative to HKEY_LOCAL_MACHINE; the product's entry is a subkey named by the assembly
		/// GUID.
		/// </summary>
		private static string m_UninstallerRegPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
		#endregion

		/// <summary>
		/// Binds the shlwapi export by its ordinal rather than by name.
		/// </summary>
		[DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
		public static extern bool IsOS(int os);

		/// <summary>
		/// IsOS flag that asks whether the running OS is any server edition.
		/// </summary>
		private const int OS_ANYSERVER = 29;

		/// <summary>
		/// Use 1 argument to determine what to do.
		/// /u - uninstall
		/// No argument performs the installation; more than one argument is rejected.
		/// </summary>
		/// <param name="args"></param>
		static int Main(string[] args)
		{
			// Check that Windows 10 or newer
			if (!IsWindows10_OrNewer())
			{
				Console.WriteLine("Only Windows 10 or newer is supported. Exit setup.");
				return (int)ExitCode.OsNotSupported;
			}

			bool bUninstall = false;

			// Zero arguments means install, exactly one must be "/u" or "/U", and anything else is
			// rejected.
			int argLen = args.Count();
			// maximum allowable args = 1
			if (argLen > 1)
			{
				Console.WriteLine("Invalid Command line argument count: {0}", argLen);
				return (int)ExitCode.InvalidParams;
			}

			// if 1 argument ensure it is for uninstall
			if (argLen == 1)
			{				
				// Check valid args
				if (args.Contains("/u") || args.Contains("/U"))
					bUninstall = true;
				else
					return (int)ExitCode.InvalidParams;
			}

			// Set up the EAPI setup program...
			m_EapiSetup = m_TargetDir + @"\EAPI\driver\win10\setup.exe";

			// Both paths return Success; a failure inside them surfaces as an exception rather
			// than an exit code.
			if (bUninstall)
				Uninstall();
			else // regular install
				Install();

			return (int)ExitCode.Success;
		}

		static void Install()
		{
			Console.WriteLine("Install(): Start");
			Console.WriteLine("Install(): Current Directory: " + Directory.GetCurrentDirectory());

			// Check if the previously installed client is running. If so, terminate it...
			stopClientApp();

			Console.WriteLine("Install(): Copy whole setup package to target folder: {0}", m_TargetDir);
			// Copy everything to target directory
			Directory.CreateDirectory(m_TargetDir);
			// Recursive copy of the whole current directory, so subfolders such as Common and OHM
			// also land under the target; the next calls flatten chosen subfolders' top-level
			// files into the target root, overwriting same-named files.
			CopyAll(".", m_TargetDir, false);

			Console.WriteLine("Install(): Copy Common files to target folder: {0}", m_TargetDir);
			CopyAll(@".\Common\", m_TargetDir, true);

			Console.WriteLine("Install(): Copy {0} dlls under Common to target folder: {1}", (IntPtr.Size == 4) ? "32-Bit" : "64-bit", m_TargetDir);
			// IntPtr.Size is 4 in a 32-bit process, so the DLL set matches this installer's
			// process bitness; a 64-bit process picks the 64Bit folder.
			CopyAll((IntPtr.Size == 4) ? @".\Common\32Bit\" : @".\Common\64Bit", m_TargetDir, true);

			Console.WriteLine("Install(): Copy OpenHardwareMonitor files");
			CopyAll(@".\OHM\", m_TargetDir, true);


			// Runs the vendor setup silently and blocks until it exits, before the client is
			// started.
			if (IsRalrivoSystem())
			{
				Console.WriteLine("Install(): Run EAPI setup.");
				Process processEapi = new Process();
				processEapi.StartInfo.FileName = m_EapiSetup;
				processEapi.StartInfo.Arguments = "/s /v/qn";
				processEapi.EnableRaisingEvents = true;
				processEapi.Start();
				processEapi.WaitForExit();
				processEapi.Close();
			}

			Console.WriteLine("Install(): Create Uninstall entry in Add/Remove Programs");
			CreateUninstaller();

			Console.WriteLine("Install(): Creating scheduled task to run the client app at system startup.");
			// The XML path is relative, so it resolves against the current directory, the setup
			// package; /F replaces an existing task of the same name. This call is not waited on.
			Process.Start("SchTasks.exe",
				"/CREATE /TN \"Sch_ObsalinSerRptClient\" /XML Sch_ObsalinSerRptClient.xml /F");

			Console.WriteLine("Install(): Start ObsalinSerRptClient.exe");
			ProcessStartInfo procStartInfo = new ProcessStartInfo();
			procStartInfo.FileName = m_TargetDir + @"\ObsalinSerRptClient.exe";
			// Working directory is the target so the client's relative paths resolve to the copied
			// files.
			procStartInfo.WorkingDirectory = m_TargetDir;
			Process.Start(procStartInfo);

			Console.WriteLine("Install(): complete");
		}

		static private void stopClientApp()
		{
			// Opens the client's global mutex and, if it exists, blocks until this process owns
			// it, then force-kills the client and its child processes and releases the mutex. If
			// the mutex is absent or inaccessible, the kill still runs.
			Mutex mutex = null;

			// See if the ObsalinSerRptClient is running... 
			try
			{
				Console.WriteLine("stopClientApp: Checking mutex before terminating ObsaLinSerRptClient");
				mutex = Mutex.OpenExisting("Global\\Obsalin_Ser_Rpt_Client_Mutex");
			}
			catch (WaitHandleCannotBeOpenedException)
			{
				Console.WriteLine("stopClientApp: ObsalinSerRptClient's mutex does not exist. Safe to proceed...");
			}
			catch (UnauthorizedAccessException uae)
			{
				Console.WriteLine("stopClientApp: Unauthorized access: {0}", uae.Message);
			}

			if (mutex != null)
			{
				Console.WriteLine("stopClientApp: Wait for client mutex to be released");
				mutex.WaitOne();
			}

			Console.WriteLine("stopClientApp: Terminate the ObsalinSerRptClient.exe");
			ProcessStartInfo procStartInfo = new ProcessStartInfo();
			procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			procStartInfo.FileName = @"cmd.exe";
			procStartInfo.Arguments = "/C TaskKill /IM ObsalinSerRptClient.exe /T /F";
			var proc = new Process();
			proc.EnableRaisingEvents = true;
			proc.StartInfo = procStartInfo;
			proc.Start();
			proc.WaitForExit();
			proc.Close();
			// Gives the killed processes time to finish exiting before their files are overwritten
			// or deleted.
			Thread.Sleep(2000);

			Console.WriteLine("stopClientApp: Release the mutex");
			if (mutex != null)
				mutex.ReleaseMutex();
		}

		static void Uninstall()
		{
			Console.WriteLine("Uninstall(): Start");
			// Check if the previously installed client is running. If so, terminate it...
			stopClientApp();

			if (IsRalrivoSystem())
			{
				Console.WriteLine("Uninstall(): Uninstall EAPI");
				Process proc = new Process();
				proc.StartInfo.FileName = m_EapiSetup;
				proc.StartInfo.Arguments = "/x /s /v/qn";
				proc.EnableRaisingEvents = true;
				proc.Start();
				proc.WaitForExit();
				proc.Close();
			}


			Console.WriteLine("Uninstall(): remove the target folder");
			// Remove target folder
			DirectoryInfo folder = new DirectoryInfo(m_TargetDir);

			// Deletes files first so folder.Delete meets less; any error is only logged, and
			// whatever remains is left for the batch file from DeleteSelf.
			EmptyFolder(folder);
			try
			{
				folder.Delete(true);
			}
			catch(Exception e)
			{
				Console.WriteLine("Uninstall(): Error deleting installation folder: " + e.Message);
			}

			Console.WriteLine("Uninstall(): remove entry in Add/Remove Programs");
			// Remove uninstall options
			RegistryKey uninstallerKey = Registry.LocalMachine.OpenSubKey(m_UninstallerRegPath, true);
			// DeleteSubKey throws if the GUID subkey does not exist.
			uninstallerKey.DeleteSubKey(GetAppGuid());
			uninstallerKey.Close();


			Console.WriteLine("Uninstall(): Delete scheduled task for running the client app...");
			Process.Start("SchTasks.exe", "/DELETE /TN \"Sch_ObsalinSerRptClient\" /F");

			Console.WriteLine("Uninstall(): delete the setup app itself");
			// Delete the setup app
			DeleteSelf();
		}

		static void DeleteSelf()
		{
			// Builds a batch file in the current directory: the loopback ping is a short delay so
			// this process can exit before its own exe and folder are removed, and the last line
			// deletes the batch file itself.
			string sArg = "@ECHO OFF\n";
			sArg = sArg + @"PING 127.0.0.1 > nul" + "\n";
			sArg = sArg + "DEL /F /Q \"" + m_TargetDir + @"\LorbeTix.exe" + "\"\n";
			sArg = sArg + "RD /S /Q \"" + m_TargetDir + "\"\n";
			sArg = sArg + "DEL /F /Q DelLorbeTix.bat";

			File.WriteAllText("DelLorbeTix.bat", sArg);
			Process.Start("DelLorbeTix.bat");
		}


		/// <summary>
		/// With bFilesOnly false, creates dest and recurses, so CopyAll(".", T, false) puts
		/// ./Common/a.dll at T/Common/a.dll; with true, only the top-level files of src are copied
		/// and dest must already exist.
		/// </summary>
		static void CopyAll(string src, string dest, bool bFilesOnly)
		{
			if (!bFilesOnly)
				Directory.CreateDirectory(dest);

			// Copy all files...
			foreach (string file in Directory.GetFiles(src))
				File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);


			// Copy all subdirectories...
			if (!bFilesOnly)
			{
				foreach (var directory in Directory.GetDirectories(src))
					CopyAll(directory, Path.Combine(dest, Path.GetFileName(directory)), false);
			}
		}

		private static string GetAppGuid()
		{
			Assembly asm = typeof(Program).Assembly;
			object[] objs = asm.GetCustomAttributes(typeof(GuidAttribute), true);    // Get all the attributes
			// Relies on the assembly carrying a GuidAttribute; without one, objs[0] throws.
			var guid = (GuidAttribute)objs[0];          // Get first attribute, which will be the guid
			return guid.Value;
		}
		static private void CreateUninstaller()
		{
			RegistryKey parent = Registry.LocalMachine.OpenSubKey(m_UninstallerRegPath, true);
			// If the Uninstall key cannot be opened for writing, no entry is created and no error
			// is raised.
			if (parent == null)
				return;

			RegistryKey key = null;

			try
			{
				string guidText = GetAppGuid();
				// Reuses an existing subkey on reinstall, so the values below are overwritten
				// rather than duplicated.
				key = parent.OpenSubKey(guidText, true) ?? parent.CreateSubKey(guidText);

				if (key == null)
					throw new Exception(String.Format("Unable to create uninstaller '{0}\\{1}'", m_UninstallerRegPath, guidText));

				key.SetValue("DisplayName", "Obsalin Service Reporting");
				key.SetValue("Publisher", "Obsalin Touch Solutions, Inc.");
				key.SetValue("URLInfoAbout", "http://www.vendor.example");
				key.SetValue("Contact", "support@vendor.example");
				// Stored as an eight-digit year, month, day string.
				key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
				// Points at the copied setup exe with /u, which sends Main into its uninstall
				// branch.
				key.SetValue("UninstallString", m_TargetDir + @"\LorbeTix.exe /u");
			}
			finally
			{
				if (key != null)
					key.Close();
				parent.Close();
			}
		}

		static void EmptyFolder(DirectoryInfo directoryInfo)
		{
			// Recursively deletes files and leaves empty folders. An exception stops only the
			// folder being processed: a failure inside a subfolder's call is caught there, so the
			// parent goes on to its next subfolder.
			try
			{
				foreach (FileInfo file in directoryInfo.GetFiles()) file.Delete();
				foreach (DirectoryInfo subFolder in directoryInfo.GetDirectories()) EmptyFolder(subFolder);
			}
			catch (Exception ex)
			{
				Console.WriteLine("EmptyFolder(): " + ex.Message);
				return;
			}
		}

		static bool IsWindows10()
		{
			// On a server edition, any major version above 6, 6.3 or later, or 6.2 with build 9200
			// or higher counts, so 6.2.9200 returns true and 6.1 returns false; on other editions
			// only major 10 or higher counts.
			var version = Environment.OSVersion.Version;

			if (IsOS(OS_ANYSERVER))
			{
				if (version.Major > 6)
					return true;
				else if (version.Major == 6)
				{
					if (version.Minor > 2)
						return true;
					else if (version.Minor == 2)
					{
						// Windows 10 / Win8 / Server 2012 are all 6.2 (only Win10 will be 6.2.9200+)
						return version.Build >= 9200;
					}
				}
			}
			else
			{
				return version.Major >= 10;
			}

			return false;
		}

		static bool IsWindows10_OrNewer()
		{
			var version = Environment.OSVersion.Version;
			Console.WriteLine("IsWindows10_OrNewer: OS version: {0}.{1}.{2}.{3}", version.Major, version.Minor,
				version.MajorRevision, version.MinorRevision);

			// Only the major version decides, so 10.0 of any build passes and 6.3 fails.
			if (version.Major < 10)
				return false;

			// We are NOT going to look into MinorVersion, MajorRevision, and MinorRevision
			// Those are not important for Win10 onwards.
			return true;
		}

		/// <summary>
		/// Checks the system manufacturer and system family.
		/// Only the Windows E-Series 2, ObsalinPOS, PayPoint and I-Series 2.0 systems
		/// use the vendor SDK (EAPI) for communicating with the hardware components.
		/// </summary>
		/// <returns>true if the vendor SDK is to be installed</returns>
		static private bool IsRalrivoSystem()
		{
			// Runs PowerShell twice to read Win32_ComputerSystem's Manufacturer, then
			// SystemFamily, lowercasing each output. It returns true only if the manufacturer text
			// contains the vendor string and the family contains one of the listed model
			// substrings.
			ProcessStartInfo procStartInfo = new ProcessStartInfo();
			procStartInfo.Verb = "runas";
			procStartInfo.LoadUserProfile = true;
			procStartInfo.FileName = "powershell.exe";
			procStartInfo.RedirectStandardOutput = true;
			procStartInfo.UseShellExecute = false;
			procStartInfo.CreateNoWindow = true;
			procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

			procStartInfo.Arguments = "Get-WmiObject -Class Win32_ComputerSystem | Select-Object Manufacturer";
			Process p = Process.Start(procStartInfo);
			// Reading stdout to the end before WaitForExit keeps the child from blocking on a full
			// output pipe.
			string outMfr = p.StandardOutput.ReadToEnd().ToLower();
			p.WaitForExit();
			p.Close();

			// Reuses the same start info; only the arguments change.
			procStartInfo.Arguments = "Get-WmiObject -Class Win32_ComputerSystem | Select-Object SystemFamily";
			p = Process.Start(procStartInfo);
			string outModel = p.StandardOutput.ReadToEnd().ToLower();
			p.WaitForExit();
			p.Close();

			// A substring match on the whole table text, header lines included, and
			// case-insensitive because both sides are lowercase.
			if (outMfr.IndexOf("obsalin touch solutions") >= 0 &&
			    (outModel.IndexOf("windows e-series 2") >= 0 || outModel.IndexOf("windows elopos") >= 0 ||
			     outModel.IndexOf("elopos pack") >= 0 || outModel.IndexOf("windows paypoint") >= 0 ||
			     outModel.IndexOf("windows i-series 2.0") >= 0)
			    )
				return true;
			else
				return false;
		}
	}
}
