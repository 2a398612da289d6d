/*
 * Drives the launcher window. It loads a feed configuration and a saved install folder, builds an
 * update engine for that folder, and runs one operation at a time (check, apply, repair or play)
 * on background tasks, exposing status text, progress and commands for binding. RunAsync is the
 * single path for every operation: it sets the busy flag, owns a cancellation source for the
 * operation's lifetime, and in its finally block clears that state and fires any pending close
 * request. A two-second timer polls whether the game is running. The cached check and installed
 * release decide both the primary button's label and the operation it starts.
 */
using Solrovik.Patching;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GameLauncher;

public sealed class LauncherViewModel : INotifyPropertyChanged, IDisposable {
    private readonly string settingsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solrovik", "ACFLauncher");
    private readonly bool preview;
    /// <summary>
    /// Ticks on the dispatcher thread, so PollGame can touch bound state directly; it is started
    /// only after initialization succeeds and stopped on Dispose or after a polling error.
    /// </summary>
    private readonly DispatcherTimer monitor = new() { Interval = TimeSpan.FromSeconds(2) };
    private UpdateEngine? engine;
    private LauncherSettings? configuration;
    private UpdateCheck? check;
    private InstalledRelease? installed;
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// busy blocks every command except cancelling; allowCancel is cleared once a launch begins so
    /// the start cannot be interrupted midway; failed makes the primary action repeat
    /// lastOperation.
    /// </summary>
    private bool busy, gameRunning, failed, allowCancel;
    private string lastOperation = "check";
    /// <summary>
    /// Folder whose files the next apply reuses; it is cleared only after an apply succeeds, so a
    /// cancelled or failed import retries with the same source.
    /// </summary>
    private string? importSource;
    private sealed record LauncherSettings(string FeedUrl, string PublicKeyPem, string ChannelLabel);
    private sealed record LocalSettings(string InstallRoot);
    public LauncherViewModel(bool preview = false) {
        this.preview = preview;
        // While busy the primary button acts as Cancel, so it is enabled only when cancellation is
        // allowed; otherwise it is enabled unless the game is running.
        PrimaryCommand = new RelayCommand(async () => await PrimaryAsync(), () => busy ? allowCancel : !gameRunning);
        CheckCommand = new RelayCommand(async () => await RunAsync("check"), () => !busy && !gameRunning);
        // Repair needs an engine (or preview mode) and a known installed release to compare
        // against.
        RepairCommand = new RelayCommand(async () => await RunAsync("repair"), () => !busy && !gameRunning && (engine is not null || preview) && installed is not null);
        ChooseInstallCommand = new RelayCommand(ChooseInstall, () => !busy && !gameRunning);
        ChooseFolderCommand = new RelayCommand(async () => await ChooseImportAsync(), () => !busy && !gameRunning && (engine is not null || preview));
        WebsiteCommand = new RelayCommand(() => {
            try { Process.Start(new ProcessStartInfo("https://www.game-homepage.example") { UseShellExecute = true }); }
            catch (Exception ex) { ReportUnexpectedError(ex); }
        }, null);
        monitor.Tick += (_, _) => PollGame();
    }
    public Action? CloseWhenIdle { get; set; }
    public ICommand PrimaryCommand { get; }
    public ICommand CheckCommand { get; }
    public ICommand RepairCommand { get; }
    public ICommand ChooseInstallCommand { get; }
    public ICommand ChooseFolderCommand { get; }
    public ICommand WebsiteCommand { get; }
    public string ChannelLabel { get; private set; } = "ONLINE / WINDOWS";
    public string PhaseLabel { get; private set; } = "WELCOME";
    public string StatusTitle { get; private set; } = "Your next expedition";
    public string StatusDetail { get; private set; } = "Check for the latest release to get started.";
    public string PatchNotes { get; private set; } = "Release notes appear here after checking for updates.";
    public string InstalledVersion { get; private set; } = "Not installed";
    public string AvailableVersion { get; private set; } = "Not checked";
    public string InstallPath { get; private set; } = "Choose a game folder";
    public string StorageDetail { get; private set; } = "Space requirements appear after checking for updates.";
    public string ConnectionLabel { get; private set; } = "Your game account stays inside Solrovik.";
    public string ProgressLabel { get; private set; } = "";
    public string DownloadDetail { get; private set; } = "";
    public bool IsBusy => busy;
    /// <summary>
    /// True while the engine reports the game still starting from the current folder; PollGame uses
    /// it to hold back a pending close.
    /// </summary>
    public bool IsLaunchPending => engine is not null && !preview && GameRuntime.IsStarting(InstallPath);
    public string InstalledDisplay => FriendlyRelease(InstalledVersion);
    public string AvailableDisplay => FriendlyRelease(AvailableVersion);
    /// <summary>
    /// A release id with an eight-digit yyyyMMdd group and an eight-hex-digit suffix becomes the
    /// day as "d MMM yyyy", a middle dot, then the suffix; any id that fails the pattern or the
    /// date parse is returned unchanged.
    /// </summary>
    internal static string FriendlyRelease(string identity) {
        var match = Regex.Match(identity, @"^opening-(\d{8})-.+-([a-f0-9]{8})$");
        return match.Success && DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + " · " + match.Groups[2].Value : identity;
    }
    public bool ShowProgress { get; private set; }
    public bool IsIndeterminate { get; private set; }
    public double Progress { get; private set; }
    /// <summary>
    /// Failure takes priority over every other colour, then running or installed, and the last
    /// colour means nothing is installed.
    /// </summary>
    public Brush StatusColor => (Brush)new BrushConverter().ConvertFromString(failed ? "#E5A08D" : gameRunning || installed is not null ? "#9ABB9F" : "#DE996E")!;
    /// <summary>
    /// previewAction overrides everything; otherwise the cases are checked in this order, and
    /// Update is shown only when the feed's sequence is strictly greater than the installed one, so
    /// equal or lower sequences show Play.
    /// </summary>
    public string ActionLabel => previewAction ?? (busy ? allowCancel ? "Cancel" : "Starting…" : gameRunning ? "Game running" : failed ? "Retry" : check is null ? "Check for updates" : installed is null ? "Install" : check.Manifest.Sequence > installed.Sequence ? "Update" : "Play");
    public string ImportDescription => "Choose an extracted Solrovik client. Matching files are copied and verified; the original copy stays in place.";
    private string? previewAction;
    /// <summary>
    /// Preview instances never read files or contact the feed; any failure here is shown through
    /// ShowError, and the final Notify runs either way.
    /// </summary>
    public async Task InitializeAsync() {
        if (preview) return;
        try {
            var configurationPath = Path.Combine(AppContext.BaseDirectory, "launcher-config.json");
            // The file is size-checked before reading, so a config over 128 KiB is rejected
            // without being loaded.
            if (!File.Exists(configurationPath) || new FileInfo(configurationPath).Length > 128 * 1024)
                throw new InvalidDataException("This launcher is missing its release configuration. Download the current launcher from the Solrovik website.");
            configuration = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(configurationPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException("The launcher configuration is incomplete.");
            ChannelLabel = string.IsNullOrWhiteSpace(configuration.ChannelLabel) ? "ONLINE / WINDOWS" : configuration.ChannelLabel;
            var settingsPath = Path.Combine(settingsDirectory, "settings.json");
            // A settings file that is missing, over 16 KiB, or has no InstallRoot falls back to
            // the default folder; malformed JSON throws and ends up in the catch below.
            string? savedPath = File.Exists(settingsPath) && new FileInfo(settingsPath).Length <= 16 * 1024 ? JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(settingsPath))?.InstallRoot : null;
            InstallPath = savedPath ?? DefaultInstallRoot();
            ConfigureEngine(InstallPath);
            monitor.Start();
            // Runs only once the engine exists, so RunAsync proceeds rather than calling back into
            // InitializeAsync.
            await RunAsync("check");
        } catch (Exception ex) { ShowError(ex); }
        Notify();
    }

