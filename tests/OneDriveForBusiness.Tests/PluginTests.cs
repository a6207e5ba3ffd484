using GraphStandIn;
using OneDriveForBusiness.Authentication;
using OneDriveForBusiness.FileManagement;
using OneDriveForBusiness.Import;
using SignInStandIn;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TechSmith.ExtensibilityFramework;
using TechSmith.ExtensibilityFramework.Plugins;
using TechSmith.ExtensibilityFramework.Plugins.Output;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OneDriveForBusiness.Tests
{
    /// <summary>
    /// The plug-in as the host joins it, against the Graph stand-in in-process and the sign-in stand-in's token cache.
    /// </summary>
    public sealed class PluginTests : IAppContextProvider, IPluginContext, IOutputListener, IDisposable
    {
        private const string Mail = "user@example.com";
        /// <summary>
        /// xUnit makes a new instance for each test, so this Guid-named folder keeps one test's
        /// drive, settings and captures apart from the next test's.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string _drive;
        private readonly string _settings;
        private GraphServer _server;
        private readonly List<int> _progress = new List<int>();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private bool _cancelOnProgress;

        public PluginTests()
        {
            _drive = Directory.CreateDirectory(Path.Combine(_folder, "drive")).FullName;
            _settings = Path.Combine(_folder, "settings");
            // Port 0 makes the OS pick a free port. The listener is stopped before GraphServer is
            // created so that the server can bind the same port.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = new GraphServer(port, _drive, Mail);
            _server.Start();
            Environment.SetEnvironmentVariable("ONEDRIVE_GRAPH_ROOT", _server.GraphRoot);
            // The cache is written before any module loads, so AuthenticationManager finds an
            // account in cache.bin3 without a sign-in window.
            TokenCacheWriter.Write(_settings, Mail);
        }

        public IPluginContext PluginContext => this;
        /// <summary>
        /// Every module id maps to the same settings folder, so the output and import modules share
        /// the token cache and the preferences file.
        /// </summary>
        public string GetSettingsDirectory(string moduleId) => _settings;
        public IntPtr GetParentWindowHwnd() => IntPtr.Zero;

        /// <summary>
        /// Each percentage is recorded for later checks. With _cancelOnProgress set, the first
        /// report cancels _cancel, the token that Upload passes to Output.
        /// </summary>
        void IOutputListener.ReportOutputProgress(int percent, int fileIndex)
        {
            _progress.Add(percent);
            if (_cancelOnProgress) _cancel.Cancel();
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// ToList runs CreateModules at once and gives the indexable list the module-order test
        /// reads.
        /// </summary>
        private List<IFeatureModule> LoadPlugin() => new OneDriveForBusinessPlugin().Load(this).ToList();

        private TechSmithOutput LoadOutput()
        {
            var output = LoadPlugin().OfType<TechSmithOutput>().Single();
            // PromptForSettings is switched off on the static preferences once the plug-in is
            // loaded, so that every output these tests run has it off.
            PreferencesManager.Prefs.PromptForSettings = false;
            return output;
        }

        private string Capture(string name, int size)
        {
            var path = Path.Combine(_folder, name);
            var bytes = new byte[size];
            // Seeding Random with the size makes the contents depend only on the size, so two
            // captures of 2,500,000 bytes hold the same bytes.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// One file goes in and exactly one result is expected; Single throws if Output returns
        /// none or several.
        /// </summary>
        private async Task<OutputResultInfo> Upload(TechSmithOutput output, FileMetadata file) =>
            (await output.Output(new[] { file }, this, _cancel.Token)).Single();

        /// <summary>
        /// The plug-in is loaded first with this context and its modules are discarded. A separate
        /// AuthenticationManager then signs in, and the test fails at once if SignIn returns false.
        /// </summary>
        private async Task<AuthenticationManager> SignIn()
        {
            LoadPlugin();
            var authManager = new AuthenticationManager(this);
            Assert.True(await authManager.SignIn());
            return authManager;
        }

        [Fact]
        public void PluginHandsOutItsOutputAndImportModules()
        {
            var plugin = new OneDriveForBusinessPlugin();
            var modules = plugin.Load(this).ToList();

            Assert.Equal("Onedrive For Business", plugin.Name);
            // The output module is expected first and the import module second.
            Assert.IsType<OneDriveForBusinessOutput>(modules[0]);
            Assert.IsType<OneDriveForBusinessImport>(modules[1]);
        }

        [Fact]
        public async Task UploadSendsAFileOfSeveralChunks()
        {
            var capture = Capture("capture.png", 2500000);

            var result = await Upload(LoadOutput(), new FileMetadata(capture));

            Assert.Equal(OutputResult.Success, result.Result);
            Assert.Equal(File.ReadAllBytes(capture), File.ReadAllBytes(Path.Combine(_drive, "capture.png")));
            Assert.Equal(_server.GraphRoot.Replace("v1.0", "drive/capture.png"), result.ClipboardData);
            // Three rising reports ending at 100 show that the 2,500,000-byte file went up in
            // three parts.
            Assert.Equal(new[] { 41, 83, 100 }, _progress);
        }

        [Fact]
        public async Task CancelledUploadDeletesItsSessionAndStoresNothing()
        {
            // Cancelling happens at the first progress report, after the first part is sent.
            _cancelOnProgress = true;

            var result = await Upload(LoadOutput(), new FileMetadata(Capture("capture.png", 2500000)));

            Assert.Equal(OutputResult.Cancelled, result.Result);
            // A cancelled upload must leave no open session on the server and no file in the
            // drive.
            Assert.Equal(0, _server.UploadSessionCount);
            Assert.Empty(Directory.GetFiles(_drive));
        }

        [Fact]
        public async Task UploadFailsForAFileOverTenGiBAndWithoutSignIn()
        {
            var output = LoadOutput();
            // 10,737,418,241 bytes is 10 GiB (10,737,418,240) plus one. The file on disk holds
            // only 10 bytes, so the Failed result shows the limit is checked against
            // FileMetadata.FileSize, not the real file.
            var file = new FileMetadata(Capture("capture.png", 10)) { FileSize = 10737418241L };
            var tooLarge = await Upload(output, file);
            // Removing cache.bin3 leaves the freshly loaded output with no account. The test
            // asserts only "not Success", so either Failed or Cancelled passes.
            File.Delete(Path.Combine(_settings, "cache.bin3"));
            file.FileSize = 10;
            var signedOut = await Upload(LoadOutput(), file);

            Assert.Equal(OutputResult.Failed, tooLarge.Result);
            Assert.Equal("File is too large to upload.", tooLarge.Message);
            Assert.NotEqual(OutputResult.Success, signedOut.Result);
            Assert.Empty(Directory.GetFiles(_drive));
        }

        [Fact]
        public async Task UploadToAFolderThatIsGoneGoesToTheRootFolder()
        {
            Directory.CreateDirectory(Path.Combine(_drive, "gone"));
            var authManager = await SignIn();
            var output = LoadOutput();
            // The folder's id is looked up by name under the root and saved as the upload folder.
            // The folder is then deleted on disk, so the server no longer knows that id when the
            // upload runs.
            PreferencesManager.Prefs.UploadFolderId = (await new OneDriveFileProvider(authManager, true).GetFileByNameAsync(PreferencesManager.Prefs.RootFolderId, "gone")).Id;
            Directory.Delete(Path.Combine(_drive, "gone"));

            var result = await Upload(output, new FileMetadata(Capture("capture.png", 1000)));

            Assert.Equal(OutputResult.Success, result.Result);
            Assert.True(File.Exists(Path.Combine(_drive, "capture.png")));
            // Besides landing in the root, the upload must reset the stored upload folder to the
            // root folder.
            Assert.Equal(PreferencesManager.Prefs.RootFolderId, PreferencesManager.Prefs.UploadFolderId);
        }

        [Fact]
        public async Task SignInStoresTheUsersMailAndRootFolderAndSignOutRemovesTheTokenCache()
        {
            var authManager = await SignIn();
            // The preferences file is read from disk before sign-out, so the check covers what
            // sign-in wrote and not only the in-memory Prefs.
            var stored = new OutputUtils.PreferencesManager<Preferences>(Path.Combine(_settings, "OneDrivePreferences.xml")).Preferences;
            var cache = Path.Combine(_settings, "cache.bin3");

            await authManager.SignOut();

            Assert.Equal(Mail, stored.UserEmail);
            Assert.Equal("01", stored.RootFolderId);
            Assert.False(File.Exists(cache));
        }

        [Fact]
        public async Task DownloadBringsAPickedFileWholeInRangesAndACancelledOneLeavesNothing()
        {
            var picked = Capture("drive/picked.mp4", 2500000);
            var authManager = await SignIn();
            var file = await new OneDriveFileProvider(authManager, false).GetFileByNameAsync(PreferencesManager.Prefs.RootFolderId, "picked.mp4");
            var downloader = new Downloader(authManager);
            var target = Path.Combine(_folder, "picked.mp4");
            var progress = new List<int>();

            Assert.True(await downloader.Download(file.Id, target, progress.Add, CancellationToken.None));
            Assert.Equal(File.ReadAllBytes(picked), File.ReadAllBytes(target));
            // The download reports the same three steps as the upload of an equal-sized file, one
            // per range.
            Assert.Equal(new[] { 41, 83, 100 }, progress);

            File.Delete(target);
            // Cancelling at the first progress report must make Download return false and leave no
            // partial target file.
            Assert.False(await downloader.Download(file.Id, target, p => _cancel.Cancel(), _cancel.Token));
            Assert.False(File.Exists(target));

            // the server is down at the first request and back within the retry's wait
            var port = new Uri(_server.GraphRoot).Port;
            _server.Dispose();
            // The restarted server is assigned to _server, so Dispose at the end of the test stops
            // it rather than the one already disposed.
            _ = Task.Delay(300).ContinueWith(t => (_server = new GraphServer(port, _drive, Mail)).Start());
            Assert.True(await downloader.Download(file.Id, target, p => { }, CancellationToken.None));
            Assert.Equal(File.ReadAllBytes(picked), File.ReadAllBytes(target));
        }

        [Fact]
        public void DriveItemIsAFolderByItsFacetAndExpandableWithChildren()
        {
            // A drive item is a folder when it has a "folder" facet. It is expandable only when
            // childCount is above zero, as the item named New with 0 children shows.
            var folder = OneDriveFile.CreateFileObjectFromJson("{\"id\":\"a\",\"name\":\"Docs\",\"folder\":{\"childCount\":2}}", out var folderExpandable);
            var empty = OneDriveFile.CreateFileObjectFromJson("{\"id\":\"b\",\"name\":\"New\",\"folder\":{\"childCount\":0}}", out var emptyExpandable);
            var file = OneDriveFile.CreateFileObjectFromJson("{\"id\":\"c\",\"name\":\"a.png\",\"file\":{}}", out var fileExpandable);

            Assert.True(folder.IsFolderType && folderExpandable);
            Assert.True(empty.IsFolderType && !emptyExpandable);
            Assert.False(file.IsFolderType || fileExpandable);
            Assert.Equal(new[] { "Docs", "a" }, new[] { folder.Name, folder.Id });
        }

        [Fact]
        public void UploadFileNameOfAGuidNamedCaptureIsItsCreationTime()
        {
            // A capture named by a Guid gets its creation time, formatted yyyy-MM-dd_HH-mm-ss, as
            // its upload name. Any other capture keeps its name without the extension.
            var guidNamed = Capture(Guid.NewGuid() + ".png", 1);

            Assert.Equal(File.GetCreationTime(guidNamed).ToString("yyyy-MM-dd_HH-mm-ss"), OutputUtils.UtilityMethods.GetUploadFileName(guidNamed));
            Assert.Equal("capture", OutputUtils.UtilityMethods.GetUploadFileName(Capture("capture.png", 1)));
        }
    }
}
