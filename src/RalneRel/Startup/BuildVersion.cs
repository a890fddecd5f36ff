/*
 * Keeps a local build folder in step with a remote one by comparing two JSON file manifests.
 * CheckUpdate fetches the remote Version.data over HTTP through OssUtil, reads the local one and
 * sets VersionState. GetStatesAsync then diffs the two file lists into _diffStructure.
 * UpdateVersion turns that diff into paired remote and local paths and hands them to a worker
 * thread running DownLoad. As each file arrives, the local manifest is patched and rewritten, and
 * once all succeed the files marked for removal are deleted. CheckMd5 instead rebuilds the local
 * manifest by hashing the files on disk. Results go out through the public Action fields, while
 * ActionState marks the current step.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalriZo.GalsaTra.Updater
{
    /// <summary>
    /// Holds one remote path with its local mirror folder, the local and remote manifests and the
    /// last diff. Calls must follow the order CheckUpdate, then GetStatesAsync or CheckMd5, then
    /// UpdateVersion, because each step reads the fields the step before it filled.
    /// </summary>
    public class BuildVersion {
        
        /// <summary>
        /// Manifest as stored in Version.data: three version strings, a release time and one
        /// FileStructure per file. Its public fields are what Newtonsoft.Json reads and writes.
        /// </summary>
        public class Version {
            /// <summary>
            /// Sentinel put into all three version fields when no usable manifest exists;
            /// IsNoVersion looks only at MajorVersion.
            /// </summary>
            private const string NO_VERSION_KEY = "NO_VERSION";

            public string MajorVersion;

            public string MinorVersion;

            public string ReviseVersion;

            public FileStructure[] FileStructures;

            public string ReleaseTime;

            public static Version CreateNoVersion() {
                return new Version(NO_VERSION_KEY, NO_VERSION_KEY, NO_VERSION_KEY);
            }

            /// <summary>
            /// Never throws. Malformed JSON is caught and logged, and input that deserializes to
            /// null, such as the literal null, also yields the sentinel, so callers only need
            /// IsNoVersion.
            /// </summary>
            public static Version CreateFromJson(string json) {
                try {
                    Version versionObj = JsonConvert.DeserializeObject<Version>(json);
                    if (versionObj == null) {
                        versionObj = CreateNoVersion();
                        Console.WriteLine("Deserialize version file encontered some strange things....");
                    }
                    return versionObj;
                } catch (Exception e) {
                    Console.WriteLine("Deserialize version file failed with error : {0}", e.Message);
                    return CreateNoVersion();
                }
            }
            /// <summary>
            /// Used by JSON deserialization and by GenerateVersionFromDirectory; every field starts
            /// null.
            /// </summary>
            public Version() { }

            public Version(string major, string minor, string revise) {
                MajorVersion = major;
                MinorVersion = minor;
                ReviseVersion = revise;
            }

            /// <summary>
            /// True when any of the three parts differs, compared ignoring case. Example: local
            /// 1.2.3 against remote 1.2.4 gives sameRevise false, so the result is true. Only
            /// difference is tested, not order, so an older remote also counts as an update.
            /// </summary>
            public bool NeedUpdate(Version otherVersionObj) {
                bool sameMajor = MajorVersion.Equals(otherVersionObj.MajorVersion, StringComparison.OrdinalIgnoreCase);
                bool sameMinor = MinorVersion.Equals(otherVersionObj.MinorVersion, StringComparison.OrdinalIgnoreCase);
                bool sameRevise = ReviseVersion.Equals(otherVersionObj.ReviseVersion, StringComparison.OrdinalIgnoreCase);
                return !(sameMajor && sameMinor) || !sameRevise;
            }

            public bool IsNoVersion() {
                return MajorVersion.Equals(NO_VERSION_KEY, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Records that the remote file at path has been downloaded by copying its remote entry
            /// into this manifest, and passes its size back through length. Paths are matched with
            /// exact case-sensitive equality, so path must be spelled as in the remote list,
            /// leading separator included.
            /// </summary>
            public void UpdateVersionFile(string path, ref long length, Version remoteVersion) {
                var curFileStructure = Array.Find(remoteVersion.FileStructures, val => val.Path.Equals(path));
                length = curFileStructure.Length;
                // A first install keeps the sentinel version numbers and only collects entries,
                // stamping ReleaseTime from the local clock.
                if (IsNoVersion()) {
                    ReleaseTime = DateTime.Now.ToString();
                    if (FileStructures == null) {
                        List<FileStructure> fileStructures = new List<FileStructure>(1) { curFileStructure };
                        FileStructures = fileStructures.ToArray();
                    } else {
                        // Arrays have a fixed size, so each added entry means copying the whole
                        // array into one a slot larger.
                        List<FileStructure> fileStructures = new List<FileStructure>(FileStructures.Length + 1);
                        fileStructures.AddRange(FileStructures);
                        fileStructures.Add(curFileStructure);
                        FileStructures = fileStructures.ToArray();
                    }
                } else {
                    // An existing entry is updated in place; the object is the one held in
                    // FileStructures, so the array needs no rebuild.
                    var localStructure = Array.Find(FileStructures, val => val.Path.Equals(path));
                    if (localStructure != null) {
                        localStructure.Md5 = curFileStructure.Md5;
                        localStructure.Length = curFileStructure.Length;
                    } else {
                        List<FileStructure> fileStructures = new List<FileStructure>(FileStructures.Length + 1);
                        fileStructures.AddRange(FileStructures);
                        fileStructures.Add(curFileStructure);
                        FileStructures = fileStructures.ToArray();
                    }
                }
            }
        }
        /// <summary>
        /// One manifest entry. Path is relative to the data folder and starts with a directory
        /// separator when GenerateVersionFromDirectory made it. Md5 is lower-case hex, or empty if
        /// hashing failed. Length is the size in bytes.
        /// </summary>
        public class FileStructure {
            public string Path;

            public string Md5;

            public long Length;
        }

        /// <summary>
        /// Outcome callbacks. They can fire on a thread-pool or worker thread, since
        /// GetStatesAsync, CheckMd5 and UpdateVersion do their work off the caller's thread.
        /// </summary>
        public Action<VersionStates, Version, Version> OnVersionStateGotOrChaned;

        public Action<DiffStructure> OnDiffStructureGotOrChanged;

        public Action<string> OnUpdateComplete;

        public Action<string> OnDownLoadFail;

        public Action<bool> OnCheckMd5Complete;

        /// <summary>
        /// Receives the running byte count of the file being downloaded, not a percentage.
        /// </summary>
        public Action<long> DownLoadPercent;

        /// <summary>
        /// Receives the finished file's manifest length and its full local path.
        /// </summary>
        public Action<long, string> OnSingleFileComplete;

        public VersionStates VersionState { get; private set; }

        public ActionStates ActionState { get; protected set; }

        private DirectoryInfo _localDir =null;

        private string _remotePath =null;

        private FileInfo _localVersionFile = null;

        private string _remoteVersionPath =null;

        /// <summary>
        /// _localVersion and _remoteVersion stay null until CheckUpdate has run, and most later
        /// methods read them without a check.
        /// </summary>
        protected Version _localVersion = null;

        protected Version _remoteVersion = null;

        protected DiffStructure _diffStructure = null;

        /// <summary>
        /// Takes the local folder from the last segment of remotePath under Debug\Data in the
        /// working directory. Example: builds/win/ gives .\Debug\Data\win and the remote manifest
        /// path builds/win/Version.data. Only Debug\Data is created here; the build folder appears
        /// once a download creates the parent folder of its first file.
        /// </summary>
        public BuildVersion(string remotePath) {
            ActionState = ActionStates.NotInited;
            _remotePath = remotePath;
            var currentDir = new DirectoryInfo(Directory.GetCurrentDirectory());
            DirectoryInfo dataDir;
            var dataPath =Path.Combine( currentDir.FullName, @"Debug\Data");
            if (!Directory.Exists(dataPath)) dataDir =Directory.CreateDirectory(dataPath);
            else dataDir =new DirectoryInfo(dataPath);
            _localDir = new DirectoryInfo(ConvertToLocalPath(dataDir.FullName, _remotePath));
            _localVersionFile = new FileInfo(Path.Combine(_localDir.FullName, "Version.data"));
            // A slash is added only when missing, so builds/win and builds/win/ both give
            // builds/win/Version.data.
            if (_remotePath.EndsWith("/", StringComparison.Ordinal)) _remoteVersionPath = string.Format("{0}{1}", _remotePath, "Version.data");
            else _remoteVersionPath = string.Format("{0}/{1}", _remotePath, "Version.data");

        }

        /// <summary>
        /// Drops one trailing slash and keeps the text after the last slash. Example: a/b/c/ gives
        /// dataPath\c. A path with no slash is used whole, because LastIndexOf returns -1 and
        /// adding 1 makes the start index 0.
        /// </summary>
        private string ConvertToLocalPath(string dataPath, string remotePath) {
            var trimmedPath = remotePath.EndsWith("/", StringComparison.Ordinal) ? remotePath.Remove(remotePath.Length - 1, 1) : remotePath;
            var name = trimmedPath.Substring(trimmedPath.LastIndexOf("/")+1);
            return Path.Combine(dataPath, name);
        }
        /// <summary>
        /// Runs the check on the calling thread. Returns true only for NeedUpdate or
        /// NeedFirstInstall; Error and Newest both give false.
        /// </summary>
        public bool CheckUpdate()
        {
            GetVersionStateTask();
            return VersionState ==VersionStates.NeedUpdate || VersionState ==VersionStates.NeedFirstInstall;
        }

        #region GetStates
        
        /// <summary>
        /// The remote manifest is needed first. Without it the state is Error and the local side is
        /// not read, so the callback may get a null _localVersion.
        /// </summary>
        private void GetVersionStateTask() {
            ActionState = ActionStates.CheckingVersionState;
            if (!CreateRemoteVersion()|| _remoteVersion.IsNoVersion()) {
                VersionState = VersionStates.Error;
                OnVersionStateGotOrChaned.SafeInvoke(VersionStates.Error, _localVersion, _remoteVersion);
                return;
            }
            CreateLocalVersion();
            if (_localVersion.IsNoVersion()) {
                VersionState = VersionStates.NeedFirstInstall;
                OnVersionStateGotOrChaned.SafeInvoke(VersionStates.NeedFirstInstall, _localVersion, _remoteVersion);
                return;
            }
            if (_localVersion.NeedUpdate(_remoteVersion)) {
                // On a major version change the stored local list is replaced by hashing every
                // file in the local folder, so MakeDiff compares the remote hashes with what is
                // actually on disk.
                if (!_localVersion.MajorVersion.Equals(_remoteVersion.MajorVersion, StringComparison.OrdinalIgnoreCase)) {
                    Debug.Log("New major version released! processing full local file check.");
                    var localVersion = GenerateVersionFromDirectory(_localDir.FullName);
                    _localVersion.FileStructures = localVersion.FileStructures;
                }

                VersionState = VersionStates.NeedUpdate;
                OnVersionStateGotOrChaned.SafeInvoke(VersionStates.NeedUpdate, _localVersion, _remoteVersion);
            } else {
                VersionState = VersionStates.Newest;
                // Only the up-to-date case sets ReadyToStart here, and CreateDiffStructure then
                // skips diffing.
                ActionState = ActionStates.ReadyToStart;
                OnVersionStateGotOrChaned.SafeInvoke(VersionStates.Newest, _localVersion, _remoteVersion);
            }
        }

        private void CreateLocalVersion()
        {
            if (!_localDir.Exists || !_localVersionFile.Exists) _localVersion = Version.CreateNoVersion();
            else _localVersion = Version.CreateFromJson(File.ReadAllText(_localVersionFile.FullName));
        }

        private bool CreateRemoteVersion()
        {
            // GetFileContent returns an empty string on any HTTP or IO failure, so a failure is
            // handled the same way as a missing remote manifest.
            var versionFileContent = OssUtil.Instance.GetFileContent(_remoteVersionPath, Encoding.UTF8);
            if (string.IsNullOrEmpty(versionFileContent))
            {
                _remoteVersion = Version.CreateNoVersion();
                return false;
            }
            else
            {
                _remoteVersion = Version.CreateFromJson(versionFileContent);
                return true;
            }
        }

        /// <summary>
        /// Runs the diff on the thread pool. The result arrives through
        /// OnDiffStructureGotOrChanged, or null comes through when there is nothing to diff.
        /// </summary>
        public void GetStatesAsync() {
            Task.Run(() => CreateDiffStructure());
        }

        public long GetAllNeedUpdateBytes() {
            return _diffStructure == null ? 0 : _diffStructure.NeadUpdateBytes;
        }

        private void CreateDiffStructure() {
            if (_remoteVersion == null ||_remoteVersion.IsNoVersion() || _remoteVersion.FileStructures == null) {
                OnDiffStructureGotOrChanged.SafeInvoke(null);
                return;
            }

            if (ActionState == ActionStates.ReadyToStart) {
                OnDiffStructureGotOrChanged.SafeInvoke(null);
                return;
            }

            ActionState = ActionStates.MakingDiffStructure;            
            FileStructure[] localStructures = null;
            if (_localVersion != null) localStructures = _localVersion.FileStructures;
            // A first install has no local entries, so the empty array turns every remote file
            // into an addition.
            if (localStructures == null) localStructures = new FileStructure[0];
            _diffStructure = MakeDiff(_remoteVersion.FileStructures, localStructures);
            ActionState = ActionStates.IdelForUpdate;
            OnDiffStructureGotOrChanged.SafeInvoke(_diffStructure);
        }

        /// <summary>
        /// A remote file with no local entry of the same path (compared ignoring case) is added;
        /// one whose MD5 differs (compared exactly) is modified. Every local entry left unmatched
        /// is removed. Only added and modified sizes, taken from the remote list, go into
        /// NeadUpdateBytes. Example: remote a(x), b(y) against local A(x), c gives no change for a,
        /// b added and c removed, with bytes equal to the length of b.
        /// </summary>
        private DiffStructure MakeDiff(FileStructure[] remoteStructList, FileStructure[] localStructList)
        {
            var newAddFiles = new List<string>();
            var updateFiles = new List<string>();
            var removeFiles = new List<string>();
            long needUpdateBytes = 0;
            // Flags mark local entries already matched, so each local entry pairs with at most one
            // remote entry. Keys are the entry objects themselves, compared by reference.
            var localFlags = new Dictionary<FileStructure, bool>();
            for (int i = 0; i < localStructList.Length; i++)
            {
                localFlags.Add(localStructList[i], false);
            }
            foreach (var rObj in remoteStructList)
            {
                // Remote entries without a path are ignored.
                if (string.IsNullOrEmpty(rObj.Path)) continue;
                FileStructure equalObj = null;
                foreach (var lObj in localFlags)
                {
                    if (lObj.Value) continue;
                    if (rObj.Path.Equals(lObj.Key.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        equalObj = lObj.Key;
                        break;
                    }
                }

                if (equalObj == null)
                {
                    newAddFiles.Add(rObj.Path);
                    needUpdateBytes += rObj.Length;
                    continue;
                }
                if (!rObj.Md5.Equals(equalObj.Md5))
                {
                    updateFiles.Add(rObj.Path);
                    needUpdateBytes += rObj.Length;
                }
                localFlags[equalObj] = true;
            }

            foreach (var flag in localFlags)
            {
                if (flag.Value) continue;
                removeFiles.Add(flag.Key.Path);
            }

            return new DiffStructure
            {
                NeadUpdateBytes = needUpdateBytes,
                AddFileList = newAddFiles,
                ModFileList = updateFiles,
                DelFileList = removeFiles
            };
        }

        #endregion


        #region Update

        /// <summary>
        /// Needs a diff from GetStatesAsync, GetNewDiff or CheckMd5; without one it reports through
        /// OnUpdateComplete and returns.
        /// </summary>
        public void UpdateVersion() {
            if (_diffStructure == null) {
                ActionState = ActionStates.IdelForUpdate;
                OnUpdateComplete.SafeInvoke("Diffstructrue NOT generated! You may need GetStates() first!");
                return;
            }

            ActionState = ActionStates.UpdateCheckingFiles;
            var needUpdateFiles = _diffStructure.GetAllNeedDownloadFileList();
            var remoteFilePaths = new List<string>(needUpdateFiles.Count);
            var localFilePaths = new List<string>(needUpdateFiles.Count);
            for (int i = 0; i < needUpdateFiles.Count; i++) {
                // The stored leading separator is dropped so that Path.Combine keeps the file
                // under _localDir instead of treating it as a rooted path. The remote path is
                // plain concatenation, such as builds/win/ plus sub\a.dll, and OssUtil later turns
                // the backslashes into slashes.
                var relativePath = needUpdateFiles[i].StartsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ?
                    needUpdateFiles[i].Remove(0, 1) : needUpdateFiles[i];
                var remoteFilePath = string.Format("{0}{1}", _remotePath, relativePath);
                var localFilePath = Path.Combine(_localDir.FullName, relativePath);
                remoteFilePaths.Add(remoteFilePath);
                localFilePaths.Add(localFilePath);
            }

            // With nothing to download, deletions are skipped as well, because they only run when
            // a download batch completes.
            if (remoteFilePaths.Count == 0) {
                ActionState = ActionStates.ReadyToStart;
                OnUpdateComplete.SafeInvoke("No needed update file found.");
                return;
            }
            ActionState = ActionStates.UpdateDownloading;
            Debug.Log("update file downloading.");
            // The batch runs on a dedicated thread, and every callback in DownLoad fires on it.
            _thread = new Thread(() => DownLoad(remoteFilePaths, localFilePaths, needUpdateFiles));
            _thread.Start();
        }

        /// <summary>
        /// Clears OssUtil's shared failure flag, then downloads the files in turn. The completion
        /// callback deletes the diff's removed files. The per-file callback rewrites Version.data
        /// after each file, so an interrupted update leaves a manifest listing only the files
        /// actually fetched. The failure callback runs on the first failed file, and that failure
        /// ends the batch.
        /// </summary>
        public void DownLoad(IList<string> remoteFilePaths, IList<string> localFilePaths, List<string> needUpdateFiles) {
            OssUtil.Instance.Start();
            OssUtil.Instance.DownloadMultipleFiles(remoteFilePaths, localFilePaths, needUpdateFiles, transferredBytes=> {
                DownLoadPercent?.Invoke(transferredBytes);
            },
            () => {
                int successDeletedFilesCount = 0;
                for (int i = 0; i < _diffStructure.DelFileList.Count; i++) {
                    var delFile = _diffStructure.DelFileList[i];
                    // Each deletion is tried on its own, so one locked file does not stop the
                    // rest; failures are logged and left out of the count.
                    var relativePath = delFile.StartsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? delFile.Remove(0, 1) : delFile;
                    var fullPath = Path.Combine(_localDir.FullName, relativePath);
                    try {
                        File.Delete(fullPath);
                        successDeletedFilesCount += 1;
                    } catch (Exception e) {
                        Debug.LogWarningFormat("Error occured while delete old build file [{0}], error {1}", fullPath,e.Message);
                    }
                }
                Debug.LogFormat("download complete, don't need install, {0} old file deleted.", successDeletedFilesCount.ToString());
                ActionState = ActionStates.ReadyToStart;
                OnUpdateComplete.SafeInvoke("download complete");
            }, path => {
                long length = 0;
                // path is the unstripped list entry, which matches the remote manifest spelling
                // that UpdateVersionFile searches for.
                _localVersion.UpdateVersionFile(path, ref length,_remoteVersion);
                var jsonStr = JsonConvert.SerializeObject(_localVersion);
                File.WriteAllText(_localVersionFile.FullName, jsonStr);
                // path keeps its leading separator, so plain concatenation gives a full local
                // path.
                OnSingleFileComplete?.Invoke(length, _localDir.FullName + path);
            },
            error => {
                ActionState = ActionStates.IdelForUpdate;
                OnDownLoadFail.SafeInvoke(error);
            });
        }

        #endregion

        /// <summary>
        /// Recomputes the diff on the calling thread from the in-memory manifests. DownLoad patches
        /// _localVersion after each file, so files already fetched no longer appear.
        /// </summary>
        public void GetNewDiff() {
         
            _diffStructure = MakeDiff(_remoteVersion.FileStructures, _localVersion.FileStructures);
            ActionState = ActionStates.IdelForUpdate;
        }

        /// <summary>
        /// On the thread pool, rebuilds the local manifest by hashing the files on disk, keeps the
        /// old version numbers, saves it and diffs it against the remote list. If no bytes are
        /// needed, the remote Version.data is copied over the local one so the version numbers
        /// match, and true is reported. Otherwise false is reported and the new diff is ready for
        /// UpdateVersion. Files that only need deleting add no bytes, so they never cause false.
        /// </summary>
        public void CheckMd5()
        {
            Task.Run(() =>
            {
                var version=GenerateVersionFromDirectory(_localDir.FullName);
                version.MajorVersion = _localVersion.MajorVersion;
                version.MinorVersion = _localVersion.MinorVersion;
                version.ReviseVersion = _localVersion.ReviseVersion;
                version.ReleaseTime = DateTime.Now.ToString();
                var json= GenerateVersionJson(version);
                File.WriteAllText(_localVersionFile.FullName, json);
                // Reparsing the saved JSON gives _localVersion the same content as the file on
                // disk.
                _localVersion = Version.CreateFromJson(json);
                _diffStructure = MakeDiff(_remoteVersion.FileStructures, _localVersion.FileStructures);
                if (GetAllNeedUpdateBytes() != 0)
                {
                    OnCheckMd5Complete?.Invoke(false);
                    ActionState = ActionStates.IdelForUpdate;
                    
                }
                else
                {
                    DownloadVersion();
                    OnCheckMd5Complete?.Invoke(true);
                }
            });
        }

        /// <summary>
        /// Overwrites the local manifest with the remote file; GetFileBytes only logs a failure.
        /// </summary>
        public void DownloadVersion()
        {
            OssUtil.Instance.GetFileBytes(_remoteVersionPath, _localVersionFile.FullName);
        }

        public List<string> GetDiffPath() {
            return _diffStructure.GetAllNeedDownloadFileList();
        }

        private Thread _thread;
        /// <summary>
        /// Builds a manifest with null version fields from every file under dirPath, subfolders
        /// included, skipping names that end in Version.data. Each path is made relative by
        /// removing dirPath from it. Example: C:\d\win and C:\d\win\sub\a.dll give \sub\a.dll, the
        /// leading-separator form used elsewhere.
        /// </summary>
        public static Version GenerateVersionFromDirectory(string dirPath) {
            var versionObj = new Version();
            var filePaths = Directory.GetFiles(dirPath, "*", SearchOption.AllDirectories);
            var fileStructures = new List<FileStructure>(filePaths.Length);
            for (int i = 0; i < filePaths.Length; i++) {
                var path = filePaths[i];
                if (path.EndsWith("Version.data", StringComparison.OrdinalIgnoreCase)) continue;
                var structure = new FileStructure
                {
                    Path = path.Replace(dirPath, string.Empty),
                    Md5 = GetMD5HashFromFile(path),
                    Length = new FileInfo(path).Length
                };
                fileStructures.Add(structure);
            }
            versionObj.FileStructures = fileStructures.ToArray();
            return versionObj;
        }

        public static string GenerateVersionJson(Version ver) {
            return JsonConvert.SerializeObject(ver);
        }
        /// <summary>
        /// Returns the MD5 as 32 lower-case hex characters, two per byte from x2, or an empty
        /// string if the file cannot be read. An empty string never equals a real hash, so MakeDiff
        /// then counts the file as modified.
        /// </summary>
        private static string GetMD5HashFromFile(string fileName) {
            try {
                FileStream file = new FileStream(fileName, FileMode.Open);
                MD5 md5 = new MD5CryptoServiceProvider();
                byte[] hashBytes = md5.ComputeHash(file);
                file.Close();
                file.Dispose();

                var sb = new StringBuilder();

                for (int i = 0; i < hashBytes.Length; i++) {
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            } catch (Exception ex) {
                Debug.LogError("MD5fail,error:" + ex.Message);
                return string.Empty;
            }
        }
    }
}