    /// <summary>
    /// Validates the folder, then builds the new engine before disposing the old one, so a
    /// constructor failure leaves the previous engine in place.
    /// </summary>
    private void ConfigureEngine(string path) {
        if (configuration is null) throw new InvalidOperationException("The launcher configuration is not available.");
        // The path is first checked by the engine's own destination rule, relative to the parent
        // of the game's user directory.
        path = UpdateEngine.ValidateInstallDestination(path, Path.GetDirectoryName(GameRuntime.UserDirectory));
        // Also rejects percent signs, quotes, control characters and paths starting with two
        // backslashes.
        if (path.Contains('%') || path.Contains('"') || path.Any(char.IsControl) || path.StartsWith(@"\\")) throw new InvalidDataException("Choose a local game folder without percent signs or control characters.");
        var engineConfiguration = new LauncherConfiguration { FeedUri = new Uri(configuration.FeedUrl), PublicKeyPem = configuration.PublicKeyPem, InstallRoot = path };
        // The cached check and installed release describe the previous folder, so they are cleared
        // and must be fetched again.
        var newEngine = new UpdateEngine(engineConfiguration); engine?.Dispose(); engine = newEngine; InstallPath = path; check = null; installed = null;
    }

    private async Task PrimaryAsync() {
        if (busy) { Cancel(); return; }
        // After a failure the last operation is retried; with no check yet it checks, with nothing
        // installed or a higher feed sequence it applies, and otherwise it plays.
        await RunAsync(failed ? lastOperation : check is null ? "check" : installed is null || check.Manifest.Sequence > installed.Sequence ? "apply" : "play");
    }

