/*
 * Drives the launcher window from the state of a LauncherEngine, turning each engine state and
 * progress report into hero text, a status line, detail lines, a progress bar and two buttons.
 * Engine events and the L.Changed event only post a refresh request to the dispatcher. Refresh
 * copies the engine's state into a ViewSnapshot and Render maps that snapshot onto bindable
 * properties, so every view property is set in one place. User commands start refreshes, updates,
 * launches, self-updates, first-run installs, folder changes and uninstalls. One
 * CancellationTokenSource ties them together: it exists only while RunUpdateAsync runs, and it
 * blocks a second update and lets pause, cancel and window close stop the running one. A preview
 * mode skips engine-driven refreshes so ApplyPreview can render fixed sample snapshots.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SolvaTro.Core;

namespace SolvaTro.UI
{
    public sealed class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Raw launch arguments: AutoUpdate, Options, SelfUpdatedFrom and Raw steer startup,
        /// self-update restarts and install restarts.
        /// </summary>
        private readonly LaunchArgs _args;
        /// <summary>
        /// Shared path set; ChooseGameDirAsync and InstallFromWizard write GameDir here, so the
        /// engine, built on the same object, sees the change.
        /// </summary>
        private readonly LauncherPaths _paths;
        /// <summary>
        /// Persisted settings, saved to _paths.SettingsFile whenever a setting or the game folder
        /// changes.
        /// </summary>
        private readonly Settings _settings;
        /// <summary>
        /// Owns the launcher state machine; this view model reads its State, Channel, Installed and
        /// LastError and calls it for every operation.
        /// </summary>
        private readonly LauncherEngine _engine;
        /// <summary>
        /// Dispatcher of the thread that built this object, so the constructor must run on the UI
        /// thread for Post and the news rebuild to land there.
        /// </summary>
        private readonly Dispatcher _ui;

        /// <summary>
        /// Non-null only while RunUpdateAsync is running; it blocks a second update, marks the view
        /// model busy for external requests, and is cancelled by pause, cancel, uninstall and
        /// window close.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>
        ///  User pressed Pause/Cancel. Pause keeps the .partial
        ///  files for resume; Cancel discards the download (explicit verify — it is interrupted by design).
        ///</summary>
        private bool _cancelRequested;
        /// <summary>
        /// Set when an update starts and cleared by each refresh; an Error retry reads it to decide
        /// whether to resume updating after refreshing.
        /// </summary>
        private bool _lastOpWasUpdate;
        /// <summary>
        /// True while a user-started verify runs; it turns Pause into Cancel and keeps the hero
        /// from offering an update during that verify.
        /// </summary>
        private bool _explicitVerify;
        /// <summary>
        /// True while InstallFromWizard works; it disables the wizard's Install button and changes
        /// its status text.
        /// </summary>
        private bool _firstRunBusy;
        /// <summary>
        /// One-off message that replaces the status line with a warning; a state change other than
        /// Error clears it, and so does the start of an update.
        /// </summary>
        private string? _notice;

        /// <summary>
        ///  Latest progress, published from other threads.
        ///  volatile: read by the UI refresh.
        ///</summary>
        private volatile TransferProgress? _lastProgress;
        // Post() coalesces refresh requests onto the dispatcher; Refresh/Render must stay dispatcher-only.
        private int _refreshQueued;
        /// <summary>
        /// Whether the first-run wizard is shown instead of the normal view; fixed at construction
        /// and changed later only by ApplyPreview.
        /// </summary>
        private bool _isFirstRun;
        /// <summary>
        /// Game folder proposed or chosen in the wizard; InstallFromWizard normalizes and validates
        /// it before it is used.
        /// </summary>
        private string? _firstRunFolder;
        private string? _firstRunError;
        private string? _firstRunWarning;
        private bool _hasNews;
        private bool _isSettingsOpen;
        /// <summary>
        /// Fixed folder text for preview mode; when set, GameDirText shows it instead of the real
        /// path.
        /// </summary>
        private string? _previewGameDir;
        private bool _settingsIdle;
        private bool _progressVisible;
        private bool _progressIndeterminate;
        private double _progressPercent;
        private bool _detailMono;
        private bool _secondaryVisible;
        /// <summary>
        /// Full news list kept so RebuildNews can rebuild the visible items after a language change
        /// without loading again.
        /// </summary>
        private List<NewsItem> _newsItems = new List<NewsItem>();


        /// <summary>
        /// In preview mode Refresh does nothing and settings are never saved, so only snapshots
        /// from ApplyPreview are rendered.
        /// </summary>
        public bool IsPreview { get; }
        public Window? Owner { get; set; }
        public Strings T { get; } = new Strings();
        private string _heroTitle = "";
        private string _heroSubtitle = "";
        private bool _firstRunIdle = true;
        private string _spaceNeed = "—";
        private string _spaceFreeLabel = "";
        private string _spaceFree = "—";
        private bool _desktopShortcut = true;
        public ObservableCollection<NewsItemVm> News { get; } = new ObservableCollection<NewsItemVm>();
        private string _statusText = "";
        private string _statusKind = "Normal";
        private string _statusRight = "";
        private string[] _detailItems = new string[0];
        private string _primaryLabel = "";
        private string _secondaryLabel = "";
        private bool _primaryVisible = true;
        private bool _primaryEnabled = true;


        /// <summary>
        /// Wires engine events to the coalesced refresh, chooses the wizard folder, builds the
        /// commands and renders once; StartAsync must be called afterwards to begin the real work.
        /// </summary>
        public MainViewModel(LaunchArgs args, LauncherPaths paths, Settings settings, bool firstRun, bool preview = false)
        {
            _args = args;
            _paths = paths;
            _settings = settings;
            IsPreview = preview;
            // Captured here, so every later BeginInvoke or InvokeAsync runs on the constructing
            // thread.
            _ui = Dispatcher.CurrentDispatcher;
            _engine = new LauncherEngine(args.Options, paths, settings);
            if (args.AutoUpdate)
            {
                // Started for an update: wait up to 15 s for the game to exit.
                _engine.GameExitWait = TimeSpan.FromSeconds(15);
            }
            // Any state other than Error clears the notice, so a message such as the game-started
            // hint lasts only until the next real state change.
            _engine.StateChanged += s => { if (s != LauncherState.Error) _notice = null; Post(); };
            // Progress is only stored here; the coalesced refresh picks up the newest value, so
            // many reports from worker threads cost at most one pending render.
            _engine.Progress += p => { _lastProgress = p; Post(); };
            // A language change rebuilds the T texts, the news titles and the whole view on the
            // dispatcher, because the event may be raised from any thread.
            L.Changed += () => { _ui.BeginInvoke(new Action(() => { T.Refresh(); RebuildNews(); Refresh(); })); };
            _isFirstRun = firstRun;
            // A default game dir that breaks the path rules is replaced by the short proposal on first run.
            _firstRunFolder = firstRun
                ? (Installer.CheckGameDirRules(paths.GameDir, paths.InstallRoot) == null ? paths.GameDir : Installer.ShortGameDirProposal)
                : paths.GameDir;
            // Only on first run, and only when the proposal replaced the default folder, is the
            // substitution logged.
            if (firstRun && _firstRunFolder != paths.GameDir)
            {
                Log.Warn("default game dir '" + paths.GameDir + "' does not fit the path budget; proposing " + _firstRunFolder);
            }
            // Fire-and-forget: OnPrimaryAsync catches its own failures and reports them through
            // the engine.
            PrimaryCommand = new RelayCommand(() =>
            {
                _ = OnPrimaryAsync();
            }, null);
            SecondaryCommand = new RelayCommand(OnSecondary, null);
            ToggleSettingsCommand = new RelayCommand(() => { IsSettingsOpen = !IsSettingsOpen; }, null);
            OpenGameFolderCommand = new RelayCommand(OpenGameFolder, null);
            VerifyCommand = new RelayCommand(() => { IsSettingsOpen = false; _ = RunUpdateAsync(verify: true); }, null);
            UninstallCommand = new RelayCommand(Uninstall, null);
            OpenTelegramCommand = new RelayCommand(() => OpenUrl(TelegramUrl), null);
            ChangeFolderCommand = new RelayCommand(ChangeFolder, null);
            // Raises the settings-bound properties once so the view picks up the loaded channel,
            // language and close-on-launch values.
            SyncSettingsProps();
            // Cached news is shown at once for a normal start; the wizard and preview start
            // without news.
            if (!firstRun && !preview)
            {
                _newsItems = NewsFeed.LoadCached(paths);
                RebuildNews();
            }
            // First render from whatever the engine holds before any refresh; StartAsync follows
            // with the network work.
            Refresh();
        }

        // ---------------- properties ----------------

        public bool IsFirstRun
        {
            get { return _isFirstRun; }
            // The gear and news column are the inverse of the wizard flag, so they are raised only
            // when the flag really changes.
            private set { if (Set(ref _isFirstRun, value)) { Raise(nameof(ShowGear)); Raise(nameof(ShowNewsColumn)); } }
        }
        public bool ShowGear => !IsFirstRun;
        public bool ShowNewsColumn => !IsFirstRun;

        public string HeroTitle { get { return _heroTitle; } private set { Set(ref _heroTitle, value); } }
        public string HeroSubtitle { get { return _heroSubtitle; } private set { Set(ref _heroSubtitle, value); } }

        public string? FirstRunFolder
        {
            get { return _firstRunFolder; }
            // Choosing another wizard folder recomputes the synced-folder warning and the needed
            // and free space for its volume.
            set { if (Set(ref _firstRunFolder, value)) UpdateSpaceInfo(); }
        }
        public bool FirstRunIdle { get { return _firstRunIdle; } private set { Set(ref _firstRunIdle, value); } }
        public string SpaceNeed { get { return _spaceNeed; } private set { Set(ref _spaceNeed, value); } }
        public string SpaceFreeLabel { get { return _spaceFreeLabel; } private set { Set(ref _spaceFreeLabel, value); } }
        public string SpaceFree { get { return _spaceFree; } private set { Set(ref _spaceFree, value); } }
        public bool DesktopShortcut { get { return _desktopShortcut; } set { Set(ref _desktopShortcut, value); } }
        public string? FirstRunError
        {
            get { return _firstRunError; }
            private set { if (Set(ref _firstRunError, value)) Raise(nameof(HasFirstRunError)); }
        }
        public bool HasFirstRunError => !string.IsNullOrEmpty(FirstRunError);
        public string? FirstRunWarning
        {
            get { return _firstRunWarning; }
            private set { if (Set(ref _firstRunWarning, value)) Raise(nameof(HasFirstRunWarning)); }
        }
        public bool HasFirstRunWarning => !string.IsNullOrEmpty(FirstRunWarning);

        public bool HasNews { get { return _hasNews; } private set { Set(ref _hasNews, value); } }
        /// <summary>
        /// Prefers the link published by the loaded channel and falls back to a fixed URL while no
        /// channel is known or it has no link.
        /// </summary>
        public string TelegramUrl => (_engine.Channel != null ? _engine.Channel.TelegramLink : null) ?? "https://t.me/example_channel";
        public bool IsSettingsOpen { get { return _isSettingsOpen; } set { Set(ref _isSettingsOpen, value); } }

        /// <summary>
        /// Render raises this on every pass, because ChooseGameDirAsync and the engine can change
        /// _paths.GameDir without a notification.
        /// </summary>
        public string GameDirText => _previewGameDir ?? _paths.GameDir;
        public bool SettingsIdle { get { return _settingsIdle; } private set { Set(ref _settingsIdle, value); } }

        /// <summary>
        /// Only a true value acts, so when the view sets the other option to false nothing happens;
        /// the pair behaves as exclusive choices.
        /// </summary>
        public bool ChannelRelease
        {
            get { return _engine.ChannelName == "release"; }
            set { if (value) ChangeChannel("release"); }
        }

        public bool ChannelBeta
        {
            get { return _engine.ChannelName == "beta"; }
            set { if (value) ChangeChannel("beta"); }
        }

        public bool CloseOnLaunch
        {
            get { return _settings.CloseOnLaunch; }
            set
            {
                // Unchanged values return early, so the settings file is written only on a real
                // toggle.
                if (_settings.CloseOnLaunch == value)
                    return;
                _settings.CloseOnLaunch = value;
                SaveSettings();
                Raise(nameof(CloseOnLaunch));
            }
        }

        public bool LangAuto
        {
            // Automatic language is stored as an empty Language; like the channel pair, only a
            // true value from the view changes anything.
            get { return _settings.Language == ""; }
            set { if (value) ChangeLanguage(""); }
        }

        public bool LangRu
        {
            get { return _settings.Language == "ru"; }
            set { if (value) ChangeLanguage("ru"); }
        }

        public bool LangEn
        {
            get { return _settings.Language == "en"; }
            set { if (value) ChangeLanguage("en"); }
        }

        public string StatusText { get { return _statusText; } private set { Set(ref _statusText, value); } }
        public string StatusKind { get { return _statusKind; } private set { Set(ref _statusKind, value); } }
        public string StatusRight { get { return _statusRight; } private set { Set(ref _statusRight, value); } }
        public bool ProgressVisible { get { return _progressVisible; } private set { Set(ref _progressVisible, value); } }
        public bool ProgressIndeterminate { get { return _progressIndeterminate; } private set { Set(ref _progressIndeterminate, value); } }
        public double ProgressPercent { get { return _progressPercent; } private set { Set(ref _progressPercent, value); } }

        public string[] DetailItems
        {
            get { return _detailItems; }
            private set
            {
                // Compares contents rather than array references, because Render builds a new
                // array each pass; equal lines raise no change and do not rebind the list.
                if (!_detailItems.SequenceEqual(value))
                {
                    _detailItems = value;
                    Raise(nameof(DetailItems));
                    Raise(nameof(HasDetails));
                }
            }
        }

        public bool HasDetails => _detailItems.Length != 0;
        public bool DetailMono { get { return _detailMono; } private set { Set(ref _detailMono, value); } }
        public string PrimaryLabel { get { return _primaryLabel; } private set { Set(ref _primaryLabel, value); } }
        public string SecondaryLabel { get { return _secondaryLabel; } private set { Set(ref _secondaryLabel, value); } }

        public bool PrimaryVisible
        {
            get { return _primaryVisible; }
            private set { if (Set(ref _primaryVisible, value)) Raise(nameof(PrimaryMargin)); }
        }

        public bool PrimaryEnabled { get { return _primaryEnabled; } private set { Set(ref _primaryEnabled, value); } }

        public bool SecondaryVisible
        {
            get { return _secondaryVisible; }
            private set { if (Set(ref _secondaryVisible, value)) Raise(nameof(PrimaryMargin)); }
        }
        /// <summary>
        /// An 11-unit left gap separates the primary button from the secondary one only when both
        /// are visible; either setter raises this property.
        /// </summary>
        public Thickness PrimaryMargin => new Thickness(SecondaryVisible && PrimaryVisible ? 11 : 0, 0, 0, 0);

        // ---------------- commands ----------------

        public ICommand PrimaryCommand { get; }
        public ICommand SecondaryCommand { get; }
        public ICommand ToggleSettingsCommand { get; }
        public ICommand OpenGameFolderCommand { get; }
        public ICommand VerifyCommand { get; }
        public ICommand UninstallCommand { get; }
        public ICommand OpenTelegramCommand { get; }
        public ICommand ChangeFolderCommand { get; }

        // ------------------------------- refresh -------------------------------

        private void Post()
        {
            // Exchange returns the old flag: when it was already 1 a refresh is already queued and
            // this request merges into it.
            if (Interlocked.Exchange(ref _refreshQueued, 1) == 1)
                return;
            _ui.BeginInvoke((Action)(() =>
            {
                // The flag is cleared before rendering, so a report that arrives during Refresh
                // queues one more pass and the last progress is never lost.
                Interlocked.Exchange(ref _refreshQueued, 0);
                Refresh();
            }));
        }

        private void Refresh()
        {
            // Preview mode keeps the sample snapshot on screen instead of replacing it with engine
            // state.
            if (IsPreview)
                return;
            // Everything Render needs is read here on the dispatcher, so Render itself never
            // touches the engine and can be fed fixed snapshots.
            Render(new ViewSnapshot
            {
                State = _engine.State,
                FirstRun = IsFirstRun,
                FirstRunBusy = _firstRunBusy,
                RepairNeeded = _engine.RepairNeeded,
                HasInstall = _engine.Installed != null,
                InstalledVersion = _engine.Installed?.Version,
                ChannelVersion = _engine.Channel?.Game.Version,
                DownloadSize = _engine.Channel?.Game.DownloadSize,
                Progress = _lastProgress,
                ErrorMessage = _engine.LastError?.UserMessage,
                ErrorCode = _engine.LastError?.Code,
                ExplicitVerify = _explicitVerify,
                Notice = _notice,
            });
        }

        /// <summary>
        /// One (state, progress) -> window title/status/detail/progress/buttons
        /// </summary>
        public void Render(ViewSnapshot s)
        {
            // Pure mapping from one snapshot to the view properties; each output starts from a
            // default, is set by the wizard branch or the state switch, and is assigned once at
            // the end.
            LauncherState state = s.State;
            string? version = s.ChannelVersion;
            // States in which an update is pending or running; a verify counts only when the
            // engine started it, so a user-started verify of a current install keeps the default
            // hero.
            bool updateActionable = state == LauncherState.Downloading || state == LauncherState.Paused
                || state == LauncherState.Applying || state == LauncherState.UpdateAvailable
                || state == LauncherState.NotInstalled
                || (state == LauncherState.Verifying && !s.ExplicitVerify);
            // Hero choice example: UpdateAvailable with ChannelVersion "1.3.8", an install and no
            // repair gives the update title; the same state without an install gives the install
            // title; repair or an unknown version falls to the default.
            if (s.FirstRun)
            {
                HeroTitle = Upper(L.S("hero_welcome"));
                HeroSubtitle = L.S("hero_welcome_sub");
            }
            else if (updateActionable && version != null && !s.RepairNeeded && s.HasInstall)
            {
                HeroTitle = Upper(L.F("hero_update", version));
                HeroSubtitle = L.S("hero_update_sub");
            }
            else if (updateActionable && version != null && !s.HasInstall)
            {
                HeroTitle = Upper(L.F("hero_install", version));
                HeroSubtitle = L.S("hero_install_sub");
            }
            else
            {
                HeroTitle = Upper(L.S("hero_default"));
                HeroSubtitle = L.S("hero_default_sub");
            }
            // Defaults describe a waiting view: no progress bar, a disabled primary button with
            // the btn_wait text, and no secondary button; a switch case that sets nothing keeps
            // them.
            string statusKind = "Normal";
            string right = "";
            bool progress = false;
            bool progIndet = false;
            bool mono = false;
            double pct = 0;
            List<string> details = new List<string>();
            string primary = L.S("btn_wait");
            bool primaryEnabled = false;
            bool hasSecondary = false;
            bool hasPrimary = true;
            string secondary = "";
            TransferProgress? p = s.Progress;
            // ---------------- first-run wizard ----------------
            // The only visible button is "Install", disabled while busy.
            string status;
            // The wizard ignores most engine states and shows only install readiness; with no
            // channel version, outside Checking and while idle, the text is the offline-setup one
            // with a warning.
            if (s.FirstRun)
            {
                status = s.FirstRunBusy
                    ? L.S("wizard_installing")
                    : version != null
                        ? L.S("status_ready_to_install")
                        : (state == LauncherState.Checking
                            ? L.S("state_checking")
                            : L.S("status_offline_setup"));
                if (version == null && state != LauncherState.Checking && !s.FirstRunBusy)
                    statusKind = "Warn";
                right = version ?? "";
                // The download size is listed only when the channel published one.
                if (s.DownloadSize is long wizardSize)
                    details.Add(L.F("detail_download_size", L.Bytes(wizardSize)));
                primary = L.S("btn_install");
                primaryEnabled = !s.FirstRunBusy;
            }
            else
            {
                // Normal view: each engine state sets its own status, progress style and buttons.
                switch (state)
                {
                    case LauncherState.Checking:
                        status = L.S("state_checking");
                        progress = true;
                        progIndet = true;
                        break;
                    case LauncherState.NotInstalled:
                        status = L.S("state_not_installed");
                        right = version ?? "";
                        if (s.DownloadSize is long nSize)
                            details.Add(L.F("detail_download_size", L.Bytes(nSize)));
                        primary = L.S("btn_install");
                        primaryEnabled = true;
                        break;
                    case LauncherState.UpdateAvailable:
                        // A repair shows a warning and the repair label; otherwise the label
                        // depends on whether a game is installed yet.
                        if (s.RepairNeeded)
                        {
                            status = L.S("state_repair_needed");
                            statusKind = "Warn";
                            primary = L.S("btn_repair");
                        }
                        else
                        {
                            status = L.S("status_update_available");
                            primary = s.HasInstall ? L.S("btn_update") : L.S("btn_install");
                        }
                        right = version ?? "";
                        AddVersions(ref details, ref mono, s);
                        primaryEnabled = true;
                        break;
                    case LauncherState.Downloading:
                    case LauncherState.Verifying:
                        // Hashing progress or the Verifying state reads as verifying, copying
                        // progress as copying, and anything else as a download of the update or of
                        // the full game.
                        if (p?.Phase == ProgressPhase.Hashing || state == LauncherState.Verifying)
                        {
                            status = L.S("state_verifying");
                        }
                        else if (p?.Phase == ProgressPhase.Copying)
                        {
                            status = L.S("state_copying");
                        }
                        else
                        {
                            status = s.HasInstall ? L.S("status_downloading_update") : L.S("status_downloading_game");
                        }
                        progress = true;
                        // While a transfer runs the primary button is hidden and only Pause or
                        // Cancel shows.
                        FillBytes(ref pct, ref right, ref progIndet, ref details, p, withSpeed: true);
                        hasPrimary = false;
                        hasSecondary = true;
                        // Cancel shows under the same condition OnSecondary uses to set
                        // _cancelRequested, so the button text matches what pressing it does.
                        secondary = s.ExplicitVerify || state == LauncherState.Verifying ? L.S("btn_cancel") : L.S("btn_pause");
                        break;
                    case LauncherState.Paused:
                        status = L.S("state_paused");
                        progress = true;
                        // Speed and ETA are left out while paused, and the bar is forced
                        // determinate, so a pause without progress shows an empty bar at zero
                        // rather than a spinning one.
                        FillBytes(ref pct, ref right, ref progIndet, ref details, p, withSpeed: false);
                        progIndet = false;
                        primary = L.S("btn_continue");
                        primaryEnabled = true;
                        hasSecondary = true;
                        secondary = L.S("btn_cancel");
                        break;
                    case LauncherState.Applying:
                        status = L.S("state_applying");
                        progress = true;
                        // Applying with a known total shows a percentage; otherwise the bar is indeterminate.
                        if (p != null && p.Phase == ProgressPhase.Applying && p.Total > 0)
                        {
                            pct = p.Fraction * 100.0;
                            // Floor rather than rounding: pct 62.7 shows "62%", and 99.9 shows
                            // "99%", so 100% appears only at the very end.
                            right = ((int)Math.Floor(pct)).ToString(CultureInfo.InvariantCulture) + "%";
                        }
                        else
                        {
                            progIndet = true;
                        }
                        break;
                    // Ready and Offline both allow Play; Offline differs only by the warning
                    // colour and text.
                    case LauncherState.Ready:
                        status = L.S("status_ready");
                        statusKind = "Ok";
                        AddVersions(ref details, ref mono, s);
                        primary = L.S("btn_play");
                        primaryEnabled = true;
                        break;
                    case LauncherState.Offline:
                        status = L.S("status_offline");
                        statusKind = "Warn";
                        AddVersions(ref details, ref mono, s);
                        primary = L.S("btn_play");
                        primaryEnabled = true;
                        break;
                    case LauncherState.Error:
                        status = s.ErrorMessage ?? L.S("err_internal");
                        statusKind = "Error";
                        details.Add(L.S("hint_log"));
                        // An invalid game folder makes the primary button a folder chooser; every
                        // other error offers a retry, which OnPrimaryAsync handles the same way.
                        primary = s.ErrorCode == ErrorCode.InvalidGameDir ? L.S("btn_choose_folder") : L.S("btn_retry");
                        primaryEnabled = true;
                        break;
                    case LauncherState.SelfUpdating:
                        status = L.S("state_self_updating");
                        progress = true;
                        progIndet = true;
                        break;
                    case LauncherState.Uninstalling:
                        status = L.S("state_uninstalling");
                        progress = true;
                        progIndet = true;
                        break;
                    // An unlisted state shows its enum name and keeps the default waiting buttons.
                    default:
                        status = state.ToString();
                        break;
                }
            }
            // ---------------- notice / status line ----------------
            if (!string.IsNullOrEmpty(s.Notice))
            {
                // A notice overrides the status of every state, the wizard included, and always
                // shows as a warning.
                status = s.Notice;
                statusKind = "Warn";
            }
            // Each setter compares before raising, so a pass with unchanged values notifies
            // nothing.
            StatusText = status;
            StatusKind = statusKind;
            StatusRight = right;
            ProgressVisible = progress;
            ProgressIndeterminate = progIndet;
            ProgressPercent = pct;
            DetailMono = mono;
            DetailItems = details.ToArray();
            PrimaryLabel = primary;
            PrimaryVisible = hasPrimary;
            PrimaryEnabled = primaryEnabled;
            SecondaryLabel = secondary;
            SecondaryVisible = hasSecondary;
            // Wizard inputs are enabled only while no install is running.
            FirstRunIdle = !s.FirstRunBusy;
            // Settings can be changed only outside the wizard and in states where no operation is
            // running.
            SettingsIdle = !s.FirstRun && (
                state == LauncherState.Ready || state == LauncherState.Offline
                || state == LauncherState.NotInstalled || state == LauncherState.UpdateAvailable
                || state == LauncherState.Error || state == LauncherState.Paused);
            Raise(nameof(GameDirText));
            Raise(nameof(TelegramUrl));
        }

        private static string Upper(string s)
        {
            // Current culture, so hero titles follow the user's casing rules.
            return s.ToUpper(CultureInfo.CurrentCulture);
        }

        // ------------------------------- flow -------------------------------

        public async Task StartAsync()
        {
            // The wizard only needs channel data for its texts and space figures; it never
            // auto-updates or self-updates.
            if (IsFirstRun)
            {
                // Space is computed before and after the refresh: the first call shows "—" for the
                // needed size while _engine.Channel is null, the second uses the size the refresh
                // loaded.
                UpdateSpaceInfo();
                await _engine.RefreshAsync(CancellationToken.None);
                UpdateSpaceInfo();
                Refresh();
                return;
            }
            // Normal start: refresh, then self-update, repair or auto-update as the results allow.
            await RefreshAndContinueAsync(initial: true);
        }

        private async Task RefreshAndContinueAsync(bool initial)
        {
            // Cleared first, so an Error after this point is treated as a failed refresh unless an
            // update starts below.
            _lastOpWasUpdate = false;
            await _engine.RefreshAsync(CancellationToken.None);
            // News loads in the background and is never awaited; its failures are only logged.
            _ = LoadNewsAsync();
            SelfUpdater.Need need = _engine.SelfUpdateNeed;
            // A self-update that succeeds shuts the application down, so nothing after it must
            // run.
            if (need != SelfUpdater.Need.None && await TrySelfUpdateAsync(need))
                return; // the process is restarting
            if (_engine.State == LauncherState.Error)
                return; // the channel said no — show the error, do not download
            if (_engine.RepairNeeded && _engine.Channel != null)
            {
                await RunUpdateAsync(verify: false);
                return;
            }
            // Only the first refresh of a start with AutoUpdate installs or updates on its own; a
            // later refresh never does.
            if (initial && _args.AutoUpdate)
            {
                if (_engine.State == LauncherState.NotInstalled || _engine.State == LauncherState.UpdateAvailable)
                    await RunUpdateAsync(verify: false);
                // Ready/Offline: stay — the user decides when to play.
            }
        }

        /// <summary>
        ///  True when the process is restarting into the new launcher and the caller should leave.
        ///  A failed optional self-update is never fatal; a failed mandatory one is the error.
        ///</summary>
        private async Task<bool> TrySelfUpdateAsync(SelfUpdater.Need need)
        {
            // SelfUpdatedFrom is set only in the restarted child, whose arguments include
            // --self-updated-from.
            if (_args.SelfUpdatedFrom != null)
            {
                // We already restarted into a new version but the channel still wants newer: an infinite loop is refused.
                Log.Error("self-update loop guard: already updated from " + _args.SelfUpdatedFrom + " but the channel still wants " + _engine.AvailableLauncher?.Version);
                if (need == SelfUpdater.Need.Mandatory)
                    _engine.Fail(new LauncherException(ErrorCode.SelfUpdateFailed, "err_self_update_failed", "self-update did not take effect"));
                return false;
            }
            // A required update with no newer offer becomes a launcher-outdated error even when
            // the need is optional, since updating could never satisfy it.
            if (!SelfUpdater.OfferIsNewer(_engine.AvailableLauncher))
            {
                // The offered launcher is not newer than this one: say so instead of downloading and re-offering forever.
                Log.Error("launcher " + AppInfo.Version + " below minVersion, but the channel offers " + _engine.AvailableLauncher?.Version + " (not newer)");
                _engine.Fail(new LauncherException(ErrorCode.LauncherOutdated, "err_launcher_outdated",
                    "minVersion not satisfiable by the offered launcher"));
                return false;
            }
            // When this copy cannot replace the installed launcher, an optional update is skipped
            // quietly and a mandatory one becomes an error.
            if (!SelfUpdater.CanSelfUpdate(_paths))
            {
                Log.Warn("self-update skipped: not running from " + _paths.LauncherExe);
                if (need == SelfUpdater.Need.Mandatory)
                    _engine.Fail(new LauncherException(ErrorCode.LauncherOutdated, "err_launcher_outdated", "below minVersion and cannot self-update here"));
                return false;
            }
            try
            {
                // Download, swap, restart, shut down: if any step throws, the catch below decides
                // between failing and returning to idle.
                string newExe = await _engine.DownloadSelfUpdateAsync(CancellationToken.None);
                SelfUpdater.Swap(_paths, newExe);
                // The child gets the same arguments plus the version it replaced, which arms the
                // loop guard above in the new process.
                var childArgs = new List<string>(_args.Raw) { "--self-updated-from", AppInfo.Version };
                Program.RestartInto(_paths.LauncherExe, childArgs);
                // Shutdown only requests the exit; the true result tells callers to stop at once.
                Application.Current.Shutdown();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("self-update failed", ex);
                if (need == SelfUpdater.Need.Mandatory)
                    _engine.Fail(ex);
                else
                    _engine.ReturnToIdle(); // never fatal when the game works; the next Refresh re-offers it
                return false;
            }
        }

        // ------------------------------ update ------------------------------

        private async Task RunUpdateAsync(bool verify)
        {
            // One update at a time: a second request while _cts exists is dropped silently.
            if (_cts != null)
                return;
            // Each run starts from a clean slate: no old notice, progress or cancel choice leaks
            // into the new one.
            _lastOpWasUpdate = true;
            _explicitVerify = verify;
            _cancelRequested = false;
            _notice = null;
            _lastProgress = null;
            _cts = new CancellationTokenSource();
            try
            {
                // Pause, cancel, uninstall and window close all end here through _cts.
                await _engine.UpdateAsync(verify, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Pause keeps the .partial files — the resume fetches only the rest;
                // Cancel discards the download (explicit verify, which is interrupted by design).
                if (_cancelRequested)
                {
                    // Only Cancel clears progress and returns to idle; a pause leaves the engine
                    // state and progress as they are, so the view keeps its last numbers.
                    _lastProgress = null;
                    _engine.ReturnToIdle();
                }
            }
            catch (LauncherException ex)
            {
                // A LauncherException is only logged; the view then shows whatever state the
                // engine holds.
                Log.Info("update ended with " + LauncherException.CodeName(ex.Code));
            }
            finally
            {
                // Clearing _cts re-enables updates and marks the view model idle for external
                // requests; the final Refresh shows the end state even if nothing else posted one.
                _cts.Dispose();
                _cts = null;
                _explicitVerify = false;
                Refresh();
            }
        }

        // -------------------------------- UI -------------------------------

        private async Task OnPrimaryAsync()
        {
            // Every failure, including ones from the wizard or the folder picker, ends in
            // _engine.Fail and so in the Error view.
            try
            {
                // In the wizard the primary button always means Install, whatever the engine
                // state.
                if (IsFirstRun)
                {
                    InstallFromWizard();
                    return;
                }
                // Paused resumes through the same update call; states without a case, such as
                // Checking, do nothing on a press.
                switch (_engine.State)
                {
                    case LauncherState.NotInstalled:
                    case LauncherState.UpdateAvailable:
                    case LauncherState.Paused:
                        await RunUpdateAsync(verify: false);
                        break;
                    case LauncherState.Ready:
                    case LauncherState.Offline:
                        Launch();
                        break;
                    case LauncherState.Error:
                        // Matches the Render rule that turns the button into a folder chooser for
                        // this error code.
                        if (_engine.LastError?.Code == ErrorCode.InvalidGameDir)
                        {
                            await ChooseGameDirAsync();
                            break;
                        }
                        // _lastOpWasUpdate is captured before the refresh, which clears it and may
                        // change the state. A retry after a failed update goes on to update; a
                        // retry after a failed refresh only refreshes.
                        bool wasUpdate = _lastOpWasUpdate;
                        await RefreshAndContinueAsync(initial: false);
                        // Retrying after a failed update continues the update, not just the refresh.
                        if (wasUpdate)
                        {
                            if (_engine.State == LauncherState.NotInstalled
                                || _engine.State == LauncherState.UpdateAvailable)
                                await RunUpdateAsync(verify: false);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Logged and handed to the engine, so the Error state and its message appear.
                Log.Error("primary action failed", ex);
                _engine.Fail(ex);
            }
        }

        private void OnSecondary()
        {
            // Pressing the secondary button while no transfer or pause exists does nothing.
            switch (_engine.State)
            {
                case LauncherState.Downloading:
                case LauncherState.Verifying:
                    // Cancel when the user verify or the Verifying state is active, pause
                    // otherwise; RunUpdateAsync reads this flag after the cancellation arrives.
                    _cancelRequested = _explicitVerify || _engine.State == LauncherState.Verifying;
                    Log.Info(_cancelRequested ? "user: cancel" : "user: pause");
                    _cts?.Cancel();
                    break;
                // A paused download has no running update to cancel, so cancel just drops progress
                // and returns the engine to idle.
                case LauncherState.Paused:
                    Log.Info("user: cancel (paused)");
                    _lastProgress = null;
                    _engine.ReturnToIdle();
                    break;
            }
        }

        private void Launch()
        {
            try
            {
                // The handle is disposed at once; the launch still counts as done when no Process
                // comes back.
                using (Process? p = _engine.Launch(AppInfo.CurrentExePath))
                {
                    // The game runs on its own; the process handle is not needed.
                }
                // With CloseOnLaunch the launcher exits at once; otherwise a notice keeps the
                // window visibly alive until the next state change clears it.
                if (_settings.CloseOnLaunch)
                {
                    Log.Info("game started; closing the launcher (setting)");
                    Application.Current.Shutdown();
                }
                else
                {
                    _notice = L.S("status_game_started"); // "Game starting…" — the user sees that the window is alive
                    Refresh();
                }
            }
            catch (LauncherException ex) when (ex.Code == ErrorCode.GameRunning)
            {
                Log.Info("launch refused: " + ex.Message);
                _notice = ex.UserMessage;
                Refresh();
            }
            catch (Exception ex)
            {
                _engine.Fail(ex);
            }
        }

        // ------------------------------ first-run ------------------------------

        /// <summary>
        ///  Recomputes the OneDrive warning and the needed/free space lines for the chosen folder.
        ///</summary>
        private void UpdateSpaceInfo()
        {
            // The warning is recomputed from the current wizard folder on every call.
            FirstRunWarning = Installer.IsUnderOneDrive(FirstRunFolder) ? L.S("fr_onedrive_warn") : null;
            long? need = _engine.Channel?.Game.TotalSize;
            // The needed space adds a tenth margin by integer division: a TotalSize of
            // 2,000,000,000 bytes shows 2,200,000,000.
            SpaceNeed = need.HasValue ? L.Bytes(need.Value + need.Value / 10) : "—";
            try
            {
                // Trailing backslashes are trimmed from the volume name before it enters the
                // free-space label.
                string vol = DiskSpace.VolumeOf(FirstRunFolder).TrimEnd('\\');
                SpaceFreeLabel = L.F("fr_free", vol);
                SpaceFree = L.Bytes(DiskSpace.FreeBytes(FirstRunFolder));
            }
            catch (Exception ex) when (ex is LauncherException || ex is ArgumentException || ex is IOException || ex is NotSupportedException)
            {
                // A failed probe leaves a question mark and a dash instead of stopping the wizard.
                Log.Warn("free-space probe failed for " + FirstRunFolder, ex);
                SpaceFreeLabel = L.F("fr_free", "?");
                SpaceFree = "—";
            }
        }

        private void ChangeFolder()
        {
            // Without a MainWindow owner the picker is opened with a zero handle.
            MainWindow? owner = Owner as MainWindow;
            string? path = FolderPicker.Pick(owner != null ? owner.Handle : IntPtr.Zero, L.S("wizard_folder"), FirstRunFolder);
            if (path == null)
                return;
            try
            {
                // The folder is only normalized here; full validation waits for InstallFromWizard,
                // and a rejected choice keeps the old folder.
                FirstRunFolder = Installer.NormalizeChosenGameDir(path);
                FirstRunError = null;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warn("chosen folder rejected: " + path, ex);
                // The error text is generic and shown under the folder field; the exception goes
                // only to the log.
                FirstRunError = L.F("err_invalid_game_dir", L.S("gd_invalid"));
            }
        }

        private async Task ChooseGameDirAsync()
        {
            MainWindow? owner = Owner as MainWindow;
            IntPtr handle = owner != null ? owner.Handle : IntPtr.Zero;
            // The picker starts at the default folder when it meets the path rules, else at the
            // short proposal, the same choice the constructor makes for the wizard.
            string proposal = Installer.CheckGameDirRules(_paths.DefaultGameDir, _paths.InstallRoot) == null
                ? _paths.DefaultGameDir : Installer.ShortGameDirProposal;
            string? path = FolderPicker.Pick(handle, L.S("wizard_folder"), proposal);
            if (path == null)
                return;
            try
            {
                // Normalize, validate, then store: the trimmed normalized path goes to _paths and
                // settings before the registry is written.
                string dir = Installer.NormalizeChosenGameDir(path);
                Installer.ValidateGameDir(dir, _paths.InstallRoot);
                _paths.GameDir = PathSafety.NormalizeDir(dir).TrimEnd('\\');
                _paths.GameDirError = null;
                _settings.GameDir = _paths.GameDir;
                _settings.Save(_paths.SettingsFile);
                // Portable runs write no registry entries; the settings file alone records the
                // folder.
                if (!_args.Options.Portable)
                    Installer.WriteRegistry(_paths);
                Log.Info("user chose a new game dir: " + _paths.GameDir);
                Raise(nameof(GameDirText));
            }
            catch (Exception ex)
            {
                _engine.Fail(ex);
                return;
            }
            // Only a successful change continues with a refresh, which re-evaluates the install in
            // the new folder.
            await RefreshAndContinueAsync(initial: false);
        }

        private void InstallFromWizard()
        {
            // Busy flag and cleared error are rendered before the blocking install steps so the
            // button disables first.
            _firstRunBusy = true;
            FirstRunError = null;
            Refresh();
            try
            {
                // Validation runs before anything is written, so a bad folder leaves the system
                // untouched.
                string dir = Installer.NormalizeChosenGameDir(FirstRunFolder);
                Installer.ValidateGameDir(dir, _paths.InstallRoot);
                // The install root must exist before settings are saved into it and the launcher
                // copies itself there.
                Directory.CreateDirectory(_paths.InstallRoot);
                // Settings are saved BEFORE the self-copy: the installed launcher reads the chosen game
                // dir from them.
                _paths.GameDir = dir;
                _settings.GameDir = dir;
                _settings.Save(_paths.SettingsFile);
                // Copy, registry, uninstall entry and shortcuts run in this order; the uninstall
                // entry takes the size of the copied launcher, so it must follow CopySelf.
                Installer.CopySelf(_paths);
                Installer.WriteRegistry(_paths);
                Installer.WriteUninstallEntry(_paths, _engine.Channel?.Game.Version, new FileInfo(_paths.LauncherExe).Length);
                Installer.CreateShortcuts(_paths, DesktopShortcut);
                // The restarted copy must not run the wizard again, so --install is dropped from
                // its arguments.
                List<string> childArgs = _args.Raw.Where((a) => a != "--install").ToList();
                if (!childArgs.Contains("--update")) // offline first run: the game is not there yet — fetch it after the restart
                    childArgs.Add("--update");
                Log.Info("installed into " + _paths.InstallRoot + " (game dir " + dir + "); restarting from the installed copy");
                // The wizard ends by restarting from the installed launcher; this process shuts
                // down and never reaches the normal view.
                Program.RestartInto(_paths.LauncherExe, childArgs);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Any failure, wrapped by LauncherException.From, shows its user message in the
                // wizard and re-enables Install.
                LauncherException le = LauncherException.From(ex);
                Log.Error("install failed: " + le.Message, ex);
                FirstRunError = le.UserMessage;
                _firstRunBusy = false;
                Refresh();
            }
        }

        // ------------------------------ settings ------------------------------

        private void SyncSettingsProps()
        {
            // Each settings-bound property is raised so both options of every pair update
            // together.
            Raise(nameof(ChannelRelease));
            Raise(nameof(ChannelBeta));
            Raise(nameof(CloseOnLaunch));
            Raise(nameof(LangAuto));
            Raise(nameof(LangRu));
            Raise(nameof(LangEn));
            Raise(nameof(GameDirText));
        }

        private void SaveSettings()
        {
            // Preview mode never writes settings.
            if (IsPreview)
                return;
            try
            {
                // Only IO and access errors are turned into a notice; the in-memory setting keeps
                // the new value either way.
                _settings.Save(_paths.SettingsFile);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Error("could not save launcher.json", ex);
                // The notice stays visible until the next non-error state change.
                _notice = L.F("err_io", ex.Message);
                Refresh();
            }
        }

        private void ChangeChannel(string channel)
        {
            // Selecting the current channel again does nothing, so no refresh is started.
            if (_engine.ChannelName == channel)
                return;
            Log.Info("user: channel -> " + channel);
            // The channel is set before saving, so the settings file gets the new choice.
            _engine.SetChannel(channel);
            SaveSettings();
            SyncSettingsProps();
            // A new channel refreshes at once, which may offer an update or repair for it.
            if (!IsPreview)
                _ = RefreshAndContinueAsync(initial: false);
        }

        private void ChangeLanguage(string lang)
        {
            // Same-language requests return early, so no save or L.Init happens.
            if (_settings.Language == lang)
                return;
            _settings.Language = lang;
            SaveSettings();
            SyncSettingsProps();
            L.Init(lang); // fires L.Changed — the dispatcher handler re-renders every text
        }

        private void OpenGameFolder()
        {
            // Falls back to the install root when the game folder does not exist yet.
            string dir = Directory.Exists(_paths.GameDir) ? _paths.GameDir : _paths.InstallRoot;
            try
            {
                // The folder is quoted so paths with spaces reach explorer.exe as one argument.
                var psi = new ProcessStartInfo("explorer.exe", "\"" + dir + "\"");
                psi.UseShellExecute = false;
                Process.Start(psi)?.Dispose();
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
            {
                Log.Error("could not open " + dir, ex);
            }
        }

        private void Uninstall()
        {
            // Only an explicit Yes continues; closing the box cancels.
            if (MessageBox.Show(Owner ?? Application.Current.MainWindow, L.S("confirm_uninstall"),
                    L.S("confirm_uninstall_title"), MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // A running update is cancelled before files are removed.
            _cts?.Cancel();
            try
            {
                // The engine's result says whether this executable must be deleted after exit.
                bool deleteOwnExe = _engine.Uninstall();
                MessageBox.Show(Owner ?? Application.Current.MainWindow, L.S("uninstall_done"),
                    "Counter Tactical Strike", MessageBoxButton.OK, MessageBoxImage.Information);
                // The running executable cannot remove itself, so its deletion is scheduled before
                // shutdown.
                if (deleteOwnExe)
                    Installer.ScheduleSelfDelete(AppInfo.CurrentExePath, _paths.InstallRoot);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // On failure the launcher stays open and re-renders the current state.
                LauncherException le = LauncherException.From(ex);
                Log.Error("uninstall failed", ex);
                MessageBox.Show(Owner ?? Application.Current.MainWindow, le.UserMessage,
                    "Counter Tactical Strike", MessageBoxButton.OK, MessageBoxImage.Error);
                Refresh();
            }
        }

        private async Task LoadNewsAsync()
        {
            try
            {
                // The list is replaced from whatever thread the await resumes on; the visible
                // collection is rebuilt on the dispatcher.
                _newsItems = await _engine.LoadNewsAsync(CancellationToken.None);
                await _ui.InvokeAsync(RebuildNews);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                Log.Warn("news load failed", ex);
            }
        }

        public void SetNews(List<NewsItem> items)
        {
            // Replaces the list and rebuilds at once; the caller must be on the dispatcher.
            _newsItems = items;
            RebuildNews();
        }

        private void RebuildNews()
        {
            // News is bound, so Clear and Add must run on the dispatcher; all callers here do so.
            News.Clear();
            // At most three items are shown; the date uses day.month with invariant digits and the
            // texts are picked for L.Lang.
            foreach (NewsItem n in _newsItems.Take(3))
            {
                News.Add(new NewsItemVm(
                    n.Date.ToString("dd.MM", CultureInfo.InvariantCulture),
                    NewsItem.Pick(n.Title, L.Lang),
                    NewsItem.Pick(n.Text, L.Lang),
                    n.Url));
            }
            // An empty feed hides the news area.
            HasNews = News.Count > 0;
        }

        /// <summary>
        /// Handles an --update request from another instance: refresh, then update if the state allows it.
        /// </summary>
        public async void OnExternalUpdateRequest()
        {
            // async void: every exception is caught here, since none could reach a caller.
            try
            {
                // An update asked for by another instance allows 15 seconds for the game to exit,
                // as at an auto-update start.
                _engine.GameExitWait = TimeSpan.FromSeconds(15);
                LauncherState s = _engine.State;
                // A running update or any working state makes the request a no-op; the current run
                // already brings the game up to date.
                bool busy = _cts != null
                    || s == LauncherState.Checking || s == LauncherState.Downloading
                    || s == LauncherState.Applying || s == LauncherState.Verifying
                    || s == LauncherState.SelfUpdating || s == LauncherState.Uninstalling;
                if (IsFirstRun || busy)
                {
                    Log.Info("external --update request ignored (state " + s + (IsFirstRun ? ", setup" : "") + ")");
                    return;
                }
                Log.Info("external --update request: refresh + update");
                // With initial false the refresh does not auto-update, so the update decision is
                // made here.
                await RefreshAndContinueAsync(initial: false);
                if (_engine.State == LauncherState.NotInstalled || _engine.State == LauncherState.UpdateAvailable)
                    await RunUpdateAsync(verify: false);
            }
            catch (Exception ex)
            {
                Log.Error("external update request failed", ex);
                _engine.Fail(ex);
            }
        }

        /// <summary>
        /// Cancels a running update; the staged files stay for resume.
        /// </summary>
        public void OnWindowClosing()
        {
            // No update running means nothing to stop; closing just proceeds.
            if (_cts != null)
            {
                // Keep .partial files — the reopened launcher resumes.
                Log.Info("window closing during an update; staged objects are kept for resume");
                _cts.Cancel();
            }
        }

        public void ShowFatal(Exception e)
        {
            // A fatal exception is shown through the engine's Error state like any other failure.
            _engine.Fail(e);
        }

        public static void OpenUrl(string? url)
        {
            // Only web URLs from ChannelInfo.IsWebUrl are opened; anything else is logged and
            // ignored.
            if (!ChannelInfo.IsWebUrl(url))
            {
                Log.Warn("refusing to open non-http(s) url: " + url);
                return;
            }
            try
            {
                // Shell execution hands the URL to the system's default handler.
                var psi = new ProcessStartInfo(url!);
                psi.UseShellExecute = true;
                Process.Start(psi)?.Dispose();
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
            {
                Log.Error("could not open " + url, ex);
            }
        }

        // ------------------------------ preview ------------------------------

        /// Fills the view with sample data for a preview state: FirstRun, Downloading, Ready, SettingsOpen or Error.
        public void ApplyPreview(string state)
        {
            // Sample news in both languages, so a preview in either language shows real text.
            List<NewsItem> fake = new List<NewsItem>
            {
                Fake("2026-10-01", "Сезон Breakout", "Breakout season", "14 новых скинов в кейсе.", "14 new skins in the case."),
                Fake("2026-09-22", "Операции", "Operations", "Сюжетная кампания против ботов.", "A story campaign against bots."),
                Fake("2026-09-12", "Карта Dust2 Go", "Dust2 Go map", "Новая версия классики.", "A new take on the classic."),
            };
            IsSettingsOpen = false;
            // Only the FirstRun sample shows the wizard; every other sample shows the normal view.
            IsFirstRun = state == "FirstRun";
            _previewGameDir = @"C:\Users\Player\AppData\Local\Programs\CounterTacticalStrike\game";
            switch (state)
            {
                // Space fields are set directly, since UpdateSpaceInfo would probe a real disk.
                case "FirstRun":
                    _firstRunFolder = @"C:\Users\Player\AppData\Local\Programs\CounterTacticalStrike\game";
                    Raise(nameof(FirstRunFolder));
                    SpaceNeed = L.Bytes(2147483648L);
                    SpaceFreeLabel = L.F("fr_free", @"C:");
                    SpaceFree = L.Bytes(126701535232L);
                    DesktopShortcut = true;
                    Render(new ViewSnapshot { State = LauncherState.NotInstalled, FirstRun = true,
                        ChannelVersion = "1.3.7", DownloadSize = 681574400L });
                    break;
                case "Downloading":
                    // Two news items here, three in the other samples, so the list can be checked
                    // at both sizes.
                    SetNews(new[] { fake[0], fake[1] }.ToList());
                    Render(new ViewSnapshot
                    {
                        State = LauncherState.Downloading, HasInstall = true, InstalledVersion = "1.3.7",
                        ChannelVersion = "1.3.8",
                        Progress = new TransferProgress
                        {
                            Phase = ProgressPhase.Downloading,
                            Done = 91226112, Total = 146800640,
                            BytesPerSecond = 13002342.4, Eta = TimeSpan.FromSeconds(5),
                            ItemsDone = 31, ItemsTotal = 50,
                        },
                    });
                    break;
                case "Ready":
                case "SettingsOpen":
                    SetNews(fake);
                    Render(new ViewSnapshot { State = LauncherState.Ready, HasInstall = true,
                        InstalledVersion = "1.3.8", ChannelVersion = "1.3.8" });
                    // The settings sample is the Ready view with the settings panel opened after
                    // the render.
                    IsSettingsOpen = state == "SettingsOpen";
                    break;
                case "Error":
                    SetNews(fake);
                    Render(new ViewSnapshot
                    {
                        State = LauncherState.Error, HasInstall = true, InstalledVersion = "1.3.8",
                        ErrorMessage = L.S("err_network"),
                    });
                    break;
                default:
                    // Unknown state names throw, so a wrong preview argument fails loudly.
                    throw new ArgumentException("unknown preview state " + state);
            }
        }

        private static NewsItem Fake(string date, string ru, string en, string textRu, string textEn)
        {
            // Dates use yyyy-MM-dd with the invariant culture, so a malformed sample throws at
            // once.
            var n = new NewsItem { Date = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture) };
            n.Title["ru"] = ru;
            n.Title["en"] = en;
            n.Text["ru"] = textRu;
            n.Text["en"] = textEn;
            return n;
        }

        // ------------------------------ helpers ------------------------------

        private static void AddVersions(ref List<string> details, ref bool mono, ViewSnapshot s)
        {
            // Version lines are always two and always monospaced: game version or the no-game
            // text, then the launcher version.
            mono = true;
            details.Add(s.InstalledVersion != null
                ? L.F("version_game", s.InstalledVersion)
                : L.S("version_game_none"));
            details.Add(L.F("version_launcher", AppInfo.Version));
        }

        private static void FillBytes(ref double pct, ref string right, ref bool progIndet, ref List<string> details, TransferProgress? p, bool withSpeed)
        {
            // Without progress or with an unknown total the bar spins and no byte, speed or ETA
            // lines are added.
            if (p == null || p.Total <= 0)
            {
                progIndet = true;
                return;
            }
            // Example: a Fraction of 0.6214 gives pct 62.14 and a right-hand "62%", followed by
            // the bytes-done line.
            pct = p.Fraction * 100.0;
            right = ((int)Math.Floor(pct)).ToString(CultureInfo.InvariantCulture) + "%";
            details.Add(L.BytesOf(p.Done, p.Total));
            // Speed shows only at 1 byte per second or more, and ETA only together with speed, so
            // a stalled transfer shows bytes alone.
            if (withSpeed && p.BytesPerSecond >= 1)
            {
                details.Add(L.F("detail_speed", L.Bytes((long)p.BytesPerSecond)));
                if (p.Eta.HasValue)
                {
                    details.Add(L.F("detail_eta", L.Eta(p.Eta.Value)));
                }
            }
        }
    }
}
