/*
 * Keeps a remote bucket and a local folder of firmware files in step, and offers updates of the
 * application's own setup package. DownloadAllInfos has to run first: it loads the remote firmware
 * and setup name lists and the name-to-size table that DownloadFile checks before any transfer,
 * then scans the local folder on a background task. Each public download method creates a fresh
 * FormProgress, hooks the bucket's transfer events to TransferEvent for the progress display, runs
 * a private worker inside StartProgress and unhooks afterwards. Firmware downloads fetch only
 * remote files whose names, compared case-insensitively, are missing locally; the setup update
 * picks the highest version parsed from the setup file names.
 */
using Bravibex.Data;
using Bravibex.Forms;
using Bravibex.Helper;
using Bravibex.Properties;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Bravibex.Classes
{
    public class AppInfo
    {
        /// <summary>
        /// Replaced by each public download method; TransferEvent and the worker methods write to
        /// it, so they only work while one of those calls is running.
        /// </summary>
        private FormProgress _progress;

        private String _remoteFirmwarePath = "";
        private String _localFirmwarePath = "";
        private String _remoteSetupPath = "";

        private S3Bucket _s3Bucket;

        private List<String> _firmwareList;
        private List<String> _setupList;
        /// <summary>
        /// Remote file name to size, filled by GetFileDetails; DownloadFile refuses names missing
        /// here or with size zero, and DownloadSetup compares local file lengths against it.
        /// </summary>
        private Dictionary<String, int> _fileDetails;

        private List<Firmware> _firmwares;
        private FirmwareExtension _firmwareExtension;
        /// <summary>
        /// GetSetupList compares it with the lowercased extension, and the version parsing strips
        /// it from names with a case-sensitive Replace.
        /// </summary>
        private String _setupExtension = ".msi";

        public AppInfo(S3Bucket bucket, String remoteRootFolder, String localFirmwarePath)
        {
            _s3Bucket = bucket;
            // Both remote folders hang off the same root; for example, root "app" gives
            // "app/Firmwares" and "app/Setup".
            _remoteFirmwarePath = remoteRootFolder + "/Firmwares";
            _remoteSetupPath = remoteRootFolder + "/Setup";

            _localFirmwarePath = localFirmwarePath;

            _firmwares = new List<Firmware>();

            _firmwareList = new List<String>();
            _setupList = new List<String>();
            _fileDetails = new Dictionary<String, int>();
        }

        public Boolean IsServerAvailable
        {
            get
            {
                return _s3Bucket.IsAvailable;
            }
        }

        public List<String> NewFirmwares
        {
            get
            {
                return NewAvailableFirmwares();
            }
        }

        public Boolean NewVersionAvailable
        {
            get
            {
                // Reloads _setupList as a side effect; DownloadSetupProgress later relies on that
                // list when it picks the setup to fetch.
                _setupList = GetSetupList();

                return GetVersionSetup() > new Version(Application.ProductVersion);
            }
        }

        /// <summary>
        /// Merges the name-to-size tables of both remote folders; when a name appears in both, the
        /// firmware entry is kept.
        /// </summary>
        private Dictionary<String, int> GetFileDetails()
        {
            Dictionary<String, int> All = _s3Bucket.GetAllFileDetails(_remoteFirmwarePath);
            Dictionary<String, int> Setups = _s3Bucket.GetAllFileDetails(_remoteSetupPath);

            foreach (KeyValuePair<String, int> pair in Setups)
            {
                if (All.ContainsKey(pair.Key) == false)
                {
                    All.Add(pair.Key, pair.Value);
                }
            }

            return All;
        }

        private List<String> GetFirmwareList()
        {
            List<String> files = _s3Bucket.GetFileNameList(_remoteFirmwarePath);

            // Loops over a copy because removing items from the list being enumerated would throw.
            foreach (String file in files.ToList<String>())
            {
                // Only the extension is tested, case-insensitively, against the configured
                // firmware extension; all other files are dropped.
                if (Path.GetExtension(file).ToLower() != "." + _firmwareExtension.ToString())
                {
                    files.Remove(file);
                }
            }

            return files; 
        }

        public List<Firmware> Firmwares
        {
            get
            {
                return _firmwares;
            }
        }

        public String RemoteFirmwarePath
        {
            get
            {
                return _remoteFirmwarePath;
            }
            set
            {
                _remoteFirmwarePath = value;
            }
        }

        public String LocalFirmwarePath
        {
            get
            {
                return _localFirmwarePath;
            }
        }

        public String RemoteSetupPath
        {
            get
            {
                return _remoteSetupPath;
            }
            set
            {
                _remoteSetupPath = value;
            }
        }

        private List<Firmware> GetAllFirmwares()
        {
            // Reads the local folder and discards entries whose FileName is empty.
            return RemoveEmpty(Firmware.GetFirmwaresFromFolder(_localFirmwarePath, _firmwareExtension));
        }

        private List<String> GetSetupList()
        {
            List<String> files = _s3Bucket.GetFileNameList(_remoteSetupPath);

            foreach (String file in files.ToList<String>())
            {
                // Keeps a file only if its extension is the setup extension in any case and its
                // name contains both "Setup_" and the product name, e.g. "Setup_Tool_1.2.3.4.msi"
                // for a product named Tool.
                if (Path.GetExtension(file).ToLower() != _setupExtension || file.Contains("Setup_") == false || file.Contains(Application.ProductName) == false)
                {
                    files.Remove(file);
                }
            }

            return files; 
        }

        private List<String> NewAvailableFirmwares()
        {
            // Local names are lowercased so the comparison below ignores case; Directory.GetFiles
            // throws when the folder does not exist.
            List<String> localFirmwares = Directory.GetFiles(_localFirmwarePath, "*." + _firmwareExtension.ToString()).Select(x => Path.GetFileName(x).ToLower()).ToList<String>();
            List<String> newFirmwares = new List<string>();

            // Refreshes _firmwareList, which DownloadAllFirmwaresProgress reports when nothing is
            // new.
            _firmwareList = GetFirmwareList();

            foreach (String firmware in _firmwareList)
            {
                if (localFirmwares.Any(x => x == firmware.ToLower()) == false)
                {
                    newFirmwares.Add(firmware);
                }
            }

            return newFirmwares;
        }

        private String GetNameLatestSetup()
        {
            String setup = "0.0.00.0000";

            foreach (String curSetup in _setupList)
            {
                try
                {
                    String curVersion = curSetup.Substring(curSetup.LastIndexOf('_') + 1).Replace(_setupExtension, "");
                    String latestVersion = setup.Substring(setup.LastIndexOf('_') + 1).Replace(_setupExtension, "");

                    // Uses >= so that among equal versions the later entry in the list wins.
                    if (new Version(curVersion) >= new Version(latestVersion))
                    {
                        setup = curSetup;
                    }
                }
                catch { }
            }

            return setup;
        }

        private Version GetVersionSetup()
        {
            try
            {
                String setup = GetNameLatestSetup();

                // Parses the chosen name the same way; any failure falls back to 0.0.0.0.
                return new Version(setup.Substring(setup.LastIndexOf('_') + 1).Replace(_setupExtension, ""));
            }
            catch
            {
                return new Version("0.0.0.0");
            }
        }

        /// <summary>
        /// Returns false without touching the bucket unless DownloadAllInfos has listed the file
        /// with a nonzero size.
        /// </summary>
        private Boolean DownloadFile(String filename, String destPath, String path, CancellationToken cancellationToken)
        {
            if (_fileDetails.ContainsKey(filename) == false)
            {
                return false;
            }

            if (_fileDetails[filename] == 0)
            {
                return false;
            }

            return _s3Bucket.DownloadFile(filename, destPath, path, cancellationToken);
        }

        private String DownloadSetup(String destPath, CancellationToken cancellationToken)
        {
            try
            {
                String setup = GetNameLatestSetup();

                String setupFile = Path.Combine(destPath, setup);

                // A missing local copy is downloaded; an existing one is checked against the
                // remote size first.
                if (File.Exists(setupFile) == false)
                {
                    if (DownloadFile(setup, destPath, _remoteSetupPath, cancellationToken))
                    {
                        return setupFile;
                    }
                }
                else
                {
                    // Same byte count as the remote entry means the existing file is reused; any
                    // mismatch triggers a fresh download.
                    if (new FileInfo(setupFile).Length == _fileDetails[setup])
                    {
                        return setupFile;
                    }
                    else
                    {
                        if (DownloadFile(setup, destPath, _remoteSetupPath, cancellationToken))
                        {
                            return setupFile;
                        }
                    }
                }

                // An empty string signals failure, including exceptions such as a name absent from
                // _fileDetails; the caller's File.Exists check treats it as missing.
                return "";
            }
            catch
            {
                return "";
            }
        }

        private void DownloadAllFirmwaresProgress()
        {
            String message = "";

            List<String> downloadedFiles = new List<string>();

            // Reading NewFirmwares lists the bucket and the local folder each time, so it is read
            // once here.
            List<String> newFirmwares = NewFirmwares;

            _progress.HeadLine = BasicResource.Str_DownloadFirmware;

            if (newFirmwares.Count > 0)
            {
                int actPos = 0;
                foreach (String firmware in newFirmwares)
                {
                    actPos++;
                    _progress.Progressline = String.Format("{0} ({1}/{2})\r\n {3} ", BasicResource.Str_Download, actPos, newFirmwares.Count, firmware);

                    // Files that already exist locally are skipped and not counted as downloaded.
                    if (!File.Exists(Path.Combine(_localFirmwarePath, firmware)))
                        if (DownloadFile(firmware, _localFirmwarePath, _remoteFirmwarePath, _progress.CancelToken))
                        {
                            downloadedFiles.Add(firmware);
                        }

                    // Checked once per file after its download call returns; the thrown message
                    // reaches DownloadAllFirmwares if it propagates out of StartProgress.
                    if (_progress.CancelToken.IsCancellationRequested)
                    {
                        throw new Exception(BasicResource.Str_DownloadFirmware + " " + BasicResource.Str_Aborted);
                    }
                }
                // Only files actually fetched are listed; if every download failed, no message is
                // shown.
                if (downloadedFiles.Count > 0)
                {
                    message = BasicResource.Str_DownloadFinished + ".\n\n";
                    foreach (String file in downloadedFiles)
                    {
                        message += Path.GetFileName(file) + "\n";
                    }

                    _progress.ShowMessageBox(message, BasicResource.Str_DownloadFirmware, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                // With nothing new, the message lists the whole remote list that
                // NewAvailableFirmwares has just loaded into _firmwareList.
                message = BasicResource.Str_DownloadFinished + ".\n\n";
                foreach (String file in _firmwareList)
                {
                    message += Path.GetFileName(file) + "\n";
                }

                _progress.ShowMessageBox(message, BasicResource.Str_DownloadFirmware, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Same loop as DownloadAllFirmwaresProgress, but it shows no message box, and a cancel
        /// request ends the loop quietly instead of throwing.
        /// </summary>
        private void DownloadAllFirmwaresHidenProgress()
        {
            List<String> downloadedFiles = new List<string>();

            List<String> newFirmwares = NewFirmwares;

            _progress.HeadLine = BasicResource.Str_DownloadFirmware;

            if (newFirmwares.Count > 0)
            {
                int actPos = 0;
                foreach (String firmware in newFirmwares)
                {
                    actPos++;
                    _progress.Progressline = String.Format("{0} ({1}/{2})\r\n {3} ", BasicResource.Str_Download, actPos, newFirmwares.Count, firmware);

                    if (!File.Exists(Path.Combine(_localFirmwarePath, firmware)))
                        if (DownloadFile(firmware, _localFirmwarePath, _remoteFirmwarePath, _progress.CancelToken))
                        {
                            downloadedFiles.Add(firmware);
                        }

                    if (_progress.CancelToken.IsCancellationRequested)
                    {
                        return;
                    }
                }
            }
        }

        private void DownloadSetupProgress()
        {
            _progress.HeadLine = BasicResource.Str_Download + " " + BasicResource.Str_Software;
            _progress.ProgressInfoLine = BasicResource.Str_WaitDownload;

            String setupFile = GetNameLatestSetup();

            _progress.Progressline = BasicResource.Str_Download + "\r\n" + setupFile;

            // Same version extraction as in GetNameLatestSetup, used here only for the prompt
            // text.
            String setupVersion = setupFile.Substring(setupFile.LastIndexOf('_') + 1).Replace(_setupExtension, "");

            String question = String.Format(BasicResource.Str_NewVersionAvailiable, Application.ProductName, setupVersion);
            question = String.Format(question + "\n{0} {1}?", BasicResource.Str_Download, BasicResource.Str_Software);

            // Asks twice: once before downloading, and again before running the installer.
            if (_progress.ShowMessageBox(question, BasicResource.Str_Information, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The setup is saved into the local firmware folder, next to the firmware files.
                String downloadedSetup = DownloadSetup(_localFirmwarePath, _progress.CancelToken);

                if (_progress.CancelToken.IsCancellationRequested)
                {
                    throw new Exception(BasicResource.Str_Download + " " + BasicResource.Str_Software + " " + BasicResource.Str_Aborted);
                }

                if (File.Exists(downloadedSetup))
                {
                    question = String.Format("{0} \n{1}", BasicResource.Str_DownloadFinished, BasicResource.Str_UpdateSoftware);

                    if (_progress.ShowMessageBox(question, BasicResource.Str_Information, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // Starts the downloaded installer, then closes the application.
                        System.Diagnostics.Process.Start(downloadedSetup);
                        Application.Exit();
                    }
                }
                else
                {
                    String info = String.Format("{0} {1} \"{2} {3}\" {4}", BasicResource.Str_Download, BasicResource.Str_Software, Application.ProductName, setupVersion, BasicResource.Str_Fail);
                    _progress.ShowMessageBox(info, BasicResource.Str_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Repeatedly finds and removes the first firmware with an empty FileName until none
        /// remain; it modifies and returns the same list instance.
        /// </summary>
        private List<Firmware> RemoveEmpty(List<Firmware> firmwares)
        {
            while (firmwares.Any(x => x.FileName == ""))
            {
                firmwares.Remove(firmwares.Find(x => x.FileName == ""));
            }

            return firmwares;
        }

        public void DownloadAllInfos()
        {
            // The remote listings run synchronously on the caller's thread; only the local folder
            // scan goes to a background task.
            _firmwareList = GetFirmwareList();
            _setupList = GetSetupList();
            _fileDetails = GetFileDetails();

            // Not awaited: Firmwares returns the previous list, which is empty right after
            // construction, until the task assigns the new one.
            Task.Run(() =>
            {
                _firmwares = GetAllFirmwares();
            });
        }

        public void DownloadAllFirmwares()
        {
            if (IsServerAvailable)
            {
                try
                {
                    _progress = new FormProgress();
                    // Subscribed only for this run so that TransferEvent drives this progress
                    // form; unsubscribing with a new delegate instance works because delegates
                    // compare equal by target and method.
                    _s3Bucket.TransferEvents += new S3Bucket.TransferEventHandler(this.TransferEvent);
                    _progress.StartProgress(() => { DownloadAllFirmwaresProgress(); });
                    _s3Bucket.TransferEvents -= new S3Bucket.TransferEventHandler(this.TransferEvent);
                }
                catch (Exception ex)
                {
                    // Unhooked here as well, so a failed run leaves no handler attached.
                    _s3Bucket.TransferEvents -= new S3Bucket.TransferEventHandler(this.TransferEvent);
                    MessageBox.Show(ex.Message, BasicResource.Str_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show(BasicResource.Str_ServerNotAvailable, BasicResource.Str_Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        public void DownloadAllFirmwaresHiden()
        {
            if (IsServerAvailable)
            {
                try
                {
                    _progress = new FormProgress();
                    // Same flow as DownloadAllFirmwares, but the form starts minimized, nothing is
                    // shown when the server is unavailable, and exceptions are swallowed.
                    _progress.WindowState = FormWindowState.Minimized;
                    _s3Bucket.TransferEvents += new S3Bucket.TransferEventHandler(this.TransferEvent);
                    _progress.StartProgress(() => { DownloadAllFirmwaresHidenProgress(); });
                    _s3Bucket.TransferEvents -= new S3Bucket.TransferEventHandler(this.TransferEvent);
                }
                catch
                {
                    _s3Bucket.TransferEvents -= new S3Bucket.TransferEventHandler(this.TransferEvent);
                }
            }
        }

        public void DownloadNewVersion()
        {
            // Evaluating NewVersionAvailable also reloads the setup list that
            // DownloadSetupProgress uses.
            if (IsServerAvailable && NewVersionAvailable == true)
            {
                try
                {
                    _progress = new FormProgress();
                    _s3Bucket.TransferEvents += new S3Bucket.TransferEventHandler(this.TransferEvent);
                    _progress.StartProgress(() => { DownloadSetupProgress(); });
                    _s3Bucket.TransferEvents -= new S3Bucket.TransferEventHandler(this.TransferEvent);
                }
                catch (Exception ex)
                {
                    _s3Bucket.TransferEvents -= new S3Bucket.TransferEventHandler(this.TransferEvent);
                    MessageBox.Show(ex.Message, BasicResource.Str_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else if (IsServerAvailable == false)
            {
                MessageBox.Show(BasicResource.Str_ServerNotAvailable, BasicResource.Str_Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(BasicResource.Str_Software + " up to date", BasicResource.Str_Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Syncs the in-memory firmware list with the local folder: it drops entries whose file
        /// name appears in no local path, then adds Firmware objects for files not yet listed. It
        /// returns true only when files were added; removals alone, or a missing folder, give
        /// false.
        /// </summary>
        public Boolean RefreshFirmwares()
        {
            List<Firmware> addFirmwares = new List<Firmware>();

            if (Directory.Exists(_localFirmwarePath))
            {
                String[] localFirmwares = Directory.GetFiles(_localFirmwarePath, "*." + _firmwareExtension.ToString());

                foreach (String firmware in Firmwares.Select(x => x.FileName).ToList<String>())
                {
                    // This is a substring test on full paths, so a name contained in another
                    // file's path still counts as present.
                    if (localFirmwares.ToList<String>().Any(x => x.Contains(firmware)) == false)
                    {
                        Firmwares.Remove(Firmwares.Find(x => x.FileName == firmware));
                    }
                }

                foreach (String file in localFirmwares)
                {
                    // New files are matched on the exact file name, unlike the substring test used
                    // for removal above.
                    if ((Path.GetExtension(file).ToLower() == "." + _firmwareExtension.ToString()) &&
                        (Firmwares.Exists(x => x.FileName == Path.GetFileName(file)) == false))
                    {
                        Firmware newFirmware = new Firmware(Path.Combine(_localFirmwarePath, file));
                        addFirmwares.Add(newFirmware);
                    }
                }
            }

            if (addFirmwares.Count > 0)
            {
                // Only the additions go through Firmware.Combine; removals have already changed
                // _firmwares in place through the Firmwares getter.
                _firmwares = RemoveEmpty(Firmware.Combine(_firmwares, addFirmwares));

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Called for each transfer progress event of the bucket while a download form is open. It
        /// picks the unit from the total size: under 1048576 (1 MiB) in bytes, under 1073741824 (1
        /// GiB) in KBytes, otherwise in MBytes, using integer division. For example, TotalBytes
        /// 5,000,000 shows as 4882 KBytes.
        /// </summary>
        public void TransferEvent(S3Bucket.TransferEventArgs args)
        {
            _progress.Percent = (uint)args.PercentDone;

            if (args.TotalBytes < 1048576)
                _progress.ProgressInfoLine = String.Format("{0}: {1}/{2}(Bytes) - {3}%", BasicResource.Str_Download, args.TransferredBytes, args.TotalBytes, args.PercentDone);
            else if (args.TotalBytes < 1073741824)
                _progress.ProgressInfoLine = String.Format("{0}: {1}/{2}(KBytes) - {3}%", BasicResource.Str_Download, args.TransferredBytes / 1024, args.TotalBytes / 1024, args.PercentDone);
            else
                _progress.ProgressInfoLine = String.Format("{0}: {1}/{2}(MBytes) - {3}%", BasicResource.Str_Download, args.TransferredBytes / 1048576, args.TotalBytes / 1048576, args.PercentDone);
        }
    }
}
