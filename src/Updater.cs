/*
 * Turns a customer ID into a server base URL, either by lookup or from a configured override.
 * DesktopUrl turns that base URL into the folder that holds manifest.json and the files the
 * manifest names. GetManifestAsync fetches the manifest, and InstallAsync or UpdateLauncherAsync
 * then download the named files through DownloadAsync, which checks size and SHA-256 before
 * anything is used. Each installed version folder carries an install record, and the static checks
 * judge intactness from it. CleanupOldVersions and IsRunningFrom work on the same version folders.
 * All requests share one HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace CydaVan
{
    /// <summary>Talks to the lookup service and the customer's server, and installs what they name.</summary>
    internal class Updater
    {
        /// <summary>
        /// Header that carries the installation ID on manifest requests, so the server can tell
        /// installations apart.
        /// </summary>
        private const string InstallationHeader = "X-TelleTro-Installation";
        /// <summary>
        /// Name of the record written into every version folder. Its presence, hash and file list
        /// decide whether a version counts as installed.
        /// </summary>
        private const string InstallRecordFile = "install.json";

        /// <summary>
        /// Supplies the customer lookup URL and the optional server base URL override.
        /// </summary>
        private readonly LauncherSettings settings;
        /// <summary>One client for the launcher's lifetime, so connections are reused.</summary>
        private readonly HttpClient client = new HttpClient();

        public Updater(LauncherSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>Returns the customer's app URL (the server's base URL).</summary>
        public async Task<string> LookupCustomerAppUrlAsync(string customerId)
        {
            // Checked before any request: the ID goes into the URL, a file name and a command line.
            if (!CustomerIds.IsValid(customerId))
            {
                throw new LauncherException("\"" + customerId + "\" is not a valid Customer ID. It has up to 40 letters, digits, '-' or '_'.");
            }
            // The escaped ID is appended straight to the lookup URL, so that URL must end with its
            // separator. For example, ".../customers/" plus "ACME" requests ".../customers/ACME".
            using (var response = await client.GetAsync(settings.CustomerLookupUrl + Uri.EscapeDataString(customerId)))
            {
                // Only 404 becomes a friendly message. Any other failing status throws
                // HttpRequestException from EnsureSuccessStatusCode below, and so does an
                // unreachable host.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new LauncherException("Customer ID " + customerId + " was not found. Please check it and try again.");
                }
                response.EnsureSuccessStatusCode();
                // The whole body is the URL. Trimming drops a trailing newline or spaces the
                // server may send.
                return (await response.Content.ReadAsStringAsync()).Trim();
            }
        }

        public async Task<string> ResolveServerBaseUrlAsync(string customerId)
        {
            // A non-blank override wins outright: the ID is neither checked nor looked up, and no
            // request is made.
            if (!string.IsNullOrWhiteSpace(settings.ServerBaseUrlOverride))
            {
                return settings.ServerBaseUrlOverride;
            }
            return await LookupCustomerAppUrlAsync(customerId);
        }

        public string DesktopUrl(string serverBaseUrl)
        {
            return serverBaseUrl.TrimEnd('/') + "/desktop/";
        }

        /// <summary>Gives the state its installation ID on first use; the caller saves the state.</summary>
        public async Task<Manifest> GetManifestAsync(string desktopUrl, LauncherState state)
        {
            // The ID is created only once and stored on the passed state. If the caller does not
            // save the state, the next run sends a new ID.
            if (string.IsNullOrEmpty(state.InstallationId))
            {
                state.InstallationId = Guid.NewGuid().ToString();
            }
            // The request is built by hand so the header goes on this request only, not on the
            // shared client's default headers.
            using (var request = new HttpRequestMessage(HttpMethod.Get, desktopUrl + "manifest.json"))
            {
                request.Headers.Add(InstallationHeader, state.InstallationId);
                using (var response = await client.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    // The manifest is read with the same serializer as local files, so its JSON
                    // member names must match Manifest.
                    return Json.Read<Manifest>(await response.Content.ReadAsStreamAsync());
                }
            }
        }

        /// <summary>
        /// Reports the downloaded fraction 0..1, then -1 for the install phase. The files are
        /// extracted beside the version folder first, so a failure leaves no half-installed version.
        /// </summary>
        public async Task InstallAsync(string desktopUrl, Manifest manifest, IProgress<double> progress)
        {
            // Work files sit beside the version folder inside the versions directory. For version
            // "2.0.0" they are "2.0.0.download" (the zip) and "2.0.0.tmp" (the extraction).
            string versionDirectory = LauncherPaths.VersionDirectory(manifest.Version);
            string download = versionDirectory + ".download";
            string extracted = versionDirectory + ".tmp";
            // File.Create cannot create the parent folder, so the versions directory must exist
            // before the download starts.
            Directory.CreateDirectory(LauncherPaths.VersionsDirectory);
            // Throws before anything is extracted if the size or hash differs. In that case the
            // finally below is never reached, and the damaged download has already been deleted.
            await DownloadAsync(desktopUrl + manifest.Package, download, manifest.Size, manifest.Sha256, progress);
            // Sent once, after the last download fraction, to mark the switch to the install
            // phase.
            progress.Report(-1);
            try
            {
                // Off the UI thread, so the window keeps drawing while a large package unpacks.
                await Task.Run(() =>
                {
                    if (Directory.Exists(extracted))
                    {
                        // ExtractToDirectory does not overwrite existing files, so a .tmp folder
                        // left by an earlier failed run is removed first.
                        Directory.Delete(extracted, true);
                    }
                    ZipFile.ExtractToDirectory(download, extracted);
                    // Each path is stored relative to the extraction folder: Substring drops the
                    // folder and its separator, so ".../2.0.0.tmp/sub/data.txt" becomes
                    // "sub/data.txt". The list is taken before install.json is written, so the
                    // record never lists itself.
                    var record = new InstallRecord
                    {
                        Version = manifest.Version,
                        Executable = manifest.Executable,
                        Sha256 = manifest.Sha256,
                        Files = Directory.GetFiles(extracted, "*", SearchOption.AllDirectories)
                            .Select(file => new InstalledFile { Path = file.Substring(extracted.Length + 1), Size = new FileInfo(file).Length })
                            .ToList(),
                    };
                    // The record is written inside the temporary folder, so it moves with the
                    // files in the single Move below.
                    Json.WriteFile(Path.Combine(extracted, InstallRecordFile), record);
                    // Directory.Move fails when the target exists, so an older copy of the same
                    // version is deleted first. That copy may be damaged or republished under a
                    // new hash.
                    if (Directory.Exists(versionDirectory))
                    {
                        Directory.Delete(versionDirectory, true);
                    }
                    Directory.Move(extracted, versionDirectory);
                });
            }
            finally
            {
                // The zip is removed whether extraction succeeded or threw.
                File.Delete(download);
            }
            Log.Write("Installed " + manifest.Version + " to " + versionDirectory);
        }

        /// <summary>A different package hash means the server republished this version.</summary>
        public static bool IsInstalledIntact(string versionDirectory, Manifest manifest)
        {
            var record = ReadInstallRecord(versionDirectory);
            // Three checks in order: a record exists, its package hash matches the manifest (hex
            // case ignored), and every listed file is still present.
            return record != null
                && string.Equals(record.Sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase)
                && FilesIntact(versionDirectory, record);
        }

        public static bool FilesIntact(string versionDirectory, InstallRecord record)
        {
            // A record without a file list counts as damaged. Only each file's existence and
            // length are compared, not its contents.
            return record.Files != null && record.Files.All(file =>
            {
                var info = new FileInfo(Path.Combine(versionDirectory, file.Path));
                return info.Exists && info.Length == file.Size;
            });
        }

        public static InstallRecord ReadInstallRecord(string versionDirectory)
        {
            try
            {
                string file = Path.Combine(versionDirectory, InstallRecordFile);
                // A missing record gives null without reading. A record that fails to parse
                // reaches the catch below.
                return File.Exists(file) ? Json.ReadFile<InstallRecord>(file) : null;
            }
            catch
            {
                // An unreadable record counts as no install.
                return null;
            }
        }

        public static bool IsRunningFrom(string versionDirectory, string executable)
        {
            // GetFullPath normalises the joined path so it can be compared with the process's
            // module file name.
            string exePath = Path.GetFullPath(Path.Combine(versionDirectory, executable));
            // Processes are first narrowed by name without extension ("run.exe" looks for "run").
            // The full path then separates copies of the same program in other version folders.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
            {
                try
                {
                    if (string.Equals(process.MainModule.FileName, exePath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                    // Another user's or an elevated process, whose modules cannot be read; not ours.
                }
                finally
                {
                    // Runs for every process, including the matching one when the method returns
                    // early.
                    process.Dispose();
                }
            }
            return false;
        }

        public static bool IsNewerLauncher(Manifest manifest)
        {
            Version offered;
            // A missing or unparseable LauncherVersion gives false, so no self-update starts.
            // Otherwise the offered version must be strictly higher than this assembly's; an equal
            // version does not count.
            return Version.TryParse(manifest.LauncherVersion, out offered)
                && offered > typeof(Updater).Assembly.GetName().Version;
        }

        /// <summary>
        /// A running exe cannot be overwritten but can be renamed, so the installed one is moved
        /// aside to ".old" and the new one takes its place.
        /// </summary>
        public async Task<string> UpdateLauncherAsync(string desktopUrl, Manifest manifest)
        {
            string installedExe = LauncherPaths.InstalledExe;
            string download = installedExe + ".download";
            string old = installedExe + ".old";
            // A size of 0 turns off the size check and the null turns off progress, so only the
            // SHA-256 guards this download. A damaged file is deleted inside DownloadAsync, and
            // the installed exe is left untouched.
            await DownloadAsync(desktopUrl + manifest.Launcher, download, 0, manifest.LauncherSha256, null);
            // File.Move fails when the target exists, so the copy set aside by the previous update
            // is removed first.
            if (File.Exists(old))
            {
                File.Delete(old);
            }
            // The order matters: the running exe can only be renamed, so it is moved aside before
            // the new file takes its name.
            File.Move(installedExe, old);
            File.Move(download, installedExe);
            Log.Write("Launcher updated to " + manifest.LauncherVersion);
            return installedExe;
        }

        /// <summary>Nulls in keep are ignored; a version still in use is logged and left.</summary>
        public static void CleanupOldVersions(IEnumerable<string> keep)
        {
            if (!Directory.Exists(LauncherPaths.VersionsDirectory))
            {
                return;
            }
            // Folder names are matched ignoring case. An empty keep list removes every version
            // folder.
            var kept = new HashSet<string>(keep.Where(version => version != null), StringComparer.OrdinalIgnoreCase);
            // Only directories are visited, so a leftover ".tmp" extraction folder is removed, but
            // a ".download" file stays.
            foreach (string directory in Directory.GetDirectories(LauncherPaths.VersionsDirectory))
            {
                if (kept.Contains(Path.GetFileName(directory)))
                {
                    continue;
                }
                try
                {
                    Directory.Delete(directory, true);
                }
                catch (Exception ex)
                {
                    // A folder that cannot be removed, for example because a program inside it
                    // still runs, is logged and skipped; the loop continues.
                    Log.Write("Could not remove " + directory + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Streams url to file, hashing on the way; a size (when known, above 0) or SHA-256 that
        /// differs from the server's deletes the file.
        /// </summary>
        private async Task DownloadAsync(string url, string file, long size, string sha256, IProgress<double> progress)
        {
            // Counts the bytes actually received, for the size check after the stream ends.
            long received = 0;
            string actual;
            // ResponseHeadersRead streams the body instead of buffering it whole, so progress can
            // follow the bytes as they arrive.
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                using (var source = await response.Content.ReadAsStreamAsync())
                using (var target = File.Create(file))
                using (var hash = SHA256.Create())
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read);
                        // Hashes exactly the bytes just written, so the file never needs a second
                        // pass.
                        hash.TransformBlock(buffer, 0, read, null, 0);
                        received += read;
                        // Progress is reported only when the size is known. For example, 40000 of
                        // 80000 bytes reports 0.5, and the last chunk reports 1.0 if the server
                        // sent exactly Size bytes.
                        if (progress != null && size > 0)
                        {
                            progress.Report((double)received / size);
                        }
                    }
                    // A zero-length final block completes the hash; hash.Hash cannot be read
                    // before this call.
                    hash.TransformFinalBlock(buffer, 0, 0);
                    // BitConverter writes bytes as "AB-01"; removing the dashes gives "AB01",
                    // plain hex that can be compared with the manifest value ignoring case.
                    actual = BitConverter.ToString(hash.Hash).Replace("-", "");
                }
            }
            // The size is checked only when it is above 0, but the hash is always checked. A null
            // or differing expected hash fails.
            if ((size > 0 && received != size) || !string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
            {
                // The file is deleted before throwing, so no unverified download stays on disk.
                File.Delete(file);
                throw new LauncherException("The download from " + url + " was damaged. Please click Retry.");
            }
        }
    }
}
