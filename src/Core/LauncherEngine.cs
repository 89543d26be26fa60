#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaTro.Core
{
    /// <summary>
    /// The updater's workflow in one object: channel fetch -> plan -> download -> apply, plus
    /// launching the game and uninstalling.
    /// </summary>
    public sealed class LauncherEngine : IDisposable
    {
        /// <summary>A signed channel payload larger than this is rejected.</summary>
        public const long MaxChannelBytes = 256 * 1024;

        /// <summary>...and the manifest size limit.</summary>
        public const long MaxManifestBytes = 64L * 1024 * 1024;

        // Ephemeral session state: a staged-but-not-applied install. Never persisted.
        private PendingApply _pending;

        public LauncherPaths Paths { get; }
        public Settings Settings { get; }
        public bool Portable { get; }
        public MirrorClient Client { get; }

        /// <summary>This session's channel view.</summary>
        public ChannelInfo Channel { get; private set; }
        /// <summary>Launcher info of a NEWER (currently unsupported) signed schema, kept from the
        /// fetch that failed so the OLD client can still download and verify the signed
        /// launcher binary.</summary>
        public LauncherInfo FutureLauncher { get; private set; }

        public InstalledState Installed { get; private set; }

        /// <summary>Local state is suspect (corrupt installed state or an interrupted apply):
        /// the next update verifies every local file's hash and re-fetches only what differs.</summary>
        public bool RepairNeeded { get; private set; }

        public LauncherState State { get; private set; }
        public LauncherException LastError { get; private set; }
        /// <summary>The last plan computed (for the UI's "download X MB" hint and tests).</summary>
        public UpdatePlan LastPlan { get; private set; }

        /// <summary>Fired (UI thread marshalling is the UI's job) whenever the state changes.</summary>
        public event Action<LauncherState> StateChanged;
        /// <summary>Throttled progress for download/copy/apply.</summary>
        public event Action<TransferProgress> Progress;
        /// <summary>Fired when a plan is ready (size check done), before downloading starts.</summary>
        public event Action<UpdatePlan> PlanReady;

        /// <summary>The channel this session resolved: the -channel override COMPLETELY replaces
        /// the setting; otherwise Settings.Channel.</summary>
        public string ChannelName
        {
            get { return _channelOverride ?? Settings.Channel; }
        }
        private string _channelOverride;

        /// <summary>Save a new channel choice: next FetchChannelAsync fetches it.
        /// Replaces the SESSION override too, or the constructor's -channel override would win
        /// and make the switch silently unreachable.</summary>
        public void SetChannel(string channel)
        {
            if (!Settings.IsValidChannelName(channel))
                throw new ArgumentException("bad channel " + channel);
            // The override is cleared here. Otherwise ChannelName would keep returning the
            // -channel value and ignore the new setting.
            _channelOverride = null;
            Settings.Channel = channel;
            Channel = null;     // no longer this session's channel until refetched
        }

        /// <summary>How long Update waits for the game to exit before failing the apply.
        /// Cancellation still aborts immediately.</summary>
        public TimeSpan GameExitWait { get; set; } = TimeSpan.Zero;

        /// <param name="options">per-session channel override, CDN override and extra trust keys
        /// (accepted only alongside a CDN override)</param>
        public LauncherEngine(LauncherOptions options, LauncherPaths paths, Settings settings)
        {
            Paths = paths;
            Settings = settings;
            Portable = options.Portable;
            if (!string.IsNullOrEmpty(options.ChannelOverride))
                _channelOverride = options.ChannelOverride;

            // The trust set starts as EXACTLY the compiled keys; --trust-key may only add keys
            // under a CDN override.
            var cdn = options.CdnOverride.Count > 0;
            _keys = TrustedKeySet.Compiled();
            if (options.TrustKeyFiles.Count > 0)
            {
                // Extra trust keys are allowed only with an explicit CDN override. The baked
                // mirrors are always checked against the compiled keys alone.
                if (!cdn)
                    throw new LauncherException(ErrorCode.Usage, "err_internal",
                        "--trust-key is only accepted together with --cdn");
                foreach (string f in options.TrustKeyFiles) _keys.AddFromFile(f);
            }
            var mirrors = cdn ? (IEnumerable<string>)options.CdnOverride
                              : AppInfo.BakedMirrors;
            // With a CDN override the client is created locked. In that case the mirror list comes
            // from options rather than AppInfo.BakedMirrors.
            Client = new MirrorClient(mirrors, locked: cdn);
            Log.Info("engine: root=" + paths.InstallRoot + " game=" + paths.GameDir
                     + " channel=" + ChannelName + " portable=" + Portable
                     + " mirrors=" + string.Join(", ", Client.MirrorUrls)
                     + (cdn ? " (--cdn, locked)" : ""));
        }

        private readonly TrustedKeySet _keys;

        private void SetState(LauncherState s)
        {
            // Repeating the same state raises no event and writes no log line.
            if (State == s) return;
            Log.Info("state: " + State + " -> " + s);
            State = s;
            StateChanged?.Invoke(s);
        }

        /// <summary>Record an error, log it and enter the Error state; returns the wrapped
        /// exception so callers can rethrow it.</summary>
        public LauncherException Fail(Exception e)
        {
            var le = LauncherException.From(e);
            LastError = le;
            Log.Error("error " + LauncherException.CodeName(le.Code) + ": " + le.Message,
                      le.InnerException ?? le);
            SetState(LauncherState.Error);
            return le;
        }

        /// <summary>Read installed.json and the pending-apply marker.</summary>
        public void LoadLocalState()
        {
            var result = InstallStore.TryLoadInstalled(Paths, out var inst);
            Installed = inst;
            // Only a Corrupt result forces repair. A missing installed.json simply leaves
            // Installed null.
            RepairNeeded = result == InstallStore.LoadResult.Corrupt;
            if (inst != null && !string.IsNullOrEmpty(inst.GameDir)
                && !PathSafety.SamePath(inst.GameDir, Paths.GameDir))
                ReconcileGameDir(inst);
            _pending = null;
            // The marker's presence alone forces repair, even when its contents cannot be read and
            // _pending stays null.
            if (InstallStore.PendingExists(Paths))
            {
                RepairNeeded = true;
                _pending = InstallStore.TryLoadPending(Paths);
                Log.Warn("apply.pending found at startup: the last apply was interrupted -> full hash verify + repair"
                         + (_pending?.Manifest != null
                             ? " (target " + _pending.Manifest.Version + "-" + _pending.Manifest.Build + ")"
                             : " (target unknown)"));
            }
        }

        /// <summary>installed.json describes another game dir than the configured one: trust the
        /// registry if it agrees with installed.json, otherwise treat installed.json as missing.</summary>
        private void ReconcileGameDir(InstalledState inst)
        {
            // A portable install never consults the registry, so any game dir mismatch drops
            // installed.json.
            string registered = Portable ? null : Installer.ReadRegisteredGameDir();
            if (registered != null && PathSafety.SamePath(registered, inst.GameDir)
                && Installer.CheckGameDirRules(registered, Paths.InstallRoot) == null)
            {
                Log.Error("GAME DIR MISMATCH: launcher.json says " + Paths.GameDir
                          + " but installed.json + registry say " + inst.GameDir
                          + " -> using the registry value and rewriting launcher.json");
                // The registry value is accepted only if it also passes the game-dir rules for
                // this install root.
                Paths.GameDir = PathSafety.NormalizeDir(registered).TrimEnd('\\');
                Paths.GameDirError = null;
                Settings.GameDir = Paths.GameDir;
                try
                {
                    Settings.Save(Paths.SettingsFile);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { Log.Error("could not rewrite launcher.json after the game dir fallback", e); }
                return;
            }
            Log.Error("GAME DIR MISMATCH: installed.json describes " + inst.GameDir
                      + " but the game dir is " + Paths.GameDir + " (registry: " + (registered ?? "none")
                      + ") -> installed.json treated as missing");
            // With Installed null the launcher offers a fresh install and will not delete files it
            // cannot attribute to this dir.
            Installed = null;
        }

        public bool GameExeExists
        {
            get
            {
                if (Installed == null) return false;
                try
                {
                    // ResolveUnder rejects exe paths that escape the game dir. Such a path counts
                    // as a missing exe rather than an error.
                    return File.Exists(PathSafety.ResolveUnder(Paths.GameDir, Installed.Exe));
                }
                catch (LauncherException e)
                {
                    Log.Error("installed exe path rejected", e);
                    return false;
                }
            }
        }

        public bool CanPlayOffline => Installed != null && !RepairNeeded && GameExeExists;

        public async Task<LauncherState> RefreshAsync(CancellationToken ct)  // "Checking"
        {
            SetState(LauncherState.Checking);
            LastError = null;
            // A bad game dir setting blocks every disk operation.
            if (Paths.GameDirError != null)
            {
                Channel = null;
                Fail(Paths.GameDirError);
                return State;
            }
            LoadLocalState();
            CleanLeftoversOnce();     // only .welvanix-tmp under the game dir and our own *.tmp files
            try
            {
                Channel = await FetchChannelAsync(ct).ConfigureAwait(false);
            }
            catch (LauncherException e) when (e.Code == ErrorCode.Network)
            {
                // Offline is normal: keep the local Ready state; Play stays
                // enabled; only Update/first-install explain the failure.
                Channel = null;
                LastError = e;
                Log.Warn("channel unreachable: " + e.Message);
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Channel = null;
                Fail(e);
                return State;
            }
            SetState(ComputeIdleState());
            return State;
        }

        // ---- fetch + verify the channel ----

        private async Task<ChannelInfo> FetchChannelAsync(CancellationToken ct)
        {
            FutureLauncher = null;
            string channelRel = ChannelSignature.EnvelopePath(ChannelName);
            // The envelope is fetched with a 512 KiB transport cap, but the payload inside the
            // signature is limited to MaxChannelBytes below. The acceptBody check opens the
            // signature and parses the JSON, so a mirror serving a bad or unsigned body is
            // rejected as content. A network failure is handled separately.
            byte[] signed = await Client.GetSmallAsync(channelRel, secure: true, maxBytes: 512 * 1024,
                ct, acceptBody: b =>
                {
                    try { Json.ParseObject(ChannelSignature.Open(b, _keys)); return null; }
                    catch (LauncherException e) { return e.Message; } // includes signature checks
                    catch (JsonException je) { return "signed payload is not valid JSON: " + je.Message; }
                },
                badContentCode: ErrorCode.ChannelSignature, badContentTextKey: "err_channel_invalid")
                .ConfigureAwait(false);
            // Opened a second time because acceptBody only reports success or a message. This is
            // the payload all later checks read.
            byte[] payload = ChannelSignature.Open(signed, _keys);
            if (payload.Length > MaxChannelBytes)
                throw new LauncherException(ErrorCode.ChannelInvalid, "err_channel_invalid",
                    "signed channel payload too large: " + payload.Length);
            // The payload carries the schema tag; the launcher block is extracted HERE, before
            // the schema gate, so an outdated client can still update itself.
            var receivedSchema = Json.ParseObject(payload).GetLongOrNull("schema") ?? -1;
            // A missing schema reads as -1 and is parsed as schema 1. Only a schema above 1 takes
            // the outdated path.
            if (receivedSchema > ChannelInfo.SupportedSchema)
            {
                // This runs before the throw so SelfUpdateNeed can still offer the signed launcher
                // binary for a channel this client cannot parse.
                FutureLauncher = ChannelInfo.TryParseLauncherBlock(Json.ParseObject(payload));
                throw new LauncherException(ErrorCode.LauncherOutdated, "err_launcher_outdated",
                    "channel schema " + receivedSchema + " is newer than this launcher understands ("
                    + ChannelInfo.SupportedSchema + ")");
            }
            var ch = ChannelInfo.Parse(payload);
            // A mismatch is only logged. The requested name still decides what is fetched and
            // recorded.
            if (!string.Equals(ch.Channel, ChannelName, StringComparison.Ordinal))
                Log.Warn("channel file says '" + ch.Channel + "' but '" + ChannelName + "' was requested");
            Log.Info("channel " + ChannelName + ": game " + ch.Game.Version + "-" + ch.Game.Build
                + " manifest " + ch.Game.Manifest + " launcher " + (ch.Launcher?.Version ?? "?")
                + " (min " + (ch.Launcher?.MinVersion ?? "?") + ")");
            // An empty mirror list in the channel keeps the current mirrors. A non-empty list
            // replaces them for the rest of the session.
            if (ch.Mirrors.Count > 0) Client.ReplaceMirrors(ch.Mirrors);
            return ch;
        }

        /// <summary>Idle state best matching what is known locally.</summary>
        public LauncherState ComputeIdleState()
        {
            if (Channel == null)
            {
                if (CanPlayOffline) return LauncherState.Offline;
                // An earlier, more specific error is kept. A generic network error is made up only
                // when none is recorded.
                if (LastError == null)
                    LastError = new LauncherException(ErrorCode.Network,
                        "err_network", "no channel and no complete install");
                return LauncherState.Error;
            }
            // Repair takes priority over Ready: a suspect install always offers an update even
            // when the hashes match.
            if (RepairNeeded) return LauncherState.UpdateAvailable;
            if (Installed == null) return LauncherState.NotInstalled;
            if (Installed.ManifestSha256 == Channel.Game.ManifestSha256 && GameExeExists)
                return LauncherState.Ready;
            return LauncherState.UpdateAvailable;
        }

        /// <summary>Back to the previous idle state (cancelled download, failed launch, ...).</summary>
        public void ReturnToIdle() => SetState(ComputeIdleState());

        /// <summary>The user paused an update: into the visible, resumable Paused state.</summary>
        public void MarkPaused() => SetState(LauncherState.Paused);

        public SelfUpdater.Need SelfUpdateNeed
        {
            get
            {
                // Any future-schema launcher that Evaluate says is needed becomes Mandatory, since
                // this client cannot update the game under that schema anyway.
                if (FutureLauncher != null)
                    return SelfUpdater.Evaluate(FutureLauncher) == SelfUpdater.Need.None
                        ? SelfUpdater.Need.None : SelfUpdater.Need.Mandatory;
                return SelfUpdater.Evaluate(Channel?.Launcher);
            }
        }
        public LauncherInfo AvailableLauncher => FutureLauncher ?? Channel?.Launcher;

        public async Task<string> DownloadSelfUpdateAsync(CancellationToken ct)
        {
            // A future-schema launcher block takes precedence over the parsed channel's launcher.
            var li = AvailableLauncher ?? throw new InvalidOperationException("no launcher info in channel");
            SetState(LauncherState.SelfUpdating);
            return await SelfUpdater.DownloadAsync(Client, li, Paths, ct,
                p => Progress?.Invoke(p)).ConfigureAwait(false);
        }

        // ---- plan, download, verify, stage, apply ----

        /// <summary>Download the channel's manifest and check it against the channel's hash.</summary>
        private async Task<(Manifest, string)> FetchManifestAsync(CancellationToken ct)
        {
            var game = Channel.Game;
            byte[] body = await Client.GetSmallAsync(game.Manifest, secure: false, maxBytes: MaxManifestBytes,
                ct, acceptBody: b =>
                {
                    string got = FileUtil.Sha256Hex(b);
                    // The manifest travels unsigned, and binding it to the signed channel's sha256
                    // is what makes it trustworthy.
                    if (got != game.ManifestSha256)
                        return "manifest sha256 " + got + " != channel " + game.ManifestSha256;
                    return null;
                },
                badContentCode: ErrorCode.ManifestHash, badContentTextKey: "err_manifest_hash")
                .ConfigureAwait(false);
            var manifest = Manifest.Parse(body);
            if (manifest.Version != game.Version || manifest.Build != game.Build)
                Log.Warn("manifest says " + manifest.Version + "-" + manifest.Build
                         + " but channel says " + game.Version + "-" + game.Build);
            // The manifest's exe name wins and is only logged as a difference.
            if (!string.Equals(manifest.Exe, game.Exe, StringComparison.OrdinalIgnoreCase))
                Log.Warn("manifest exe '" + manifest.Exe + "' differs from channel exe '" + game.Exe
                         + "'; using the manifest");
            Log.Info("manifest " + game.Manifest + " verified: " + manifest.Files.Count + " files, "
                     + manifest.TotalSize + " bytes");
            return (manifest, game.ManifestSha256);
        }

        /// <param name="fullVerify">also re-hash every existing install file (the Verify button)</param>
        public async Task UpdateAsync(bool fullVerify, CancellationToken ct)
        {
            bool fetchStarted = false;
            try
            {
                // Refuse before fetching/applying game changes when the launcher must update first.
                if (SelfUpdateNeed == SelfUpdater.Need.Mandatory)
                    throw new LauncherException(ErrorCode.LauncherOutdated, "err_launcher_outdated",
                        "launcher " + AppInfo.Version + " is below minVersion "
                        + (AvailableLauncher?.MinVersion ?? "?"));
                string channel = ChannelName;
                Manifest manifest; string manifestSha;
                if (Channel != null)
                {
                    // Checking is shown while the manifest downloads. Its hash is tied to the
                    // signed channel.
                    SetState(LauncherState.Checking);
                    (manifest, manifestSha) = await FetchManifestAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    // No channel this session: only a full verify against the last signed
                    // manifest kept locally.
                    manifest = _pending?.Manifest ?? Installed?.ToManifest();
                    // Offline, only the Verify button path is allowed, and only with a manifest to
                    // check against. The last network error is rethrown so the user sees why.
                    if (!fullVerify || manifest == null)
                        throw LastError ?? new LauncherException(ErrorCode.Network,
                            "err_network", "offline and nothing to verify against");
                    // The hash must come from the same source as the manifest: the pending
                    // manifest if one is present, otherwise installed.json. Installed is non-null
                    // here because a null manifest already threw.
                    manifestSha = _pending?.Manifest != null ? _pending.ManifestSha256
                                  : Installed.ManifestSha256;
                    channel = Installed?.Channel ?? channel;
                    Log.Warn("offline verify against the local manifest " + manifest.Version
                             + "-" + manifest.Build);
                }

                // An interrupted apply or corrupt state forces a full hash pass even without the
                // Verify button.
                bool full = fullVerify || RepairNeeded;
                SetState(full ? LauncherState.Verifying : LauncherState.Downloading);
                // Snapshot the install truth before handing it to the worker: the worker must
                // see exactly what was planned against.
                var installedSnapshot = Installed;
                var pendingManifest = _pending?.Manifest;
                // Hashing+planning of an intact multi-GB install takes seconds: off the UI thread.
                UpdatePlan plan = await Task.Run(
                    () => UpdatePlanner.Plan(manifest, manifestSha, channel, installedSnapshot,
                        pendingManifest, Paths, full, ct,
                        p => Progress?.Invoke(p)), ct).ConfigureAwait(false); // Verifying reports
                LastPlan = plan;
                PlanReady?.Invoke(plan);
                // This runs after PlanReady so the UI can show the size even when the disk check
                // then throws.
                DiskSpace.Check(plan.StageBytes, Paths.StagingObjectsDir, Paths.GameDir);
                // Cancellation before this point returns to idle. From here on it enters Paused so
                // the staged objects can be resumed.
                fetchStarted = true;   // from here a cancellation pauses

                SetState(LauncherState.Downloading);
                Directory.CreateDirectory(Paths.StagingObjectsDir);
                // .part files are partial downloads and cannot be resumed as complete objects, so
                // they are cleared before any reuse check.
                DeleteStaleParts();
                // Re-hash objects left staged by an earlier run, then stage local copies, then
                // download only what is still missing.
                await Task.Run(() => VerifyReusedObjects(plan, ct), ct).ConfigureAwait(false);
                await Task.Run(() => CopyLocalObjects(plan, ct), ct).ConfigureAwait(false);
                var toDownload = plan.Objects.Values.Where(o => o.Action == ObjectAction.Download).ToList();
                if (toDownload.Count > 0)
                {
                    var dl = new Downloader(Client, Paths);
                    dl.Progress += p => Progress?.Invoke(p);
                    await dl.DownloadAllAsync(toDownload, ct).ConfigureAwait(false);
                }

                // This is the last cancellation point. Applier.Apply is not given the token, so
                // once applying starts it runs to the end.
                ct.ThrowIfCancellationRequested();
                // A plan with no changes and no deletions touches no game file, so a running game
                // does not block it.
                if (plan.Changed.Count > 0 || plan.Deletions.Count > 0)
                    await WaitForGameExitAsync(ct).ConfigureAwait(false);
                SetState(LauncherState.Applying);
                var newState = await Task.Run(() => Applier.Apply(plan, Paths,
                    p => Progress?.Invoke(p))).ConfigureAwait(false);
                Installed = newState;
                RepairNeeded = false;
                _pending = null;
                if (!Portable)
                    Installer.RefreshAfterUpdate(Paths, Installed.Version, plan.Manifest.TotalSize);
                Log.Info("update done: " + Installed.Version + "-" + Installed.Build + " (" + plan.Summary() + ")");
                // Offline repairs have no channel to compare against, so the idle state is
                // recomputed instead of assuming Ready.
                SetState(Channel != null ? LauncherState.Ready : ComputeIdleState());
            }
            catch (OperationCanceledException)
            {
                Log.Info("update cancelled/paused by the user");
                if (fetchStarted) SetState(LauncherState.Paused);
                else ReturnToIdle();
                throw;
            }
            catch (Exception e)
            {
                throw Fail(e);
            }
        }

        /// <summary>Poll the game dir until nothing runs from it (up to GameExitWait), then fail.
        /// Cancellation is never masked as GameRunning (the Pause button while waiting).</summary>
        private async Task WaitForGameExitAsync(CancellationToken ct)
        {
            // With the default GameExitWait of zero the deadline has already passed, so a running
            // game fails on the first check without waiting.
            var deadline = DateTime.UtcNow + GameExitWait;
            bool announced = false;
            while (GameProcess.IsAnyRunningFrom(Paths.GameDir, out var who))
            {
                if (DateTime.UtcNow >= deadline)
                    throw new LauncherException(ErrorCode.GameRunning, "err_game_running",
                        "game is running: " + who + (GameExitWait > TimeSpan.Zero
                            ? " (waited " + (int)GameExitWait.TotalSeconds + " s for it to exit)" : ""));
                if (!announced)
                {
                    Log.Info("waiting up to " + (int)GameExitWait.TotalSeconds + " s for the game to exit");
                    announced = true;
                }
                // Task.Delay observes ct, so Pause aborts the wait with OperationCanceledException
                // instead of GameRunning.
                await Task.Delay(1000, ct).ConfigureAwait(false);
            }
        }

        // ---- launcher-owned news feed ----

        /// <summary>Online: fresh signed feed; offline: last good signed cache. Never moves State.</summary>
        public Task<List<NewsItem>> LoadNewsAsync(CancellationToken ct)
            => NewsFeed.LoadAsync(Client, _keys, Paths, online: Channel != null, ct);

        /// <summary>Re-hash reuse-entry files before anything is copied from staging or
        /// changed: a corrupt staging object must be discarded (and downloaded again) rather
        /// than applied.</summary>
        private void VerifyReusedObjects(UpdatePlan plan, CancellationToken ct)
        {
            var reused = plan.Objects.Values.Where(o => o.Action == ObjectAction.Reuse).ToList();
            if (reused.Count == 0) return;
            var total = reused.Sum(o => o.Size);
            long done = 0;
            var meter = new SpeedMeter();
            var last = DateTime.MinValue;
            int items = 0, discarded = 0;
            foreach (var obj in reused)
            {
                string src = Paths.StagedObject(obj.Sha);
                string got;
                try
                {
                    got = FileUtil.Sha256File(src, ct, n =>
                    {
                        done += n;
                        // Progress is throttled to one event per 200 ms. The first callback always
                        // fires because last starts at MinValue.
                        if ((DateTime.UtcNow - last).TotalMilliseconds < 200) return;
                        last = DateTime.UtcNow;
                        var bps = meter.Sample(done);
                        Progress?.Invoke(new TransferProgress { Phase = ProgressPhase.Copying,
                            Done = done, Total = total, BytesPerSecond = bps,
                            Eta = SpeedMeter.Eta(total - done, bps), ItemsDone = items, ItemsTotal = reused.Count});
                    });
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Log.Warn("staged object " + obj.Sha + " unreadable; will download it again", e);
                    // An empty hash never equals obj.Sha, so an unreadable file takes the
                    // discard-and-download path below.
                    got = "";
                }
                items++;
                if (got != obj.Sha)
                {
                    discarded++;
                    Log.Warn("staged object " + obj.Sha + " failed its re-hash (got "
                             + (got.Length > 0 ? got : "nothing") + "); discarding and downloading it again");
                    // The staged file is deleted before the action flips, so the downloader writes
                    // a fresh object.
                    FileUtil.DeleteFileRetry(src);
                    obj.Action = ObjectAction.Download;
                }
            }
            Log.Info("re-hashed " + reused.Count + " staged object(s) before apply, " + discarded
                     + " discarded");
        }

        private void CopyLocalObjects(UpdatePlan plan, CancellationToken ct)
        {
            var copies = plan.Objects.Values.Where(o => o.Action == ObjectAction.Copy).ToList();
            if (copies.Count == 0) return;
            var total = copies.Sum(o => o.Size);
            long done = 0;
            int items = 0;
            var meter = new SpeedMeter();
            var last = DateTime.MinValue;
            foreach (var obj in copies)
            {
                // Only the staging step is called here. This loop uses nothing from its result,
                // and it does no download.
                LocalCopier.TryStage(obj, Paths, ct, n =>
                {
                    done += n;
                    if ((DateTime.UtcNow - last).TotalMilliseconds < 200) return;
                    last = DateTime.UtcNow;
                    var bps = meter.Sample(done);
                    Progress?.Invoke(new TransferProgress { Phase = ProgressPhase.Copying,
                        Done = done, Total = total, BytesPerSecond = bps,
                        Eta = SpeedMeter.Eta(total - done, bps), ItemsDone = items, ItemsTotal = copies.Count});
                });
                items++;
            }
        }

        private bool _leftoversCleaned;

        /// <summary>Sweep our own leftovers once per session (.welvanix-tmp files under the game dir
        /// + our *.tmp state files).</summary>
        private void CleanLeftoversOnce()
        {
            if (_leftoversCleaned) return;
            // The flag is set before the sweep, so a failing sweep is not retried within the
            // session.
            _leftoversCleaned = true;
            foreach (var f in new[] { Paths.InstalledJson + ".tmp", Paths.ApplyPending + ".tmp",
                NewsFeed.CachePath(Paths) + ".tmp", Paths.SettingsFile + ".tmp", Paths.LauncherExe + ".new" })
            {
                try
                {
                    if (File.Exists(f)) { FileUtil.DeleteFileRetry(f); Log.Info("removed leftover " + f); }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { Log.Warn("could not remove leftover " + f, e); }
            }
            if (Directory.Exists(Paths.GameDir)) CleanWelvanixTmp(Paths.GameDir, 0);
        }

        private static void CleanWelvanixTmp(string dir, int depth)
        {
            // This depth cap bounds recursion on deeply nested trees.
            if (depth > 32) return;
            try
            {
                foreach (var f in Directory.GetFiles(dir, "*.welvanix-tmp"))
                { FileUtil.DeleteFileRetry(f); Log.Info("removed leftover " + f); }
                foreach (var d in Directory.GetDirectories(dir))
                    if (!PathSafety.IsLink(d)) CleanWelvanixTmp(d, depth + 1);  // never *into* reparse dirs
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { Log.Warn("leftover scan failed in " + dir, e); }
        }

        /// <summary>Remove partial downloads left in the staging objects folder.
        /// staging/launcher is not touched.</summary>
        private void DeleteStaleParts()
        {
            try
            {
                foreach (var f in Directory.GetFiles(Paths.StagingObjectsDir, "*.part"))
                {
                    Log.Info("removing stale partial download " + f);
                    FileUtil.DeleteFileRetry(f);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { Log.Warn("could not clean stale .part files", e); }
        }

        // ---- play ----

        /// <returns>the started process</returns>
        public Process Launch(string launcherExePath)
        {
            if (Installed == null)
                throw new LauncherException(ErrorCode.NotInstalled, "err_not_installed",
                    "launch requested but nothing is installed");
            if (SelfUpdateNeed == SelfUpdater.Need.Mandatory)
                throw new LauncherException(ErrorCode.LauncherOutdated, "err_launcher_outdated",
                    "launch refused: launcher below minVersion");
            if (GameProcess.IsAnyRunningFrom(Paths.GameDir, out var who))
                throw new LauncherException(ErrorCode.GameRunning, "game_already_running",
                    "game already running: " + who);
            // An empty channel in installed.json falls back to the session channel.
            string channel = Installed.Channel.Length > 0 ? Installed.Channel : ChannelName;
            return GameProcess.Start(Paths.GameDir, Installed.Exe, launcherExePath, channel);
        }

        // ---- uninstall ----

        /// <summary>Caller collects confirmation first.
        /// Returns whether the launcher exe should delete itself after exit.</summary>
        public bool Uninstall()
        {
            SetState(LauncherState.Uninstalling);
            if (GameProcess.IsAnyRunningFrom(Paths.GameDir, out var who))
                throw Fail(new LauncherException(ErrorCode.GameRunning, "err_game_running",
                    "uninstall refused, game running: " + who));
            // State is reloaded so that only files recorded right now are deleted.
            LoadLocalState();
            string gameDir = Paths.GameDir;
            // Own paths only: everything in installed.json + the pending apply's manifest.
            var mine = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (Installed != null)
                foreach (var f in Installed.Files) mine.Add(f.File.Path);
            if (_pending?.Manifest != null)
                foreach (var f in _pending.Manifest.Files) mine.Add(f.Path);
            if (Installed == null)
            {
                if (_pending?.Manifest == null)
                    Log.Warn("uninstall: no readable installed.json - game files are left in place "
                             + "(the launcher only deletes what it knows it installed)");
                // pending-only state still cleans its own marker (in DeleteOwnStateFiles)
            }
            var guard = new PathSafety.ReparseGuard(gameDir);
            int deleted = 0;
            foreach (string rel in mine)
            {
                // Each path is resolved under the game dir and its parents are checked for reparse
                // points before deleting, so a listed path never removes anything outside.
                string p = PathSafety.ResolveUnder(gameDir, rel);   // extra layer: never escape
                guard.CheckParents(p);                               // never through a link
                if (File.Exists(p))
                {
                    FileUtil.DeleteFileRetry(p);
                    deleted++;
                    FileUtil.RemoveEmptyDirsUpTo(Path.GetDirectoryName(p), gameDir);
                }
            }
            Log.Info("uninstall: deleted " + deleted + " game file(s)");
            TryRemoveDirIfEmpty(gameDir);

            DeleteOwnStateFiles();
            foreach (var s in new[] { Paths.SettingsFile, Paths.SettingsFile + ".bad", Paths.SettingsFile + ".tmp" })
                FileUtil.DeleteFileRetry(s);
            // Menu shortcuts + Add/Remove entry (standalone only)
            if (!Portable)
            {
                Installer.RemoveShortcuts();
                Installer.RemoveRegistry();
            }
            // Leftovers of previous updates' self-replace
            foreach (string old in SafeGlob(Paths.InstallRoot, "SolvaTro.old*.exe"))
                FileUtil.DeleteFileRetry(old);
            // A launcher that can self-update deletes its own exe after exit; otherwise the
            // exe is deleted here.
            bool selfDel = SelfUpdater.CanSelfUpdate(Paths);
            // A portable launcher never deletes its own exe.
            bool deleteOwnExe = !Portable && selfDel;
            if (!Portable && !selfDel && File.Exists(Paths.LauncherExe))
            {
                try
                {
                    FileUtil.DeleteFileRetry(Paths.LauncherExe);
                    Log.Info("uninstall: deleted " + Paths.LauncherExe);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { Log.Error("uninstall: could not delete " + Paths.LauncherExe, e); }
            }
            Log.Info("uninstall: done" + (deleteOwnExe ? "; launcher exe will delete itself after exit" : ""));
            // The log is closed first because launcher.log is held open and could not be deleted
            // otherwise.
            Log.Close();                       // release launcher.log before self-delete
            foreach (var l in SafeGlob(Paths.LogsDir, "launcher.log*"))
                FileUtil.DeleteFileRetry(l);
            TryRemoveDirIfEmpty(Paths.LogsDir);
            // While the exe still runs to delete itself later, the install root cannot be empty,
            // so it is left for that step.
            if (!deleteOwnExe)
                TryRemoveDirIfEmpty(Paths.InstallRoot);
            Installed = null;
            return deleteOwnExe;
        }

        /// <summary>The updater's own state and nothing else: our state files, our staging
        /// objects, our own update download, then the staging/state directories if (and only
        /// if) they are empty.</summary>
        private void DeleteOwnStateFiles()
        {
            foreach (var f in new[] { Paths.InstalledJson, Paths.ApplyPending, NewsFeed.CachePath(Paths) })
                foreach (var g in new[] { f, f + ".tmp" })
                    FileUtil.DeleteFileRetry(g);
            // Only names InstallStore recognises as staging objects are removed. Any other file
            // keeps the directory in place.
            foreach (var o in SafeGlob(Paths.StagingObjectsDir, "*"))
                if (InstallStore.IsStagingObjectName(Path.GetFileName(o)))
                    FileUtil.DeleteFileRetry(o);
            foreach (var d in SafeGlob(Paths.StagingLauncherDir, "SolvaTro-*.exe*"))
                FileUtil.DeleteFileRetry(d);
            foreach (var dir in new[] { Paths.StagingObjectsDir, Paths.StagingLauncherDir,
                                        Paths.StagingDir, Paths.StateDir })
            {
                // Directories are removed innermost first, so each parent can become empty in
                // turn.
                TryRemoveDirIfEmpty(dir);
                if (Directory.Exists(dir))
                    Log.Warn("uninstall: left " + dir + " in place (it holds files the launcher "
                             + "did not write)");
            }
        }

        private static IEnumerable<string> SafeGlob(string dir, string pattern)
        {
            // A listing failure gives an empty result, so uninstall goes on with the remaining
            // steps.
            try { return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern) : Array.Empty<string>(); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Warn("cannot list " + dir, e);
                return Array.Empty<string>();
            }
        }

        private static void TryRemoveDirIfEmpty(string dir)
        {
            try
            {
                // Delete is non-recursive and runs only when the directory is empty.
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir, false);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { Log.Warn("could not remove " + dir, e); }
        }

        public void Dispose() => Client.Dispose();
    }
}
