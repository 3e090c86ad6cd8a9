/*
 * Runs the cartridge setup screen, where the player picks a King's Valley II ROM file, starts a
 * background extraction through AudioBootstrap, and then goes on to the main menu. FirstRunScene
 * is a thin shell: it stops music, puts one FirstRunView on an entity, and forwards IsExtracting,
 * HasDialog and SelectCartridge to it. Each frame the view polls a pending file-picker task, the
 * extraction's running state, a modal dialog and keyboard, gamepad and mouse input, in that order.
 * It keeps the scanned ROM list, the selection, the focus and a timed notice, and draws everything
 * in a 256x212 design space. The extraction's Completed event only records the result; the outcome
 * is handled on the next Update that sees AudioBootstrap.IsRunning turn false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Extraction;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Navigation;
using KingsValley.Engine.Platform;
using KingsValley.Engine.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Garmetix.MonoGameHelper.Layout;
using Nez;
using SceneBase = KingsValley.Engine.Scenes.SceneBase;

namespace KingsValley.Engine.Scenes
{
    /// <summary>
    /// Scene wrapper around FirstRunView. Until OnInitialize has run, _view is null, so the
    /// forwarding members return false and SelectCartridge does nothing.
    /// </summary>
    public class FirstRunScene : SceneBase
    {
        /// <summary>
        /// Both constructor arguments are held here until OnInitialize passes them to the view.
        /// </summary>
        private readonly string _initialNotice;
        private readonly bool _requestReset;
        private FirstRunView? _view;

        public bool IsExtracting => _view?.IsExtracting ?? false;

        public FirstRunScene(string? initialNotice = null, bool requestReset = false)
        {
            _initialNotice = initialNotice;
            _requestReset = requestReset;
        }

        /// <summary>
        /// Builds the view only at initialization, so its constructor (ROM scan, event
        /// subscription, initial dialog) runs when the scene starts, not when it is constructed.
        /// </summary>
        protected override void OnInitialize()
        {
            GameAudio.StopMusic();
            _view = new FirstRunView(_initialNotice, _requestReset);
            AddEntity(new Entity("first-run")).AddComponent(_view);
        }

        public bool HasDialog => _view?.HasDialog ?? false;

        /// <summary>
        /// A path passed before OnInitialize is dropped, because the null-conditional call skips a
        /// missing view.
        /// </summary>
        public void SelectCartridge(string path) => _view?.SelectCartridge(path);

        /// <summary>
        /// Both draws the setup screen and handles its input; Nez calls Render for drawing and
        /// IUpdatable.Update each frame.
        /// </summary>
        private sealed class FirstRunView : RenderableComponent, IUpdatable
        {
            /// <summary>
            /// The Primary colours mark the one recommended button, the Disabled colours mark
            /// buttons that cannot act, and the Highlight colours mark keyboard or mouse focus.
            /// </summary>
            private static readonly Color BgColor              = new(0,0,72);
            private static readonly Color BorderColor          = new(255,255,255);
            private static readonly Color SubBorderColor       = new(60,90,160);
            private static readonly Color TitleColor           = new(255,224,96);
            private static readonly Color HighlightColor       = new(0,70,180);
            private static readonly Color ButtonNormalColor    = new Color(16,32,96);
            private static readonly Color HintColor            = new(150,175,255);
            private static readonly Color GreenOkColor          = new(96,255,96);
            private static readonly Color YellowReadyColor      = new(255,220,80);
            private static readonly Color RedMissingColor       = new(255,110,110);
            private static readonly Color NoticeBgColor         = new(100,20,20);
            private static readonly Color PrimaryFillColor      = new(150, 112, 16);
            private static readonly Color PrimaryFocusFillColor = new(232, 184, 40);
            private static readonly Color PrimaryBorderColor    = new(255, 224, 96);
            private static readonly Color PrimaryTextColor      = new(24, 16, 0);
            private static readonly Color DisabledFillColor     = new(10, 16, 44);
            private static readonly Color DisabledTextColor     = new(104, 118, 152);

            /// <summary>
            /// Action runs only when the primary button is confirmed. A null Secondary makes a
            /// one-button dialog in which toggling is ignored.
            /// </summary>
            private sealed record SetupDialog(
                string Title,
                string Message,
                string Primary,
                Action? Action,
                string? Secondary);

            /// <summary>
            /// Decides whether arrow keys move within the cartridge list or among the buttons.
            /// </summary>
            private FocusArea _focus = FocusArea.Buttons;
            /// <summary>
            /// The value serves both as a SetupAction and as an index into
            /// FirstRunLayout.GetButtonRects and ButtonLabels.
            /// </summary>
            private int _selectedButton;      // 0: BROWSE, 1: FOLDER, 2: REFRESH, 3: EXTRACT, 4: PLAY, 5: QUIT
            private int _selectedRom;        // Cartridge index in _scannedRoms
            /// <summary>
            /// Scroll offset for a window of three rows; EnsureVisibleRom keeps _selectedRom inside
            /// [_firstVisibleRom, _firstVisibleRom + 2].
            /// </summary>
            private int _firstVisibleRom;       // First row rendered in the cartridge list
            private string? _notice;                 // Reminder or action result
            /// <summary>
            /// Seconds the notice stays visible. Once it reaches zero, RenderNotice falls back to a
            /// status line chosen from _canPlay and the list size.
            /// </summary>
            private float _noticeTimer;

            /// <summary>
            /// Marked volatile because _lastExtractionSucceeded is written by the Completed handler
            /// and these flags are read by Update and Render.
            /// </summary>
            private volatile bool _isExtracting;
            private volatile bool _lastExtractionSucceeded;
            /// <summary>
            /// Shown under the progress bar. It is set before AudioBootstrap.Start and cleared
            /// again if the start fails.
            /// </summary>
            private string? _targetRomPath;
            /// <summary>
            /// Cached copy of RomContent.CanPlayAny, refreshed only by RefreshRomList.
            /// </summary>
            private bool _canPlay;

            private SetupDialog? _dialog;
            /// <summary>
            /// True while the primary button of the dialog has focus; toggling flips it, and
            /// confirm runs the action only when it is true.
            /// </summary>
            private bool _dialogPrimary;
            /// <summary>
            /// Set by the STOP choice. The progress view then shows a stopping label, and
            /// FinishExtraction reports the run as cancelled instead of failed.
            /// </summary>
            private bool _cancelRequested;
            /// <summary>
            /// A file chosen outside the scanned folders. RefreshRomList re-adds it on every rescan
            /// so that it stays in the list.
            /// </summary>
            private string? _pickedRom;
            /// <summary>
            /// Pending file-dialog result. While it is non-null, UpdateSetup does nothing but wait
            /// for it to complete.
            /// </summary>
            private System.Threading.Tasks.Task<string?>? _browseTask;
            /// <summary>
            /// Smoothed copy of AudioBootstrap.Progress used for the bar, so that jumps in the real
            /// value animate.
            /// </summary>
            private float _displayProgress;

            // The system menu updates after the scene: the Escape that closed a dialog is not its own.
            public bool HasDialog => _dialog is not null || _dialogClosedFrame == Time.FrameCount;
            /// <summary>
            /// Written only when a dialog is cancelled with Escape or B, so HasDialog stays true
            /// for the rest of that frame.
            /// </summary>
            private uint _dialogClosedFrame;

            /// <summary>
            /// Holds the deduplicated scan result. Selection and scroll indexes point into this
            /// list.
            /// </summary>
            private readonly List<ScannedRomInfo> _scannedRoms = new();
            /// <summary>
            /// Parallel to CartridgeVariants.All and sized for three variants; RefreshRomList fills
            /// one slot per variant.
            /// </summary>
            private readonly bool[]  _graphicsReady  = new bool[3];
            private readonly bool[]  _audioReady     = new bool[3];
            /// <summary>
            /// False whenever the list is empty or the selected row is unsupported, for example
            /// when _selectedRom is 0 in an empty list.
            /// </summary>
            private bool CanExtract => _selectedRom >= 0 && _selectedRom < _scannedRoms.Count &&
                                       _scannedRoms[_selectedRom].IsSupported;

            public bool IsExtracting => _isExtracting;
            /// <summary>
            /// Starts far outside the screen, so the first Update always counts as a mouse move and
            /// HandleMouse sees the real cursor position.
            /// </summary>
            private Vector2 _lastMouse = new Vector2(-10000, -10000);

            /// <summary>
            /// The order matters: folders must exist before the scan, and the scan sets _canPlay,
            /// which decides the focus. The initial dialog is chosen with a reset request first,
            /// then a notice; otherwise, with nothing playable but a supported ROM found, focus
            /// starts in the list.
            /// </summary>
            public FirstRunView(string? initialNotice, bool requestReset)
            {
                GameAudio.StopMusic();
                RomFolderManager.EnsureDirectories();

                RefreshRomList();

                if (_canPlay)
                {
                    FocusPlay();
                }

                // Removed again in OnRemovedFromEntity, so a discarded view stops receiving
                // results.
                AudioBootstrap.Completed += OnExtractionCompleted;
                // Picks up an extraction already running when the view is built, so the progress
                // view and input lock appear at once.
                _isExtracting = AudioBootstrap.IsRunning;
                if (requestReset)
                    ActionPurge();
                else if (!string.IsNullOrWhiteSpace(initialNotice))
                    ShowDialog("ROM SETUP", initialNotice, "OK");
                else if (!_canPlay && _scannedRoms.Any(r => r.IsSupported))
                    _focus = FocusArea.RomList;

                // Opens the guide at the page given by KINGSVALLEY_ROM_GUIDE, clamped into range;
                // with four guide pages, a value of 9 opens the last page. ShowDialog replaces any
                // dialog set above, so the guide wins over a notice or reset prompt.
                if (!_isExtracting &&
                    int.TryParse(Environment.GetEnvironmentVariable("KINGSVALLEY_ROM_GUIDE"), out int guidePage))
                    ShowRomGuide(Math.Clamp(guidePage, 0, SupportedCartridges.GuidePageCount - 1));
            }

            /// <summary>
            /// Matches the full 256x212 design screen the view draws into.
            /// </summary>
            public override Nez.RectangleF Bounds => new(0, 0, 256, 212);

            public override void OnAddedToEntity()
            {
                base.OnAddedToEntity();
                RenderLayer = -200;
            }

            public override void OnRemovedFromEntity()
            {
                // Unsubscribing here prevents a removed view from keeping a handler on the static
                // event.
                AudioBootstrap.Completed -= OnExtractionCompleted;
                base.OnRemovedFromEntity();
            }

            /// <summary>
            /// Rescans the ROM folders and rebuilds the list while keeping the selection by file
            /// path when possible. It also recomputes per-variant readiness and _canPlay, so any
            /// change to extracted content must be followed by this call to show up.
            /// </summary>
            private void RefreshRomList()
            {
                // ElementAtOrDefault returns null when the index is out of range, for example when
                // the list is empty, so no selection is restored.
                string? selected = _scannedRoms.ElementAtOrDefault(_selectedRom)?.FilePath;
                _scannedRoms.Clear();
                _scannedRoms.AddRange(RomFolderManager.ScanRoms());
                // The picked file is added only if the scan did not find it and it can still be
                // inspected.
                if (_pickedRom is not null &&
                    !_scannedRoms.Any(r => r.FilePath == _pickedRom) &&
                    RomFolderManager.InspectRomFile(_pickedRom) is { } picked)
                    _scannedRoms.Add(picked);
                // Supported ROMs are merged by SHA-1, so one image found in both the game folder
                // and a ROM folder shows once. Within a group the picked file wins, then the copy
                // in the game folder. Unsupported files are keyed by path, so distinct unknown
                // files all stay. Keys are compared case-insensitively.
                ScannedRomInfo[] unique = _scannedRoms
                    .GroupBy(r => r.IsSupported ? r.Sha1 : r.FilePath, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderByDescending(r => r.FilePath == _pickedRom)
                        .ThenByDescending(r =>
                            Path.GetDirectoryName(r.FilePath)?.TrimEnd(Path.DirectorySeparatorChar) ==
                            AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))
                        .First())
                    .ToArray();
                _scannedRoms.Clear();
                _scannedRoms.AddRange(unique);
                int foundSelection = _scannedRoms.FindIndex(r => r.FilePath == selected);
                // Without a match, the first supported MSX2 row is chosen. FindIndex gives -1 when
                // there is none, and Math.Max turns that into 0, which CanExtract still rejects if
                // the list is empty.
                _selectedRom = foundSelection >= 0 ? foundSelection :
                    Math.Max(0, _scannedRoms.FindIndex(r => r.IsSupported && r.Flavor == ScannedRomFlavor.Msx2));
                // Resetting the scroll first lets EnsureVisibleRom compute it again; a selection
                // of 5 gives a first visible row of 3.
                _firstVisibleRom = 0;
                EnsureVisibleRom();

                // Graphics readiness comes from RomContent and audio readiness from
                // AudioBootstrap; the status box needs both to report a variant as playable.
                for (int i = 0; i < CartridgeVariants.All.Length; i++)
                {
                    string variant = CartridgeVariants.All[i];
                    _graphicsReady[i] = RomContent.IsVariantAvailable(variant);
                    _audioReady[i] = AudioBootstrap.HasPackageForVariant(variant);
                }

                _canPlay = RomContent.CanPlayAny;
            }

            /// <summary>
            /// Any exception from a frame is logged and shown as a dialog. The pending browse task
            /// is cleared so the screen cannot stay stuck waiting for it.
            /// </summary>
            void IUpdatable.Update()
            {
                try
                {
                    UpdateSetup();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FirstRun] action failed: {ex}");
                    _browseTask = null;
                    ShowDialog("SOMETHING WENT WRONG",
                        ex.Message + " The details are in kingsvalley2.log.");
                }
            }

            /// <summary>
            /// Steps run in a fixed order with early returns: system menu, file picker, extraction
            /// detection, notice timer, extraction progress and finish, dialog, extraction lock,
            /// hotkeys, navigation, mouse, confirm. Only one kind of action happens per frame.
            /// </summary>
            private void UpdateSetup()
            {
                // While the system menu is open, nothing here runs, including the notice countdown
                // and the extraction finish check.
                if (SystemMenu.IsOpen) return;
                if (_browseTask is not null)
                {
                    FinishBrowse();
                    return;
                }

                // Detects an extraction that was started elsewhere and clears any stale success
                // flag for it.
                if (!_isExtracting && AudioBootstrap.IsRunning)
                {
                    _isExtracting = true;
                    _lastExtractionSucceeded = false;
                }

                if (_noticeTimer > 0f)
                {
                    _noticeTimer -= Time.DeltaTime;
                }

                if (_isExtracting)
                {
                    // Moves 15% of the remaining gap each frame; starting at 0 with a real
                    // progress of 1.0, the bar shows 0.15, then 0.2775, and so on, so the speed
                    // depends on the frame rate.
                    _displayProgress = MathHelper.Lerp(
                        _displayProgress,
                        (float)AudioBootstrap.Progress,
                        0.15f);

                    // The finish runs here on the update path rather than in the event handler,
                    // using the result the handler stored.
                    if (!AudioBootstrap.IsRunning)
                    {
                        bool succeeded = _lastExtractionSucceeded;
                        FinishExtraction(succeeded, _cancelRequested ? "EXTRACTION CANCELLED." : null);
                        return;
                    }
                }

                // An open dialog takes all further input. It is checked after the progress update
                // so that the STOP prompt does not freeze the bar.
                if (_dialog is not null)
                {
                    UpdateDialog();
                    return;
                }

                // During extraction only Escape is handled, and it asks for confirmation before
                // cancelling.
                if (_isExtracting)
                {
                    if (Nez.Input.IsKeyPressed(Keys.Escape))
                    {
                        // The dialog opens with KEEP GOING focused (primarySelected false), so a
                        // reflexive Enter does not stop the run.
                        ShowDialog("STOP EXTRACTION?",
                            "The current attempt will stop. Any previous complete extraction is kept.",
                            "STOP", () =>
                            {
                                _cancelRequested = true;
                                AudioBootstrap.Cancel();
                            }, "KEEP GOING", false);
                    }
                    return;
                }

                // Hotkeys are checked in a fixed order, and only the first pressed one acts in a
                // frame.
                if (Nez.Input.IsKeyPressed(Keys.S))
                {
                    ActionSelectRom();
                    return;
                }
                if (Nez.Input.IsKeyPressed(Keys.H))
                {
                    ShowRomGuide(0);
                    return;
                }
                if (Nez.Input.IsKeyPressed(Keys.O))
                {
                    ActionOpenFolder();
                    return;
                }
                if (Nez.Input.IsKeyPressed(Keys.R))
                {
                    ActionRefresh();
                    return;
                }
                if (Nez.Input.IsKeyPressed(Keys.Delete) || Nez.Input.IsKeyPressed(Keys.Back))
                {
                    ActionPurge();
                    return;
                }
                // P without playable data falls through to the navigation handling below.
                if (Nez.Input.IsKeyPressed(Keys.P) && _canPlay)
                {
                    LaunchGame();
                    return;
                }

                bool inputUp = Nez.Input.IsKeyPressed(Keys.Up);
                bool inputDown = Nez.Input.IsKeyPressed(Keys.Down);
                bool inputLeft = Nez.Input.IsKeyPressed(Keys.Left);
                bool inputRight = Nez.Input.IsKeyPressed(Keys.Right);
                bool inputConfirm = Nez.Input.IsKeyPressed(Keys.Enter) || Nez.Input.IsKeyPressed(Keys.Space);

                // Each connected pad adds to the direction and confirm flags. Its shortcut buttons
                // act at once and end the frame.
                foreach (var gp in Nez.Input.GamePads)
                {
                    if (gp.IsConnected())
                    {
                        inputUp |= gp.IsButtonPressed(Buttons.DPadUp) || gp.IsLeftStickUp();
                        inputDown |= gp.IsButtonPressed(Buttons.DPadDown) || gp.IsLeftStickDown();
                        inputLeft |= gp.IsButtonPressed(Buttons.DPadLeft) || gp.IsLeftStickLeft();
                        inputRight |= gp.IsButtonPressed(Buttons.DPadRight) || gp.IsLeftStickRight();
                        inputConfirm |= gp.IsButtonPressed(Buttons.A);
                        if (gp.IsButtonPressed(Buttons.X))
                        {
                            ActionSelectRom();
                            return;
                        }
                        if (gp.IsButtonPressed(Buttons.Y))
                        {
                            ActionRefresh();
                            return;
                        }
                        if (gp.IsButtonPressed(Buttons.Start))
                        {
                            ShowRomGuide(0);
                            return;
                        }
                        if (gp.IsButtonPressed(Buttons.B))
                        {
                            // B goes through the Quit button, so it launches the game when data is
                            // playable and exits the app otherwise.
                            ActivateButton((int)SetupAction.Quit);
                            return;
                        }
                    }
                }

                // Opposite directions pressed in the same frame are both applied, one after the
                // other.
                if (inputUp) NavigateVertical(-1);
                if (inputDown) NavigateVertical(1);
                if (inputLeft) NavigateHorizontal(-1);
                if (inputRight) NavigateHorizontal(1);

                // Mouse input is handled only when the cursor moved more than one design unit
                // (squared distance > 1) or on a click, so a still cursor does not override
                // keyboard focus every frame.
                Vector2 mouseDesign = DesignViewport.ToDesign(Nez.Input.MousePosition);
                bool mouseMove = Vector2.DistanceSquared(mouseDesign, _lastMouse) > 1.0f;
                _lastMouse = mouseDesign;

                if (mouseMove || Nez.Input.LeftMouseButtonPressed)
                {
                    HandleMouse(mouseDesign);
                }

                // Confirm runs after the mouse handling, so it acts on whatever the mouse may just
                // have focused.
                if (inputConfirm)
                {
                    ActivateSelection();
                }
            }

            /// <summary>
            /// Results arriving while no extraction is being tracked are ignored. The stored flag
            /// is consumed by FinishExtraction.
            /// </summary>
            private void OnExtractionCompleted(bool success)
            {
                if (_isExtracting)
                {
                    _lastExtractionSucceeded = success;
                    // Do not switch scenes here. The Nez main thread owns the active scene
                    // and will observe AudioBootstrap.IsRunning during the next Update.
                }
            }

            /// <summary>
            /// Reloads content and rescans before picking a message, so _canPlay reflects the new
            /// data. Cancellation is checked first, then success with playable data, success
            /// without it, and finally failure.
            /// </summary>
            private void FinishExtraction(bool succeeded, string? cancelledNotice)
            {
                _isExtracting = false;
                // Drops any STOP dialog left open when the run ended.
                _dialog = null;
                RomContent.Initialize();
                RefreshRomList();
                if (cancelledNotice is not null)
                    ShowDialog("EXTRACTION STOPPED",
                        cancelledNotice + " Previous complete data is kept.");
                else if (succeeded && _canPlay)
                {
                    ShowDialog("EXTRACTION COMPLETE", "The selected cartridge has been extracted. Its data is stored separately from the other version. Choose PLAY to start, or SETUP to extract another cartridge.",
                        "PLAY", LaunchGame, "SETUP", true);
                    // Puts focus on PLAY behind the completion dialog, so closing it leaves PLAY
                    // ready.
                    FocusPlay();
                }
                else if (succeeded)
                    ShowDialog("EXTRACTION INCOMPLETE", PlayableBlocker());
                else
                {
                    // The graphics manifest of the last attempt, if there is one, decides between
                    // the partial-graphics message and the general failure message.
                    var manifest = AudioBootstrap.LastGraphicsAttemptDirectory is { } d
                        ? GraphicsExtractionManifest.Read(d)
                        : null;
                    ShowDialog("EXTRACTION FAILED",
                        manifest?.Outcome == "partial"
                            ? "Graphics are incomplete. Open the extraction report for details, then try again."
                            : "The extraction did not complete. Check that your cartridge is supported and try again.",
                        "REPORT", () => { if (AudioBootstrap.LastReportPath is { } report) ShellLauncher.Open(report); }, "OK");
                }
                // Cleared so that a later run starts without the previous result.
                _lastExtractionSucceeded = false;
            }

            /// <summary>
            /// Returns the first unmet requirement: stages and audio first, then a playable MSX1 or
            /// MSX2 variant.
            /// </summary>
            private static string PlayableBlocker()
            {
                if (!RomContent.AreStagesAvailable || !RomContent.IsAudioAvailable) return "CHOOSE A SUPPORTED ROM, THEN SELECT EXTRACT SELECTED.";
                if (!RomContent.IsMsx1Available && !RomContent.IsMsx2Available) return "SELECT AN MSX1 OR MSX2 ROM TO PLAY.";
                return "SETUP IS NOT COMPLETE YET.";
            }

            private void FocusPlay()
            {
                _focus = FocusArea.Buttons;
                _selectedButton = (int)SetupAction.Play;
            }

            /// <summary>
            /// Blank text clears the notice immediately. Other text is trimmed, uppercased and
            /// logged, and stays visible for the given number of seconds.
            /// </summary>
            private void SetNotice(string? text, float seconds)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    _notice = null;
                    _noticeTimer = 0;
                    return;
                }
                _notice = text.Trim().ToUpperInvariant();
                _noticeTimer = seconds;
                Console.WriteLine("[FirstRun] notice: " + _notice);
            }

            /// <summary>
            /// Buttons form two rows: EXTRACT and PLAY sit above BROWSE, FOLDER, REFRESH and QUIT.
            /// Down from the last list row goes to EXTRACT, and up from the action row returns to
            /// the list. Down from EXTRACT goes to BROWSE and from PLAY to QUIT. Up from BROWSE or
            /// FOLDER goes to EXTRACT, and from REFRESH or QUIT to PLAY.
            /// </summary>
            private void NavigateVertical(int dir)
            {
                if (_focus == FocusArea.RomList)
                {
                    if (dir > 0 && _selectedRom >= _scannedRoms.Count - 1)
                    {
                        _focus = FocusArea.Buttons;
                        _selectedButton = (int)SetupAction.Extract;
                        return;
                    }
                    // Clamped at both ends; with two rows and row 0 selected, Up stays on 0.
                    _selectedRom = Math.Clamp(_selectedRom + dir, 0, Math.Max(0, _scannedRoms.Count - 1));
                    EnsureVisibleRom();
                    return;
                }

                bool inActionRow = _selectedButton == (int)SetupAction.Extract
                                || _selectedButton == (int)SetupAction.Play;
                // With an empty list, Up on the action row does nothing.
                if (dir < 0 && inActionRow && _scannedRoms.Count > 0)
                {
                    _focus = FocusArea.RomList;
                    return;
                }
                if (dir > 0 && inActionRow)
                {
                    _selectedButton = _selectedButton == (int)SetupAction.Extract
                        ? (int)SetupAction.Browse
                        : (int)SetupAction.Quit;
                    return;
                }
                if (dir < 0 && !inActionRow)
                {
                    _selectedButton = _selectedButton < (int)SetupAction.Refresh
                        ? (int)SetupAction.Extract
                        : (int)SetupAction.Play;
                }
            }

            /// <summary>
            /// On the action row any horizontal press swaps EXTRACT and PLAY. On the lower row
            /// focus moves one step without wrapping, so Right on QUIT stays on QUIT.
            /// </summary>
            private void NavigateHorizontal(int dir)
            {
                if (_focus != FocusArea.Buttons) return;

                if (_selectedButton == (int)SetupAction.Extract || _selectedButton == (int)SetupAction.Play)
                {
                    _selectedButton = _selectedButton == (int)SetupAction.Extract
                        ? (int)SetupAction.Play
                        : (int)SetupAction.Extract;
                    return;
                }

                var rowOrder = new[] { (int)SetupAction.Browse, (int)SetupAction.Folder, (int)SetupAction.Refresh, (int)SetupAction.Quit };
                int currentIndex = Array.IndexOf(rowOrder, _selectedButton);
                int nextIndex = Math.Clamp(currentIndex + dir, 0, rowOrder.Length - 1);
                _selectedButton = rowOrder[nextIndex];
            }

            /// <summary>
            /// Keeps the selection inside a three-row window; with rows 0..2 visible, selecting row
            /// 4 makes row 2 the first visible one.
            /// </summary>
            private void EnsureVisibleRom()
            {
                if (_selectedRom < _firstVisibleRom)
                {
                    _firstVisibleRom = _selectedRom;
                }
                else if (_selectedRom >= _firstVisibleRom + 3)
                {
                    _firstVisibleRom = _selectedRom - 3 + 1;
                }
            }

            /// <summary>
            /// A click on the footer opens the guide. Hovering a button focuses it and a click
            /// activates it. Hovering a list row selects it even without a click. Clicks reach
            /// ActivateButton even for disabled buttons, which check CanExtract and _canPlay
            /// themselves.
            /// </summary>
            private void HandleMouse(Vector2 mouse)
            {
                if (_isExtracting) return;

                int x = (int)mouse.X;
                int y = (int)mouse.Y;

                if (FirstRunLayout.Footer.Contains(x, y) && Nez.Input.LeftMouseButtonPressed)
                {
                    ShowRomGuide(0);
                    return;
                }

                var buttonRects = FirstRunLayout.GetButtonRects();
                for (int i = 0; i < buttonRects.Count; i++)
                {
                    if (buttonRects[i].Contains(x, y))
                    {
                        _focus = FocusArea.Buttons;
                        _selectedButton = i;
                        if (Nez.Input.LeftMouseButtonPressed)
                        {
                            ActivateButton(i);
                        }
                        return;
                    }
                }

                if (_scannedRoms.Count == 0) return;
                // Passes the number of rows from the scroll offset onward; the layout returns the
                // rectangles for the rows that fit.
                var romItemRects = FirstRunLayout.GetRomItemRects(_scannedRoms.Count - _firstVisibleRom);
                for (int vi = 0; vi < romItemRects.Count; vi++)
                {
                    if (romItemRects[vi].Contains(x, y))
                    {
                        int i = _firstVisibleRom + vi;
                        _focus = FocusArea.RomList;
                        _selectedRom = i;
                        if (Nez.Input.LeftMouseButtonPressed)
                        {
                            SetNotice("SELECTED. CHOOSE EXTRACT SELECTED TO CONTINUE.", 4f);
                        }
                        return;
                    }
                }
            }

            /// <summary>
            /// Confirm in the list does not extract; it moves focus to EXTRACT, so extraction
            /// always needs a second confirm.
            /// </summary>
            private void ActivateSelection()
            {
                if (_focus == FocusArea.Buttons)
                {
                    ActivateButton(_selectedButton);
                }
                else if (_focus == FocusArea.RomList && _scannedRoms.Count > 0)
                {
                    _focus = FocusArea.Buttons;
                    _selectedButton = (int)SetupAction.Extract;
                }
            }

            /// <summary>
            /// Indexes follow SetupAction. EXTRACT does nothing without a valid supported
            /// selection. QUIT and any unknown index launch the game when data is playable (the
            /// button then reads BACK) and exit the app otherwise.
            /// </summary>
            private void ActivateButton(int index)
            {
                Console.WriteLine("[FirstRun] button: " +
                    (FirstRunLayout.ButtonLabels.ElementAtOrDefault(index) ?? index.ToString()));
                switch (index)
                {
                    case (int)SetupAction.Browse:
                        ActionSelectRom();
                        break;
                    case (int)SetupAction.Folder:
                        ActionOpenFolder();
                        break;
                    case (int)SetupAction.Refresh:
                        ActionRefresh();
                        break;
                    case (int)SetupAction.Extract:
                        if (CanExtract)
                        {
                            StartRomExtraction(_scannedRoms[_selectedRom].FilePath);
                        }
                        break;
                    case (int)SetupAction.Play:
                        if (_canPlay)
                        {
                            LaunchGame();
                        }
                        else
                        {
                            SetNotice("PLAY LOCKED. " + PlayableBlocker(), 5f);
                        }
                        break;
                    case (int)SetupAction.Quit:
                    default:
                        if (_canPlay)
                        {
                            LaunchGame();
                        }
                        else
                        {
                            Nez.Core.Exit();
                        }
                        break;
                }
            }

            /// <summary>
            /// Starts the native file dialog asynchronously. The result is collected by
            /// FinishBrowse on a later frame, and input is ignored until then.
            /// </summary>
            private void ActionSelectRom()
            {
                if (!RomPicker.IsAvailable)
                {
                    SetNotice("NO FILE DIALOG. USE FOLDER (O) AND COPY THE ROM THERE.", 6f);
                    return;
                }
                Console.WriteLine("[FirstRun] opening the file dialog");
                _browseTask = RomPicker.PickAsync("Select your King's Valley II cartridge (.rom or .zip)");
                SetNotice("CHOOSE THE CARTRIDGE IN THE FILE WINDOW.", 6f);
            }

            /// <summary>
            /// Does nothing until the task completes. A faulted or cancelled task is treated the
            /// same as the user closing the dialog.
            /// </summary>
            private void FinishBrowse()
            {
                if (_browseTask is not { IsCompleted: true }) return;
                string? path = _browseTask.IsCompletedSuccessfully ? _browseTask.Result : null;
                _browseTask = null;
                if (string.IsNullOrWhiteSpace(path))
                {
                    SetNotice("ROM SELECTION CANCELLED.", 4f);
                    return;
                }
                SelectCartridge(path);
            }

            /// <summary>
            /// Ignored during extraction or while a dialog is open. The file is inspected before it
            /// is remembered, and the rescan adds it to the list. An unsupported file still gets
            /// selected and focused, but the dialog with its SHA-1 explains that it cannot be
            /// extracted.
            /// </summary>
            public void SelectCartridge(string path)
            {
                if (_isExtracting || _dialog is not null)
                    return;

                var info = RomFolderManager.InspectRomFile(path);
                if (info is null)
                {
                    ShowDialog("CANNOT READ CARTRIDGE", "Choose a readable .rom, .bin or .zip file.");
                    return;
                }

                _pickedRom = path;
                RefreshRomList();
                _selectedRom = _scannedRoms.FindIndex(r => r.FilePath == path);
                EnsureVisibleRom();
                _focus = FocusArea.Buttons;
                _selectedButton = (int)SetupAction.Extract;

                if (!info.IsSupported)
                {
                    ShowDialog("UNSUPPORTED CARTRIDGE", "This revision has not been verified yet. SHA-1: " + info.Sha1 + ". Choose a supported cartridge. No data has been extracted.");
                    return;
                }
                SetNotice("CARTRIDGE SELECTED. CHOOSE EXTRACT SELECTED.", 5f);
            }

            private void ActionOpenFolder()
            {
                RomFolderManager.OpenRomsFolder();
                SetNotice("OPENED ROMS FOLDER. DROP YOUR .ROM FILES THERE.", 6f);
            }

            /// <summary>
            /// Reinitializes RomContent before the rescan, so readiness reflects files changed on
            /// disk since the last scan.
            /// </summary>
            private void ActionRefresh()
            {
                RomContent.Initialize();
                RefreshRomList();
                SetNotice($"REFRESHED: {_scannedRoms.Count} ROM(S) DETECTED.", 4f);
            }

            /// <summary>
            /// The reset only happens through the confirmation dialog, which opens with CANCEL
            /// focused.
            /// </summary>
            private void ActionPurge()
            {
                if (_isExtracting) return;
                ShowDialog("RESET EXTRACTED DATA?",
                           "This removes extracted graphics and audio for all cartridges. Your original ROM files are kept. You will need to extract again.",
                           "RESET DATA", PurgeData, "CANCEL", primarySelected: false);
            }

            /// <summary>
            /// Runs as the dialog action. Audio is stopped and unloaded first. On success or
            /// failure alike, RomContent, the list and GameAssets are reloaded, so the screen shows
            /// what actually remains on disk.
            /// </summary>
            private void PurgeData()
            {
                if (_isExtracting) return;

                // Release MonoGame's open file locks before deleting cache files or
                // temporary MCM chunks. Otherwise Windows can report that the directory
                // is not empty even after some files were removed.
                GameAudio.StopMusic();
                GameAudio.Unload();

                bool purged;
                try
                {
                    purged = RomFolderManager.PurgeExtractedContent();
                }
                catch (Exception ex)
                {
                    RomContent.Initialize();
                    RefreshRomList();
                    GameAssets.Unload();
                    ShowDialog("RESET INCOMPLETE",
                        "Some extracted files could not be removed. Close any application using them and try again. " +
                        ex.Message);
                    return;
                }

                RomContent.Initialize();
                RefreshRomList();
                // RomContent is now authoritative. Release texture/sprite caches 
                // so the next extraction loads the new device bytes
                GameAssets.Unload();

                // With nothing left to play, focus goes to BROWSE for the next step.
                if (!RomContent.CanPlayAny)
                {
                    _selectedButton = (int)SetupAction.Browse;
                    _focus = FocusArea.Buttons;
                }

                // A false result means there was no extracted data to delete.
                if (purged)
                    SetNotice("EXTRACTED DATA RESET. SELECT A ROM TO EXTRACT AGAIN.", 5f);
                else
                    SetNotice("NO EXTRACTED DATA TO RESET. ROM FILES ARE KEPT.", 4f);
            }

            /// <summary>
            /// The target path is set before Start so the progress view can show it, and cleared if
            /// Start fails. The extracting flag and notice reset happen only after a successful
            /// start.
            /// </summary>
            private void StartRomExtraction(string filePath)
            {
                if (_isExtracting) return;

                _targetRomPath = filePath;
                _cancelRequested = false;
                _displayProgress = 0f;

                if (!AudioBootstrap.Start(filePath, out string? error))
                {
                    _targetRomPath = null;
                    ShowDialog("CANNOT START EXTRACTION", error ?? "Choose another supported cartridge and try again.");
                    return;
                }

                _lastExtractionSucceeded = false;
                _isExtracting = true;
                _notice = null;
                _noticeTimer = 0f;
            }

            /// <summary>
            /// If the active variant is not available, switches to the first playable flavour's art
            /// set and saves that choice to the profile. If no fallback is found, the game still
            /// launches with the current active set.
            /// </summary>
            private void LaunchGame()
            {
                if (!RomContent.CanPlayAny)
                {
                    return;
                }

                if (!RomContent.IsVariantAvailable(RomContent.Variant))
                    if (RomContent.GetFirstPlayableFlavor() is { } f &&
                        ArtSets.Find(RomContent.Available, f == ArtFlavor.Msx2 ? "msx2" : "msx1") is { } fallback)
                    {
                        RomContent.Use(fallback);
                        var save = Core.SaveSystem.ProfileSaveService.Load();
                        save.GfxRom = fallback.Id;
                        Core.SaveSystem.ProfileSaveService.Save(save);
                    }

                Console.WriteLine($"[FirstRun] Launching game with {RomContent.Active.Name} ({RomContent.Active.Flavor})");
                GameNavigation.GoTo(GameSceneId.MainMenu);
            }

            /// <summary>
            /// Draws in layers: panel with a 2-pixel border, header, notice, status, buttons, list
            /// or progress, footer, and the dialog last so its overlay covers everything else.
            /// </summary>
            public override void Render(Batcher batcher, Camera camera)
            {
                var panel = FirstRunLayout.Panel;
                MsxScreen.Fill(batcher, Rect(panel), BgColor);
                MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y, panel.Width, 2), BorderColor);
                MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(panel.X, panel.Bottom - 2, panel.Width, 2), BorderColor);
                MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y, 2, panel.Height), BorderColor);
                MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(panel.Right - 2, panel.Y, 2, panel.Height), BorderColor);

                // Header
                MsxScreen.ApplicationText(batcher, "CARTRIDGE SETUP", (256 - "CARTRIDGE SETUP".Length * 8) / 2, FirstRunLayout.Header.Y, TitleColor);

                // Notice banner
                RenderNotice(batcher);

                // Status box
                RenderStatusBox(batcher);

                // Action buttons
                RenderButtons(batcher);

                // Cartridge list or extraction progress
                if (_isExtracting)
                {
                    RenderExtractionProgress(batcher);
                }
                else
                {
                    RenderRomsList(batcher);
                }

                // Controls hint
                if (_isExtracting)
                    DrawCentered(batcher, "[ EXTRACTION IN PROGRESS - SYSTEM LOCKED ]",
                        FirstRunLayout.Footer, FirstRunLayout.Footer.Y + 2, YellowReadyColor, 6);
                else
                    for (int i = 0; i < FirstRunLayout.FooterLines.Length; i++)
                        DrawCentered(batcher, FirstRunLayout.FooterLines[i], FirstRunLayout.Footer,
                            FirstRunLayout.Footer.Y + 2 + i * 7, HintColor, 6);

                if (_dialog is not null) RenderDialog(batcher);
            }

            private void RenderNotice(Batcher batcher)
            {
                var band = FirstRunLayout.Notice;
                // A live notice wins. Otherwise the line reports readiness to play, a list waiting
                // for a choice, or an empty list.
                string text = _noticeTimer > 0 && _notice is not null
                    ? _notice
                    : (_canPlay
                        ? "READY TO PLAY. EXTRACT ANOTHER ROM OR SELECT PLAY."
                        : (_scannedRoms.Count > 0 ? "CHOOSE A ROM, THEN SELECT EXTRACT SELECTED."
                            : "BROWSE FOR YOUR ORIGINAL CARTRIDGE TO BEGIN."));
                DrawCentered(batcher, text, band, band.Y + 1,
                    _canPlay ? GreenOkColor : Color.White);
                // The second line reports whether KINGSVALLEY_ROM_DIR overrides the search
                // folders.
                DrawCentered(batcher,
                    string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("KINGSVALLEY_ROM_DIR"))
                        ? "SEARCH: GAME FOLDER / ROMS / USER ROMS"
                        : "SEARCH: CUSTOM ROM FOLDER",
                    band, band.Y + 10, HintColor);
            }

            /// <summary>
            /// One row per variant, 9 pixels apart. Graphics and audio ready gives READY TO PLAY;
            /// graphics only gives AUDIO NOT EXTRACTED; no graphics but a supported scanned ROM
            /// gives READY TO EXTRACT; otherwise ADD A ROM.
            /// </summary>
            private void RenderStatusBox(Batcher batcher)
            {
                var band = FirstRunLayout.Status;

                for (int i = 0; i < CartridgeVariants.All.Length; i++)
                {
                    string variant = CartridgeVariants.All[i];
                    bool present = _scannedRoms.Any(r => r.IsSupported && r.Variant == variant);
                    string state = _graphicsReady[i]
                        ? (_audioReady[i] ? "READY TO PLAY" : "AUDIO NOT EXTRACTED")
                        : (present ? "READY TO EXTRACT" : "ADD A ROM");
                    var color = _graphicsReady[i] && _audioReady[i]
                        ? GreenOkColor
                        : (present ? YellowReadyColor : HintColor);
                    int rowY = band.Y + 2 + i * 9;
                    DrawLeft(batcher, FirstRunLayout.StatusLabels[i], FirstRunLayout.StatusLabelColumn,
                        rowY, Color.White);
                    DrawRight(batcher, state, FirstRunLayout.StatusTagColumn, rowY, color);
                }
            }

            /// <summary>
            /// Outside extraction exactly one button is primary: BROWSE when nothing is selectable
            /// or playable, EXTRACT when the selection still needs extraction or nothing is
            /// playable, and PLAY otherwise.
            /// </summary>
            private void RenderButtons(Batcher batcher)
            {
                bool canPlay = _canPlay;
                var buttonRects = FirstRunLayout.GetButtonRects();
                for (int i = 0; i < buttonRects.Count; i++)
                {
                    var rect = buttonRects[i];
                    bool isPlay = i == (int)SetupAction.Play;
                    bool isHighlighted = _focus == FocusArea.Buttons && _selectedButton == i;
                    bool enabled = !_isExtracting
                        && (!isPlay || canPlay)
                        && (i != (int)SetupAction.Extract || CanExtract);
                    // Checks the selected ROM's variant for missing graphics or audio. An unknown
                    // variant gives IndexOf -1, which Math.Max maps to the first slot.
                    bool needsExtract = CanExtract
                        && (!_graphicsReady[Math.Max(0, Array.IndexOf(CartridgeVariants.All, _scannedRoms[_selectedRom].Variant))]
                         || !_audioReady[Math.Max(0, Array.IndexOf(CartridgeVariants.All, _scannedRoms[_selectedRom].Variant))]);
                    bool primary = !_isExtracting
                        && ((i == (int)SetupAction.Browse && !CanExtract && !canPlay)
                            || (i == (int)SetupAction.Extract && CanExtract && (needsExtract || !canPlay))
                            || (isPlay && canPlay && !needsExtract));
                    var fillCol = !enabled ? DisabledFillColor
                        : primary ? (isHighlighted ? PrimaryFocusFillColor : PrimaryFillColor)
                        : (isHighlighted ? HighlightColor : ButtonNormalColor);
                    var borderCol = !enabled ? SubBorderColor
                        : primary ? PrimaryBorderColor
                        : (isHighlighted ? BorderColor : SubBorderColor);
                    var textCol = !enabled ? DisabledTextColor
                        : primary ? PrimaryTextColor : (isHighlighted ? TitleColor : Color.White);

                    MsxScreen.Fill(batcher, Rect(rect), fillCol);
                    MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(rect.X, rect.Y, rect.Width, 1), borderCol);
                    MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), borderCol);
                    MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(rect.X, rect.Y, 1, rect.Height), borderCol);
                    MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), borderCol);

                    DrawCentered(batcher,
                        (i == (int)SetupAction.Quit && canPlay) ? "BACK" : FirstRunLayout.ButtonLabels[i],
                        rect, rect.Y + (rect.Height - 5) / 2, textCol, 4);
                }
            }

            /// <summary>
            /// Draws the list box, a count header, and up to three rows starting at
            /// _firstVisibleRom, each with name, size, model tag and status line.
            /// </summary>
            private void RenderRomsList(Batcher batcher)
            {
                var band = FirstRunLayout.RomList;
                DrawBox(batcher, band, new Color(0, 0, 40), SubBorderColor);

                if (_scannedRoms.Count == 0)
                {
                    RenderEmptyState(batcher, band);
                    return;
                }

                var header = new LayoutRect(band.X, band.Y, band.Width, 11);
                DrawLeft(batcher, $"DETECTED CARTRIDGES ({_scannedRoms.Count}):",
                    header, band.Y + 2, TitleColor);
                // The range label appears only when rows are hidden; with 5 ROMs and first visible
                // row 2, it reads "SHOWING 3..5 OF 5".
                if (_scannedRoms.Count > 3)
                {
                    int lastVisible = Math.Min(3,
                        _scannedRoms.Count - _firstVisibleRom);
                    DrawRight(batcher,
                        $"SHOWING {_firstVisibleRom + 1}..{_firstVisibleRom + lastVisible} OF {_scannedRoms.Count}",
                        header, band.Y + 2, HintColor);
                }

                var itemRects = FirstRunLayout.GetRomItemRects(_scannedRoms.Count - _firstVisibleRom);
                for (int vi = 0; vi < itemRects.Count; vi++)
                {
                    int i = _firstVisibleRom + vi;
                    var rom = _scannedRoms[i];
                    bool isSelected = _selectedRom == i;
                    var rect = itemRects[vi];

                    MsxScreen.Fill(batcher, Rect(rect), isSelected ? HighlightColor : new Color(0, 0, 56));
                    MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(rect.X, rect.Y, rect.Width, 1), isSelected ? TitleColor : SubBorderColor);
                    MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), isSelected ? TitleColor : SubBorderColor);
                    MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(rect.X, rect.Y, 1, rect.Height), isSelected ? TitleColor : SubBorderColor);
                    MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), isSelected ? TitleColor : SubBorderColor);

                    // The contest variant is tagged before the flavour checks, so an MSX2 contest
                    // image shows CONTEST.
                    string model = rom.Variant == "msx2-contest" ? "CONTEST"
                        : rom.Flavor == ScannedRomFlavor.Msx1 ? "MSX1"
                        : rom.Flavor == ScannedRomFlavor.Msx2 ? "MSX2" : "OTHER";
                    int tagWidth = MsxScreen.MiniTextWidth(model);
                    // Narrows the name area by the tag width plus 10 pixels so the name cannot run
                    // under the right-aligned model tag.
                    var labelBounds = new LayoutRect(
                        rect.X + 2,
                        rect.Y,
                        Math.Max(0, rect.Width - 10 - tagWidth),
                        12);
                    string marker = isSelected ? ">" : " ";
                    // Sizes are shown in whole KiB; a 131072-byte file shows as 128K. Names are
                    // cut to 22 characters.
                    string line = $"{marker} {Truncate(rom.FileName.ToUpperInvariant(), 22)} ({rom.SizeBytes / 1024}K)";
                    DrawLeft(batcher, line, labelBounds, rect.Y + 3,
                        isSelected ? TitleColor : Color.White);
                    DrawRight(batcher, model, rect, rect.Y + 3,
                        rom.Flavor == ScannedRomFlavor.Msx1 ? GreenOkColor : YellowReadyColor, 4);

                    // Compares full paths without a trailing separator to tell files beside the
                    // executable from files in ROM folders.
                    string location = Path.GetDirectoryName(Path.GetFullPath(rom.FilePath))
                        == Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar)
                        ? "GAME FOLDER" : "ROM FOLDER";
                    // Unsupported rows point to the guide hotkey. Supported rows show the matching
                    // SupportedCartridges recommendation, or a verified label with the location
                    // when it has none.
                    string status = !rom.IsSupported ? "NOT SUPPORTED - H: ACCEPTED ROM GUIDE"
                        : SupportedCartridges.All.FirstOrDefault(entry =>
                            entry.Sha1.Equals(rom.Sha1, StringComparison.OrdinalIgnoreCase))
                                ?.Recommendation ?? "VERIFIED CARTRIDGE - " + location;
                    DrawLeft(batcher, status, rect, rect.Y + 12,
                        isSelected ? Color.White : HintColor, 8);
                }
            }

            /// <summary>
            /// Uses the welcome text when data is playable and the layout's instructions otherwise.
            /// Lines are wrapped and centred vertically; four lines span 4 * 9 - 4 = 32 pixels,
            /// with the top kept at least 4 pixels inside the band.
            /// </summary>
            private void RenderEmptyState(Batcher batcher, LayoutRect band)
            {
                var lines = new List<string>();
                string[] welcome =
                {
                    "YOUR EXTRACTED DATA IS READY.",
                    "SELECT PLAY TO START THE GAME.",
                    "TO ADD ANOTHER CARTRIDGE, USE BROWSE.",
                    "YOUR ROM IS NOT NEEDED AGAIN UNLESS YOU RESET DATA."
                };
                string[] source = _canPlay ? welcome : FirstRunLayout.EmptyStateLines;
                foreach (string sourceLine in source)
                {
                    lines.AddRange(MsxScreen.MiniTextWrap(
                        sourceLine, FirstRunLayout.TextWidth(band)));
                }

                int lineHeight = 9;
                int totalHeight = Math.Max(0, lines.Count * lineHeight - (lineHeight - 5));
                int startY = band.Y + Math.Max(4, (band.Height - totalHeight) / 2);
                for (int i = 0; i < lines.Count; i++)
                {
                    // The first line is the title and the second is white; wrapped lines starting
                    // with three spaces are shown in light gray as indented detail.
                    Color color = i == 0 ? TitleColor : i == 1 ? Color.White
                        : lines[i].StartsWith("   ", StringComparison.Ordinal)
                            ? Color.LightGray : HintColor;
                    DrawLeft(batcher, lines[i], band, startY + i * lineHeight, color);
                }
            }

            /// <summary>
            /// Replaces the list while extracting: a title, a percentage, a bar, the file name, and
            /// up to three lines of AudioBootstrap status.
            /// </summary>
            private void RenderExtractionProgress(Batcher batcher)
            {
                var band = FirstRunLayout.RomList;
                DrawBox(batcher, band, new Color(0, 0, 48), SubBorderColor);

                DrawLeft(batcher, _cancelRequested ? "STOPPING EXTRACTION..." : "EXTRACTING CARTRIDGE",
                    band, band.Y + 8, TitleColor, 10);
                // Clamped so overshoot cannot overfill the bar; 0.456 shows "45%" and fills 45.6%
                // of the bar width.
                float displayed = Math.Clamp(_displayProgress, 0, 1);
                DrawRight(batcher, $"{(int)(displayed * 100)}%",
                    band, band.Y + 8, GreenOkColor, 10);

                var bar = new Microsoft.Xna.Framework.Rectangle(band.X + 10, band.Y + 23, band.Width - 20, 9);
                MsxScreen.Fill(batcher, bar, ButtonNormalColor);
                MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(bar.X, bar.Y,
                    (int)(bar.Width * displayed), bar.Height), TitleColor);

                DrawCentered(batcher,
                    Path.GetFileName(_targetRomPath ?? "YOUR CARTRIDGE"),
                    band, band.Y + 40, Color.White, 10);
                DrawWrapped(batcher,
                    AudioBootstrap.Status.ToUpperInvariant(), band, band.Y + 51,
                    HintColor, 8, 3);
                DrawCentered(batcher, "ESC: CANCEL EXTRACTION", band, band.Bottom - 9, YellowReadyColor);
            }

            private static Microsoft.Xna.Framework.Rectangle Rect(LayoutRect r) =>
                new(r.X, r.Y, r.Width, r.Height);

            /// <summary>
            /// Pages cycle: the last page's primary button returns to page 0. With three pages,
            /// page index 2 is titled "3/3" and offers START OVER.
            /// </summary>
            private void ShowRomGuide(int page)
            {
                bool last = page == SupportedCartridges.GuidePageCount - 1;
                ShowDialog($"ROM GUIDE {page + 1}/{SupportedCartridges.GuidePageCount}",
                    SupportedCartridges.GuidePage(page), last ? "START OVER" : "NEXT ROM",
                    () => ShowRomGuide(last ? 0 : page + 1), "CLOSE");
            }

            /// <summary>
            /// Replaces any open dialog. Title and message are uppercased, but button labels are
            /// used as given.
            /// </summary>
            private void ShowDialog(string title, string message,
                string primary = "OK", Action? action = null,
                string? secondary = null, bool primarySelected = true)
            {
                _dialog = new SetupDialog(title.ToUpperInvariant(), message.ToUpperInvariant(), primary, action, secondary);
                Console.WriteLine($"[FirstRun] dialog: {_dialog.Title}: {_dialog.Message}");
                _dialogPrimary = primarySelected;
            }

            /// <summary>
            /// Escape or B closes without running anything. Toggling works only in two-button
            /// dialogs, and a click picks a button and confirms it. The dialog is cleared before
            /// the action runs, so an action can open the next dialog, as the guide's NEXT ROM
            /// does.
            /// </summary>
            private void UpdateDialog()
            {
                if (_dialog is null) return;
                bool confirm = Nez.Input.IsKeyPressed(Keys.Enter) || Nez.Input.IsKeyPressed(Keys.Space);
                bool cancel = Nez.Input.IsKeyPressed(Keys.Escape);
                bool toggle = Nez.Input.IsKeyPressed(Keys.Left) || Nez.Input.IsKeyPressed(Keys.Right) || Nez.Input.IsKeyPressed(Keys.Tab);
                foreach (var gp in Nez.Input.GamePads)
                {
                    if (!gp.IsConnected()) continue;
                    confirm |= gp.IsButtonPressed(Buttons.A);
                    cancel |= gp.IsButtonPressed(Buttons.B);
                    toggle |= gp.IsButtonPressed(Buttons.DPadLeft) || gp.IsButtonPressed(Buttons.DPadRight);
                }
                if (cancel)
                {
                    _dialog = null;
                    _dialogClosedFrame = Time.FrameCount;
                    return;
                }
                if (toggle && _dialog.Secondary is not null) _dialogPrimary = !_dialogPrimary;
                if (Nez.Input.LeftMouseButtonPressed)
                {
                    var design = DesignViewport.ToDesign(Nez.Input.MousePosition);
                    if (FirstRunLayout.DialogPrimary.Contains((int)design.X, (int)design.Y))
                    {
                        _dialogPrimary = true;
                        confirm = true;
                    }
                    else if (_dialog.Secondary is not null
                        && FirstRunLayout.DialogSecondary.Contains((int)design.X, (int)design.Y))
                    {
                        _dialogPrimary = false;
                        confirm = true;
                    }
                }
                if (!confirm) return;
                var action = _dialogPrimary ? _dialog.Action : null;
                _dialog = null;
                action?.Invoke();
            }

            private void RenderDialog(Batcher batcher)
            {
                if (_dialog is null) return;
                // A mostly opaque black overlay (alpha 210) dims the screen behind the dialog.
                MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(0, 0, 256, 212), new Color(0, 0, 0, 210));
                var band = FirstRunLayout.Dialog;
                DrawBox(batcher, band, new Color(12, 24, 72), TitleColor);
                // Centres the title at 8 pixels per character around x = 128, the middle of the
                // screen.
                MsxScreen.ApplicationText(batcher, _dialog.Title, 128 - _dialog.Title.Length * 4,
                    band.Y + 10, TitleColor);
                DrawWrapped(batcher, _dialog.Message, FirstRunLayout.DialogBody,
                    FirstRunLayout.DialogBody.Y, Color.White, 9, 8, false);
                Button(FirstRunLayout.DialogPrimary, _dialog.Primary, _dialogPrimary);
                if (_dialog.Secondary is not null)
                    Button(FirstRunLayout.DialogSecondary, _dialog.Secondary, !_dialogPrimary);

                // Draws a dialog button, filled with the focus colour when it is the one that
                // confirm would choose.
                void Button(LayoutRect rectangle, string label, bool focused)
                {
                    DrawBox(batcher, rectangle, focused ? PrimaryFocusFillColor : ButtonNormalColor, focused ? TitleColor : SubBorderColor);
                    DrawCentered(batcher, label, rectangle, rectangle.Y + 5,
                        focused ? PrimaryTextColor : Color.White, 4);
                }
            }

            /// <summary>
            /// Fills the rectangle and draws a 1-pixel border along all four edges.
            /// </summary>
            private static void DrawBox(Batcher batcher, LayoutRect rect, Color fill, Color border)
            {
                MsxScreen.Fill(batcher, Rect(rect), fill);
                MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(rect.X, rect.Y, rect.Width, 1), border);
                MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), border);
                MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(rect.X, rect.Y, 1, rect.Height), border);
                MsxScreen.Fill(batcher, new Microsoft.Xna.Framework.Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), border);
            }

            /// <summary>
            /// Fits the text into the band width minus the padding on both sides before centring,
            /// so long text is shortened rather than overflowing.
            /// </summary>
            private static void DrawCentered(Batcher batcher, string text, LayoutRect band,
                int y, Color color, int padding = 6)
            {
                string line = FirstRunLayout.FitLine(text, Math.Max(0, band.Width - 2 * padding));
                int width = MsxScreen.MiniTextWidth(line);
                MsxScreen.MiniText(batcher, line, FirstRunLayout.CenterX(band, width, padding), y, color);
            }

            private static void DrawLeft(Batcher batcher, string text, LayoutRect band,
                int y, Color color, int padding = 6)
            {
                string line = FirstRunLayout.FitLine(text, Math.Max(0, band.Width - 2 * padding));
                int width = MsxScreen.MiniTextWidth(line);
                MsxScreen.MiniText(batcher, line, FirstRunLayout.LeftX(band, width, padding), y, color);
            }

            private static void DrawRight(Batcher batcher, string text, LayoutRect band,
                int y, Color color, int padding = 6)
            {
                string line = FirstRunLayout.FitLine(text, Math.Max(0, band.Width - 2 * padding));
                int width = MsxScreen.MiniTextWidth(line);
                MsxScreen.MiniText(batcher, line, FirstRunLayout.RightX(band, width, padding), y, color);
            }

            private static void DrawWrapped(Batcher batcher, string text, LayoutRect band,
                int startY, Color color, int lineStep, int maxLines, bool center = true)
            {
                var lines = MsxScreen.MiniTextWrap(text, FirstRunLayout.TextWidth(band));
                if (lines.Count > maxLines)
                {
                    var clipped = new List<string>(maxLines);
                    for (int i = 0; i < maxLines - 1; i++) clipped.Add(lines[i]);
                    clipped.Add(FirstRunLayout.FitLine(
                        lines[maxLines - 1], Math.Max(0, FirstRunLayout.TextWidth(band) - 12)) + "...");
                    lines = clipped;
                }
                for (int i = 0; i < lines.Count; i++)
                {
                    int y = startY + i * lineStep;
                    if (center) DrawCentered(batcher, lines[i], band, y, color);
                    else DrawLeft(batcher, lines[i], band, y, color);
                }
            }

            /// <summary>
            /// Cuts with an ellipsis inside the limit: "ABCDEFG" at 5 gives "AB..."; limits of 3 or
            /// less give only dots, for example ".." for 2.
            /// </summary>
            private static string Truncate(string text, int length)
            {
                if (text.Length <= length) return text;
                if (length > 3) return text[..(length - 3)] + "...";
                return new string('.', length);
            }

            private enum FocusArea
            {
                Buttons,
                RomList
            }

            /// <summary>The setup buttons, in the order of FirstRunLayout.ButtonLabels.</summary>
            private enum SetupAction
            {
                /// <summary>
                /// NavigateVertical relies on BROWSE and FOLDER coming before REFRESH in this
                /// order.
                /// </summary>
                Browse,
                Folder,
                Refresh,
                Extract,
                Play,
                Quit
            }
        }
    }
}
