/*
 * Runs in one of two modes chosen by the arguments. In publish mode, it scans a build folder and
 * writes its manifest, with the given version strings, as Version.data in that folder. Otherwise
 * it runs a full client update against one remote path: CheckUpdate, then diff, download and MD5
 * check in that order. Each step blocks on one shared AutoResetEvent until the matching callback
 * signals it. The shared succeeded flag carries each step's outcome into the exit code.
 */
using System;
using System.IO;
using System.Threading;

namespace CalriZo.GalsaTra.Updater
{
    public static class Program
    {
        public static int Main(string[] args) {
            if (args.Length == 5 && args[0] == "publish") {
                // Resolves a relative folder against the current directory and drops any trailing
                // separator before the folder is scanned.
                var dirPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[1]));
                var version = BuildVersion.GenerateVersionFromDirectory(dirPath);
                // The file list comes from the scan, but the three version parts always come from
                // the arguments and overwrite whatever the scan set.
                version.MajorVersion = args[2];
                version.MinorVersion = args[3];
                version.ReviseVersion = args[4];
                var versionPath = Path.Combine(dirPath, "Version.data");
                File.WriteAllText(versionPath, BuildVersion.GenerateVersionJson(version));
                Console.WriteLine("published {0} files in {1}", version.FileStructures.Length, versionPath);
                return 0;
            }
            if (args.Length != 1) {
                Console.WriteLine("usage: Startup publish <buildDir> <major> <minor> <revise> | Startup <remotePath>/");
                return 1;
            }

            var buildVersion = new BuildVersion(args[0]);
            // Auto-reset, so each WaitOne below consumes exactly one Set from a callback.
            var answered = new AutoResetEvent(false);
            var succeeded = false;
            buildVersion.OnVersionStateGotOrChaned = (state, local, remote) => Console.WriteLine("version state: {0}", state);
            buildVersion.OnDiffStructureGotOrChanged = diff => {
                // A null diff still signals, so the main thread never waits forever on it.
                if (diff != null) {
                    Console.WriteLine("added: [{0}] changed: [{1}] deleted: [{2}]", string.Join(", ", diff.AddFileList),
                        string.Join(", ", diff.ModFileList), string.Join(", ", diff.DelFileList));
                    Console.WriteLine("bytes to download: {0}", buildVersion.GetAllNeedUpdateBytes());
                }
                answered.Set();
            };
            buildVersion.DownLoadPercent = bytes => Console.WriteLine("downloading: {0} bytes", bytes);
            buildVersion.OnSingleFileComplete = (length, path) => Console.WriteLine("file done: {0} ({1} bytes)", path, length);
            buildVersion.OnUpdateComplete = message => {
                succeeded = true;
                Console.WriteLine("update complete: {0}", message);
                answered.Set();
            };
            buildVersion.OnDownLoadFail = error => {
                Console.WriteLine("download failed: {0}", error);
                answered.Set();
            };
            // Overwrites the flag set by OnUpdateComplete, so the final exit code reflects only
            // the MD5 result.
            buildVersion.OnCheckMd5Complete = matched => {
                succeeded = matched;
                Console.WriteLine("md5 check: {0}", matched ? "all files match" : "files differ");
                answered.Set();
            };

            // False means nothing to install or a failed check. Only Error gives exit code 1;
            // Newest ends with 0.
            if (!buildVersion.CheckUpdate()) return buildVersion.VersionState == VersionStates.Error ? 1 : 0;
            buildVersion.GetStatesAsync();
            answered.WaitOne();
            buildVersion.UpdateVersion();
            answered.WaitOne();
            // A failed download leaves succeeded false, so the MD5 check is skipped and the exit
            // code is 1.
            if (!succeeded) return 1;
            buildVersion.CheckMd5();
            answered.WaitOne();
            return succeeded ? 0 : 1;
        }
    }
}
