/*
 * Runs a license registration. The user picks a packed registration file, an external helper
 * unpacks and validates it, and the local MAC addresses are collected. An activation server is
 * then polled until it answers, and the returned key is validated again and packed into a shared
 * license directory. All of this runs on a BackgroundWorker, whose progress and completion
 * handlers update MainWindow and open a success or failure window, while a second worker rewrites
 * a lock file every five seconds until CloseApp deletes it. The values parsed from the file are
 * shared state between the parsing, posting and saving steps.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.IO;
using System.Windows;
using System.Diagnostics;
using System.ComponentModel;
using Microsoft.Win32;
using NorbeBex.Legacy;
using DeregisterApp;

namespace RegisterApp_v2
{
    class MainApp
    {
        /// <summary>
        /// These element names are used for reading (the unpacked file and the server reply) and
        /// for writing (the saved license text and the posted event data).
        /// </summary>
        private readonly string KEY_TAG = "key";
        private readonly string REG_KEY_TAG = "reg_key";
        private readonly string NAME_TAG = "name";
        private readonly string COMPANY_TAG = "company";
        private readonly string PLATFORM_ID_TAG = "platform_id";
        private readonly string PLATFORM_VER_TAG = "platform_version";
        private readonly string SOFTWARE_ID_TAG = "software_id";
        private readonly string SOFTWARE_VER_TAG = "software_version";
        private readonly string MAC_ADDRESS_TAG = "mac_address";
        private readonly string PURCHASE_ID_TAG = "notification";
        private readonly string ACTIVATE_TAG = "activate";
        private readonly string MESSAGE_TAG = "msg";
        private readonly string MESSAGE_TAG2 = "message";
        private readonly string STATUS_PENDING = "PENDING";
        private readonly string STATUS_SUCCESS = "SUCCESS";

        private readonly string PRODUCT_NAME = "NorbeBex";
        private readonly string SUPPORT_EMAIL = "support@vendor-support.example";
        private readonly string REG_CMD_EXE = "FC_License.exe";
        private readonly string MONKEY_DIR = "WelviNia";
        private readonly string LICENSE_DIR = "Licenses";
        private readonly string REG_FILE_LOCK = "RegistrationApp.lock";
        private readonly string REG_FILE_EXT = "fkv";
        private readonly string ACTIVE_URL = "https://activation.example/_activate.aspx";


        /// <summary>
        /// Number of extra polls allowed while the server keeps answering PENDING; with the
        /// one-second sleep, waiting lasts about a minute plus request time.
        /// </summary>
        private readonly int MAX_PENDING_RESPONSES = 60;

        /// <summary>
        /// Set from the registration file by CheckRegFile. The public PlatformId and SoftwareId
        /// come from the command line, while these values are the ones posted to the server and
        /// written back.
        /// </summary>
        private string mPlatformId;
        private string mPlatformVersion;
        private string mSoftwareId;
        private string mSoftwareVersion;
        private string mPurchaseId;
        private string mRegKey;
        /// <summary>
        /// Caret-joined string from GetMacAddresses, used in the post, in the final key check and
        /// in the saved file.
        /// </summary>
        private string mMacAddresses;

        private MainWindow mWindow;
        /// <summary>
        /// mRegWorker runs doRegistration and reports progress; mLockWorker runs the heartbeat
        /// loop, which never returns.
        /// </summary>
        private BackgroundWorker mRegWorker;
        private BackgroundWorker mLockWorker;
        private int mProgress;

        /// <summary>
        /// Only one result window is kept, because the completion handler closes any earlier one
        /// before opening another.
        /// </summary>
        private SuccessWindow successWindow = null;
        private FailedWindow failedWindow = null;

        /// <summary>
        /// Exit code passed to Shutdown: 1 until a run finishes, 0 after success and 2 after an
        /// error. A dismissed file dialog leaves it at 1.
        /// </summary>
        private int mExitCode;

        private string mRegLock;
        /// <summary>
        /// Folder of the running executable; the helper is started from it and uses it as its
        /// working directory.
        /// </summary>
        private string mHelperDir;


        public string RegName { get; set; }
        public string RegCompany { get; set; }
        public string PlatformId { get; set; }
        public string AltPlatformId { get; set; }
        public string PlatformVersion { get; set; }
        public string SoftwareId { get; set; }
        public string AltSoftwareId { get; set; }
        public string SoftwareVersion { get; set; }
        /// <summary>
        /// BundleId and the alternate ids stay NA unless the command line supplies them, and
        /// CheckRegFile relies on that marker.
        /// </summary>
        public string BundleId { get; set; }
        public string BundleVersion { get; set; }

        /// <summary>
        /// Must run once before register. It creates both workers and starts the lock heartbeat at
        /// once, so the lock file exists while the window is open.
        /// </summary>
        internal void Initialise(MainWindow pWindow)
        {
            mHelperDir = AppDomain.CurrentDomain.BaseDirectory;
            mWindow = pWindow;
            mProgress = 0;
            // Starts at 1, so closing before a completed registration returns 1.
            mExitCode = 1;

            mRegLock = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), REG_FILE_LOCK);

            mRegWorker = new BackgroundWorker();
            mRegWorker.WorkerReportsProgress = true;
            mRegWorker.WorkerSupportsCancellation = true;

            mRegWorker.DoWork += new DoWorkEventHandler(mRegWorker_DoWork);
            mRegWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(mRegWorker_RunWorkerCompleted);
            mRegWorker.ProgressChanged += new ProgressChangedEventHandler(mRegWorker_ProgressChanged);

            mLockWorker = new BackgroundWorker();
            mLockWorker.WorkerReportsProgress = false;
            mLockWorker.WorkerSupportsCancellation = false;
            mLockWorker.DoWork += new DoWorkEventHandler(mLockWorker_DoWork);
            mLockWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(mLockWorker_RunWorkerCompleted);
            mLockWorker.RunWorkerAsync();
        }

        private void mLockWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }

        /// <summary>
        /// Loops for the life of the process and overwrites the lock file with ALIVE every five
        /// seconds. Write errors are swallowed so that a failure does not end the loop.
        /// </summary>
        private void mLockWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            while(true)
            {
                StreamWriter wLockFile = null;
                try
                {
                    wLockFile = new StreamWriter(mRegLock);
                    wLockFile.Write("ALIVE");
                }
                catch(Exception)
                {

                }
                finally
                {
                    // Closing in finally releases the handle even when Write throws, so the next
                    // pass can reopen the file.
                    if(wLockFile != null)
                    {
                        try
                        {
                            wLockFile.Close();
                        }
                        catch(Exception)
                        {

                        }
                    }
                }

                System.Threading.Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Adds pInc to the running total and reports it, which works only because Initialise
        /// enables WorkerReportsProgress. The helpers below call this many times, so the total only
        /// grows during a run until register or the completion handler resets it.
        /// </summary>
        private void incProgress(int pInc)
        {
            mProgress += pInc;
            mRegWorker.ReportProgress(mProgress);
        }

        /// <summary>
        /// Raised on the thread that created the worker, so the window's progress bar can be set
        /// directly.
        /// </summary>
        private void mRegWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            mWindow.setProgress(e.ProgressPercentage);
        }

        /// <summary>
        /// There are three outcomes. An exception from doRegistration arrives in e.Error and opens
        /// a failure window with its message. Cancel, set when the file dialog is dismissed, only
        /// resets the bar. Otherwise the parsed name and company are shown and a success window
        /// opens.
        /// </summary>
        private void mRegWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                mWindow.hideProgressBar();
                mProgress = 0;
                mWindow.setProgress(mProgress);

                if (failedWindow != null)
                {
                    failedWindow.Close();
                    failedWindow = null;
                }

                if (successWindow != null)
                {
                    successWindow.Close();
                    successWindow = null;
                }

                mExitCode = 2;
                failedWindow = new FailedWindow();
                failedWindow.setMessage(e.Error.Message + "\n\nPlease contact " + SUPPORT_EMAIL);
                failedWindow.Show();
            }
            else if (e.Cancelled)
            {
                mWindow.hideProgressBar();
                mProgress = 0;
                mWindow.setProgress(mProgress);
            }
            else
            {
                mExitCode = 0;
                mWindow.hideProgressBar();
                mProgress = 0;
                mWindow.setProgress(mProgress);
                mWindow.displayRegDetails();

                if (failedWindow != null)
                {
                    failedWindow.Close();
                    failedWindow = null;
                }

                if (successWindow != null)
                {
                    successWindow.Close();
                    successWindow = null;
                }

                successWindow = new SuccessWindow();
                successWindow.setMessage("Thankyou for purchasing " + PRODUCT_NAME + ".");
                successWindow.Show();
            }
        }

        private void mRegWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            doRegistration(e);
        }

        /// <summary>
        /// Ignored while a run is in progress; otherwise it resets the progress and exit code and
        /// starts doRegistration on the worker.
        /// </summary>
        internal void register()
        {
            if (mRegWorker.IsBusy) return;
            mProgress = 0;
            mExitCode = 1;
            mWindow.setProgress(mProgress);
            mRegWorker.RunWorkerAsync();
        }

        /// <summary>
        /// The steps run in order, and each one uses fields filled by the earlier ones: unpack and
        /// check the file, read the MAC addresses, prepare the license directory with elevation,
        /// post the activation, poll while PENDING, then revalidate the returned key with the MACs
        /// and save it. Each failure throws with a prefix for its step, which the completion
        /// handler shows.
        /// </summary>
        internal void doRegistration(DoWorkEventArgs pEventArgs)
        {
            

            OpenFileDialog wOpenFileDialog = new OpenFileDialog();
            wOpenFileDialog.Multiselect = false;
            wOpenFileDialog.DefaultExt = ".fkv";
            wOpenFileDialog.Filter = "FKV files|*.fkv";
            wOpenFileDialog.Title = "Load Registration File.";
            // ShowDialog returns bool?, and only an explicit false cancels the run.
            if (wOpenFileDialog.ShowDialog() == false)
            {
                pEventArgs.Cancel = true;
                return;
            }

            // A missing file throws, so it is reported as a failure and not as a cancel.
            if (!File.Exists(wOpenFileDialog.FileName)) throw new Exception("Failed to read registration file: No such file!");
            incProgress(1);

            string wRegFile = null;
            try
            {
                wRegFile = UnzipRegKey(wOpenFileDialog.FileName);
            }
            catch (Exception e)
            {
                throw new Exception("Failed to unpack registration file!\n" + e.Message);
            }
            incProgress(1);

            try
            {
                CheckRegFile(wRegFile);
            }
            catch (Exception e)
            {
                throw new Exception("Failed during check of registration file!\n" + e.Message);

            }
            incProgress(1);

            try
            {
                mMacAddresses = GetMacAddresses();
            }
            catch (Exception e)
            {
                throw new Exception("Failed to retrieve mac address of local machine!\n" + e.Message);
            }
            incProgress(1);

            // Must return exactly 0, unlike later helper calls where only negative codes fail. The
            // call is not wrapped, so a failed start, such as a declined elevation prompt, reaches
            // the completion handler as it is.
            int wPreppedLicenseDir = ExecRegCmdAdmin("--prepare-license-dir");

            if (wPreppedLicenseDir != 0)
                throw new Exception("Could not prepare the license directory. No activation was requested.");


            string wResponseMessage = null;
            HttpStatusCode wResponseStatusCode;
            try
            {
                // The key sent here is the one from the file, still held in mRegKey from
                // CheckRegFile.
                wResponseStatusCode = PostWebRequest(ref wResponseMessage);
            }
            catch (Exception e)
            {
                throw new Exception("Registration server connection error!\n" + e.Message);
            }
            incProgress(1);

            if (wResponseStatusCode != HttpStatusCode.OK)
            {
                throw new Exception("Server responded with an error!\n" + wResponseStatusCode.ToString());
            }
            incProgress(1);

            // The reply is judged by its activate element: SUCCESS, PENDING, or anything else,
            // which is treated as failure.
            string wResponseStatus = GetXmlElementContents(ACTIVATE_TAG, wResponseMessage);
            if (wResponseStatus == null)
            {
                throw new Exception("Server response was invalid!\n" + wResponseMessage);
            }
            incProgress(1);

            int wPendingAttempts = 0;
            // Because of the post-increment, the test sees the values 0 to 59, so there are at
            // most 60 repeat posts one second apart. Each reply gets the same checks as the first
            // one.
            while (wResponseStatus == STATUS_PENDING && wPendingAttempts++ < MAX_PENDING_RESPONSES)
            {
                Thread.Sleep(1000);
                try
                {
                    wResponseStatusCode = PostWebRequest(ref wResponseMessage);
                }
                catch (Exception e)
                {
                    throw new Exception("Registration server connection error!\n" + e.Message);
                }
                if (wResponseStatusCode != HttpStatusCode.OK)
                {
                    throw new Exception("Server responded with an error!\n" + wResponseStatusCode.ToString());
                }
                wResponseStatus = GetXmlElementContents(ACTIVATE_TAG, wResponseMessage);
                if (wResponseStatus == null)
                {
                    throw new Exception("Server response was invalid!\n" + wResponseMessage);
                }
            }
            // Still PENDING here means all 60 polls were used.
            if(wResponseStatus == STATUS_PENDING)
            {
                throw new Exception("Registration server timed out!");
            }
            if (wResponseStatus == STATUS_SUCCESS)
            {
                incProgress(1);

                // The key sits inside the reply's msg element, so msg is taken out first and key
                // is searched only within it.
                string wMessage = GetXmlElementContents(MESSAGE_TAG, wResponseMessage);
                if (wMessage == null)
                {
                    throw new Exception("Server response was invalid!\n" + wResponseMessage);
                }
                incProgress(1);

                string wRegKey = GetXmlElementContents(KEY_TAG, wMessage);
                if (wRegKey == null)
                {
                    throw new Exception("Server response was invalid!\n" + wResponseMessage);
                }
                incProgress(1);

                bool wPassed = true;
                try
                {
                    // This overload adds the MAC string, so the issued key must match this
                    // machine's adapters. The file's key was checked without them in CheckRegFile.
                    wPassed = CheckRegistrationKey(wRegKey, RegName, RegCompany, mPlatformId, mPlatformVersion, mSoftwareId, mSoftwareVersion, mPurchaseId, mMacAddresses);
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to validate registration key!\n" + e.Message);
                }
                incProgress(1);

                if (!wPassed)
                {
                    throw new Exception("Registration failed! Key does not match.");
                }

                incProgress(1);
                // Replaces the file's key so that WriteRegFile saves the machine-bound key.
                mRegKey = wRegKey;

                try
                {
                    WriteRegFile();
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to save registration file:\n" + e.Message);
                }

                // Sets the bar to full whatever total the steps reached.
                mRegWorker.ReportProgress(100);
            }
            else
            {
                // For any other status the msg element is shown as the reason; if it is missing,
                // null adds nothing to the text.
                string wFailureReason = GetXmlElementContents(MESSAGE_TAG, wResponseMessage);
                throw new Exception("Registration Failed!\n" + wFailureReason);
            }
        }

        /// <summary>
        /// Writes the parsed fields, the MAC string and the new key as newline-separated tagged
        /// lines to a temporary text file. The elevated helper then packs that file into the common
        /// application data folder under MONKEY_DIR and LICENSE_DIR, named after the file's
        /// software id with the REG_FILE_EXT extension.
        /// </summary>
        private void WriteRegFile()
        {
            string wRegFile = string.Format(
                    "<{0}>{1}</{0}>\n" +
                    "<{2}>{3}</{2}>\n" +
                    "<{4}>{5}</{4}>\n" +
                    "<{6}>{7}</{6}>\n" +
                    "<{8}>{9}</{8}>\n" +
                    "<{10}>{11}</{10}>\n" +
                    "<{12}>{13}</{12}>\n" +
                    "<{14}>{15}</{14}>\n" +
                    "<{16}>{17}</{16}>",
                    NAME_TAG, RegName,
                    COMPANY_TAG, RegCompany,
                    PLATFORM_ID_TAG, mPlatformId,
                    PLATFORM_VER_TAG, mPlatformVersion,
                    SOFTWARE_ID_TAG, mSoftwareId,
                    SOFTWARE_VER_TAG, mSoftwareVersion,
                    PURCHASE_ID_TAG, mPurchaseId,
                    MAC_ADDRESS_TAG, mMacAddresses,
                    KEY_TAG, mRegKey
                );

            // The timestamp format yields 18 digits, down to ten-thousandths of a second, which
            // keeps successive temporary names apart.
            string wTempPath = Path.GetTempPath() + "RegKey_" + DateTime.Now.ToString("yyyyMMddHHmmssffff") + ".txt";
            incProgress(1);

            StreamWriter wOutput = new StreamWriter(wTempPath);
            wOutput.Write(wRegFile);
            wOutput.Close();
            incProgress(1);

            string wDirPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), MONKEY_DIR, LICENSE_DIR);
            string wFilePath = Path.Combine(wDirPath, mSoftwareId + "." + REG_FILE_EXT);

            incProgress(1);


            int wResult = 0;
            try
            {
				// Both paths are quoted so that spaces in folder names stay inside single
				// arguments.
				wResult = ExecRegCmdAdmin("--zip \"" + wFilePath + "\" \"" + wTempPath + "\"");
                incProgress(1);
            }
            catch(Exception e)
            {
                throw new Exception("Failed to exec reg checker!\n" + e.Message);
            }
            finally
            {
                // The temporary plaintext copy is deleted whether the helper ran or threw.
                File.Delete(wTempPath);
            }

            // Only negative exit codes count as failure here.
            if (wResult < 0) throw new Exception("Failed to pack reg file!\nError code: " + wResult.ToString());
            incProgress(1);
        }

        /// <summary>
        /// Extracts eight fields, and any missing or empty one marks the file corrupt, because
        /// GetXmlElementContents returns null in both cases. The key is then checked without MAC
        /// addresses, and the command-line ids are remapped before the file's ids must equal them
        /// exactly.
        /// </summary>
        private void CheckRegFile(string pRegContent)
        {
            RegName = GetXmlElementContents(NAME_TAG, pRegContent);
            RegCompany = GetXmlElementContents(COMPANY_TAG, pRegContent);
            mPlatformId = GetXmlElementContents(PLATFORM_ID_TAG, pRegContent);
            mPlatformVersion = GetXmlElementContents(PLATFORM_VER_TAG, pRegContent);
            mSoftwareId = GetXmlElementContents(SOFTWARE_ID_TAG, pRegContent);
            mSoftwareVersion = GetXmlElementContents(SOFTWARE_VER_TAG, pRegContent);
            mPurchaseId = GetXmlElementContents(PURCHASE_ID_TAG, pRegContent);
            mRegKey = GetXmlElementContents(KEY_TAG, pRegContent);

            if (RegName == null || RegCompany == null || mPlatformId == null || mPlatformVersion == null || mSoftwareId == null || mSoftwareVersion == null || mPurchaseId == null || mRegKey == null)
            {
                throw new Exception("Registration file is corrupt!");
            }
            incProgress(1);

            bool wPassed = true;
            try
            {
                wPassed = CheckRegistrationKey(mRegKey, RegName, RegCompany, mPlatformId, mPlatformVersion, mSoftwareId, mSoftwareVersion, mPurchaseId);
                incProgress(1);
            }
            catch (Exception e)
            {
                throw new Exception("Registration file is invalid!\n" + e.Message);
            }
            
            if (!wPassed)
            {
                throw new Exception("Registration file is not valid! Key check failed.");
            }


            // For example, with BundleId X, a platform id containing BUNDLE passes only if it
            // equals X, and the file's software id must also equal X.
            if (mPlatformId.Contains("BUNDLE"))
            {
                if (BundleId == "NA")
                {
                    throw new Exception("You are attempting to use a Bundle license on a none bundle aware plugin.\nPlease update to the latest version of the plugin.");
                }

                PlatformId = BundleId;
                SoftwareId = BundleId;
            }
            else if(mPlatformId.Contains("_OSX") || mPlatformId.Contains("_MAC") || mSoftwareId.Contains("_OSX") || mSoftwareId.Contains("_MAC"))
            {
                // If no alternate ids were given, both become NA, so the comparisons below fail
                // for such files.
                PlatformId = AltPlatformId;
                SoftwareId = AltSoftwareId;
            }

            if (!mPlatformId.Equals(PlatformId)) throw new Exception(string.Format("Platform name does not match the registration file.\nPlatform id is {0}\nRegistered Platform id is {1}", PlatformId, mPlatformId));
            incProgress(1);

            if (!mSoftwareId.Equals(SoftwareId)) throw new Exception(string.Format("Software product does not match the registration file.\nProduct id is {0}\nRegistered product id is {1}", SoftwareId, mSoftwareId));
            incProgress(1);
        }

        /// <summary>
        /// A plain substring search, not an XML parser: it returns the text between the first open
        /// tag and the next close tag after it. It returns null when either tag is missing or
        /// nothing lies between them. For example, with "&lt;key&gt;ab1&lt;/key&gt;" and key, the
        /// start is 0, the text begins at 5 and the close tag is at 8, so the length is 3 and the
        /// result is ab1. A null xml throws NullReferenceException.
        /// </summary>
        internal string GetXmlElementContents(string pElemName, string xml)
        {
            string wOpenTag = "<" + pElemName + ">";
            string wCloseTag = "</" + pElemName + ">";

            int wStart = xml.IndexOf(wOpenTag);
            if (wStart == -1) return null;

            int wEnd = xml.IndexOf(wCloseTag, wStart);
            if (wEnd == -1) return null;

            int wTagEndIndex = wStart + wOpenTag.Length;
            int wTagLength = wEnd - wTagEndIndex;

            if (wTagLength == 0) return null;

            return xml.Substring(wTagEndIndex, wTagLength);
        }

        /// <summary>
        /// Builds the salted text from the fields joined by " RMS ", writes it and the candidate
        /// key as message and key elements to a temporary file, and runs the helper's --validate on
        /// that file. A negative exit code throws. Otherwise, output containing PASS, checked
        /// first, returns true, FAIL returns false, and anything else throws InvalidDataException.
        /// </summary>
        internal bool CheckRegistrationKey(string pRegKey, string pRegName, string pRegCompany, string pPlatformId, string pPlatformVersion, string pSoftwareId, string pSoftwareVersion, string pPurchaseId)
        {
            string wSalt = "<REG_KEY_SALT> ";
            string wExtraSalt = " <REG_KEY_EXTRA_SALT> ";

            string wRegKeyInput = wSalt + pRegName + " RMS " + pRegCompany + " RMS " + pPlatformId + " RMS " + pPlatformVersion + " RMS " + pSoftwareId + " RMS " + pSoftwareVersion + " RMS " + pPurchaseId + wExtraSalt;

            string wTempPath = Path.GetTempPath() + "RegKey_" + DateTime.Now.ToString("yyyyMMddHHmmssffff") + ".txt";
            incProgress(1);
            StreamWriter wOutput = new StreamWriter(wTempPath);
            wOutput.Write("<" + MESSAGE_TAG2 + ">" + wRegKeyInput + "</" + MESSAGE_TAG2 + "><" + KEY_TAG + ">" + pRegKey + "</" + KEY_TAG + ">");
            wOutput.Close();
            incProgress(1);


            string wOutputData = null;
            int wResult = 0;
            try
            {
                wResult = ExecRegCmd("--validate \"" + wTempPath + "\"", out wOutputData);
                incProgress(1);
            }
            catch (Exception e)
            {
                throw new Exception("Failed to exec reg checker!\n" + e.Message);
            }
            finally
            {
                File.Delete(wTempPath);
            }

            if (wResult < 0)
            {
                if (wOutputData != null)
                    throw new Exception("Failed to validate reg file!\n" + wOutputData);
                else
                    throw new Exception("Failed to validate reg file!\nError code: " + wResult.ToString());
            }
            incProgress(1);

            // Empty output from a non-negative exit matches neither word and ends in the
            // InvalidDataException below.
            if (wOutputData.Contains("PASS"))
            {
                incProgress(1);
                return true;
            }
            if (wOutputData.Contains("FAIL"))
                return false;

            throw new InvalidDataException("Failed to validate reg file!\nOutput: " + wOutputData);
        }

        /// <summary>
        /// Same as the overload above, except that the MAC string goes between the software version
        /// and the purchase id in the signed text, so the key must have been issued for these
        /// adapters.
        /// </summary>
        internal bool CheckRegistrationKey(string pRegKey, string pRegName, string pRegCompany, string pPlatformId, string pPlatformVersion, string pSoftwareId, string pSoftwareVersion, string pPurchaseId, string pMacAddress)
        {
            string wSalt = "<REG_KEY_SALT> ";
            string wExtraSalt = " <REG_KEY_EXTRA_SALT> ";

            string wRegKeyInput = wSalt + pRegName + " RMS " + pRegCompany + " RMS " + pPlatformId + " RMS " + pPlatformVersion + " RMS " + pSoftwareId + " RMS " + pSoftwareVersion + " RMS " + pMacAddress + " RMS " + pPurchaseId + wExtraSalt;

            string wTempPath = Path.GetTempPath() + "RegKey_" + DateTime.Now.ToString("yyyyMMddHHmmssffff") + ".txt";
            incProgress(1);
            StreamWriter wOutput = new StreamWriter(wTempPath);
            wOutput.Write("<" + MESSAGE_TAG2 + ">" + wRegKeyInput + "</" + MESSAGE_TAG2 + "><" + KEY_TAG + ">" + pRegKey + "</" + KEY_TAG + ">");
            wOutput.Close();
            incProgress(1);

            string wOutputData = null;
            int wResult = 0;
            try
            {
                wResult = ExecRegCmd("--validate \"" + wTempPath + "\"", out wOutputData);
                incProgress(1);
            }
            catch (Exception e)
            {
                throw new Exception("Failed to exec reg checker!\n" + e.Message);
            }
            finally
            {
                File.Delete(wTempPath);
            }

            if (wResult < 0)
            {
                if (wOutputData != null)
                    throw new Exception("Failed to validate reg file!\n" + wOutputData);
                else
                    throw new Exception("Failed to validate reg file!\nError code: " + wResult.ToString());
            }
            incProgress(1);

            if (wOutputData.Contains("PASS"))
            { 
                incProgress(1);
                return true;
            }
            if (wOutputData.Contains("FAIL"))
                return false;

            throw new InvalidDataException("Failed to validate reg file!\nOutput: " + wOutputData);
        }

        /// <summary>
        /// Runs the helper's --unzip on the chosen file and returns its standard output as the
        /// unpacked text. A negative exit code throws with the output, or with the code if there is
        /// no output.
        /// </summary>
        internal string UnzipRegKey(string pPath)
        {
            string wOutputData = null;
            int wResult = 0;

            try
            {
                wResult = ExecRegCmd("--unzip \"" + pPath + "\"", out wOutputData);
                incProgress(1);
            }
            catch (Exception e)
            {
                throw new Exception("Failed to exec reg checker!\n" + e.Message);
            }

            if (wResult < 0)
            {
                if (wOutputData != null)
                    throw new Exception("Failed to unzip reg file!\n" + wOutputData);
                else
                    throw new Exception("Failed to unzip reg file!\nError code: " + wResult.ToString());
            }
            incProgress(1);

            return wOutputData;
        }

		/// <summary>
		/// Starts the helper through the shell with the runas verb, which asks for elevation and
		/// needs UseShellExecute. Output can't be redirected that way, so only the exit code comes
		/// back, and the worker blocks until the helper exits.
		/// </summary>
		internal int ExecRegCmdAdmin(string pArgs)
		{
			int wExitCode = 0;
			Process wProc = Process.Start(new ProcessStartInfo
			{
				Arguments = pArgs,
				CreateNoWindow = true,
				UseShellExecute = true,
                WorkingDirectory = mHelperDir,
                FileName = Path.Combine(mHelperDir, REG_CMD_EXE),
                Verb = "runas"
			});
			incProgress(1);

			wProc.WaitForExit();
			incProgress(1);

			wExitCode = wProc.ExitCode;

			wProc.Close();
			incProgress(1);
			return wExitCode;
		}

		/// <summary>
		/// Runs the helper directly with UTF-8 standard output redirected. The output is read to
		/// the end before WaitForExit, so a full pipe buffer can't stall the helper while this
		/// method waits.
		/// </summary>
		internal int ExecRegCmd(string pArgs, out string pOutput)
        {
            Process wProc = Process.Start(new ProcessStartInfo
            {
                Arguments = pArgs,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = mHelperDir,
                FileName = Path.Combine(mHelperDir, REG_CMD_EXE)
            });
            incProgress(1);

            pOutput = wProc.StandardOutput.ReadToEnd();
            incProgress(1);

            wProc.WaitForExit();
            incProgress(1);

            int wExitCode = wProc.ExitCode;

            wProc.Close();
            incProgress(1);
            return wExitCode;
        }

        /// <summary>
        /// Collects the physical addresses of Ethernet-type and Wi-Fi adapters, whatever their
        /// state, and keeps only six-byte ones. Each byte becomes a three-digit decimal, so
        /// 00-1A-FF gives 000026255, and the addresses are joined with ^ in the order they are
        /// returned. Throws when none qualify.
        /// </summary>
        internal string GetMacAddresses()
        {
            string wMacAddresses = "";
            NetworkInterface[] wNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach(NetworkInterface wNetworkInterface in wNetworkInterfaces)
            {
                incProgress(1);
                if(wNetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet              ||
                    wNetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211         ||
                    wNetworkInterface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx        ||
                    wNetworkInterface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT         ||
                    wNetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit      ||
                    wNetworkInterface.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet
                )
                {
                    incProgress(1);
                    Byte[] wMacAddressBytes = wNetworkInterface.GetPhysicalAddress().GetAddressBytes();
                    if (wMacAddressBytes.Length == 6)
                    {
                        string wMacAddress = string.Format("{0:000}{1:000}{2:000}{3:000}{4:000}{5:000}", wMacAddressBytes[0], wMacAddressBytes[1], wMacAddressBytes[2], wMacAddressBytes[3], wMacAddressBytes[4], wMacAddressBytes[5]);
                        // Console output only; the unpadded X format prints byte 0x0A as A.
                        System.Console.WriteLine("mac addr {0:X}{1:X}{2:X}{3:X}{4:X}{5:X}", wMacAddressBytes[0], wMacAddressBytes[1], wMacAddressBytes[2], wMacAddressBytes[3], wMacAddressBytes[4], wMacAddressBytes[5]);
                        if (wMacAddresses == "")
                        {
                            wMacAddresses = wMacAddress;
                        }
                        else
                        {
                            wMacAddresses += "^" + wMacAddress;
                        }
                    }
                }
            }
            if(wMacAddresses == "")
            {
                throw new Exception("Failed to find any mac addresses!");
            }
            return wMacAddresses;
        }

        /// <summary>
        /// Deletes the lock file, ignoring errors, then ends the application with mExitCode.
        /// </summary>
        internal void CloseApp()
        {
            try
            {
                if (File.Exists(mRegLock))
                {
                    File.Delete(mRegLock);
                }
            }
            catch(Exception)
            {

            }

            System.Windows.Application.Current.Shutdown(mExitCode);
        }

        /// <summary>
        /// Builds the event data as name:value pairs, each prefixed by ~ (for example
        /// ~name:abc~company:xyz and so on). It then form-encodes that data with the other fields
        /// into the POST body and stores the raw reply in pResponseString. The returned status is
        /// fixed at OK, so the caller judges the reply by its activate element.
        /// </summary>
        internal HttpStatusCode PostWebRequest(ref string pResponseString)
        {
            string WEB_DELIMITER = "~";
            string WEB_DELIM_SEP = ":";

            string wWebData = string.Format("{0}{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}{0}{7}{0}{8}{0}{9}",
                WEB_DELIMITER, 
                NAME_TAG + WEB_DELIM_SEP + RegName, 
                COMPANY_TAG + WEB_DELIM_SEP + RegCompany, 
                REG_KEY_TAG + WEB_DELIM_SEP + mRegKey, 
                MAC_ADDRESS_TAG + WEB_DELIM_SEP + mMacAddresses,
                PLATFORM_ID_TAG + WEB_DELIM_SEP + mPlatformId, 
                PLATFORM_VER_TAG + WEB_DELIM_SEP + mPlatformVersion,
                SOFTWARE_ID_TAG + WEB_DELIM_SEP + mSoftwareId,
                SOFTWARE_VER_TAG + WEB_DELIM_SEP + mSoftwareVersion,
                PURCHASE_ID_TAG + WEB_DELIM_SEP + mPurchaseId);

            // customer_name joins the encoded name and company with a hyphen.
            string wPostData = string.Format("software_id={0}&version_number={1}&mac_address={2}&event_name=ACTIVATION&event_data={3}&customer_name={4}-{5}",
                LegacyHttp.EncodeFormValue(mSoftwareId),
                LegacyHttp.EncodeFormValue(mSoftwareVersion),
                LegacyHttp.EncodeFormValue(mMacAddresses),
                LegacyHttp.EncodeFormValue(wWebData),
                LegacyHttp.EncodeFormValue(RegName),
                LegacyHttp.EncodeFormValue(RegCompany));

            pResponseString = LegacyHttp.Post(ACTIVE_URL, wPostData);

            return HttpStatusCode.OK;
        }
    }
}
