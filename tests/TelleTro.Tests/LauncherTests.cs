/*
 * Runs Updater, CustomerIds, LauncherState and SelfInstaller against a local HTTP server whose
 * data files are written at startup. The static constructor points HOME at a fresh temporary
 * folder. It then writes one customer and one release with two files and a launcher, and starts
 * the server on a free port that all tests share. The instance constructor deletes the launcher
 * root, so each test begins with no installed versions, state or log. The process test copies
 * /bin/sleep, so it needs a Unix-like system.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using TelleTroServer;
using Xunit;

namespace CydaVan
{
    /// <summary>
    /// The launcher's jobs against the stand-in server, in one class so they run one at a time,
    /// with every launcher path under a temporary home.
    /// </summary>
    public class LauncherTests
    {
        /// <summary>
        /// A new GUID per run keeps parallel or earlier runs from sharing files.
        /// </summary>
        private static readonly string Home = Path.Combine(Path.GetTempPath(), "telletro-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly StandInServer Server;
        private static readonly string ServerUrl;

        /// <summary>Runs before any test reads a path, so a run touches nothing of the user's.</summary>
        static LauncherTests()
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            // With the XDG variables cleared, .NET on Linux derives its data and config folders
            // from HOME (~/.local/share and ~/.config), so they land under the temporary home.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            // GetFolderPath answers "" for a folder that does not exist yet.
            Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
            Directory.CreateDirectory(Path.Combine(Home, "Documents"));
            string app = Path.Combine(Home, "server", "app");
            Directory.CreateDirectory(Path.Combine(app, "files", "sub"));
            Directory.CreateDirectory(Path.Combine(app, "launcher"));
            // One customer, ACME, mapped to the app folder "app". The server compares IDs ignoring
            // case, so "acme" also resolves.
            File.WriteAllText(Path.Combine(Home, "server", "customers.txt"), "ACME app\n");
            // LauncherVersion 9.0 is the value the self-update test expects to be newer than this
            // assembly's version.
            File.WriteAllText(Path.Combine(app, "release.txt"), "Version=2.0.0\nExecutable=run.sh\nLauncherVersion=9.0\n");
            File.WriteAllText(Path.Combine(app, "files", "run.sh"), "echo app");
            File.WriteAllText(Path.Combine(app, "files", "sub", "data.txt"), "data");
            // The self-update test reads these exact words back from the installed exe.
            File.WriteAllText(Path.Combine(app, "launcher", "TelleTro.exe"), "new launcher");
            int port = FreePort();
            Server = new StandInServer(port, Path.Combine(Home, "server"));
            Server.Start();
            ServerUrl = "http://127.0.0.1:" + port + "/";
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so this wipe runs before each one.
        /// </summary>
        public LauncherTests()
        {
            if (Directory.Exists(LauncherPaths.Root))
            {
                Directory.Delete(LauncherPaths.Root, true);
            }
        }

        private static string DesktopUrl
        {
            get { return ServerUrl + "app/desktop/"; }
        }

        private static int FreePort()
        {
            // Binding port 0 makes the system choose an unused port; the listener is stopped so
            // the port can be reused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static Updater NewUpdater(string lookupUrl = null, string serverOverride = null)
        {
            // Without arguments the updater looks IDs up on the local server and has no override.
            return new Updater(new LauncherSettings { CustomerLookupUrl = lookupUrl ?? ServerUrl + "customers/", ServerBaseUrlOverride = serverOverride });
        }

        [Fact]
        public async Task CustomerLookupAnswersKnownIdsRejectsOthersAndYieldsToTheOverride()
        {
            // Resolves through a real lookup: the lower-case ID matches "ACME", and the server
            // answers with its own URL plus "app/".
            Assert.Equal(ServerUrl + "app/", await NewUpdater().ResolveServerBaseUrlAsync("acme"));
            Assert.Equal(DesktopUrl, NewUpdater().DesktopUrl(ServerUrl + "app/"));
            var notFound = await Assert.ThrowsAsync<LauncherException>(() => NewUpdater().LookupCustomerAppUrlAsync("NOPE"));
            Assert.StartsWith("Customer ID NOPE was not found", notFound.Message);

            // Nothing listens there, so a LauncherException means the ID was refused before any request.
            var unreachable = NewUpdater("http://127.0.0.1:" + FreePort() + "/customers/");
            // An invalid ID throws LauncherException although the lookup URL is dead, which shows
            // it was refused before any connection.
            await Assert.ThrowsAsync<LauncherException>(() => unreachable.LookupCustomerAppUrlAsync("AC ME"));
            // A valid ID does reach the network, and the refused connection surfaces as
            // HttpRequestException, not LauncherException.
            await Assert.ThrowsAsync<HttpRequestException>(() => unreachable.LookupCustomerAppUrlAsync("ACME"));
            var overridden = NewUpdater("http://127.0.0.1:" + FreePort() + "/customers/", "https://override.example/");
            // The override is returned even though the lookup URL is unreachable.
            Assert.Equal("https://override.example/", await overridden.ResolveServerBaseUrlAsync("ACME"));
        }

        [Fact]
        public async Task InstallUnpacksThePackageIntoItsVersionFolderWithARecord()
        {
            var updater = NewUpdater();
            var manifest = await updater.GetManifestAsync(DesktopUrl, new LauncherState());
            var progress = new ProgressList();
            await updater.InstallAsync(DesktopUrl, manifest, progress);

            // Size is known, so the last download report is exactly 1.0, followed by the single -1
            // for the install phase.
            Assert.Equal(new[] { 1.0, -1.0 }, progress.Skip(progress.Count - 2));
            string directory = LauncherPaths.VersionDirectory("2.0.0");
            Assert.Equal("data", File.ReadAllText(Path.Combine(directory, "sub", "data.txt")));
            Assert.True(Updater.IsInstalledIntact(directory, manifest));
            var record = Updater.ReadInstallRecord(directory);
            Assert.Equal("run.sh", record.Executable);
            // Appending changes the length, which is what FilesIntact compares.
            File.AppendAllText(Path.Combine(directory, "run.sh"), " changed");
            Assert.False(Updater.FilesIntact(directory, record));
            File.Delete(Path.Combine(directory, "run.sh"));
            Assert.False(Updater.FilesIntact(directory, record));
        }

        [Fact]
        public async Task DamagedPackageLeavesNoVersionFolder()
        {
            var updater = NewUpdater();
            var manifest = await updater.GetManifestAsync(DesktopUrl, new LauncherState());
            string sha256 = manifest.Sha256;
            // A wrong hash makes DownloadAsync delete the zip and throw before extraction.
            manifest.Sha256 = "00";
            await Assert.ThrowsAsync<LauncherException>(() => updater.InstallAsync(DesktopUrl, manifest, new ProgressList()));
            manifest.Sha256 = sha256;
            // The correct hash with a size one byte too large fails through the received-byte
            // check instead.
            manifest.Size++;
            await Assert.ThrowsAsync<LauncherException>(() => updater.InstallAsync(DesktopUrl, manifest, new ProgressList()));
            // InstallAsync created the versions directory, but neither failure left a zip, a .tmp
            // folder or a version folder in it.
            Assert.Empty(Directory.GetFileSystemEntries(LauncherPaths.VersionsDirectory));
        }

        [Fact]
        public async Task SelfUpdateReplacesTheInstalledExeOnlyWithAVerifiedDownload()
        {
            var updater = NewUpdater();
            var manifest = await updater.GetManifestAsync(DesktopUrl, new LauncherState());
            Assert.True(Updater.IsNewerLauncher(manifest));
            // Only a version above this launcher's own starts a self-update.
            Assert.False(Updater.IsNewerLauncher(new Manifest { LauncherVersion = typeof(Updater).Assembly.GetName().Version.ToString() }));
            Directory.CreateDirectory(LauncherPaths.InstallDirectory);
            // A fake installed launcher whose content shows whether it was replaced.
            File.WriteAllText(LauncherPaths.InstalledExe, "old launcher");

            string sha256 = manifest.LauncherSha256;
            manifest.LauncherSha256 = "00";
            await Assert.ThrowsAsync<LauncherException>(() => updater.UpdateLauncherAsync(DesktopUrl, manifest));
            // After a failed hash check the original exe is untouched.
            Assert.Equal("old launcher", File.ReadAllText(LauncherPaths.InstalledExe));
            manifest.LauncherSha256 = sha256;
            Assert.Equal(LauncherPaths.InstalledExe, await updater.UpdateLauncherAsync(DesktopUrl, manifest));
            Assert.Equal("new launcher", File.ReadAllText(LauncherPaths.InstalledExe));
            // The replaced exe survives beside the new one with the ".old" suffix.
            Assert.Equal("old launcher", File.ReadAllText(LauncherPaths.InstalledExe + ".old"));
        }

        [Fact]
        public void CleanupKeepsTheCurrentAndPreviousVersions()
        {
            foreach (string version in new[] { "1.0", "2.0", "3.0" })
            {
                Directory.CreateDirectory(LauncherPaths.VersionDirectory(version));
            }
            // The null entry is ignored, and 1.0 is the only folder removed.
            Updater.CleanupOldVersions(new[] { "3.0", "2.0", null });
            // Sorted because GetDirectories returns folders in no fixed order.
            Assert.Equal(new[] { "2.0", "3.0" }, Directory.GetDirectories(LauncherPaths.VersionsDirectory).Select(Path.GetFileName).Order());
        }

        [Fact]
        public void IsRunningFromFindsAProcessStartedFromTheVersionFolder()
        {
            string directory = LauncherPaths.VersionDirectory("2.0.0");
            Directory.CreateDirectory(directory);
            // The copy keeps the name "sleep" but lives in the version folder, so both the name
            // lookup and the full-path comparison apply.
            File.Copy("/bin/sleep", Path.Combine(directory, "sleep"));
            using (var process = Process.Start(Path.Combine(directory, "sleep"), "30"))
            {
                try
                {
                    Assert.True(Updater.IsRunningFrom(directory, "sleep"));
                    // Same process name, but a different folder, so no match.
                    Assert.False(Updater.IsRunningFrom(LauncherPaths.VersionDirectory("1.0.0"), "sleep"));
                }
                finally
                {
                    // Killed in finally, so the 30-second sleep does not outlive a failed
                    // assertion.
                    process.Kill();
                }
            }
        }

        [Fact]
        public void CustomerIdsArePlainAndTheHandOffIsReadOnce()
        {
            // "Acme_01-" is 8 characters; with 32 more the ID is exactly 40, the longest accepted.
            // The 41 x's below are one too many.
            Assert.True(CustomerIds.IsValid("Acme_01-" + new string('x', 32)));
            foreach (string invalid in new[] { null, "", new string('x', 41), "AC ME", "ACME\n", @"..\ACME" })
            {
                Assert.False(CustomerIds.IsValid(invalid));
            }
            CustomerIds.SaveHandOff("ACME");
            // The first take returns the saved ID, and the second returns null.
            Assert.Equal("ACME", CustomerIds.TakeHandOff());
            Assert.Null(CustomerIds.TakeHandOff());
        }

        [Fact]
        public async Task InstallationIdIsSentAndSurvivesSaveAndLoad()
        {
            var state = LauncherState.Load();
            await NewUpdater().GetManifestAsync(DesktopUrl, state);
            Assert.NotNull(state.InstallationId);
            // The ID the server received in the header is the one stored on the state.
            Assert.Equal(state.InstallationId, Server.LastInstallationId);
            state.Save();
            Assert.Equal(state.InstallationId, LauncherState.Load().InstallationId);
            // A truncated JSON file makes Load return a state without an ID instead of throwing.
            File.WriteAllText(LauncherPaths.StateFile, "{");
            Assert.Null(LauncherState.Load().InstallationId);
        }

        [Fact]
        public void UninstallRemovesVersionsAndStateAndLogsIt()
        {
            Directory.CreateDirectory(LauncherPaths.VersionDirectory("2.0.0"));
            // Saving the state creates the state file, so the test can check that Uninstall
            // removes it.
            new LauncherState { CurrentVersion = "2.0.0" }.Save();
            SelfInstaller.Uninstall();
            Assert.False(Directory.Exists(LauncherPaths.VersionsDirectory));
            Assert.False(File.Exists(LauncherPaths.StateFile));
            // The last log line must be a "yyyy-MM-dd HH:mm:ss" timestamp followed by
            // "Uninstalled".
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d Uninstalled$", File.ReadAllLines(LauncherPaths.LogFile).Last());
        }

        /// <summary>Records synchronously, unlike Progress&lt;T&gt;, so the order can be checked.</summary>
        private sealed class ProgressList : List<double>, IProgress<double>
        {
            public void Report(double value)
            {
                Add(value);
            }
        }
    }
}
