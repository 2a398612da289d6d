/*
 * Runs a borderless launcher window that brings the game folder up to date from an update feed and
 * then starts main.exe, while painting an animated layered scene behind its controls. RunUpdate is
 * the pipeline: fetch the feed, read it with a bundled public key, wait for the game to close,
 * recover, compare the launcher's own hash, then either hand off to a staged swap executable and
 * close, or find changed files, download them in parallel, apply them and persist the index,
 * version and config. Progress from worker threads goes only into report fields under reportLock;
 * FlushReport copies them to labels, either at once on the UI thread or from the 16 ms animation
 * timer. BuildLayers pre-renders bitmaps at the current scale, ComposeSceneFrame stacks them with
 * parallax and particles into sceneFrame, and OnPaintBackground and PaintBackdrop draw from that
 * frame.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Solrovik
{
    /// <summary>
    /// PaintBackdrop is the ISceneBackground member: it copies a requested client-area slice of the
    /// composed frame, so controls placed over the scene can paint the matching background.
    /// </summary>
    internal sealed class UpdaterForm : Form, ISceneBackground
    {
        /// <summary>
        /// Used twice: as the detail text in Idle, and as the IOException message in RunUpdate,
        /// which the generic catch then shows to the user.
        /// </summary>
        private const string OutsideGameFolder = "Coloque o launcher na pasta do jogo, junto do main.exe.";

        private readonly Image art;
        private readonly Image knight;
        private readonly Image logo;
        /// <summary>
        /// backdrop, figure and chrome are rebuilt by BuildLayers whenever the scale changes.
        /// sceneBase is backdrop and chrome flattened together, and sceneFrame is the per-frame
        /// composition that gets painted.
        /// </summary>
        private Bitmap backdrop;
        private Bitmap figure;
        private Bitmap chrome;
        private Bitmap sceneBase;
        private Bitmap sceneFrame;
        /// <summary>
        /// Set only while the settings panel fades in or out; its presence also blocks a second
        /// open or close until TickVisuals disposes it.
        /// </summary>
        private Bitmap modalSnapshot;
        private SettingsPanel settings;
        private Label status;
        private Label detail;
        private Label percent;
        private Label folder;
        private FadeLabel newsTitle;
        private FadeLabel newsText;
        private Label newsFooter;
        private Label transfer;
        private Label speedText;
        private Label eta;
        private Label sectionLabel;
        private Label slideLabel;
        private IceButton play;
        private IceButton retry;
        private IceButton cancel;
        private IceButton settingsButton;
        private IceBar bar;
        private readonly List<IceButton> buttons = new List<IceButton>();
        private readonly List<IceButton> navigation = new List<IceButton>();
        /// <summary>
        /// Set by the retry button. RunUpdate reads it and clears it at once, so only the next run
        /// after that click does a full content check.
        /// </summary>
        private bool fullVerification;
        private CheckStats lastCheckStats;
        /// <summary>
        /// In preview mode RunUpdate and Launch return immediately; ShowPreview fills the UI with
        /// fixed sample states instead.
        /// </summary>
        private readonly bool preview;
        private readonly string initialState;
        /// <summary>
        /// busy covers the whole RunUpdate call. committing covers only the apply step, during
        /// which FormClosing refuses to close at all. ready turns on only after a successful run
        /// and gates Launch.
        /// </summary>
        private bool busy;
        private bool committing;
        private bool ready;
        /// <summary>
        /// Set when the user closes during an update. The close is cancelled, the token is
        /// cancelled, and RunUpdate's finally block calls Close again once cleanup is done.
        /// </summary>
        private bool closeRequested;
        private bool active = true;
        private bool settingsOpen;
        private bool openingModal;
        private bool offscreen;
        /// <summary>
        /// Initialized at construction and refreshed in LoadConfig; every path, process check and
        /// lock below is relative to it.
        /// </summary>
        private string root = Core.GameDirectory();
        private Config config;
        private CancellationTokenSource cancelSource;
        /// <summary>
        /// Obtained from Core.Lock at the start of an update and released and disposed in
        /// RunUpdate's finally, whatever way the run ends.
        /// </summary>
        private Mutex mutex;
        /// <summary>
        /// Interval is switched between 16 ms when active, 100 ms when deactivated and 200 ms when
        /// minimized, so background work drops when the window is not in use.
        /// </summary>
        private readonly System.Windows.Forms.Timer animation = new System.Windows.Forms.Timer { Interval = 16 };
        private readonly Stopwatch animationClock = Stopwatch.StartNew();
        private readonly Stopwatch introClock = new Stopwatch();
        /// <summary>
        /// reportLock guards the report fields, which worker callbacks write and the UI thread
        /// reads. reportDirty marks that a write has not yet been copied to the labels.
        /// </summary>
        private readonly object reportLock = new object();
        private string reportTitle;
        private string reportDetail;
        private string reportTransfer;
        private string reportSpeed;
        private string reportEta;
        private int reportValue;
        private bool reportDirty;
        /// <summary>
        /// Set by SetAnimationPhase. It stops TickVisuals from advancing phase or running the
        /// fade-in, so the scene holds one still frame.
        /// </summary>
        private bool fixedPhase;
        private double lastTick;
        private double ambientAt;
        /// <summary>
        /// modalAt is the animationClock time when the current settings fade started; ambientAt
        /// throttles scene recomposition.
        /// </summary>
        private double modalAt;
        private readonly ToolTip tips = new ToolTip();
        private readonly LauncherPreferences preferences = LauncherPreferences.Load() ?? new LauncherPreferences();
        /// <summary>
        /// The layout is designed at 1140×760. Every drawing coordinate and control bound is that
        /// design value multiplied by scale.
        /// </summary>
        private float scale = 1f;
        private float phase;
        private float parallaxX;
        private float parallaxY;
        /// <summary>
        /// selectedPage indexes the five navigation buttons (0 to 4). slide indexes titles and
        /// summaries and is used only on page 0.
        /// </summary>
        private int selectedPage;
        private int slide;
        /// <summary>
        /// Re-entry guard so BuildLayers does not run again while its bitmaps are being replaced.
        /// </summary>
        private bool building;
        /// <summary>
        /// Panel bounds cached at the current scale. OpenSettings restores the panel to them, and
        /// the fade snapshot is drawn into them.
        /// </summary>
        private Rectangle settingsBounds;
        /// <summary>
        /// titles and summaries are parallel arrays with three entries each. SetSlide's dot
        /// indicator only has patterns for three slides.
        /// </summary>
        private readonly string[] titles = {
            "Bem-vindo ao\nMU Solrovik",
            "O próximo capítulo\né seu",
            "Seu lugar entre\nas lendas"
        };
        private readonly string[] summaries = {
            "Prepare-se para viver uma nova\njornada em um mundo de batalhas,\nevolução e conquistas.",
            "Explore o universo de MU Solrovik.\nAcompanhe aqui as informações\ne atualizações do seu cliente.",
            "Força, estratégia e evolução.\nConstrua sua história e prepare-se\npara entrar em batalha."
        };
        /// <summary>
        /// Release notes from the last feed read, shown on the news page; null until an update run
        /// reaches the feed.
        /// </summary>
        private string lastNotes;
        /// <summary>
        /// Fade-in progress from 0 to 1 for the two news labels. FadeNews resets it to 0, and
        /// TickVisuals raises it back to 1.
        /// </summary>
        private float newsFade = 1f;

        /// <summary>
        /// Together with SendMessage, releasing mouse capture and sending a non-client button-down
        /// on the caption area lets Windows drag the borderless window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);

        /// <summary>
        /// A missing config file gives defaults, and so does a file that deserializes to null. A
        /// blank FeedUrl is filled from the embedded endpoint.txt resource. Any exception while
        /// reading replaces the config with a fresh one using that endpoint and logs the error, so
        /// config is never null after this call.
        /// </summary>
        private void LoadConfig()
        {
            root = Core.GameDirectory();
            string configPath = Core.ConfigPath();
            try
            {
                config = File.Exists(configPath)
                    ? Core.Json().Deserialize<Config>(File.ReadAllText(configPath))
                    : new Config();
                if (config == null) config = new Config();
                if (string.IsNullOrWhiteSpace(config.FeedUrl))
                    config.FeedUrl = Core.Resource("endpoint.txt");
            }
            catch (Exception ex)
            {
                config = new Config { FeedUrl = Core.Resource("endpoint.txt") };
                Core.Log(root, ex);
            }
            // Must run after the folder label is created; the label shows the resolved game
            // directory.
            folder.Text = root;
        }

        /// <summary>
        /// Shown only when an update cannot start. The Shown handler calls it when either the feed
        /// URL is blank or main.exe is absent, so the second message assumes the feed URL check
        /// passed.
        /// </summary>
        private void Idle()
        {
            ready = false;
            play.Enabled = false;
            if (string.IsNullOrWhiteSpace(config.FeedUrl))
            {
                Report("Atualizações em preparação",
                    "O endereço de updates do Solrovik ainda não foi configurado.", 0);
                return;
            }
            Report("Launcher fora da pasta do jogo", OutsideGameFolder, 0);
        }

        /// <summary>
        /// The value is capped at 1000, which is tenths of a percent. While busy, the stored value
        /// never drops below the previous one, so progress only moves forward during a run; when
        /// not busy the floor is 0. Example: busy at 450, Report(…, 200) keeps 450, Report(…, 1200)
        /// stores 1000.
        /// </summary>
        private void Report(string title, string text, int value)
        {
            lock (reportLock)
            {
                reportTitle = title;
                reportDetail = text;
                reportValue = Math.Max(busy ? reportValue : 0, Math.Min(1000, value));
                reportDirty = true;
            }
            // On the UI thread the labels update immediately. A call from a worker thread only
            // stores the values, and the timer's TickVisuals flushes them within about one tick.
            if (!InvokeRequired && !IsDisposed) FlushReport();
        }

        /// <summary>
        /// Copies pending report fields to controls under the same lock, so the title, detail and
        /// value shown always come from one Report call.
        /// </summary>
        private void FlushReport()
        {
            lock (reportLock)
            {
                if (!reportDirty) return;
                status.Text = reportTitle;
                detail.Text = reportDetail;
                bar.Value = reportValue;
                // Integer division truncates tenths: a value of 425 shows "42%".
                percent.Text = (reportValue / 10) + "%";
                bar.AccessibleDescription = percent.Text;
                // Transfer fields are null at the start of a run, which leaves the placeholder
                // texts in place until BeginPhase or ReportTransfer supplies real values.
                if (reportTransfer != null)
                {
                    transfer.Text = reportTransfer;
                    speedText.Text = reportSpeed;
                    eta.Text = reportEta;
                }
                // Once ready is set, the finished texts override any speed and time left that are
                // still stored.
                if (ready)
                {
                    speedText.Text = "Concluído";
                    eta.Text = "Pronto para jogar";
                }
                reportDirty = false;
            }
        }

        /// <summary>
        /// Maps done out of total onto the range start to end, clamping done into 0..total. A total
        /// of zero or less returns start. Example: done 50, total 200, start 200, end 800 gives 200
        /// + 50×600/200 = 350. The multiplication runs in long before dividing, so large byte
        /// counts keep their precision.
        /// </summary>
        private static int ProgressValue(long done, long total, int start, int end)
        {
            if (total <= 0) return start;
            return start + (int)(Math.Max(0, Math.Min(done, total)) * (end - start) / total);
        }

        /// <summary>
        /// Resets the transfer line to a phase label, with dashes for speed and time left, before
        /// reporting. ReportTransfer later overwrites these during a download.
        /// </summary>
        private void BeginPhase(string title, string text, string transferStatus, int value)
        {
            lock (reportLock)
            {
                reportTransfer = transferStatus;
                reportSpeed = "—";
                reportEta = "—";
            }
            Report(title, text, value);
        }

        /// <summary>
        /// Process handles are disposed right after counting them. If the game is running, a dialog
        /// asks the user to close it; any result other than OK throws OperationCanceledException,
        /// which RunUpdate reports as a cancellation. After that it polls every 700 ms, keeping the
        /// bar where it is, until no game process remains or the token is cancelled.
        /// </summary>
        private async Task WaitForGame(CancellationToken token)
        {
            List<Process> running = Core.GameProcesses(root);
            bool open = running.Count > 0;
            foreach (Process process in running) process.Dispose();
            if (!open) return;
            using (GameOpenForm dialog = new GameOpenForm())
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    throw new OperationCanceledException();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                running = Core.GameProcesses(root);
                open = running.Count > 0;
                foreach (Process process in running) process.Dispose();
                if (!open) return;
                Report("Aguardando o jogo fechar", "Feche o main.exe para continuar ou cancele a atualização.", bar.Value);
                await Task.Delay(700, token);
            }
        }

        /// <summary>
        /// Called from Shown and from the retry button. Progress bands are 0–200 for checking,
        /// 200–800 for downloading, 800–990 for applying and 1000 when done; a launcher self-update
        /// uses 0–990. The finally block resets the UI state and releases the mutex on every exit
        /// path.
        /// </summary>
        private async Task RunUpdate()
        {
            // Blocks re-entry from repeated retry clicks during a run, and keeps preview mode from
            // touching files.
            if (busy || preview) return;
            // Reset before busy is set, so the forward-only progress floor in Report starts from
            // zero for this run.
            reportValue = 0;
            busy = true;
            ready = false;
            play.Enabled = false;
            retry.Enabled = false;
            cancel.Visible = true;
            reportTransfer = reportSpeed = reportEta = null;
            transfer.Text = "— / — MB";
            speedText.Text = "— MB/s";
            eta.Text = "—";
            cancelSource = new CancellationTokenSource();
            CancellationToken token = cancelSource.Token;
            // Captured before the flag is cleared, so a retry click forces a full check for this
            // run only.
            bool full = fullVerification;
            fullVerification = false;
            try
            {
                // Covers a run started before Shown has loaded the config.
                if (config == null) LoadConfig();
                Uri uri = Core.FeedUri(config.FeedUrl);
                // Thrown as IOException so the generic catch logs it and shows the folder message.
                if (!File.Exists(Path.Combine(root, "main.exe")))
                    throw new IOException(OutsideGameFolder);
                Core.SafePath(root, ".solrovik");
                mutex = Core.Lock(root);
                config.GameDirectory = root;
                Report("Conectando ao Solrovik", "Buscando a versão mais recente…", 0);
                // Lets the network layer announce fallback attempts in the status text. It is
                // cleared in finally so later network calls do not report into this form.
                Net.Trying = name => Report("Conectando ao Solrovik",
                    "O caminho normal não respondeu. Tentando: " + name + "…", 0);
                byte[] bytes;
                try
                {
                    // The feed download is capped at 16×1024×1024 = 16,777,216 bytes and runs off
                    // the UI thread.
                    bytes = await Task.Run(() => Core.GetBytes(uri, 16 * 1024 * 1024, token), token);
                }
                finally { Net.Trying = null; }
                token.ThrowIfCancellationRequested();
                Manifest m = await Task.Run(() => Core.ReadFeed(bytes, Core.Resource("public-key.xml")), token);
                await WaitForGame(token);
                await Task.Run(() => Core.Recover(root), token);
                // A hash mismatch between the running launcher assembly and the manifest's
                // launcher entry switches to the self-update path, which never reaches the
                // game-file update.
                string applicationHash = await Task.Run(() => Core.HashFile(typeof(Core).Assembly.Location), token);
                if (applicationHash != m.Launcher.Sha256)
                {
                    BeginPhase("Atualizando o launcher", "Baixando a nova versão…", "Baixando launcher", 0);
                    // The first callback ignores its count, and the second maps bytes received
                    // onto 0–990. The detail text changes only when n equals the expected size
                    // exactly.
                    await Task.Run(() => Core.Download(uri, m.Launcher, root, token,
                        n => { },
                        n => Report("Atualizando o launcher",
                            n == m.Launcher.Size ? "Download concluído. Verificando o launcher…" : "Baixando a nova versão…",
                            ProgressValue(n, m.Launcher.Size, 0, 990))), token);
                    Report("Atualizando o launcher", "Download verificado. Preparando reinício automático…", 990);
                    // Waits for the game once more, because the user may have started it during
                    // the launcher download.
                    await WaitForGame(token);
                    token.ThrowIfCancellationRequested();
                    // A unique folder under .solrovik, named with a GUID in "N" format (32 hex
                    // digits, no dashes), keeps repeated attempts from colliding.
                    string stage = Core.SafePath(root, ".solrovik/self-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(stage);
                    string stagedFeed = Path.Combine(stage, "feed.json");
                    string swap = Path.Combine(stage, "SolrovikSwap.exe");
                    // The feed bytes already fetched are written beside the swap executable, and
                    // their path is passed to it on the command line.
                    File.WriteAllBytes(stagedFeed, bytes);
                    Core.Extract("swap.exe", swap);
                    // Config is saved before the hand-off, because this process closes right after
                    // starting the swap.
                    Core.AtomicText(Path.Combine(root, "DraveRo.json"), Core.Json().Serialize(config));
                    using (Process current = Process.GetCurrentProcess())
                    {
                        // Arguments are the quoted root with trailing backslashes trimmed, this
                        // process's ID, its start time in UTC ticks, and the quoted feed path.
                        // Under Windows argument parsing, a backslash just before a closing quote
                        // would escape that quote.
                        Process.Start(new ProcessStartInfo(swap,
                            "\"" + Core.Root(root).TrimEnd('\\') + "\" " + current.Id + " " +
                            current.StartTime.ToUniversalTime().Ticks + " \"" + stagedFeed + "\"")
                        { WorkingDirectory = stage, UseShellExecute = false, CreateNoWindow = true });
                    }
                    // busy is cleared before Close, so FormClosing does not treat the close as a
                    // mid-update cancel. The finally block still runs after the return.
                    busy = false;
                    Close();
                    return;
                }
                lastNotes = string.IsNullOrWhiteSpace(m.Notes) ? "Prepare-se para entrar em batalha." : m.Notes;
                // Updates the visible text only if the news page is showing; otherwise SelectPage
                // picks up lastNotes later.
                if (selectedPage == 1) newsText.Text = lastNotes;
                newsFooter.Text = "ATUALIZAÇÃO " + m.Version + "  •  CATÁLOGO VERIFICADO";
                BeginPhase(full ? "Verificação completa" : "Buscando atualizações",
                    full ? "Conferindo o conteúdo de todos os arquivos…" : "Conferindo alterações desde a última instalação…",
                    "Conferindo cliente", 0);
                Dictionary<string, IndexEntry> index = VerifiedFiles.Load(root);
                lastCheckStats = new CheckStats();
                // Reports file-check progress onto 0–200. Only a full check shows a running file
                // count. lastCheckStats is filled by FindChanges.
                List<Entry> changed = await Task.Run(() => VerifiedFiles.FindChanges(root, m.Files, index, full, token, (i, totalFiles) => Report(
                        full ? "Verificação completa" : "Buscando atualizações",
                        full ? (i + " / " + totalFiles + " arquivos verificados") : "Usando os arquivos já conferidos; verificando apenas alterações.",
                        ProgressValue(i, totalFiles, 0, 200)), lastCheckStats), token);
                // total is the byte sum of the download plan, which may differ from the changed
                // list that Apply later installs.
                List<Entry> downloads = Core.DownloadPlan(changed);
                long total = downloads.Sum(f => f.Size);
                int downloaded = 0;
                if (changed.Count > 0)
                {
                    // Per-file byte counts are keyed by SHA-256. ToDictionary throws on a
                    // duplicate key, so the plan must not list the same hash twice.
                    Dictionary<string, long> received = downloads.ToDictionary(f => f.Sha256, f => 0L);
                    object transferLock = new object();
                    Stopwatch clock = Stopwatch.StartNew();
                    BeginPhase("Baixando atualização…", "Preparando os arquivos…", "Iniciando download", 200);
                    await Task.Run(() => Parallel.ForEach(downloads, new ParallelOptions
                    {
                        CancellationToken = token,
                        MaxDegreeOfParallelism = Net.Preferred == Net.Bare ? 4 : 2
                    }, f => Core.Download(uri, f, root, token, n => Interlocked.Increment(ref downloaded), n =>
                    {
                        // Serializes the dictionary update, the sum and the report across the
                        // parallel workers, so each report sees a consistent total.
                        lock (transferLock)
                        {
                            received[f.Sha256] = n;
                            long done = received.Values.Sum();
                            ReportTransfer(done, total, clock.Elapsed.TotalSeconds);
                            // With total 0 the progress jumps straight to 800, because
                            // ProgressValue would otherwise return the start of the band.
                            Report("Baixando atualização…",
                                done == total ? "Download concluído. Conferindo os arquivos…" :
                                downloaded + "/" + downloads.Count + " arquivos concluídos",
                                total == 0 ? 800 : ProgressValue(done, total, 200, 800));
                        }
                    })), token);
                    Report("Baixando atualização…", "Download concluído e verificado.", 800);
                    await WaitForGame(token);
                    token.ThrowIfCancellationRequested();
                    // From this point closing the window is refused and the cancel button is
                    // disabled. Apply is not given the token, so the install cannot be interrupted
                    // from the UI.
                    committing = true;
                    cancel.Enabled = false;
                    BeginPhase("Instalando atualização…", "Aplicando os arquivos verificados…", "Download verificado", 800);
                    // Apply reports a count and a text; the count is mapped onto 800–990 over the
                    // number of changed files.
                    await Task.Run(() => Core.Apply(root, changed, (n, p) => Report("Instalando atualização…", p,
                        ProgressValue(n, changed.Count, 800, 990))));
                }
                // One last cancellation check before the index, version and config are written, so
                // a cancelled run leaves them unchanged.
                token.ThrowIfCancellationRequested();
                // Records each changed file in the verified index and saves it. The next normal
                // check can then trust those files.
                foreach (Entry file in changed) VerifiedFiles.Remember(root, file, index);
                VerifiedFiles.Save(root, index);
                // Writes the manifest version and the check time in round-trip "o" format (ISO
                // 8601 with offset).
                Core.AtomicText(Core.SafePath(root, ".solrovik/version.json"), Core.Json().Serialize(new
                {
                    m.Version,
                    Checked = DateTimeOffset.Now.ToString("o")
                }));
                Core.AtomicText(Path.Combine(root, "DraveRo.json"), Core.Json().Serialize(config));
                // A cleanup failure is only logged and does not turn a finished update into an
                // error.
                try { Core.CleanupState(root); } catch (Exception ex) { Core.Log(root, ex); }
                ready = true;
                play.Enabled = true;
                Report("Tudo pronto para jogar", changed.Count == 0 ? "Seus arquivos estão atualizados. Boa jornada!" : "Atualização concluída. Boa jornada!", 1000);
            }
            catch (OperationCanceledException)
            {
                Report("Atualização cancelada", "Clique em VERIFICAR ARQUIVOS para continuar.", 0);
            }
            catch (Exception ex)
            {
                // Other exception types raised after cancellation, such as an AggregateException
                // from Parallel.ForEach, are still shown as a cancellation and are not logged.
                if (token.IsCancellationRequested)
                    Report("Atualização cancelada", "Clique em VERIFICAR ARQUIVOS para continuar.", 0);
                else
                {
                    Core.Log(root, ex);
                    // GetBaseException shows the innermost message instead of a wrapper's.
                    Report("Não foi possível atualizar", ex.GetBaseException().Message, 0);
                }
            }
            finally
            {
                committing = false;
                busy = false;
                retry.Enabled = true;
                cancel.Visible = false;
                cancel.Enabled = true;
                // The mutex is set to null after release, so a later run acquires it afresh.
                if (mutex != null) { mutex.ReleaseMutex(); mutex.Dispose(); mutex = null; }
                cancelSource.Dispose();
                // Completes a close that FormClosing deferred while the update was busy.
                if (closeRequested) Close();
            }
        }

        /// <summary>
        /// Runs only after a successful update. The working directory is Core.Root(root), not the
        /// folder that holds main.exe. On success the launcher closes; on failure the message is
        /// shown and the bar keeps its value.
        /// </summary>
        private void Launch()
        {
            if (preview || !ready) return;
            try
            {
                Core.EnsureClosed(root);
                // The returned Process is disposed right away; it is only checked for null, since
                // Process.Start can return null when shell execution reuses an existing process.
                using (Process game = Process.Start(new ProcessStartInfo(
                    Path.Combine(root, "main.exe"))
                { WorkingDirectory = Core.Root(root), UseShellExecute = true }))
                {
                    if (game == null) throw new IOException("Não foi possível iniciar o jogo.");
                }
                Close();
            }
            catch (Exception ex)
            {
                Report("Não foi possível abrir o jogo", ex.Message, bar.Value);
            }
        }

        /// <summary>
        /// Managed visuals are released only on explicit disposal, before the base form tears down
        /// its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) DisposeVisuals();
            base.Dispose(disposing);
        }


        /// <summary>
        /// All controls are placed in 1140×760 design coordinates at scale 1. SetDisplayScale at
        /// the end rescales them once for the monitor.
        /// </summary>
        public UpdaterForm(bool previewMode, string previewState)
        {
            preview = previewMode;
            initialState = previewState;
            Text = "MU Solrovik • Cinematic Edition";
            ClientSize = new Size(1140, 760);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(3, 12, 25);
            KeyPreview = true;
            // Starting at opacity 0 lets TickVisuals fade the window in over 0.8 s, unless reduced
            // motion is on.
            Opacity = preferences.ReducedMotion ? 1 : 0;
            Stream stream = typeof(Core).Assembly.GetManifestResourceStream("app.ico");
            // The icon stream is disposed even if the Icon constructor throws; a null stream falls
            // to the catch-free finally and throws from the constructor.
            try { Icon = new Icon(stream); } finally { if (stream != null) stream.Dispose(); }
            art = Art.Load("cinematic-castle.png");
            knight = Art.Load("cinematic-knight.png");
            logo = Art.Load("logo.png");

            MouseDown += (s, e) =>
            {
                // Only the top 100 design pixels, scaled, act as the drag handle for the
                // borderless window.
                if (e.Button == MouseButtons.Left && e.Y < 100 * scale)
                {
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, 2, 0);
                }
            };
            string[] labels = { "Início", "Notícias", "Eventos", "Rankings", "Comunidade" };
            string[] glyphs = { "home", "news", "calendar", "trophy", "people" };
            // navX and navW are parallel to labels and glyphs and must keep the same length of
            // five.
            int[] navX = { 405, 499, 605, 712, 824 };
            int[] navW = { 91, 102, 103, 108, 136 };
            for (int i = 0; i < labels.Length; i++)
            {
                // Copies the loop variable, because a for-loop variable is shared by every lambda
                // created inside the loop.
                int n = i;
                IceButton item = ButtonAt(labels[i], navX[i], 24, navW[i], 49);
                item.Glyph = glyphs[i];
                item.Navigation = true;
                item.Selected = i == 0;
                item.Click += (s, e) => SelectPage(n);
                navigation.Add(item);
            }
            settingsButton = ButtonAt("", 976, 26, 48, 40);
            settingsButton.Glyph = "gear";
            settingsButton.Quiet = true;
            settingsButton.AccessibleName = "Abrir configurações";
            settingsButton.Click += (s, e) => ToggleSettings();
            IceButton minimize = ButtonAt("", 1040, 28, 37, 35);
            minimize.Glyph = "minimize";
            minimize.Quiet = true;
            minimize.AccessibleName = "Minimizar";
            minimize.Click += (s, e) => WindowState = FormWindowState.Minimized;
            IceButton close = ButtonAt("", 1086, 28, 37, 35);
            close.Glyph = "close";
            close.Quiet = true;
            close.AccessibleName = "Fechar launcher";
            close.Click += (s, e) => Close();

            sectionLabel = LabelAt("NOTÍCIAS EM DESTAQUE", 589, 148, 211, 22, 8.5f, Color.FromArgb(161, 225, 255));
            sectionLabel.TextAlign = ContentAlignment.MiddleCenter;
            // Georgia at 28 pt for the headline; like every font here, it is rescaled by
            // SetDisplayScale.
            newsTitle = new FadeLabel { Text = titles[0], Bounds = new Rectangle(587, 183, 375, 101),
                Font = new Font("Georgia", 28), ForeColor = Art.Text };
            Controls.Add(newsTitle);
            newsText = new FadeLabel { Text = summaries[0], Bounds = new Rectangle(590, 301, 317, 80),
                Font = new Font("Segoe UI", 10.5f), ForeColor = Color.FromArgb(192, 209, 228) };
            Controls.Add(newsText);
            newsFooter = LabelAt("", 592, 382, 442, 16, 7.5f, Art.Muted);
            slideLabel = LabelAt("●  ○  ○", 776, 394, 100, 20, 11, Art.Cyan);
            slideLabel.TextAlign = ContentAlignment.MiddleCenter;
            IceButton previous = ButtonAt("", 535, 249, 32, 52);
            previous.Glyph = "left";
            previous.Quiet = true;
            previous.AccessibleName = "Notícia anterior";
            previous.Click += (s, e) => ChangeSlide(-1);
            IceButton next = ButtonAt("", 1074, 249, 32, 52);
            next.Glyph = "right";
            next.Quiet = true;
            next.AccessibleName = "Próxima notícia";
            next.Click += (s, e) => ChangeSlide(1);

            string[] featureTitles = { "NOVOS\nEVENTOS", "PVP\nBALANCEADO", "EVOLUÇÃO\nCONTÍNUA", "PREMIAÇÕES\nEXCLUSIVAS" };
            string[] featureGlyphs = { "wings", "swords", "diamond", "crown" };
            // The four cards step 134 px and match the card frames BuildLayers paints at the same
            // coordinates. Moving one without the other misaligns them.
            for (int i = 0; i < 4; i++)
            {
                int n = i;
                IceButton feature = ButtonAt(featureTitles[i], 575 + i * 134, 437, 126, 91);
                feature.Quiet = true;
                feature.Card = true;
                feature.Glyph = featureGlyphs[i];
                // Only the third card (index 2) uses cyan; the others use gold.
                feature.ForeColor = i == 2 ? Art.Cyan : Art.Gold;
                feature.Font = new Font("Segoe UI Semibold", 9);
                feature.AccessibleName = featureTitles[i].Replace("\n", " ");
                feature.Click += (s, e) => ShowFeature(n);
                tips.SetToolTip(feature, "Informações do MU Solrovik");
            }

            status = LabelAt("Preparando sua jornada", 91, 586, 418, 28, 13, Art.Text);
            detail = LabelAt("Conferindo a configuração do launcher…", 92, 616, 418, 22, 9, Art.Muted);
            percent = LabelAt("0%", 484, 607, 84, 32, 17, Art.Text);
            percent.TextAlign = ContentAlignment.MiddleRight;
            bar = new IceBar { Bounds = new Rectangle(47, 645, 521, 19), Reduced = preferences.ReducedMotion };
            Controls.Add(bar);
            transfer = LabelAt("— / — MB", 614, 590, 157, 21, 9, Art.Muted);
            speedText = LabelAt("— MB/s", 614, 620, 157, 21, 9, Art.Muted);
            eta = LabelAt("—", 614, 649, 157, 21, 9, Art.Muted);

            retry = ButtonAt("Verificar Arquivos", 46, 687, 178, 34);
            retry.Glyph = "shield";
            // Forces a full content check for this run, then awaits the whole update on the UI
            // thread.
            retry.Click += async (s, e) =>
            {
                fullVerification = true;
                await RunUpdate();
            };
            cancel = ButtonAt("Cancelar", 239, 687, 113, 34);
            cancel.Visible = false;
            // Cancellation is cooperative: the token is observed by downloads, waits and the
            // checks between steps.
            cancel.Click += (s, e) => { if (cancelSource != null) cancelSource.Cancel(); };
            play = ButtonAt("JOGAR", 805, 585, 302, 92);
            play.Primary = true;
            play.Font = new Font("Georgia", 29);
            play.Enabled = false;
            play.AccessibleName = "Jogar MU Solrovik";
            play.Click += (s, e) => Launch();
            folder = LabelAt("", 48, 728, 713, 15, 7, Art.Muted);
            LabelAt("MU DraveRo v1.2.3", 914, 711, 201, 19, 8, Art.Muted);
            tips.SetToolTip(play, preview ? "Prévia visual. O jogo não será iniciado." : "Disponível após a verificação dos arquivos.");

            // The panel's bounds are cached in settingsBounds so the fade snapshot and later
            // reopenings use the same place.
            settings = new SettingsPanel(preview, preferences) { Visible = false, Location = new Point(56, 275) };
            settingsBounds = settings.Bounds;
            Controls.Add(settings);
            settings.Dismissed += (s, e) => HideSettings();
            // A motion change updates the bar and recomposes the frame at once, so particles and
            // the breathing motion appear or vanish without waiting for a tick.
            settings.MotionChanged += (s, e) =>
            {
                bar.Reduced = preferences.ReducedMotion;
                ComposeSceneFrame();
                RepaintScene(ClientRectangle);
            };
            KeyDown += (s, e) =>
            {
                // Escape closes the settings only when they are open; F10 always toggles them.
                if (e.KeyCode == Keys.Escape && settingsOpen) { HideSettings(); e.Handled = true; }
                else if (e.KeyCode == Keys.F10) { ToggleSettings(); e.Handled = true; }
            };
            Activated += (s, e) =>
            {
                active = true;
                // Resetting lastTick avoids one long delta after reactivation; TickVisuals also
                // caps delta at 0.08 s.
                lastTick = animationClock.Elapsed.TotalSeconds;
                animation.Interval = 16;
            };
            Deactivate += (s, e) =>
            {
                active = false;
                animation.Interval = 100;
            };
            Resize += (s, e) =>
            {
                if (WindowState == FormWindowState.Minimized) animation.Interval = 200;
                else animation.Interval = active ? 16 : 100;
            };
            animation.Tick += (s, e) => TickVisuals();
            animation.Start();
            // Preview shows a sample state. Otherwise an update starts automatically only when a
            // feed URL is set and main.exe is present; anything else shows the idle message.
            Shown += async (s, e) =>
            {
                introClock.Start();
                if (preview)
                {
                    ShowPreview(initialState);
                    return;
                }
                LoadConfig();
                if (!string.IsNullOrWhiteSpace(config.FeedUrl) && File.Exists(Path.Combine(root, "main.exe")))
                    await RunUpdate();
                else
                    Idle();
            };
            FormClosing += (s, e) =>
            {
                // Closing is refused outright during apply. During any other busy phase it becomes
                // a cancel request, which RunUpdate's finally completes.
                if (committing) { e.Cancel = true; return; }
                if (busy)
                {
                    closeRequested = true;
                    cancelSource.Cancel();
                    e.Cancel = true;
                    Report("Cancelando com segurança…", "Aguarde a interrupção dos downloads.", bar.Value);
                }
            };
            // The scale is the smaller of the DPI ratio and what fits the current screen's working
            // area with a 20 px margin. Example: 144 DPI gives 1.5; a 1366×728 work area gives
            // min(1.5, 1346/1140 = 1.18, 708/760 = 0.93) = 0.93.
            float dpiScale;
            using (Graphics measured = Graphics.FromHwnd(IntPtr.Zero))
                dpiScale = measured.DpiX / 96f;
            Rectangle screen = Screen.FromPoint(Cursor.Position).WorkingArea;
            SetDisplayScale(Math.Min(dpiScale, Math.Min((screen.Width - 20) / 1140f, (screen.Height - 20) / 760f)));
            BringNewsToFront();
        }

        /// <summary>
        /// Every button goes into buttons so that TickVisuals can animate it each frame.
        /// </summary>
        private IceButton ButtonAt(string text, int x, int y, int w, int h)
        {
            IceButton b = new IceButton { Text = text, Bounds = new Rectangle(x, y, w, h), AccessibleName = text.Replace("\n", " ") };
            Controls.Add(b);
            buttons.Add(b);
            return b;
        }

        /// <summary>
        /// Moves the form far off-screen and hides it from the taskbar; freeze also stops the
        /// animation timer. ShowWithoutActivation then returns true, so showing the form does not
        /// take focus.
        /// </summary>
        public void PrepareOffscreen(bool freeze)
        {
            offscreen = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-18000, -18000);
            MaximumSize = new Size(4096, 4096);
            if (freeze) animation.Stop();
        }

        protected override bool ShowWithoutActivation { get { return offscreen; } }

        /// <summary>
        /// Creates a SceneLabel with ellipsis for text that overflows, adds it to the form and
        /// returns it.
        /// </summary>
        private Label LabelAt(string text, int x, int y, int w, int h, float size, Color color)
        {
            Label label = new SceneLabel { Text = text, Bounds = new Rectangle(x, y, w, h),
                Font = new Font("Segoe UI", size), ForeColor = color, AutoEllipsis = true };
            Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Captures every control's current font, recursively, before scaling, so each font is
        /// multiplied exactly once from its captured value.
        /// </summary>
        private static void FontSizes(Control root, Dictionary<Control, Font> fonts)
        {
            fonts[root] = root.Font;
            foreach (Control child in root.Controls) FontSizes(child, fonts);
        }

        /// <summary>
        /// Scales are floored at 0.6, and changes under 0.001 are ignored. The factor is relative
        /// to the current scale, so calls compose: 1.0 to 1.5 uses ×1.5, then 1.5 to 1.2 uses ×0.8.
        /// Scale moves and resizes the controls, and fonts are rebuilt from the captured sizes.
        /// BuildLayers runs even when the scale did not change.
        /// </summary>
        public void SetDisplayScale(float value)
        {
            value = Math.Max(0.6f, value);
            if (Math.Abs(value - scale) > 0.001f)
            {
                float factor = value / scale;
                Dictionary<Control, Font> fonts = new Dictionary<Control, Font>();
                FontSizes(this, fonts);
                Scale(new SizeF(factor, factor));
                foreach (KeyValuePair<Control, Font> old in fonts)
                {
                    old.Key.Font = new Font(old.Value.FontFamily, old.Value.Size * factor, old.Value.Style);
                    IceButton b = old.Key as IceButton;
                    if (b != null) b.UiScale = value;
                }
                scale = value;
                // The client size is set from the design size directly rather than scaled, so
                // rounding does not accumulate over repeated calls.
                ClientSize = new Size((int)Math.Round(1140f * scale), (int)Math.Round(760f * scale));
                settingsBounds = settings.Bounds;
            }
            BuildLayers();
        }

        /// <summary>
        /// Rebuilds every cached layer at ClientSize and the current scale, disposing the old
        /// bitmaps first, then composes and repaints the whole scene.
        /// </summary>
        private void BuildLayers()
        {
            if (building) return;
            building = true;
            try
            {
                if (backdrop != null) backdrop.Dispose();
                if (figure != null) figure.Dispose();
                if (chrome != null) chrome.Dispose();
                // The art is drawn larger than the 1140×760 design area, from (-80,-30) at
                // 1300×870, so it covers it fully. A navy overlay at alpha 153 then darkens it.
                backdrop = new Bitmap(ClientSize.Width, ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (Graphics bg = Graphics.FromImage(backdrop))
                {
                    bg.ScaleTransform(scale, scale);
                    bg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    bg.DrawImage(art, new Rectangle(-80, -30, 1300, 870));
                    using (SolidBrush overlay = new SolidBrush(Color.FromArgb(153, 0, 6, 16))) bg.FillRectangle(overlay, 0, 0, 1140, 760);
                }
                // The figure is pre-scaled so each frame only blits it. The knight image is drawn
                // 810 tall into a 478-tall bitmap, so only its upper part is kept.
                figure = new Bitmap((int)(540 * scale), (int)(478 * scale), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (Graphics fg = Graphics.FromImage(figure))
                {
                    fg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    fg.DrawImage(knight, new Rectangle(0, 0, (int)(540 * scale), (int)(810 * scale)));
                }
                // Panels, frames, icons and the logo are drawn once in design coordinates under a
                // scale transform.
                chrome = new Bitmap(ClientSize.Width, ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (Graphics cg = Graphics.FromImage(chrome))
                {
                    cg.ScaleTransform(scale, scale);
                    cg.SmoothingMode = SmoothingMode.AntiAlias;
                    cg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    using (LinearGradientBrush fill = new LinearGradientBrush(
                        new Rectangle(390, 11, 743, 67), Color.FromArgb(245, 3, 12, 26),
                        Color.FromArgb(225, 5, 20, 37), 90)) cg.FillRectangle(fill, 390, 11, 743, 67);
                    Art.Frame(cg, new RectangleF(390, 12, 741, 65), false, false);
                    RectangleF media = new RectangleF(522, 111, 590, 311);
                    using (GraphicsPath mediaShape = Art.Shape(media, 19))
                    {
                        // The media card clips the castle art to its rounded shape; Save and
                        // Restore drop the clip before the frame is drawn over it.
                        GraphicsState state = cg.Save();
                        cg.SetClip(mediaShape);
                        cg.DrawImage(art, new Rectangle(522, 111, 590, 393));
                        using (LinearGradientBrush shade = new LinearGradientBrush(media,
                            Color.FromArgb(215, 1, 9, 23), Color.FromArgb(0, 1, 9, 23), 0f))
                            cg.FillRectangle(shade, media);
                        cg.Restore(state);
                    }
                    Art.Frame(cg, media, false, true);
                    using (GraphicsPath tag = Art.Shape(new RectangleF(585, 148, 215, 22), 7))
                    using (SolidBrush tagFill = new SolidBrush(Color.FromArgb(210, 1, 36, 74))) cg.FillPath(tagFill, tag);
                    using (Pen tagLine = new Pen(Color.FromArgb(4, 133, 210)))
                    using (GraphicsPath tag = Art.Shape(new RectangleF(585, 148, 215, 22), 7)) cg.DrawPath(tagLine, tag);
                    using (LinearGradientBrush underline = new LinearGradientBrush(
                        new Rectangle(590, 284, 210, 2), Art.Gold, Color.Transparent, 0f))
                        cg.FillRectangle(underline, 590, 284, 210, 2);
                    // Same card rectangles as the feature buttons made in the constructor.
                    for (int i = 0; i < 4; i++)
                    {
                        RectangleF card = new RectangleF(575 + i * 134, 437, 126, 91);
                        Art.Frame(cg, card, true, false);
                        using (Pen glow = new Pen(Color.FromArgb(18, 162, 236), 2))
                            cg.DrawLine(glow, card.X + 15, card.Bottom - 1, card.Right - 15, card.Bottom - 1);
                    }
                    Art.Frame(cg, new RectangleF(13, 565, 1114, 181), true, true);
                    using (Pen divider = new Pen(Color.FromArgb(45, 87, 123)))
                    {
                        cg.DrawLine(divider, 582, 585, 582, 675);
                        cg.DrawLine(divider, 784, 585, 784, 675);
                    }
                    Art.Icon(cg, "refresh", new RectangleF(46, 591, 32, 32), Art.Cyan);
                    Art.Icon(cg, "download", new RectangleF(589, 593, 17, 17), Art.Muted);
                    Art.Icon(cg, "speed", new RectangleF(589, 621, 17, 17), Art.Muted);
                    Art.Icon(cg, "clock", new RectangleF(589, 650, 17, 17), Art.Muted);
                    Art.Frame(cg, new RectangleF(8, 8, 1123, 743), false, true);
                    Art.Gem(cg, 817, 111, 10);
                    Art.Gem(cg, 817, 422, 8);
                    Art.Gem(cg, 570, 747, 11);
                    cg.DrawImage(logo, new Rectangle(76, 14, 284, 146));
                }
                // Backdrop plus chrome, flattened so each frame starts from a single blit.
                if (sceneBase != null) sceneBase.Dispose();
                sceneBase = new Bitmap(ClientSize.Width, ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (Graphics baseGraphics = Graphics.FromImage(sceneBase))
                {
                    baseGraphics.DrawImageUnscaled(backdrop, 0, 0);
                    baseGraphics.DrawImageUnscaled(chrome, 0, 0);
                }
                if (sceneFrame != null) sceneFrame.Dispose();
                // Allocated empty here; ComposeSceneFrame fills it right after the guard is
                // released.
                sceneFrame = new Bitmap(ClientSize.Width, ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            }
            finally { building = false; }
            ComposeSceneFrame();
            RepaintScene(ClientRectangle);
        }

        /// <summary>
        /// SourceCopy replaces every pixel, alpha included, so nothing from the last frame remains.
        /// The figure slides in over 0.8 s with x = 15×(1−e)², plus parallax and a 0.65 px
        /// breathing motion; at 0.4 s e = 0.5, so x = 3.75 px. Chrome is drawn again inside the
        /// figure's clip so the panel frames stay above the knight.
        /// </summary>
        private void ComposeSceneFrame()
        {
            if (sceneFrame == null || backdrop == null) return;
            using (Graphics target = Graphics.FromImage(sceneFrame))
            {
                target.CompositingMode = CompositingMode.SourceCopy;
                target.DrawImageUnscaled(sceneBase, 0, 0);
                target.CompositingMode = CompositingMode.SourceOver;
                float entrance = preferences.ReducedMotion || fixedPhase ? 1 : Math.Min(1, (float)introClock.Elapsed.TotalSeconds / 0.8f);
                float x = (1 - entrance) * (1 - entrance) * 15;
                float breath = preferences.ReducedMotion ? 0 : (float)Math.Sin(phase * .85) * .65f;
                GraphicsState state = target.Save();
                target.SetClip(new RectangleF(0, 83 * scale, 540 * scale, 483 * scale));
                target.InterpolationMode = InterpolationMode.Bilinear;
                target.PixelOffsetMode = PixelOffsetMode.HighQuality;
                target.DrawImage(figure, new RectangleF((-8 + parallaxX - x) * scale, (95 + parallaxY + breath) * scale,
                    figure.Width, figure.Height), new RectangleF(0, 0, figure.Width, figure.Height), GraphicsUnit.Pixel);
                target.DrawImageUnscaled(chrome, 0, 0);
                target.Restore(state);
                // Particles are clipped to the left panel and the media card. Progress runs from 0
                // at y=550 to 1 at y=85. Opacity is min(6p, 6(1−p)) capped at 1, so it fades over
                // the first and last sixth of the rise; at y=500, p≈0.108 and opacity≈0.645.
                if (!preferences.ReducedMotion)
                {
                    GraphicsState particleState = target.Save();
                    target.ScaleTransform(scale, scale);
                    using (Region mask = new Region(new Rectangle(12, 83, 522, 480)))
                    {
                        mask.Union(new Rectangle(523, 112, 588, 309));
                        target.SetClip(mask, CombineMode.Replace);
                    }
                    for (int j = 0; j < 26; j++)
                    {
                        PointF point = ParticlePosition(j, phase);
                        float progress = (550 - point.Y) / 465;
                        float opacity = Math.Min(1, Math.Min(progress * 6, (1 - progress) * 6));
                        // Every fourth particle is 2.4 px and the rest 1.4 px. Core alpha is 68 +
                        // 14×(j%4), plus a faint 16-alpha halo.
                        float size = j % 4 == 0 ? 2.4f : 1.4f;
                        using (SolidBrush glow = new SolidBrush(Color.FromArgb((int)(16 * opacity), 80, 188, 246)))
                            target.FillEllipse(glow, point.X - 2, point.Y - 2, size + 4, size + 4);
                        using (SolidBrush particle = new SolidBrush(Color.FromArgb((int)((68 + j % 4 * 14) * opacity), 147, 218, 255)))
                            target.FillEllipse(particle, point.X, point.Y, size, size);
                    }
                    target.Restore(particleState);
                }
            }
        }

        /// <summary>
        /// source is in form client coordinates; that slice is drawn at the caller's origin. Before
        /// the first composition it fills with BackColor.
        /// </summary>
        public void PaintBackdrop(Graphics graphics, Rectangle source)
        {
            if (sceneFrame == null)
            {
                using (SolidBrush fallback = new SolidBrush(BackColor))
                    graphics.FillRectangle(fallback, new Rectangle(Point.Empty, source.Size));
                return;
            }
            graphics.DrawImage(sceneFrame, new Rectangle(Point.Empty, source.Size), source, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Invalidates the area and each visible child it overlaps, except the settings panel, so
        /// children that draw this backdrop repaint with the new frame.
        /// </summary>
        private void RepaintScene(Rectangle area)
        {
            Invalidate(area);
            foreach (Control child in Controls)
                if (child.Visible && child != settings && child.Bounds.IntersectsWith(area))
                    child.Invalidate();
        }

        /// <summary>
        /// A settings fade is drawn from the snapshot with cubic ease-out: 0.26 s to open and 0.2 s
        /// to close, sliding up to 9 scaled px. Example: halfway, raw 0.5 gives ease 0.875. Opening
        /// draws with alpha 0.875; closing draws with alpha 0.125.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            GraphicsState state = graphics.Save();
            try
            {
                if (sceneFrame == null) { graphics.Clear(BackColor); return; }
                graphics.DrawImageUnscaled(sceneFrame, 0, 0);
                if (modalSnapshot != null)
                {
                    double elapsed = animationClock.Elapsed.TotalSeconds - modalAt;
                    float duration = openingModal ? .26f : .2f;
                    float raw = Math.Min(1, (float)elapsed / duration);
                    float ease = 1 - (1 - raw) * (1 - raw) * (1 - raw);
                    float alpha = openingModal ? ease : 1 - ease;
                    using (ImageAttributes attributes = new ImageAttributes())
                    {
                        attributes.SetColorMatrix(new ColorMatrix { Matrix33 = alpha });
                        Rectangle destination = settingsBounds;
                        destination.Y += (int)((1 - alpha) * 9 * scale);
                        graphics.DrawImage(modalSnapshot, destination, 0, 0, modalSnapshot.Width, modalSnapshot.Height,
                            GraphicsUnit.Pixel, attributes);
                    }
                }
            }
            finally { graphics.Restore(state); }
        }

        /// <summary>
        /// Reports are flushed first so progress still shows while minimized or inactive. delta is
        /// clamped to 1–80 ms. When minimized or inactive, the bar snaps to its exact value, the
        /// fade-in is skipped, and no other animation runs.
        /// </summary>
        private void TickVisuals()
        {
            FlushReport();
            double now = animationClock.Elapsed.TotalSeconds;
            float delta = (float)Math.Min(.08, Math.Max(.001, now - lastTick));
            lastTick = now;
            if (WindowState == FormWindowState.Minimized || !active)
            {
                if (!fixedPhase) bar.SetExact();
                if (Opacity < 1) Opacity = 1;
                return;
            }
            bool reduced = preferences.ReducedMotion;
            foreach (IceButton button in buttons) button.Animate(delta, reduced);
            if (settings.Visible) settings.Animate(delta, reduced);
            bar.Animate(delta);
            if (newsFade < 1)
            {
                newsFade = reduced ? 1 : Math.Min(1, newsFade + delta / .24f);
                newsTitle.Alpha = newsFade;
                newsText.Alpha = newsFade;
            }
            if (modalSnapshot != null)
            {
                Invalidate(Rectangle.Inflate(settingsBounds, 0, 12));
                // When the fade ends the snapshot is dropped. Opening then shows the real panel
                // and focuses its first control; closing restores news z-order and focus to the
                // gear button.
                if (now - modalAt > (openingModal ? .26 : .2))
                {
                    modalSnapshot.Dispose();
                    modalSnapshot = null;
                    if (openingModal)
                    {
                        settings.Visible = true;
                        settings.BringToFront();
                        settings.SelectNextControl(null, true, true, true, true);
                    }
                    else
                    {
                        BringNewsToFront();
                        settingsButton.Focus();
                    }
                    Invalidate(Rectangle.Inflate(settingsBounds, 0, 12));
                }
            }
            if (!fixedPhase && !reduced)
            {
                phase += delta;
                AdvanceAtmosphere(phase);
                // The scene is recomposed at most every 0.014 s. Only the figure area and the
                // media card are repainted, since nothing else moves.
                if (now - ambientAt > .014)
                {
                    ambientAt = now;
                    ComposeSceneFrame();
                    RepaintScene(new Rectangle(0, (int)(80 * scale), (int)(536 * scale), (int)(486 * scale)));
                    RepaintScene(new Rectangle((int)(522 * scale), (int)(110 * scale), (int)(591 * scale), (int)(312 * scale)));
                    bar.Phase = phase;
                    // The bar repaints only while partly filled, and the play button pulses only
                    // once ready.
                    if (bar.Value > 0 && bar.Value < 1000) bar.Invalidate();
                    if (ready) { play.Pulse = phase * .8f; play.Invalidate(); }
                }
            }
            // Fades the window in over the first 0.8 s after Shown. In every other case opacity is
            // forced to 1.
            if (!fixedPhase && !reduced && introClock.IsRunning && introClock.ElapsedMilliseconds < 800)
                Opacity = Math.Min(1, introClock.Elapsed.TotalSeconds / .8);
            else if (Opacity < 1) Opacity = 1;
        }

        /// <summary>
        /// Slow sines give a horizontal drift of ±2.1 px and a vertical drift of ±1.45 px, with
        /// different periods so the motion does not repeat quickly.
        /// </summary>
        private void AdvanceAtmosphere(float seconds)
        {
            parallaxX = (float)Math.Sin(seconds * .26) * 2.1f;
            parallaxY = (float)Math.Sin(seconds * .38) * 1.45f;
        }

        /// <summary>
        /// Positions depend only on index and time, so a fixed phase always gives the same frame.
        /// Speed is 7 + (index%5)×1.5 px/s. Example: index 3 at 10 s gives travel (237 + 115) % 465
        /// = 352, so y = 198 and x = 20 + 519 + sin(5)×6 ≈ 533.2.
        /// </summary>
        private static PointF ParticlePosition(int index, float seconds)
        {
            float travel = (index * 79 + seconds * (7 + index % 5 * 1.5f)) % 465;
            return new PointF(20 + (index * 173 % 1080) + (float)Math.Sin(seconds * .2 + index) * 6, 550 - travel);
        }

        /// <summary>
        /// Keeps the news labels above the other controls in z-order; it is called again after the
        /// settings panel closes.
        /// </summary>
        private void BringNewsToFront()
        {
            newsTitle.BringToFront();
            newsText.BringToFront();
            sectionLabel.BringToFront();
            newsFooter.BringToFront();
            slideLabel.BringToFront();
        }

        /// <summary>
        /// Freezes the scene at a given phase: animation stops advancing, the fade-ins are
        /// complete, and the bar snaps to its value.
        /// </summary>
        public void SetAnimationPhase(float value)
        {
            fixedPhase = true;
            phase = value;
            if (!preferences.ReducedMotion) AdvanceAtmosphere(value);
            bar.Phase = value;
            bar.SetExact();
            newsFade = 1;
            newsTitle.Alpha = 1;
            newsText.Alpha = 1;
            Opacity = 1;
            ComposeSceneFrame();
            RepaintScene(ClientRectangle);
        }

        /// <summary>
        /// Page 0 returns to the first carousel slide. Page 1 shows the feed notes, or a
        /// placeholder when there are none. Pages 2 to 4 show fixed texts. headings is indexed like
        /// the navigation buttons.
        /// </summary>
        private void SelectPage(int index)
        {
            selectedPage = index;
            for (int i = 0; i < navigation.Count; i++) { navigation[i].Selected = i == index; navigation[i].Invalidate(); }
            if (index == 0) { slide = 0; SetSlide(); return; }
            string[] headings = { "INÍCIO", "ÚLTIMAS NOTÍCIAS", "EVENTOS", "RANKINGS", "COMUNIDADE" };
            sectionLabel.Text = headings[index];
            if (index == 1)
            {
                newsTitle.Text = "Notícias do\nMU Solrovik";
                newsText.Text = lastNotes ?? "As notícias serão exibidas aqui\nquando o catálogo de atualizações\nestiver disponível.";
            }
            else
            {
                newsTitle.Text = index == 2 ? "O chamado\npara a batalha" :
                    index == 3 ? "Seu nome entre\nas lendas" : "Um mundo.\nMuitas histórias.";
                newsText.Text = index == 2 ? "A programação oficial será exibida\nquando for disponibilizada pela\nequipe do MU Solrovik." :
                    index == 3 ? "O ranking será disponibilizado\nquando a fonte oficial estiver\nconfigurada." :
                    "Os canais oficiais serão exibidos\nquando forem configurados pela\nequipe do MU Solrovik.";
            }
            newsFooter.Text = "MU SOLROVIK";
            FadeNews();
        }

        private void ChangeSlide(int step)
        {
            // Adding the length before the modulo keeps a negative step in range: slide 0 with
            // step −1 gives (0 − 1 + 3) % 3 = 2.
            slide = (slide + step + titles.Length) % titles.Length;
            selectedPage = 0;
            for (int i = 0; i < navigation.Count; i++) { navigation[i].Selected = i == 0; navigation[i].Invalidate(); }
            SetSlide();
        }

        /// <summary>
        /// Shows the current slide with its dot pattern. The footer is empty outside preview, which
        /// clears any version line set by RunUpdate.
        /// </summary>
        private void SetSlide()
        {
            sectionLabel.Text = "NOTÍCIAS EM DESTAQUE";
            newsTitle.Text = titles[slide];
            newsText.Text = summaries[slide];
            slideLabel.Text = slide == 0 ? "●  ○  ○" : slide == 1 ? "○  ●  ○" : "○  ○  ●";
            newsFooter.Text = preview ? "PRÉVIA VISUAL" : "";
            FadeNews();
        }

        /// <summary>
        /// Hides both news labels at once; TickVisuals raises them back to full over 0.24 s.
        /// </summary>
        private void FadeNews()
        {
            newsFade = 0;
            newsTitle.Alpha = 0;
            newsText.Alpha = 0;
        }

        /// <summary>
        /// Card 0 opens Events and card 1 Rankings. Cards 2 and 3 open the news page and then
        /// replace its text; the fade started by SelectPage still covers the new text.
        /// </summary>
        private void ShowFeature(int index)
        {
            SelectPage(index == 0 ? 2 : index == 1 ? 3 : 1);
            if (index >= 2) { newsTitle.Text = index == 2 ? "Evolua.\nEscreva sua história." : "Conquiste\nseu legado."; newsText.Text = index == 2 ? "Acompanhe as novidades e confira\nos arquivos do seu cliente antes\nde entrar no mundo de MU Solrovik." : "Os detalhes de premiações serão\ndivulgados nos canais oficiais\ndo MU Solrovik."; }
        }

        /// <summary>
        /// Speed is an average since the download clock started, with elapsed time floored at 0.1
        /// s. Time left is capped at 359,999 s (99:59:59). Hours are formatted separately because
        /// the TimeSpan format shows only minutes and seconds. Example: 50 MiB after 10 s is 5.0
        /// MB/s, and with 150 MiB total the time left is 20 s, shown as "00:00:20".
        /// </summary>
        private void ReportTransfer(long received, long total, double seconds)
        {
            double speed = received / Math.Max(.1, seconds);
            lock (reportLock)
            {
                reportTransfer = (received / 1048576.0).ToString("0.0") + " / " + (total / 1048576.0).ToString("0.0") + " MB";
                reportSpeed = (speed / 1048576.0).ToString("0.0") + " MB/s";
                // A speed of zero, as when nothing has arrived yet, gives −1, which shows the
                // calculating text.
                double left = speed > 0 ? Math.Max(0, Math.Min(359999, (total - received) / speed)) : -1;
                reportEta = left >= 0 ? ((int)left / 3600).ToString("00") + TimeSpan.FromSeconds(left).ToString(@"\:mm\:ss") : "Calculando…";
            }
        }

        /// <summary>
        /// "ready" and "idle" are recognized; any other state shows a mid-download sample. Report
        /// flushes at once on the UI thread, so the label texts set afterwards replace the flushed
        /// values.
        /// </summary>
        private void ShowPreview(string state)
        {
            retry.Enabled = false;
            cancel.Visible = false;
            folder.Text = "PRÉVIA INTERATIVA • SEM DOWNLOADS • F10: CONFIGURAÇÕES";
            if (state == "ready")
            {
                ready = true;
                play.Enabled = true;
                Report("Tudo pronto para jogar", "Arquivos verificados. Boa jornada!", 1000);
                transfer.Text = "678,2 / 678,2 MB";
                speedText.Text = "Concluído";
                eta.Text = "Pronto para jogar";
            }
            else if (state == "idle")
            {
                config = new Config();
                Idle();
            }
            else
            {
                ready = false;
                play.Enabled = false;
                Report("Atualização do Jogo", "Baixando arquivos… (3/7) • prévia", 420);
                transfer.Text = "284,6 / 678,2 MB";
                speedText.Text = "11,4 MB/s";
                eta.Text = "00:00:34";
            }
        }

        /// <summary>
        /// Opens or closes the settings panel depending on settingsOpen.
        /// </summary>
        private void ToggleSettings()
        {
            if (settingsOpen) HideSettings();
            else OpenSettings();
        }

        /// <summary>
        /// Ignored while a fade is running. The panel is reloaded and returned to its cached
        /// bounds. With reduced motion it appears at once; otherwise it fades in from a snapshot.
        /// </summary>
        private void OpenSettings()
        {
            if (modalSnapshot != null) return;
            settings.Reload();
            settingsOpen = true;
            settingsButton.Selected = true;
            settingsButton.Invalidate();
            settings.Bounds = settingsBounds;
            if (preferences.ReducedMotion)
            {
                settings.Show();
                settings.BringToFront();
                settings.SelectNextControl(null, true, true, true, true);
            }
            else StartModal(true);
        }

        /// <summary>
        /// Ignored when already closed or mid-fade. With reduced motion the panel hides at once and
        /// its area is repainted.
        /// </summary>
        private void HideSettings()
        {
            if (!settingsOpen || modalSnapshot != null) return;
            settingsOpen = false;
            settingsButton.Selected = false;
            settingsButton.Invalidate();
            if (preferences.ReducedMotion)
            {
                settings.Hide();
                settingsButton.Focus();
                Invalidate(settingsBounds);
            }
            else StartModal(false);
        }

        /// <summary>
        /// The panel must be visible for DrawToBitmap to render it, so it is shown, captured and
        /// hidden again. TickVisuals shows the real panel when an opening fade ends.
        /// </summary>
        private void StartModal(bool opening)
        {
            openingModal = opening;
            settings.Visible = true;
            settings.BringToFront();
            modalSnapshot = new Bitmap(settings.Width, settings.Height);
            settings.DrawToBitmap(modalSnapshot, settings.ClientRectangle);
            settings.Visible = false;
            modalAt = animationClock.Elapsed.TotalSeconds;
            Invalidate(settingsBounds);
        }

        /// <summary>
        /// Drops any running fade and shows the panel at once, skipping the motion preference and
        /// the fade.
        /// </summary>
        public void ShowSettingsImmediate()
        {
            if (modalSnapshot != null)
            {
                modalSnapshot.Dispose();
                modalSnapshot = null;
            }
            settings.Reload();
            settingsOpen = true;
            settings.Show();
            settings.BringToFront();
            settingsButton.Selected = true;
        }

        /// <summary>
        /// Stops the timer before the bitmaps are disposed, so no tick composes into a disposed
        /// bitmap.
        /// </summary>
        private void DisposeVisuals()
        {
            animation.Stop();
            animation.Dispose();
            tips.Dispose();
            art.Dispose();
            knight.Dispose();
            logo.Dispose();
            if (backdrop != null) backdrop.Dispose();
            if (figure != null) figure.Dispose();
            if (chrome != null) chrome.Dispose();
            if (sceneBase != null) sceneBase.Dispose();
            if (sceneFrame != null) sceneFrame.Dispose();
            if (modalSnapshot != null) modalSnapshot.Dispose();
        }

        /// <summary>
        /// While settings are open, Tab and Shift+Tab cycle only through the panel's controls,
        /// wrapping at the ends.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (settingsOpen && (keyData & Keys.KeyCode) == Keys.Tab)
            {
                settings.SelectNextControl(FocusedChild(settings), (keyData & Keys.Shift) == 0, true, true, true);
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// Depth-first search for the focused control. It returns null when nothing in the panel
        /// has focus, and SelectNextControl then starts from the first control.
        /// </summary>
        private static Control FocusedChild(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child.Focused) return child;
                if (child.ContainsFocus) return FocusedChild(child);
            }
            return null;
        }
    }
}