    private async Task RunAsync(string operation) {
        if (busy || gameRunning || preview) return;
        // Without an engine the requested operation is dropped, not queued; initialization runs
        // instead and ends with its own check.
        if (engine is null) { await InitializeAsync(); return; }
        lastOperation = operation;
        failed = false;
        busy = true;
        allowCancel = true;
        cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        ShowProgress = true;
        IsIndeterminate = true;
        Progress = 0;
        ProgressLabel = "Please wait";
        DownloadDetail = "";
        Notify();
        try {
            // Every operation, including a check, fails early if the game is running from this
            // folder.
            GameRuntime.AssertStopped(InstallPath);
            if (operation == "check") {
                SetStatus("CHECKING", "Checking for updates", "Looking for the latest verified Solrovik release.");
                // Read before the network check so that, if CheckAsync fails, installed still
                // reflects the disk and the finally block shows the correct version.
                installed = await Task.Run(engine!.GetInstalledRelease, token);
                check = await Task.Run(() => engine.CheckAsync(token), token);
                installed = check.Installed;
                PatchNotes = string.IsNullOrWhiteSpace(check.Manifest.Notes) ? "No additional release notes." : check.Manifest.Notes;
                AvailableVersion = check.Manifest.ReleaseId;
                ConnectionLabel = "Updates checked " + DateTime.Now.ToString("t") + ".";
                await RefreshStorageAsync();
                SetReady();
            } else if (operation is "apply" or "repair") {
                SetStatus(operation == "repair" ? "REPAIRING" : "INSTALLING", operation == "repair" ? "Checking your game files" : installed is null ? "Installing Solrovik" : "Updating Solrovik", "You can cancel safely. The launcher keeps verified download progress for your next attempt.");
                // An apply started without a prior check, such as from an import, fetches the
                // manifest first.
                if (check is null) check = await Task.Run(() => engine!.CheckAsync(token), token);
                AvailableVersion = check.Manifest.ReleaseId;
                PatchNotes = check.Manifest.Notes;
                // Repair skips downloading only when the install is already on the feed's sequence
                // and every file verifies; any mismatch falls through to a full apply, and the
                // early return still runs the finally block.
                if (operation == "repair" && installed is not null && check.Manifest.Sequence == installed.Sequence && await engine!.VerifyInstalledAsync(token)) {
                    SetStatus("UP TO DATE", "Your game files are healthy", "Every game file matches the verified release. You're ready to play.");
                    return;
                }
                await RefreshStorageAsync();
                // Progress<T> captures the UI synchronization context when created here, so
                // UpdateProgress runs on the dispatcher even though ApplyAsync runs on the thread
                // pool.
                var progress = new Progress<PatchProgress>(UpdateProgress);
                installed = await Task.Run(() => engine!.ApplyAsync(check, importSource, progress, token), token);
                importSource = null;
                await RefreshStorageAsync();
                SetReady();
            } else if (operation == "play") {
                // Rereads the installed release from disk rather than trusting the cached one, so
                // a removed installation fails here.
                installed = await Task.Run(engine!.GetInstalledRelease, token) ?? throw new IOException("The installation could not be found. Check for updates first.");
                SetStatus("VERIFYING", "Getting ready to play", "Checking your game files before opening Solrovik.");
                if (!await engine!.VerifyInstalledAsync(token)) throw new InvalidDataException("Some game files need attention. Select Repair, then try Play again.");
                // Catches a cancellation that arrived during verification, before cancel is
                // disabled for the launch itself.
                token.ThrowIfCancellationRequested();
                allowCancel = false;
                SetStatus("STARTING", "Opening Solrovik", "The portable launcher is verifying the client. Sign in when the game opens.");
                // The launch result is disposed when this method leaves its scope; after that,
                // whether the game is running is tracked by PollGame.
                using var _ = await GameRuntime.LaunchAsync(installed, GameRuntime.UserDirectory, token);
                gameRunning = true;
                SetStatus("IN GAME", "Solrovik is running", "You can leave this launcher open. Close the game before updating or repairing files.");
            }
        } catch (OperationCanceledException) when (token.IsCancellationRequested) { SetStatus("PAUSED", "Ready when you are", "The operation was cancelled. Press Retry to continue with verified download progress."); failed = true; }
        catch (Exception ex) { ShowError(ex); }
        finally { busy = false; allowCancel = false; ShowProgress = false; cancellation.Dispose(); cancellation = null; InstalledVersion = installed?.ReleaseId ?? "Not installed"; Notify(); var close = CloseWhenIdle; CloseWhenIdle = null; close?.Invoke(); }
    }
    /// <summary>
    /// Reports posted after the operation finished are ignored. With TotalFiles of zero the bar is
    /// indeterminate; for example, 30 of 120 files gives Progress 25.
    /// </summary>
    private void UpdateProgress(PatchProgress value) {
        if (!busy) return;
        IsIndeterminate = value.TotalFiles <= 0;
        Progress = value.TotalFiles > 0 ? 100.0 * value.CompletedFiles / value.TotalFiles : 0;
        // The engine's final phase name is shown as "Finishing up" because the operation has not
        // returned yet.
        ProgressLabel = value.Phase == "Ready to play" ? "Finishing up" : value.Phase;
        DownloadDetail = $"{value.CompletedFiles:N0} of {value.TotalFiles:N0} files verified";
        if (value.DownloadedBytes > 0) DownloadDetail += " · " + Bytes(value.DownloadedBytes) + " downloaded";
        Notify();
    }
    /// <summary>
    /// Does nothing until both an engine and a check exist, since the estimate needs the manifest.
    /// </summary>
    private async Task RefreshStorageAsync() {
        if (engine is null || check is null) return;
        var estimate = await Task.Run(() => engine.EstimateStorage(check));
        StorageDetail = $"{Bytes(estimate.RequiredFreeBytes)} required · {Bytes(estimate.AvailableFreeBytes)} free (includes {Bytes(estimate.ReserveBytes)} reserve)";
    }
    private void SetReady() {
        InstalledVersion = installed?.ReleaseId ?? "Not installed";
        if (installed is null) SetStatus("READY TO INSTALL", "Set up your safehouse", "Install Solrovik here, or choose an existing extracted client to reuse matching files.");
        else if (check is not null && check.Manifest.Sequence > installed.Sequence) SetStatus("UPDATE AVAILABLE", "A new release is ready", "Update to join your squad with the latest version of Solrovik.");
        else SetStatus("UP TO DATE", "Ready for the next run", "Your game is up to date. Press Play and sign in inside Solrovik.");
    }
    /// <summary>
    /// Skipped while an operation runs, because RunAsync manages gameRunning and status itself.
    /// </summary>
    private void PollGame() {
        if (busy || engine is null || preview) return;
        try {
            var running = GameRuntime.IsRunning(InstallPath);
            // A close requested earlier runs as soon as no launch is pending, even if the game
            // state has not changed.
            if (!IsLaunchPending)
            {
                var close = CloseWhenIdle;
                if (close is not null) { CloseWhenIdle = null; close(); return; }
            }
            // Acts only on a change of running state; when the game exits after a failure, the
            // error text is kept instead of being replaced by SetReady.
            if (gameRunning == running) return;
            gameRunning = running;
            if (running) SetStatus("IN GAME", "Solrovik is running", "Close the game before updating or repairing files.");
            else if (!failed) SetReady();
            Notify();
        } catch (Exception ex) { monitor.Stop(); ShowError(ex); }
    }
    /// <summary>
    /// The folder is saved only after ConfigureEngine accepts it, so a rejected folder is never
    /// persisted. The version labels become "Not checked" until the next check.
    /// </summary>
    private void ChooseInstall() {
        var dialog = new OpenFolderDialog { Title = "Choose a new empty game folder or an existing launcher installation", Multiselect = false };
        if (dialog.ShowDialog() != true) return;
        try { ConfigureEngine(dialog.FolderName); monitor.Start(); SaveSettings(); failed = false; InstalledVersion = "Not checked"; AvailableVersion = "Not checked"; StorageDetail = "Check for updates to calculate required space."; SetStatus("LOCATION SELECTED", "Check your installation", "Check for updates to use this game folder."); Notify(); }
        catch (Exception ex) { ShowError(ex); }
    }
    /// <summary>
    /// The source must contain both the start script and the client executable at the expected
    /// relative path; an unextracted archive fails this check.
    /// </summary>
    private async Task ChooseImportAsync() {
        var dialog = new OpenFolderDialog { Title = "Choose the extracted folder containing Start Solrovik.cmd", Multiselect = false };
        if (dialog.ShowDialog() != true) return;
        var source = dialog.FolderName;
        if (!File.Exists(Path.Combine(source, "Start Solrovik.cmd")) || !File.Exists(Path.Combine(source, "Payload/SolrovikACFBaseline/Binaries/Win64/SolrovikACFBaseline.exe"))) { ShowError(new InvalidDataException("Select an extracted Solrovik client folder containing Start Solrovik.cmd. Extract ZIP archives first.")); return; }
        importSource = source;
        await RunAsync("apply");
    }
    /// <summary>
    /// Only requests cancellation; the status stays until RunAsync's catch sets the paused state
    /// once the engine observes the token.
    /// </summary>
    public void Cancel() { if (!allowCancel) return; cancellation?.Cancel(); StatusDetail = "Cancelling safely. Waiting for the current operation to finish."; Notify(); }
    /// <summary>
    /// Changes only the status text; closing itself happens through CloseWhenIdle.
    /// </summary>
    public void WaitForLaunch() { StatusDetail = "Waiting for the portable startup process to finish before closing the launcher."; Notify(); }
    public void ReportUnexpectedError(Exception error) => ShowError(error);
    /// <summary>
    /// Messages longer than 450 characters are cut to 450 and followed by an ellipsis.
    /// </summary>
    private void ShowError(Exception error) { failed = true; SetStatus("NEEDS ATTENTION", "Let's get you back in", error.Message.Length > 450 ? error.Message[..450] + "…" : error.Message); Notify(); }
    private void SetStatus(string phase, string title, string detail) { PhaseLabel = phase; StatusTitle = title; StatusDetail = detail; Notify(); }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// A null property name refreshes every binding at once, and requerying lets WPF re-evaluate
    /// each command's enabled state.
    /// </summary>
    private void Notify() { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)); CommandManager.InvalidateRequerySuggested(); }
    /// <summary>
    /// Writes to a uniquely named temporary file, then moves it over settings.json with overwrite,
    /// so an interrupted write leaves the previous settings file whole.
    /// </summary>
    private void SaveSettings() {
        Directory.CreateDirectory(settingsDirectory);
        var path = Path.Combine(settingsDirectory, "settings.json");
        var temporary = Path.Combine(settingsDirectory, "settings-" + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(temporary, JsonSerializer.Serialize(new LocalSettings(InstallPath)));
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// Probes write access beside the executable with a uniquely named file that is deleted on
    /// close. On success the game goes into a Game folder there; on an IO or access error it goes
    /// under local application data.
    /// </summary>
    private static string DefaultInstallRoot() {
        var preferred = Path.Combine(AppContext.BaseDirectory, "Game");
        try {
            var probe = Path.Combine(AppContext.BaseDirectory, ".solrovik-write-" + Guid.NewGuid().ToString("N"));
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                return preferred;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solrovik", "Game");
        }
    }
    /// <summary>
    /// Below 1 GiB sizes are shown in MiB, otherwise in GiB, both with one decimal: 1,572,864 bytes
    /// gives "1.5 MiB" and 1,610,612,736 bytes gives "1.5 GiB".
    /// </summary>
    internal static string Bytes(long bytes) => bytes < 1024L * 1024 * 1024 ? $"{bytes / 1048576.0:0.0} MiB" : $"{bytes / 1073741824.0:0.0} GiB";
    /// <summary>
    /// Cancels any running operation so its background task can stop, and releases the engine.
    /// </summary>
    public void Dispose() { monitor.Stop(); cancellation?.Cancel(); engine?.Dispose(); }
    /// <summary>
    /// Fills the view with fixed sample values for a named state; an unknown state keeps the
    /// up-to-date display built by SetReady.
    /// </summary>
    internal void SetPreview(string state) {
        InstallPath = @"D:\Games\Solrovik";
        ChannelLabel = "ONLINE / WINDOWS";
        InstalledVersion = "opening-20261110-client-restart1-1622b33a";
        AvailableVersion = InstalledVersion;
        StorageDetail = "31.4 GiB required · 118.6 GiB free (includes 5.0 GiB reserve)";
        PatchNotes = "Your squad, back together.\nImproved ranged combat, crawler movement and the safehouse interface.";
        ConnectionLabel = "Updates checked 10:42 AM.";
        // A sample installed release is set so that SetReady selects the up-to-date status before
        // the switch adjusts it.
        installed = new InstalledRelease(InstalledVersion, 1, 3, @"D:\Games\Solrovik\releases\preview");
        SetReady();
        switch (state) {
            case "install": installed = null; InstalledVersion = "Not installed"; SetStatus("READY TO INSTALL", "Set up your safehouse", "Install Solrovik here, or choose an existing extracted client to reuse matching files."); break;
            case "update": SetStatus("UPDATE AVAILABLE", "A new release is ready", "Update to join your squad with the latest version of Solrovik."); break;
            case "downloading": busy = true; allowCancel = true; ShowProgress = true; Progress = 64; ProgressLabel = "Downloading"; DownloadDetail = "74 of 117 files verified · 8.2 GiB downloaded"; SetStatus("UPDATING", "Updating Solrovik", "You can cancel safely and continue later."); break;
            case "error": failed = true; SetStatus("NEEDS ATTENTION", "Let's get you back in", "The download was interrupted. Check your connection and press Retry to continue from verified progress."); break;
            case "running": gameRunning = true; SetStatus("IN GAME", "Solrovik is running", "You can leave this launcher open. Close the game before updating or repairing files."); break;
            case "verifying": busy = true; allowCancel = true; ShowProgress = true; IsIndeterminate = true; ProgressLabel = "Checking files"; SetStatus("REPAIRING", "Checking your game files", "This may take a few minutes. Your account and game preferences remain in your Windows profile."); break;
        }
        // Install, update and ready pin the button label, because there is no check in preview
        // mode; the other states leave the label to the computed busy, failed or running cases.
        previewAction = state == "install" ? "Install" : state == "update" ? "Update" : state == "ready" ? "Play" : null;
        Notify();
    }
}
