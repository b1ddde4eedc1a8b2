/*
 * Finds legacy licence files on this machine, asks a licence server to deactivate each purchase,
 * then deletes the matching files through an external helper executable, all on a BackgroundWorker
 * so the window stays responsive. MainWindow calls Initialise once and deregister on each click;
 * the worker runs doDeregistration, and the completion handler shows a result window and records
 * the exit code. The helper runs unelevated for unzipping and per-user deletes, and elevated for
 * machine-wide deletes. mPaymentID and mMacAddresses are set just before PostWebRequest reads
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using Legacy = NorbeBex.Legacy;


namespace DeregisterApp {
	public partial class App : Application {
		private void Application_Startup(object sender, StartupEventArgs e) {}
	}
}

namespace DeregisterApp {
	class MainApp {
		private readonly string RESPONSE_TAG = "response";
		private readonly string STATUS_OKAY = "OK";
		private readonly string SUPPORT_EMAIL = "support@deregister.example";
		private readonly string ACTIVE_URL = "https://www.license-server.example/version.aspx";
		private readonly string REG_CMD_EXE = "FC_License.exe";
		private readonly string MONKEY_DIR = "WelviNia";
		private readonly string LICENSE_DIR = "Licenses";
		private readonly string PURCHASE_ID_TAG = "notification";
		private string mMacAddresses;
		private string mPaymentID;
		private MainWindow mWindow;
		private BackgroundWorker mRegWorker;
		private int mProgress;
		private DeregisterApp.SuccessWindow successWindow;
		private DeregisterApp.FailedWindow failedWindow;
		/// <summary>
		/// Exit code passed to Shutdown: 1 while no run has finished, 2 after a failed run and 0
		/// after a successful one; a cancelled run leaves it at 1.
		/// </summary>
		private int mExitCode;
		private string mHelperDir;
		internal void Initialise(DeregisterApp.MainWindow pWindow) {
			mHelperDir = AppDomain.CurrentDomain.BaseDirectory;
			mWindow = pWindow;
			mProgress = 0;
			mExitCode = 1;
			mRegWorker = new BackgroundWorker();
			mRegWorker.WorkerReportsProgress = true;
			mRegWorker.WorkerSupportsCancellation = true;
			mRegWorker.DoWork += new DoWorkEventHandler(mRegWorker_DoWork);
			mRegWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(mRegWorker_RunWorkerCompleted);
			mRegWorker.ProgressChanged += new ProgressChangedEventHandler(mRegWorker_ProgressChanged);
		}
		/// <summary>
		/// Progress adds up across one run, so each helper step or adapter scanned nudges the bar;
		/// deregister resets it to 0.
		/// </summary>
		private void incProgress(int pInc) {
			mProgress += pInc;
			mRegWorker.ReportProgress(mProgress);
		}
		private void mRegWorker_ProgressChanged(object sender, ProgressChangedEventArgs e) {
			mWindow.setProgress(e.ProgressPercentage);
		}

		/// <summary>
		/// Any exception thrown by doDeregistration arrives here as e.Error, and its message is
		/// shown with the support contact. Earlier result windows are closed first, so at most one
		/// is open.
		/// </summary>
		private void mRegWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			if (e.Error != null){
				mWindow.hideProgressBar();
				mProgress = 0;
				mWindow.setProgress(mProgress);
			
				if (failedWindow != null) {
					failedWindow.Close();
					failedWindow = null;
				}
				if (successWindow != null) {
					successWindow.Close();
					successWindow = null;
				}
				mExitCode = 2;
				failedWindow = new DeregisterApp.FailedWindow();
				failedWindow.setMessage(e.Error.Message + "\n\nPlease contact " + SUPPORT_EMAIL);
				failedWindow.Show();
			}else if (e.Cancelled) {
				mWindow.hideProgressBar();
				mProgress = 0;
				mWindow.setProgress(mProgress);
			}else {
				mExitCode = 0;
				mWindow.hideProgressBar();
				mProgress = 0;
				mWindow.setProgress(mProgress);
			
				if (failedWindow != null) {
					failedWindow.Close();
					failedWindow = null;
				}
				if (successWindow != null) {
					successWindow.Close();
					successWindow = null;
				}
			
				successWindow = new DeregisterApp.SuccessWindow();
				successWindow.setMessage("Your NorbeBex plugins have been deregistered.");
				successWindow.Show();
			}
		}
		private void mRegWorker_DoWork(object sender, DoWorkEventArgs e) {
			doDeregistration(e);
		}
		/// <summary>
		/// A click while a run is still in progress is ignored instead of starting a second worker.
		/// </summary>
		internal void deregister() {
			if (mRegWorker.IsBusy) {
				return;
			}
			mProgress = 0;
			mExitCode = 1;
			mWindow.setProgress(mProgress);
			mRegWorker.RunWorkerAsync();
		}
		/// <summary>
		/// Every candidate file is read before any server call or delete, so an unreadable file or
		/// a change during reading aborts the whole run with nothing sent.
		/// </summary>
		internal void doDeregistration(DoWorkEventArgs pEventArgs) {
			incProgress(1);
			var licenses = new List<Legacy.LegacyLicense>();
			var commonDir = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				MONKEY_DIR,
				LICENSE_DIR
			);
			var userDir = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				MONKEY_DIR
			);
			// Machine-wide licences come first, then per-user ones; a missing directory is
			// skipped.
			foreach (var dir in new[] { commonDir, userDir }) {
				if (!Directory.Exists(dir)) continue;
				foreach (var path in Directory.EnumerateFiles(dir, "*.fkv")) {
					var stem = Path.GetFileNameWithoutExtension(path);
					if (!Legacy.LegacyLicenses.KnownProduct(stem)) continue;
					// The hash is taken before unzipping and compared again afterwards, so the
					// stored digest matches the contents that were checked; deletion later
					// requires this same digest.
					var digest = Legacy.LegacyLicenses.Digest(path);
					var xml = UnzipRegKey(path);
					var product = GetXmlElementContents("software_id", xml);
					var version = GetXmlElementContents("software_version", xml);
					var purchase = GetXmlElementContents(PURCHASE_ID_TAG, xml);
					// The software_id inside must equal the file name; e.g. version 2.5 with
					// purchase 12345 is kept, while version 3.0 or purchase 0 is skipped.
					if (product != stem || !Legacy.LegacyLicenses.Eligible(stem, version, purchase)) continue;
					if (Legacy.LegacyLicenses.Digest(path) != digest)
						throw new Exception("A license changed while it was being read. Please retry.");
					licenses.Add(new Legacy.LegacyLicense {
						Path = path,
						Purchase = purchase,
						Digest = digest,
						Common = dir == commonDir
					});
				}
			}
			// Fail without network contact if no supported legacy license exists.
			mMacAddresses = GetMacAddresses();
			// Deactivate calls the first callback once per purchase and the second once per file;
			// an exception in either stops the run, so files of later purchases stay in place.
			Legacy.LegacyLicenses.Deactivate(
				licenses,
				purchase => {
					mPaymentID = purchase;
					string response = null;
					if (PostWebRequest(ref response) != HttpStatusCode.OK ||
						GetXmlElementContents(RESPONSE_TAG, response) != STATUS_OKAY)
						throw new Exception("The server did not confirm deregistration. License files for this purchase were retained.");
				},
				license => {
					// Machine-wide files need elevation and go through AdminDelete, which passes
					// only the file name; per-user files get the full path. Both pass the expected
					// digest.
					if (license.Common) {
						AdminDelete(Path.GetFileName(license.Path), license.Digest);
						return;
					}
					string output;
					if (ExecRegCmd("--delete-path-if \"" + license.Path + "\" " + license.Digest, out output) != 0)
						throw new Exception("The license could not be deleted or changed during deregistration. Please retry.");
				}
			);
			mRegWorker.ReportProgress(100);
		}
		/// <summary>
		/// Returns the helper's standard output as the licence XML; only a negative exit code
		/// counts as failure.
		/// </summary>
		internal string UnzipRegKey(string pPath) {
			string outputString = null;
			int errorCode = 0;
			try {
				errorCode = ExecRegCmd("--unzip \"" + pPath + "\"", out outputString);
				incProgress(1);
			}catch (Exception pErr) {
				throw new Exception("Failed to exec reg checker!\n" + pErr.Message);
			}

			if (errorCode < 0) {
				if (outputString != null)
				{
					throw new Exception("Failed to unzip reg file!\n" + outputString);
				}
				throw new Exception("Failed to unzip reg file!\nError code: "+errorCode);
			}
			incProgress(1);
			return outputString;
		}
		/// <summary>
		/// An elevated run can't capture output, so only the exit code is checked, and only
		/// negative codes are failures.
		/// </summary>
		internal void AdminDelete(string licFile, string digest) {
			int errorCode = 0;
			try {
				errorCode = ExecRegCmdAdmin("--delete-if \"" + licFile + "\" " + digest);
				incProgress(1);
			}catch (Exception pErr)
			{
				throw new Exception("Failed to exec license helper!\n" + pErr.Message);
			}
			if (errorCode < 0)
			{
				throw new Exception("Failed to delete license file!\nError code: " + errorCode);
			}
		}
		/// <summary>
		/// Verb runas requires UseShellExecute true, which rules out redirecting output; the call
		/// blocks until the elevated helper exits.
		/// </summary>
		internal int ExecRegCmdAdmin(string pArgs) {
			int errorCode = 0;
			ProcessStartInfo processInfo;
			Process process;
			processInfo = new ProcessStartInfo();
			processInfo.Arguments = pArgs;
			processInfo.CreateNoWindow = true;
			processInfo.UseShellExecute = true;
			processInfo.WorkingDirectory = mHelperDir;
			processInfo.FileName = Path.Combine(mHelperDir, REG_CMD_EXE);
			processInfo.Verb = "runas";
			process = Process.Start(processInfo);
			incProgress(1);
			process.WaitForExit();
			incProgress(1);
			errorCode = process.ExitCode;
			process.Close();
			incProgress(1);
			return errorCode;
		}
		internal int ExecRegCmd(string pArgs, out string pOutput) {
			ProcessStartInfo processInfo;
			Process process;
			processInfo = new ProcessStartInfo();
			processInfo.Arguments = pArgs;
			processInfo.CreateNoWindow = true;
			processInfo.UseShellExecute = false;
			processInfo.RedirectStandardOutput = true;
			processInfo.StandardOutputEncoding = Encoding.UTF8;
			processInfo.WorkingDirectory = mHelperDir;
			processInfo.FileName = Path.Combine(mHelperDir, REG_CMD_EXE);
			process = Process.Start(processInfo);
			incProgress(1);
			// Output is read to the end before WaitForExit, so the helper can't stall on a full
			// pipe while this thread waits for it to exit.
			pOutput = process.StandardOutput.ReadToEnd();
			incProgress(1);
			process.WaitForExit();
			incProgress(1);
			int errCode = process.ExitCode;
			process.Close();
			incProgress(1);
			return errCode;
		}
		/// <summary>
		/// Plain text search, not XML parsing: returns the text between the first &lt;name&gt; and
		/// the next &lt;/name&gt;, or null if xml is null, a tag is missing or the content is
		/// empty. Tags with attributes don't match. Example: response in
		/// &lt;response&gt;OK&lt;/response&gt; gives start 0, content start 10, end 12, length 2,
		/// so OK.
		/// </summary>
		internal string GetXmlElementContents(string pElemName, string xml) {
			if (xml == null) {
				return null;
			}
			string elemStart = "<" + pElemName + ">";
			string elemEnd = "</" + pElemName + ">";
			int startPos = xml.IndexOf(elemStart);
			if (startPos == -1) {
				return null;
			}
			int endPos = xml.IndexOf(elemEnd, startPos);
			if (endPos == -1) {
				return null;
			}
			int conStartPos = startPos + elemStart.Length;
			int conLen = endPos - conStartPos;
			if (conLen == 0) {
				return null;
			}
			return xml.Substring(conStartPos, conLen);
		}
		/// <summary>
		/// Only six-byte addresses of Ethernet and Wi-Fi style adapters are used, each byte written
		/// as three decimal digits, with addresses joined by ^: bytes 0,26,43,60,77,94 give
		/// 000026043060077094.
		/// </summary>
		internal string GetMacAddresses() {
			String str = "";
			foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()) {
				incProgress(1);
				if ((n.NetworkInterfaceType == NetworkInterfaceType.Ethernet) ||
					(n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) ||
					(n.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx) ||
					(n.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT) ||
					(n.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit) ||
					(n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet)) {
					incProgress(1);
					byte[] mac_addr = n.GetPhysicalAddress().GetAddressBytes();
					if (mac_addr.Length == 6) {
						String addrStr = String.Format("{0:000}{1:000}{2:000}{3:000}{4:000}{5:000}",
							mac_addr[0], mac_addr[1], mac_addr[2],
							mac_addr[3], mac_addr[4], mac_addr[5]);
						System.Console.WriteLine("mac addr {0:X}{1:X}{2:X}{3:X}{4:X}{5:X}",
							mac_addr[0], mac_addr[1], mac_addr[2],
							mac_addr[3], mac_addr[4], mac_addr[5]);
						if (str == "") {
							str = addrStr;
						}else {
							str = str + "^" + addrStr;
						}
					}
				}
			}
			if (str == "") {
				throw new Exception("Failed to find any mac addresses!");
			}
			return str;
		}
		internal void CloseApp() {
			Application.Current.Shutdown(mExitCode);
		}
		/// <summary>
		/// The other form fields are fixed. The returned status is always OK; HTTP, transport and
		/// empty-body failures reach the caller as exceptions from Post instead.
		/// </summary>
		internal HttpStatusCode PostWebRequest(ref string pResponseString) {
			string postData = string.Format(
				"payment_id={0}&software_id={1}&version_number={2}&mac_address={3}&event_name={4}&event_data={5}&customer_name=name-company",
				Legacy.LegacyHttp.EncodeFormValue(mPaymentID), "2", "1", Legacy.LegacyHttp.EncodeFormValue(mMacAddresses), "DEACTIVATE", ""
			);
			pResponseString = Legacy.LegacyHttp.Post(ACTIVE_URL, postData);
			return HttpStatusCode.OK;
		}
	}
}
