/*
 * Drives BuildVersion and Program.Main end to end against LocalServer. Each test gets a unique
 * name, used both as its folder on the server and as its install folder under Debug\Data in a
 * fresh current directory. Publish and Install lay out the server and client builds through the
 * publish mode of Main. Wait turns the callbacks into blocking calls with a timeout.
 * ReadyForUpdate sets up a shared scenario: a.txt unchanged, sub/b.txt changed, c.txt only on the
 * client, d.txt only on the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// BuildVersion works in the current directory, and OssUtil and Debug are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalriZo.GalsaTra.Updater.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Bounds each callback wait and the whole run of Main.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// xUnit creates a new instance for each test, so each test has its own 32-hex-digit name
        /// and cannot see another test's files.
        /// </summary>
        private readonly string _name = "build" + Guid.NewGuid().ToString("N");

        public UpdaterTests() {
            LocalServer.EnsureStarted();
            // Each test starts in an empty directory, so nothing is installed until Install is
            // called.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("updater-client").FullName);
        }

        private string RemotePath => _name + "/";

        private string ServerFile(string path) => Path.Combine(LocalServer.Root, _name, path);

        /// <summary>
        /// The install location the tests expect BuildVersion to use, relative to the current
        /// directory.
        /// </summary>
        private string LocalFile(string path) => Path.Combine(Directory.GetCurrentDirectory(), @"Debug\Data", _name, path);

        /// <summary>
        /// Manifest paths start with a separator and use platform separators, e.g. "sub/b.txt"
        /// becomes "\sub\b.txt" on Windows.
        /// </summary>
        private static string ManifestPath(string path) => Path.DirectorySeparatorChar + path.Replace('/', Path.DirectorySeparatorChar);

        /// <summary>
        /// Lowercase hex of the UTF-8 bytes, the form the manifest's Md5 values are compared with.
        /// </summary>
        private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

        // Lays out a build folder and publishes its Version.data through the start.
        private static void Build(string dir, string major, string minor, string revise, params (string Path, string Text)[] files) {
            // Clears the previous layout so stale files don't enter the new manifest.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            foreach (var file in files) {
                var path = Path.Combine(dir, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Text);
            }
            Assert.Equal(0, Program.Main(new[] { "publish", dir, major, minor, revise }));
        }

        /// <summary>
        /// Server side: the files the updater downloads from.
        /// </summary>
        private void Publish(string major, string minor, string revise, params (string, string)[] files) =>
            Build(ServerFile(""), major, minor, revise, files);

        /// <summary>
        /// Client side: fakes an existing installation complete with its own Version.data.
        /// </summary>
        private void Install(string major, string minor, string revise, params (string, string)[] files) =>
            Build(LocalFile(""), major, minor, revise, files);

        private static T Wait<T>(Action<Action<T>> hook, Action start) {
            // Continuations run asynchronously, so the callback's thread never runs the test's
            // code inline.
            var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The hook is set before start, so an early callback is not lost. TrySetResult ignores
            // any later calls.
            hook(value => answer.TrySetResult(value));
            start();
            Assert.True(answer.Task.Wait(Timeout), "no callback");
            return answer.Task.Result;
        }

        private static DiffStructure GetStates(BuildVersion build) =>
            Wait<DiffStructure>(done => build.OnDiffStructureGotOrChanged = done, build.GetStatesAsync);

        private static string Update(BuildVersion build) =>
            Wait<string>(done => {
                build.OnUpdateComplete = message => done("complete");
                build.OnDownLoadFail = error => done("fail: " + error);
            }, build.UpdateVersion);

        private BuildVersion ReadyForUpdate() {
            Publish("1", "0", "1", ("a.txt", "one"), ("sub/b.txt", "new two"), ("d.txt", "four"));
            Install("1", "0", "0", ("a.txt", "one"), ("sub/b.txt", "two"), ("c.txt", "three"));
            var build = new BuildVersion(RemotePath);
            // Remote 1.0.1 against local 1.0.0 gives NeedUpdate, so CheckUpdate returns true.
            Assert.True(build.CheckUpdate());
            return build;
        }

        [Fact]
        public void PublishListsEachFileRelativeToTheFolderWithoutVersionData() {
            var dir = ServerFile("");
            // Includes a stale Version.data that the manifest must not list.
            Build(dir, "1", "2", "3", ("a.txt", "one"), ("sub/b.txt", "two!"), ("Version.data", "old"));

            var version = BuildVersion.Version.CreateFromJson(File.ReadAllText(Path.Combine(dir, "Version.data")));
            Assert.Equal(("1", "2", "3"), (version.MajorVersion, version.MinorVersion, version.ReviseVersion));
            // Sorted ordinally because the manifest's order is not part of what is checked.
            var files = version.FileStructures.OrderBy(file => file.Path, StringComparer.Ordinal).ToArray();
            Assert.Equal(new[] { ManifestPath("a.txt"), ManifestPath("sub/b.txt") }, files.Select(file => file.Path));
            Assert.Equal(new[] { Md5("one"), Md5("two!") }, files.Select(file => file.Md5));
            // "one" is 3 bytes and "two!" is 4.
            Assert.Equal(new long[] { 3, 4 }, files.Select(file => file.Length));
            // Invalid JSON yields a no-version object rather than an exception.
            Assert.True(BuildVersion.Version.CreateFromJson("not json").IsNoVersion());
        }

        [Fact]
        public void CheckUpdateReportsEachVersionState() {
            VersionStates Check(string remotePath, bool needed) {
                var build = new BuildVersion(remotePath);
                VersionStates? reported = null;
                build.OnVersionStateGotOrChaned = (state, local, remote) => reported = state;
                Assert.Equal(needed, build.CheckUpdate());
                // The callback must report the same state the property holds.
                Assert.Equal(build.VersionState, reported);
                return build.VersionState;
            }
            Publish("1", "0", "0", ("a.txt", "one"));

            Assert.Equal(VersionStates.NeedFirstInstall, Check(RemotePath, true));
            // Local 1.0.1 against remote 1.0.0 still gives NeedUpdate, so any version difference
            // counts, not only a newer remote.
            Install("1", "0", "1", ("a.txt", "one"));
            Assert.Equal(VersionStates.NeedUpdate, Check(RemotePath, true));
            Install("1", "0", "0", ("a.txt", "one"));
            Assert.Equal(VersionStates.Newest, Check(RemotePath, false));
            // A folder absent from the server gets a 404, which yields Error.
            Assert.Equal(VersionStates.Error, Check("missing/", false));
        }

        [Fact]
        public void GetStatesReportsAddedChangedAndDeletedFilesAndTheBytesToDownload() {
            var build = ReadyForUpdate();

            var diff = GetStates(build);

            Assert.Equal(new[] { ManifestPath("d.txt") }, diff.AddFileList);
            Assert.Equal(new[] { ManifestPath("sub/b.txt") }, diff.ModFileList);
            Assert.Equal(new[] { ManifestPath("c.txt") }, diff.DelFileList);
            // d.txt "four" is 4 bytes and sub/b.txt "new two" is 7. The unchanged a.txt and the
            // deleted c.txt add nothing.
            Assert.Equal(4 + 7, build.GetAllNeedUpdateBytes());
            // Added files come before changed ones.
            Assert.Equal(new[] { ManifestPath("d.txt"), ManifestPath("sub/b.txt") }, build.GetDiffPath());
        }

        [Fact]
        public void UpdateDownloadsNewAndChangedFilesAndDeletesRemovedOnes() {
            var build = ReadyForUpdate();
            // Update relies on the diff computed here.
            GetStates(build);
            var arrived = 0;
            build.OnSingleFileComplete = (length, path) => arrived++;

            Assert.Equal("complete", Update(build));

            Assert.Equal("four", File.ReadAllText(LocalFile("d.txt")));
            Assert.Equal("new two", File.ReadAllText(LocalFile("sub/b.txt")));
            Assert.False(File.Exists(LocalFile("c.txt")));
            // Only the two downloaded files are counted; the deletion is not.
            Assert.Equal(2, arrived);
            // The local manifest is rewritten with the downloaded files' hashes.
            var local = BuildVersion.Version.CreateFromJson(File.ReadAllText(LocalFile("Version.data")));
            Assert.Equal(Md5("new two"), local.FileStructures.Single(file => file.Path == ManifestPath("sub/b.txt")).Md5);
            Assert.Equal(Md5("four"), local.FileStructures.Single(file => file.Path == ManifestPath("d.txt")).Md5);
        }

        [Fact]
        public void AFailedDownloadIsReportedAndALaterUpdateStillCompletes() {
            var build = ReadyForUpdate();
            GetStates(build);
            // Hiding d.txt makes its download return 404.
            File.Move(ServerFile("d.txt"), ServerFile("d.hidden"));

            Assert.StartsWith("fail", Update(build));

            File.Move(ServerFile("d.hidden"), ServerFile("d.txt"));
            // Recomputes the diff so the retry downloads what is still missing.
            build.GetNewDiff();
            Assert.Equal("complete", Update(build));
            Assert.Equal("four", File.ReadAllText(LocalFile("d.txt")));
        }

        [Fact]
        public async Task TheStartInstallsAndVerifiesAndCheckMd5FindsAnAlteredFile() {
            Publish("1", "0", "0", ("a.txt", "one"), ("sub/b.txt", "two"));

            // Main blocks on its event, so it runs on a pool thread under the timeout. From an
            // empty client it installs, verifies and returns 0.
            Assert.Equal(0, await Task.Run(() => Program.Main(new[] { RemotePath })).WaitAsync(Timeout));
            Assert.Equal(File.ReadAllText(ServerFile("Version.data")), File.ReadAllText(LocalFile("Version.data")));

            var build = new BuildVersion(RemotePath);
            Assert.False(build.CheckUpdate());
            Assert.Equal(VersionStates.Newest, build.VersionState);
            // Changing content after install makes the MD5 check report a mismatch.
            File.WriteAllText(LocalFile("sub/b.txt"), "altered");
            Assert.False(Wait<bool>(done => build.OnCheckMd5Complete = done, build.CheckMd5));
            Assert.Equal(new[] { ManifestPath("sub/b.txt") }, build.GetDiffPath());
        }

        [Fact]
        public void ANewMajorVersionRescansTheLocalFiles() {
            Publish("2", "0", "0", ("a.txt", "one"));
            Install("1", "0", "0", ("a.txt", "one"));
            // e.txt exists on disk but not in the old manifest.
            File.WriteAllText(LocalFile("e.txt"), "not in the old manifest");
            var build = new BuildVersion(RemotePath);

            // Major 2 against 1 is a version difference, so CheckUpdate returns true.
            Assert.True(build.CheckUpdate());

            var diff = GetStates(build);
            Assert.Empty(diff.AddFileList);
            // e.txt shows up as deleted, so the local folder was scanned rather than read from the
            // old manifest. a.txt matches, so nothing is added.
            Assert.Equal(new[] { ManifestPath("e.txt") }, diff.DelFileList);
        }

        [Fact]
        public void LogLevelTwoWritesEveryLogLineToLogTxt() {
            // The unique name tells this line apart from lines earlier runs left in the file.
            var line = "log line " + _name;

            Debug.Log(line);

            // Expects Debug.Log to write log.txt beside the test assembly.
            Assert.Contains(line, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "log.txt")));
        }
    }
}
