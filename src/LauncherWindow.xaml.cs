/*
 * Runs one launch of the desktop app from this window, first settling the customer ID. The ID
 * comes from a forced prompt, an ID entered this session, the constructor argument, or the saved
 * ID file, in that order. RunAsync then asks the server for a manifest, may replace the launcher
 * and hand off to it, installs the version if its files are not intact, records state, starts the
 * app and closes. On failure, a network error falls back to the last installed version for the
 * same ID; otherwise the error panel offers Retry or Change Customer, and both call RunAsync
 * again. The prompt and RunAsync meet through customerIdEntered, and each Show method makes
 * exactly one of the three panels visible.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using MyLibrary.Common;

namespace CydaVan
{
    public partial class LauncherWindow : Window
    {
        private readonly LauncherSettings settings;
        /// <summary>
        /// Built from the same settings, so the server override that CustomerOkButton_Click checks
        /// also applies to every updater call.
        /// </summary>
        private readonly Updater updater;
        /// <summary>
        /// Cleared by RunAsync after one use, so a Retry after an error goes back to the entered,
        /// argument or saved ID instead of prompting again.
        /// </summary>
        private bool forceCustomerPrompt;
        /// <summary>
        /// Used only when no ID has been entered this session; it is also what gets handed off to a
        /// new launcher when the ID was not typed.
        /// </summary>
        private readonly string customerIdArgument;
        /// <summary>Set while the customer prompt is waiting for the user to click OK.</summary>
        private TaskCompletionSource<string> customerIdEntered;
        /// <summary>
        /// ID from the prompt, kept across Retry so it holds over the argument; once the server
        /// accepts it, it is also the saved ID.
        /// </summary>
        private string enteredCustomerId;

        /// <summary>
        /// Only stores its inputs; all the work waits for Loaded, so RunAsync first touches the
        /// panels once the window has been shown.
        /// </summary>
        internal LauncherWindow(LauncherSettings settings, bool forceCustomerPrompt, string customerIdArgument = null)
        {
            InitializeComponent();
            ShowLogo();

            this.settings = settings;
            this.updater = new Updater(settings);
            this.forceCustomerPrompt = forceCustomerPrompt;
            this.customerIdArgument = customerIdArgument;

            Loaded += async (s, e) => await RunAsync();
        }

        private void ShowLogo()
        {
            try
            {
                // Pick the largest frame in the multi-size icon.
                var decoder = new IconBitmapDecoder(
                    new Uri("pack://application:,,,/TelleTro;component/telletro.ico"),
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                BitmapFrame best = null;
                foreach (var frame in decoder.Frames)
                {
                    // Strict greater-than keeps the first of equal widths; frames 16, 32, 256 and
                    // 48 wide end with the 256 frame.
                    if (best == null || frame.PixelWidth > best.PixelWidth) best = frame;
                }
                if (best != null)
                {
                    LogoImage.Source = best;
                }
            }
            catch (Exception)
            {
                // No logo available; text alone is fine.
            }
        }

        private async Task RunAsync()
        {
            ShowProgress("Checking for updates...");

            // Loaded fresh on every run, so a Retry sees whatever the previous attempt saved.
            var state = LauncherState.Load();
            // A forced prompt always allows switching; otherwise the entered, argument or saved ID is used.
            string customerId = forceCustomerPrompt ? null
                                : (enteredCustomerId ?? customerIdArgument ?? ReadCustomerId());
            // Cleared before the prompt is awaited, so an error later in this run does not bring
            // the prompt back on Retry.
            forceCustomerPrompt = false;
            if (string.IsNullOrWhiteSpace(customerId))
            {
                // Both are set, so the typed ID survives a Retry through enteredCustomerId; the
                // progress text is restored because the prompt hid the progress panel.
                customerId = enteredCustomerId = await AskCustomerIdAsync();
                ShowProgress("Checking for updates...");
            }
            // ID typed or switched this session; it becomes this computer's ID only after the server accepts it.
            bool entered = customerId == enteredCustomerId;

            Log.Write("Customer ID " + customerId);

            try
            {
                string serverBaseUrl = await updater.ResolveServerBaseUrlAsync(customerId);
                string desktopUrl = updater.DesktopUrl(serverBaseUrl);
                Log.Write("Server " + serverBaseUrl);

                // State is saved right after the manifest request as well as at the end, so it is
                // written even when a later step throws.
                var manifest = await updater.GetManifestAsync(desktopUrl, state);
                state.Save();

                // Remember this computer's Customer ID only once the server has accepted it.
                string savedBefore = ReadCustomerId();
                // Case-insensitive, so a saved "ab12" and an accepted "AB12" leave the file
                // untouched and create no shortcuts.
                if (!string.Equals(savedBefore, customerId, StringComparison.OrdinalIgnoreCase))
                {
                    WriteCustomerId(customerId);
                    // Example: saved "A", user types "B"; the file becomes "B" and desktop
                    // shortcuts for "A" and "B" are created. An ID from the argument rewrites the
                    // file but adds no shortcuts.
                    if (entered && !string.IsNullOrWhiteSpace(savedBefore))
                    {
                        // Two IDs on one computer get two shortcuts, each fixed to its own ID.
                        SelfInstaller.CreateCustomerShortcut(savedBefore);
                        SelfInstaller.CreateCustomerShortcut(customerId);
                    }
                }

                // Update the installed launcher before updating the app itself.
                if (SelfInstaller.IsRunningInstalledCopy && Updater.IsNewerLauncher(manifest))
                {
                    // Stays null if the update throws; the failure is only logged and the app
                    // update below continues under the current launcher.
                    string newLauncher = null;
                    try
                    {
                        ShowProgress("Updating TelleTro Desktop launcher...");
                        newLauncher = await updater.UpdateLauncherAsync(desktopUrl, manifest);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Launcher update skipped: " + ex.Message);
                    }
                    if (newLauncher != null)
                    {
                        // Release the single-instance lock so the new copy starts cleanly.
                        App.ReleaseSingleInstance();
                        // The new launcher is started without arguments, so the customer ID
                        // argument, or the ID just entered, goes through SaveHandOff instead.
                        CustomerIds.SaveHandOff(entered ? customerId : customerIdArgument);
                        Process.Start(new ProcessStartInfo(newLauncher) { UseShellExecute = false });
                        // Return skips the app install: the new launcher process does that run
                        // itself.
                        Close();
                        return;
                    }
                }

                string versionDirectory = LauncherPaths.VersionDirectory(manifest.Version);
                // An intact version is started as is, with no download.
                if (!Updater.IsInstalledIntact(versionDirectory, manifest))
                {
                    // Files of a running version cannot be replaced; the LauncherException message
                    // is shown word for word by the catch below.
                    if (Updater.IsRunningFrom(versionDirectory, manifest.Executable))
                    {
                        Log.Write("Update " + manifest.Version + " waiting: the app is running from " + versionDirectory);
                        throw new LauncherException(
                            "A TelleTro update is ready. Please close TelleTro (save your work first), then click Retry.");
                    }

                    ShowProgress("Downloading TelleTro Desktop " + manifest.Version + "...", 0);
                    // Progress<T> raises its callback on the context captured here, the UI thread,
                    // so ShowProgress may touch controls. A negative value switches to the
                    // indeterminate install text. With Size 52428800 and p = 0.5 the detail reads
                    // "25.0 of 50.0 MB"; with Size 0 the detail is cleared.
                    var progress = new Progress<double>(p =>
                    {
                        if (p < 0) ShowProgress("Installing TelleTro Desktop " + manifest.Version + "...");
                        else ShowProgress(null, p, manifest.Size > 0
                            ? string.Format("{0:N1} of {1:N1} MB", p * manifest.Size / 1048576.0, manifest.Size / 1048576.0)
                            : null);
                    });
                    await updater.InstallAsync(desktopUrl, manifest, progress);
                }

                // PreviousVersion moves only when the version changes: current 2.1 and manifest
                // 2.2 give previous 2.1, while reinstalling 2.2 keeps the older previous.
                if (!string.Equals(state.CurrentVersion, manifest.Version, StringComparison.OrdinalIgnoreCase))
                {
                    state.PreviousVersion = state.CurrentVersion;
                }
                // Record the ID this version was installed for.
                state.CustomerId = customerId;
                // Stored with the ID so the offline fallback refuses to start a version installed
                // for another customer.
                state.ServerBaseUrl = serverBaseUrl;
                state.CurrentVersion = manifest.Version;
                state.Save();

                StartApp(versionDirectory, manifest.Executable);
                // Folders for the current version and the one before it are kept; PreviousVersion
                // may still be null here.
                Updater.CleanupOldVersions(new[] { state.CurrentVersion, state.PreviousVersion });
                Close();
            }
            catch (Exception ex)
            {
                Log.Write("Update failed: " + ex.ToString());

                // Only these exception shapes count as "server unreachable"; every other failure
                // goes straight to the error panel.
                bool network = ex is HttpRequestException || ex is TaskCanceledException
                    || (ex is IOException && (ex.InnerException is System.Net.WebException
                                              || ex.InnerException is System.Net.Sockets.SocketException));

                // The offline fallback is tried only for network errors; if it succeeds the window
                // closes without showing the error.
                if (network && TryStartLastInstalled(state, customerId))
                {
                    Close();
                    return;
                }

                // A LauncherException carries a message written for the user and is shown as is;
                // anything else gets one of the two fixed texts.
                string message = ex is LauncherException
                    ? ex.Message
                    : network
                        ? "Could not reach the TelleTro server. Please check your internet connection and try again."
                        : "TelleTro Desktop could not be started: " + ex.Message;
                ShowError(message);
            }
        }

        /// <summary>Offline fallback: start the last installed version without updating.</summary>
        private bool TryStartLastInstalled(LauncherState state, string customerId)
        {
            // Needs the same ID as the last install (case-insensitive), a recorded version, its
            // install record and intact files; any miss returns false and the error is shown.
            if (!string.Equals(state.CustomerId, customerId, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(state.CurrentVersion))
            {
                return false;
            }
            string directory = LauncherPaths.VersionDirectory(state.CurrentVersion);
            var record = Updater.ReadInstallRecord(directory);
            if (record == null || !Updater.FilesIntact(directory, record))
            {
                return false;
            }
            Log.Write("Server unreachable; starting installed version " + state.CurrentVersion);
            // Uses the executable named in the local install record, since no manifest was
            // fetched.
            StartApp(directory, record.Executable);
            return true;
        }

        private void StartApp(string versionDirectory, string executable)
        {
            // Runs with the version folder as working directory, so the app resolves relative
            // files against its own version.
            string exePath = Path.Combine(versionDirectory, executable);
            ShowProgress("Starting TelleTro...");
            Log.Write("Starting " + exePath);
            Process.Start(new ProcessStartInfo(exePath)
            {
                WorkingDirectory = versionDirectory,
                UseShellExecute = false,
            });
        }

        /// <summary>
        /// Returns the trimmed first line, or null when the file is missing, empty or unreadable; a
        /// blank first line gives "", which RunAsync treats like no ID.
        /// </summary>
        private static string ReadCustomerId()
        {
            try
            {
                if (!File.Exists(LauncherPaths.CustomerIdFile))
                {
                    return null;
                }
                using (var reader = new StreamReader(LauncherPaths.CustomerIdFile))
                {
                    return reader.ReadLine()?.Trim();
                }
            }
            catch
            {
                return null;
            }
        }

        private static void WriteCustomerId(string customerId)
        {
            // Creates the cache folder first, so the first write on a new computer does not fail.
            Directory.CreateDirectory(LauncherPaths.CacheDirectory);
            File.WriteAllText(LauncherPaths.CustomerIdFile, customerId + Environment.NewLine);

            // Only a fully trusted ID reaches this point (it has been on the server's list).
            string[] existing = File.Exists(LauncherPaths.CustomerListFile) ? File.ReadAllLines(LauncherPaths.CustomerListFile) : new string[0];
            // The list gets the ID appended only when no trimmed line matches it exactly, so
            // repeat saves do not duplicate it; this check is case-sensitive, unlike the
            // comparisons in RunAsync.
            if (!existing.Any(line => line.Trim() == customerId))
            {
                File.AppendAllText(LauncherPaths.CustomerListFile, customerId + Environment.NewLine);
            }
        }

        /// <summary>
        /// A new TaskCompletionSource is made per prompt; its task completes only when
        /// CustomerOkButton_Click accepts an ID, and RunAsync awaits it. The box is prefilled with
        /// the saved ID and selected, so typing replaces it.
        /// </summary>
        private Task<string> AskCustomerIdAsync()
        {
            customerIdEntered = new TaskCompletionSource<string>();
            ProgressPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            CustomerPanel.Visibility = Visibility.Visible;
            CustomerError.Visibility = Visibility.Collapsed;
            CustomerIdBox.Text = ReadCustomerId() ?? "";
            ForceLocalCheckBox.IsChecked = MyDocumentsFolder.ForceLocal;
            CustomerIdBox.Focus();
            CustomerIdBox.SelectAll();
            return customerIdEntered.Task;
        }

        /// <summary>
        /// An empty box shows an error and leaves the prompt waiting. Both controls stay disabled
        /// during the lookup so a second click or Enter cannot start another one, and the finally
        /// block enables them again on every path.
        /// </summary>
        private async void CustomerOkButton_Click(object sender, RoutedEventArgs e)
        {
            string id = (CustomerIdBox.Text ?? "").Trim();
            if (id.Length == 0)
            {
                ShowCustomerError("Please enter your Customer ID.");
                return;
            }

            // With a server override configured the ID is not checked here.
            CustomerOkButton.IsEnabled = false;
            CustomerIdBox.IsEnabled = false;
            try
            {
                if (string.IsNullOrWhiteSpace(settings.ServerBaseUrlOverride))
                {
                    // A LauncherException from the lookup is shown as its own message; any other
                    // failure is logged and shown as a connection problem, and the prompt stays
                    // open.
                    await updater.LookupCustomerAppUrlAsync(id);
                }

                bool forceLocal = ForceLocalCheckBox.IsChecked == true;
                if (forceLocal != MyDocumentsFolder.ForceLocal)
                {
                    try
                    {
                        // A failure to change the data folder setting is only logged and does not
                        // block accepting the ID.
                        MyDocumentsFolder.ForceLocal = forceLocal;
                        Log.Write("Force local data folder " + (forceLocal ? "on" : "off") + ": " + LauncherPaths.CacheDirectory);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Could not change Force local data folder: " + ex.Message);
                    }
                }

                CustomerPanel.Visibility = Visibility.Collapsed;
                // Completes the task from AskCustomerIdAsync, which resumes RunAsync after its
                // await.
                customerIdEntered.TrySetResult(id);
            }
            catch (LauncherException ex)
            {
                ShowCustomerError(ex.Message);
            }
            catch (Exception ex)
            {
                Log.Write("Customer ID check failed: " + ex.ToString());
                ShowCustomerError("Could not reach the TelleTro server to check this Customer ID. Please check your internet connection and try again.");
            }
            finally
            {
                CustomerOkButton.IsEnabled = true;
                CustomerIdBox.IsEnabled = true;
            }
        }

        private void ShowCustomerError(string message)
        {
            CustomerError.Text = message;
            CustomerError.Visibility = Visibility.Visible;
        }

        private void CustomerIdBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter goes through the same handler as the OK button, including its empty check and
            // server lookup.
            if (e.Key == Key.Return) CustomerOkButton_Click(sender, e);
        }

        /// <summary>
        /// A null status keeps the current text, which the download callback relies on. A null
        /// fraction makes the bar indeterminate; a fraction is scaled by 100, so 0.37 sets 37. A
        /// null detail clears the detail line.
        /// </summary>
        private void ShowProgress(string status, double? fraction = null, string detail = null)
        {
            CustomerPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            if (status != null)
            {
                StatusText.Text = status;
            }
            Progress.IsIndeterminate = !fraction.HasValue;
            if (fraction.HasValue)
            {
                Progress.Value = fraction.Value * 100.0;
            }
            ProgressDetail.Text = detail ?? "";
        }

        private void ShowError(string message)
        {
            ProgressPanel.Visibility = Visibility.Collapsed;
            CustomerPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            ErrorText.Text = message;
        }

        /// <summary>
        /// forceCustomerPrompt is already false here, so the retry uses the entered, argument or
        /// saved ID.
        /// </summary>
        private async void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            await RunAsync();
        }

        private async void ChangeCustomerButton_Click(object sender, RoutedEventArgs e)
        {
            // Set before the call, so RunAsync shows the prompt even when an ID is saved.
            forceCustomerPrompt = true;
            await RunAsync();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
