/*
 * Runs the game window on top of Nez's Core loop. The constructor sizes the window from
 * KINGSVALLEY_WINDOW or from the screen. Initialize then prepares the design viewport, graphics
 * helpers, Gum UI, localization, input and saved preferences, and picks the first scene from
 * KINGSVALLEY_START_SCENE. Each Update can swap in a fixed 1/60 s demo clock, then runs the scene,
 * system menu, debug keys, input, audio, fade and Gum in that order. Draw layers the scene, fade,
 * Gum and overlays, then handles frame capture and one-shot screenshots that exit the game. Window
 * resizes and full-screen switches both rewrite the backbuffer, reset the viewport, emit
 * GraphicsDeviceReset and refresh the Gum canvas.
 */
using KingsValley.Core.SaveSystem;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Diagnostics;
using KingsValley.Engine.Navigation;
using KingsValley.Engine.Scenes;
using KingsValley.Engine.UI;
using KingsValley.Engine.UI.Gum;
using Gum.DataTypes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nez;
using System.Runtime.InteropServices;
using Garmetix.MonoGameHelper.Graphics;
using Garmetix.MonoGameHelper.Input;
using Garmetix.MonoGameHelper.Layout;
using Garmetix.MonoGameHelper.UI;
using ScreenshotRequest = Garmetix.MonoGameHelper.Graphics.ScreenshotRequest;

namespace KingsValley.Engine {
    /// <summary>
    /// Janela principal do jogo. Estende <see cref="Nez.Core"/> para herdar o loop do MonoGame
    /// e a gestão global de cenas do Nez.
    /// Inicializa a infraestrutura gráfica e de input, e inicia a sequência
    /// <see cref="SplashScene"/> → <see cref="MainMenuScene"/>.
    /// </summary>
    public class KingsValleyGame : Nez.Core {
        /// <summary>
        /// Gum project file loaded once in Initialize; the loaded project is kept in the static
        /// GumProject property.
        /// </summary>
        private const string GumProjectPath = "Gum/GumProject.gumx";
        private const string WindowSizeVariable = "KINGSVALLEY_WINDOW";
        /// <summary>
        /// One-shot screenshot request built from environment variables in Initialize; Draw exits
        /// the game as soon as it captures.
        /// </summary>
        private ScreenshotRequest _screenshotRequest;
        /// <summary>
        /// Counts Draw frames spent waiting for a settled scene; past ScreenshotFallbackFrames the
        /// screenshot is attempted anyway.
        /// </summary>
        private int _screenshotFallback;
        /// <summary>
        /// Windowed backbuffer size saved when entering full screen, restored and cleared when
        /// leaving it; null means nothing is stored.
        /// </summary>
        private (int Width, int Height)? _windowedSize;
        /// <summary>
        /// Accumulated demo time, advanced by a fixed step in Update only while EditorDemo is
        /// active.
        /// </summary>
        private System.TimeSpan _demoClock;
        /// <summary>
        /// Starts at -1,-1, which no real pixel size equals, so the first UpdateGumViewport call
        /// always applies its settings.
        /// </summary>
        private Point _lastGumPixelSize = new Point(-1, -1);

        private const int ScreenshotFallbackFrames = 5000;
        /// <summary>
        /// CaptureSequence reads its environment variables on the first call only; this flag
        /// records that the read has happened.
        /// </summary>
        private bool _captureReady;
        private string _captureDir;
        /// <summary>
        /// Inclusive frame range to save; the start becomes 0 when unset or invalid, and the end
        /// becomes int.MaxValue.
        /// </summary>
        private int _captureFrom;
        private int _captureTo = int.MaxValue;
        /// <summary>
        /// Counts only frames that passed the capture filters; EditorDemo also reads it through the
        /// CaptureFrame delegate.
        /// </summary>
        private int _captureFrame;
        /// <summary>
        /// Whether Gum was last laid out for the editor workspace; checked together with
        /// _lastGumPixelSize to detect changes.
        /// </summary>
        private bool _lastGumEditorWorkspace;

        /// <summary>
        /// Windows API imports, called only from Initialize and only on Windows, to restore the
        /// window and bring it to the front.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);
        /// <summary>
        /// Gum's default service, shared by initialization, update, draw and the viewport code.
        /// </summary>
        public Gum.GumService GumUI => Gum.GumService.Default;

        public static GumProjectSave GumProject { get; private set; }

        /// <summary>
        /// Each property parses the environment variable separately; both return values from the
        /// same pair as long as the environment is unchanged.
        /// </summary>
        private static int InitialWidth => ParseWindowSize().Width;
        private static int InitialHeight => ParseWindowSize().Height;

        /// <summary>
        /// Null when the running Nez Core instance is not a KingsValleyGame.
        /// </summary>
        public static new KingsValleyGame Current => Instance as KingsValleyGame;

        /// <summary>Em modo de diagnostico o relatorio mede a resolucao do jogo, nao a da tela.</summary>
        private static bool DiagnosticsForceWindowed =>
            !string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("KINGSVALLEY_SCREENSHOT")) ||
            !string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable(WindowSizeVariable));

        /// <summary>
        /// Parses KINGSVALLEY_WINDOW as WIDTHxHEIGHT with either x or X. "1280x720" gives (1280,
        /// 720); "1280x0", "1280" or "1x2x3" fall through to the default.
        /// </summary>
        private static (int Width, int Height) ParseWindowSize() {
            var requested = System.Environment.GetEnvironmentVariable(WindowSizeVariable);

            if (!string.IsNullOrWhiteSpace(requested)) {
                // The split gives exactly two parts only when there is a single separator, which
                // the check below requires.
                var parts = requested.Split('x', 'X');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], out var width) && width > 0 &&
                    int.TryParse(parts[1], out var height) && height > 0) {
                    return (width, height);
                }
            }

            // Fallback size when the variable is absent, blank or malformed.
            return (1024, 848);
        }

        /// <summary>
        /// Abre a janela do tamanho adequado à tela, para que o jogo já parta na resolução ideal
        /// sem o jogador precisar redimensionar — a janela mantém-se redimensionável. Quando
        /// KINGSVALLEY_WINDOW é definida, o que é pedido explicitamente tem precedência.
        /// </summary>
        private static void FitWindowToScreen() {
            // An explicit size request wins, so the screen is not consulted at all.
            if (!string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable(WindowSizeVariable))) {
                return;
            }

            // Without a graphics device manager, the size passed to the base constructor stays as
            // it is.
            var graphics = Screen.GraphicsDeviceManager;
            if (graphics == null) {
                return;
            }

            // The fitted size comes from WindowSizing.InitialSize given the display size; if
            // reading the display mode throws, the error is logged and the current size is kept.
            try {
                var display = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
                var (fitWidth, fitHeight) = KingsValley.Core.Common.WindowSizing.InitialSize(display.Width, display.Height);
                graphics.PreferredBackBufferWidth = fitWidth;
                graphics.PreferredBackBufferHeight = fitHeight;
                System.Console.WriteLine($"[Video] screen {display.Width}x{display.Height} -> starting window {fitWidth}x{fitHeight}");
            } catch (System.Exception ex) {
                System.Console.WriteLine("[Video] cannot read the screen size; keeping the default window: " + ex.Message);
            }
        }
        /// <summary>
        /// Captura em segundo plano (demonstração ou KINGSVALLEY_CAPTURE_BACKGROUND com
        /// KINGSVALLEY_CAPTURE_DIR): o jogo não pausa quando a janela perde o foco.
        /// </summary>
        private static bool IsBackgroundCapture =>
            EditorDemo.Active ||
            (System.Environment.GetEnvironmentVariable("KINGSVALLEY_CAPTURE_BACKGROUND") == "1" &&
             !string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("KINGSVALLEY_CAPTURE_DIR")));

        /// <summary>
        /// The parsed window size goes to the base constructor; FitWindowToScreen may then replace
        /// it with a size fitted to the screen.
        /// </summary>
        public KingsValleyGame()
            : base(InitialWidth, InitialHeight, false, "King's Valley II", "Content", true) {
            // Resizing is allowed because OnClientSizeChanged keeps the backbuffer equal to the
            // client area.
            Window.AllowUserResizing = true;
            FitWindowToScreen();
            // Background captures keep the game updating after the window loses focus.
            if (IsBackgroundCapture) {
                Nez.Core.PauseOnFocusLost = false;
            }
            Window.ClientSizeChanged += OnClientSizeChanged;
            // Point sampling with clamping keeps low-resolution art sharp when scaled up.
            Nez.Core.DefaultSamplerState = SamplerState.PointClamp;
            // Escape does not quit the game, which leaves it free for scenes and for the editor
            // return handled in Update.
            Nez.Core.ExitOnEscapeKeypress = false;
            Nez.Core.ExitOnEscapeKeypress = false;
            if (EditorDemo.Active) {
                /* Na demonstração o timestep fixo do MonoGame fica desligado: o relógio
                   da demonstração avança um passo fixo por quadro em Update. */
                IsFixedTimeStep = false;
                // Gives the demo read access to the current capture frame counter.
                EditorDemo.CaptureFrame = () => _captureFrame;
            }
        }

        protected override void Initialize() {
            // base.Initialize runs first so Nez's core systems exist before the helpers below use
            // the graphics device.
            base.Initialize();
            Window.Title = "King's Valley II";
            Nez.Core.ExitOnEscapeKeypress = false;
            Nez.Core.ExitOnEscapeKeypress = false;
            // Skipped for background captures; failures of the native calls are swallowed so they
            // cannot stop startup.
            if (!IsBackgroundCapture && System.OperatingSystem.IsWindows() && Window.Handle != System.IntPtr.Zero) {
                try {
                    ShowWindow(Window.Handle, /*SW_RESTORE*/9);
                    SetForegroundWindow(Window.Handle);
                } catch { /* nao impede o jogo */ }
            }
            // Sets the 256x212 design resolution, then computes scale and offsets from the current
            // device size.
            DesignViewport.Configure(256, 212);
            DesignViewport.Update(Nez.Core.GraphicsDevice);
            /* Carrega os graficos externos (editados) da subpasta Content/Gfx/<modo>/, se existirem.
               Precisa estar pronto antes de qualquer CGram.Build (renderizacao inicial, cena, menu). */
            GfxVariant.Initialize();
            PostUiOverlay.Initialize(Nez.Core.GraphicsDevice);
            ScreenFade.Initialize(Nez.Core.GraphicsDevice);
            // Screenshot target and frame come from these two variables; 30 is passed as the frame
            // value used when none is given.
            _screenshotRequest = ScreenshotRequest.FromEnvironment(
                "KINGSVALLEY_SCREENSHOT",
                "KINGSVALLEY_SCREENSHOT_FRAME",
                30);
            // Once Gum reports it is initialized, UpdateGumViewport starts acting instead of
            // returning early.
            GumProject = GumUI.Initialize(this, GumProjectPath);
            GumFonts.Initialize(Nez.Core.GraphicsDevice);
            // Idioma de jogo persistido no save do perfil.
            var langSave = ProfileSaveService.Load();
            // Language files are read from Content under the application base directory; with no
            // saved profile, a null language is passed.
            Localization.Initialize(
                System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Content"),
                langSave?.GameLanguage);
            System.Console.WriteLine("[Localization] active language: " + Localization.Culture);
            // Idioma da arte de título: KINGSVALLEY_TITLE_LANG (export headless / debug) tem
            // prioridade; senão, a escolha do jogador persistida em ProfileSaveService.
            var titleLang = System.Environment.GetEnvironmentVariable("KINGSVALLEY_TITLE_LANG") ?? langSave?.TitleLanguage;
            // Unset or unknown values are left to ParseTitleLanguage to resolve before the title
            // art language is chosen.
            RomContent.UseTitleLanguage(RomContent.ParseTitleLanguage(titleLang));
            System.Console.WriteLine($"[RomContent] title: {RomContent.TitleArtLanguage}");

            // --- INICIALIZAÇÃO DO SINGLETON DE INPUT ---
            // Fixa a tela-base de 256x212.
            InputHelperManager.Initialize(this, 256, 212);
            // Gum Forms takes its pointer from the same input helper that Update feeds with
            // design-space coordinates.
            Gum.Forms.FormsUtilities.SetCursor(new InputHelperCursor(InputHelperManager.Instance));

            // Optional hardware cursor image with its hotspot at the top-left corner; if the file
            // is missing, the default cursor stays.
            var cursorPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Content/cursor_hardware.png");
            if (System.IO.File.Exists(cursorPath)) {
                using var cursorStream = System.IO.File.OpenRead(cursorPath);
                var cursorTexture = Texture2D.FromStream(Nez.Core.GraphicsDevice, cursorStream);
                InputHelperManager.Instance.CursorManager.SetCustomHardwareCursor(cursorTexture, 0, 0);
            }

            // A missing profile falls back to a fresh SaveGameData, so the preference calls below
            // always get values.
            var priorSave = ProfileSaveService.Load() ?? new SaveGameData();

            // Preferências de cursor e tela cheia vêm do save do perfil.
            SetCustomCursor(priorSave.CustomCursor);
            // With screenshot or window-size variables set, the window stays windowed so
            // diagnostics measure the game resolution.
            if (!DiagnosticsForceWindowed) {
                SetFullScreen(priorSave.FullScreen);
            }
            // O áudio inicia sozinho, exceto quando KINGSVALLEY_START_SCENE pede a tela de configuração.
            var startVar = System.Environment.GetEnvironmentVariable("KINGSVALLEY_START_SCENE")?.ToLowerInvariant();
            // The same aliases that StartInitialScene maps to FirstRunScene; audio is not started
            // automatically for them.
            bool firstRunRequested =
                startVar == "firstrun" || startVar == "first_run" || startVar == "setup" || startVar == "rom";
            if (!firstRunRequested) {
                AudioBootstrap.AutoStart();
            }
            // Only the first dropped file is used: the first-run scene takes it as a cartridge,
            // and any other scene hands it to the audio bootstrap.
            Window.FileDrop += (_, e) => {
                if (e.Files.Length == 0) {
                    return;
                }
                if (Nez.Core.Scene is FirstRunScene firstRun) {
                    firstRun.SelectCartridge(e.Files[0]);
                } else {
                    AudioBootstrap.AcceptDrop(e.Files[0]);
                }
            };
            // Comes last because scenes depend on the graphics, Gum, localization and input setup
            // above.
            StartInitialScene();
        }
        /// <summary>
        /// Switches between borderless full screen and a window. It returns early without a manager
        /// or when already in the requested mode, so a repeated call cannot overwrite the saved
        /// windowed size.
        /// </summary>
        public void SetFullScreen(bool fullScreen) {
            var graphics = Screen.GraphicsDeviceManager;
            if (graphics == null || graphics.IsFullScreen == fullScreen) {
                return;
            }

            graphics.HardwareModeSwitch = false;

            if (fullScreen) {
                // Example: a 1024x848 window on a 1920x1080 display becomes 1920x1080, and leaving
                // full screen restores 1024x848.
                _windowedSize = (
                    graphics.PreferredBackBufferWidth,
                    graphics.PreferredBackBufferHeight);

                var display = GraphicsDevice.Adapter.CurrentDisplayMode;
                graphics.PreferredBackBufferWidth = display.Width;
                graphics.PreferredBackBufferHeight = display.Height;
                graphics.IsFullScreen = true;
                graphics.ApplyChanges();
            } else {
                // Full screen is turned off and applied before the saved size is restored and
                // applied a second time.
                graphics.IsFullScreen = false;
                graphics.ApplyChanges();

                if (_windowedSize.HasValue) {
                    graphics.PreferredBackBufferWidth = _windowedSize.Value.Width;
                    graphics.PreferredBackBufferHeight = _windowedSize.Value.Height;
                    _windowedSize = null;
                }

                graphics.ApplyChanges();
            }

            // Borderless window: the client area (which defines the viewport) does not match the
            // backbuffer the driver switches to, so we reset the viewport manually.
            DesignViewport.Update(GraphicsDevice);
            var pp = GraphicsDevice.PresentationParameters;
            GraphicsDevice.Viewport = new Microsoft.Xna.Framework.Graphics.Viewport(0, 0, pp.BackBufferWidth, pp.BackBufferHeight);
            // After the viewport reset, listeners of GraphicsDeviceReset are notified and the Gum
            // canvas is resized to the new design viewport.
            Emitter.Emit(CoreEvents.GraphicsDeviceReset);
            UpdateGumViewport();
            var vp = GraphicsDevice.Viewport;
            var client = Window.ClientBounds;
            System.Console.WriteLine(
                $"[KingsValleyGame] Full screen (borderless window): {fullScreen} | " +
                $"window {client.Width}x{client.Height} | real backbuffer {pp.BackBufferWidth}x{pp.BackBufferHeight} | " +
                $"viewport {vp.Width}x{vp.Height} | " +
                $"design {DesignViewport.DesignWidth:0.#}x{DesignViewport.DesignHeight:0.#} @ zoom {DesignViewport.Scale:0.###}");
        }

        /// <summary>
        /// Keeps the backbuffer equal to the client area after a user resize. Zero-sized client
        /// areas are ignored, and a size already applied is not applied again.
        /// </summary>
        private void OnClientSizeChanged(object sender, System.EventArgs e) {
            var client = Window.ClientBounds;
            if (client.Width <= 0 || client.Height <= 0) {
                return;
            }

            var graphics = Screen.GraphicsDeviceManager;
            if (graphics == null) {
                return;
            }
            if (graphics.PreferredBackBufferWidth == client.Width &&
                graphics.PreferredBackBufferHeight == client.Height) {
                return;
            }

            graphics.PreferredBackBufferWidth = client.Width;
            graphics.PreferredBackBufferHeight = client.Height;
            graphics.ApplyChanges();

            var pp = GraphicsDevice.PresentationParameters;
            // The viewport is reset to the full new backbuffer before DesignViewport recomputes
            // its scale from it.
            GraphicsDevice.Viewport = new Microsoft.Xna.Framework.Graphics.Viewport(0, 0, pp.BackBufferWidth, pp.BackBufferHeight);
            DesignViewport.Update(GraphicsDevice);
            Emitter.Emit(CoreEvents.GraphicsDeviceReset);
            UpdateGumViewport();
        }

        /// <summary>
        /// Liga ou desliga o cursor de hardware personalizado.
        /// </summary>
        public void SetCustomCursor(bool custom) {
            InputHelperManager.Instance.CursorManager.UseCustomHardwareCursor = custom;
            System.Console.WriteLine(
                $"[KingsValleyGame] Custom cursor: {custom}.");
        }

        /// <summary>
        /// With no start scene set, the game goes to the first-run scene when the audio package is
        /// missing or no ROM content can play, unless KINGSVALLEY_ROM is set. Names are trimmed and
        /// lowercased, and unknown names go to the splash scene.
        /// </summary>
        private static void StartInitialScene() {
            var scene = System.Environment.GetEnvironmentVariable("KINGSVALLEY_START_SCENE")?.Trim().ToLowerInvariant();
            if (scene is null && (!AudioBootstrap.HasPackage || !KingsValley.Engine.Assets.RomContent.CanPlayAny) &&
                string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("KINGSVALLEY_ROM"))) {
                Nez.Core.Scene = new FirstRunScene();
                return;
            }
            switch (scene) {
                case "firstrun":
                case "first_run":
                case "setup":
                case "rom":
                    // The optional notice text for the first-run screen is read from
                    // KINGSVALLEY_FIRSTRUN_NOTICE.
                    Nez.Core.Scene = new FirstRunScene(System.Environment.GetEnvironmentVariable("KINGSVALLEY_FIRSTRUN_NOTICE"));
                    break;
                case "campaign":
                    Nez.Core.Scene = new CampaignSelectionScene();
                    break;
                case "contest":
                    Nez.Core.Scene = new CampaignSelectionScene(stages: true);
                    break;
                case "menu":
                    GameNavigation.GoTo(GameSceneId.MainMenu);
                    break;
                case "loading":
                    // The loading screen runs the GameAssets preload steps before opening the
                    // level.
                    GameNavigation.GoToLoading(GameSceneId.Level, GameAssets.CreatePreloadSteps(), 0.90f);
                    break;
                case "level":
                    GameNavigation.GoTo(GameSceneId.Level);
                    break;
                case "demo":
                    // Level 1 is used unless KINGSVALLEY_LEVEL holds a valid integer.
                    int level = 1;
                    if (!string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("KINGSVALLEY_LEVEL")) &&
                        int.TryParse(System.Environment.GetEnvironmentVariable("KINGSVALLEY_LEVEL"), out int parsedLevel)) {
                        level = parsedLevel;
                    }
                    GameNavigation.GoToDemo(level);
                    break;
                case "worldmap":
                    // Starts a fresh run of the "original" campaign, without invincibility or
                    // continues.
                    GameNavigation.GoToWorldMap(KingsValley.Core.Gameplay.GameRun.New(
                        0, 1, 0, invincible: false, continueEnabled: false, campaignId: "original"));
                    break;
                case "intro":
                    GameNavigation.GoToIntro(KingsValley.Core.Gameplay.GameRun.New(
                        0, 1, 0, invincible: false, continueEnabled: false, campaignId: "original"));
                    break;
                case "puzzle":
                    GameNavigation.GoTo(GameSceneId.Puzzle);
                    break;
                case "editor":
                    GameNavigation.GoTo(GameSceneId.Editor);
                    break;
                case "gameover":
                    // Unlike the other previews, this run has continues enabled, so the game-over
                    // screen can offer them.
                    GameNavigation.GoToGameOver(KingsValley.Core.Gameplay.GameRun.New(
                        12345, 3, 0, invincible: false, continueEnabled: true, campaignId: "original"));
                    break;
                case "soundtest":
                    GameNavigation.GoTo(GameSceneId.SoundTest);
                    break;
                case "ending":
                    // Pyramid number from KINGSVALLEY_PYRAMID, or 1 when it is missing or not an
                    // integer.
                    var pyr = int.TryParse(System.Environment.GetEnvironmentVariable("KINGSVALLEY_PYRAMID"), out var p) ? p : 1;
                    GameNavigation.GoToEnding(KingsValley.Core.Gameplay.GameRun.New(
                        0, 1, 0, invincible: false, continueEnabled: false, campaignId: "original"), pyr);
                    break;
                default:
                    // Abertura pela cena de splash.
                    GameNavigation.GoTo(GameSceneId.Splash);
                    break;
            }
        }

        protected override void Update(GameTime gameTime) {
            if (EditorDemo.Active) {
                // Relógio determinístico: cada quadro avança um passo fixo de 1/60 s.
                var fixedStep = System.TimeSpan.FromTicks(System.TimeSpan.TicksPerSecond / 60);
                _demoClock += fixedStep;
                // Replaces MonoGame's time, so the scene, input and Gum below all see the
                // deterministic step.
                gameTime = new GameTime(_demoClock, fixedStep);
                EditorDemo.Tick();
                /* Simulação concluída: encerra o jogo. */
                if (EditorDemo.Finished) {
                    // Returning skips the rest of the frame once the game is exiting.
                    Exit();
                    return;
                }
            }

            // Records the frame with the scene type name and window focus; the measurement scopes
            // close when their using blocks end.
            EditorPerformanceLog.Frame((Scene as Scene)?.GetType().Name ?? "none", IsActive);
            using var updateRoot = EditorPerformanceLog.Measure("game.update");
            using (EditorPerformanceLog.Measure("scene.update")) {
                base.Update(gameTime);
            }
            /* Com uma fase aberta a partir do editor, Esc/F5 voltam ao editor. */
            if (Scene is GameScene && GameNavigation.StageOverride != null &&
                (Nez.Input.IsKeyPressed(Keys.Escape) || Nez.Input.IsKeyPressed(Keys.F5))) {
                // The stage override is cleared and the menu closed before navigating; on this
                // path SystemMenu.Update is skipped for the frame.
                GameNavigation.StageOverride = null;
                SystemMenu.Close();
                GameNavigation.GoTo(GameSceneId.Editor);
            } else {
                SystemMenu.Update();
            }

            // Roteiro do menu do sistema via variável de ambiente.
            var sysMenu = System.Environment.GetEnvironmentVariable("KINGSVALLEY_SYSMENU");
            // Scripted menu: any value opens it at frame 60, then "demo", "save" or "load" select
            // and confirm at fixed frame numbers. Nez.Time.FrameCount counts from startup, so the
            // script plays only once.
            if (sysMenu != null) {
                if (Nez.Time.FrameCount == 60) {
                    SystemMenu.Open();
                } else if (sysMenu == "demo") {
                    if (Nez.Time.FrameCount == 70) SystemMenu.Select(1);
                    if (Nez.Time.FrameCount == 80) SystemMenu.Select(1);
                    if (Nez.Time.FrameCount == 90) { System.Console.WriteLine("[demo] cycle at frame 90"); SystemMenu.Cycle(1); }
                } else if (sysMenu == "save") {
                    if (Nez.Time.FrameCount == 65) SystemMenu.Select(1);
                    if (Nez.Time.FrameCount == 70) SystemMenu.Confirm();
                    if (Nez.Time.FrameCount == 75) SystemMenu.Confirm();
                } else if (sysMenu == "load") {
                    if (Nez.Time.FrameCount == 65) SystemMenu.Select(2);
                    if (Nez.Time.FrameCount == 70) SystemMenu.Confirm();
                    if (Nez.Time.FrameCount == 75) SystemMenu.Confirm();
                }
            }

            // F11: alterna a arte externa (debug).
            if (Nez.Input.IsKeyPressed(Keys.F11)) GfxVariant.Toggle();
            // F12: abre o assistente de extração do áudio (para teste/ajuste da tela).
            if (Nez.Input.IsKeyPressed(Keys.F12)) {
                System.Console.WriteLine("[Debug] F12 shortcut -> extraction screen (ROM)");
                Nez.Core.Scene = new FirstRunScene();   // sem arquivo
            }

            // --- ATUALIZAÇÃO DO SINGLETON DE INPUT ---
            var realDelta = (float) gameTime.ElapsedGameTime.TotalSeconds;

            // Refreshed before input so pointer mapping uses the current scale.
            DesignViewport.Update(GraphicsDevice);
            // Window positions are converted to design coordinates through
            // DesignViewport.ToDesign.
            InputHelperManager.Instance.Update(gameTime,
                (ponto) => DesignViewport.ToDesign(ponto));

            GameAudio.Update();
            
            // Atualiza o fade de tela mesmo com o jogo pausado; usa o delta real.
            ScreenFade.Instance.Update(realDelta);
            // Checked every frame as well, so entering or leaving the editor switches the Gum
            // layout even without a resize.
            UpdateGumViewport();
            using (EditorPerformanceLog.Measure("gum.update"))
                GumUI.Update(gameTime);
        }

        /// <summary>
        /// Layers the scene, fade, Gum, the post-UI overlay and the demo cursor in that order;
        /// capture runs last so saved frames include every layer.
        /// </summary>
        protected override void Draw(GameTime gameTime) {
            using var drawRoot = EditorPerformanceLog.Measure("game.draw");
            using (EditorPerformanceLog.Measure("nez.draw"))
                base.Draw(gameTime);
            
            ScreenFade.Instance.Draw();
            using (EditorPerformanceLog.Measure("gum.draw"))
                GumUI.Draw();
            EditorPerformanceLog.DrawCompleted();
            PostUiOverlay.Draw();
            EditorDemo.DrawCursor(
                Nez.Core.GraphicsDevice, Scene is EditorScene && !ScreenFade.Instance.IsFading);
            CaptureSequence();

            if (_screenshotRequest is { IsCompleted: false }) {
                // The scene counts as ready when it exists, no fade is running and the fade alpha
                // is at most 0.01.
                var sceneReady = Scene is not null && !ScreenFade.Instance.IsFading && ScreenFade.Instance.Alpha <= 0.01f;
                // The counter only advances on frames that are not ready, because of short-circuit
                // evaluation. If the scene never settles, waiting ends after 5000 such frames;
                // until TryCapture succeeds, the attempt repeats every frame.
                var waitingForScene = !sceneReady && ++_screenshotFallback <= ScreenshotFallbackFrames;

                if (!waitingForScene && _screenshotRequest.TryCapture(Nez.Core.GraphicsDevice)) {
                    Exit();
                }
            }
        }

        /// <summary>
        /// Grava todos os quadros do jogo ao longo do tempo, para avaliar o ritmo e as transições.
        /// Só age com KINGSVALLEY_CAPTURE_DIR definido.
        /// KINGSVALLEY_CAPTURE_FROM/TO delimitam o intervalo (por padrão, tudo).
        /// </summary>
        private void CaptureSequence() {
            // Environment variables are read only once, on the first Draw.
            if (!_captureReady) {
                _captureReady = true;
                _captureDir = System.Environment.GetEnvironmentVariable("KINGSVALLEY_CAPTURE_DIR");
                if (!string.IsNullOrWhiteSpace(_captureDir)) {
                    int.TryParse(System.Environment.GetEnvironmentVariable("KINGSVALLEY_CAPTURE_FROM"), out _captureFrom);
                    if (!int.TryParse(System.Environment.GetEnvironmentVariable("KINGSVALLEY_CAPTURE_TO"), out _captureTo)) {
                        _captureTo = int.MaxValue;
                    }
                    // The capture folder is created if it does not exist.
                    System.IO.Directory.CreateDirectory(_captureDir);
                }
            }

            if (string.IsNullOrWhiteSpace(_captureDir)) return;
            // Frames without a scene or during a fade are neither saved nor counted.
            if (Scene is null || ScreenFade.Instance.IsFading || ScreenFade.Instance.Alpha > 0.01f) return;

            // Example: with FROM=10 and TO=12, counts 0 to 9 are skipped, frame_0010.png to
            // frame_0012.png are saved, and the counter then reaches 13, which is greater than 12,
            // so the game exits.
            if (_captureFrame >= _captureFrom && _captureFrame <= _captureTo) {
                var path = System.IO.Path.Combine(_captureDir, $"frame_{_captureFrame:D4}.png");
                BackBufferScreenshot.SaveToFile(Nez.Core.GraphicsDevice, path);
            }
            _captureFrame++;
            if (_captureFrame > _captureTo) Exit();
        }

        /// <summary>
        /// The editor gets a canvas in real pixels at zoom 1; other scenes get the design-size
        /// canvas with the camera zoomed by the design scale. The cache check keeps font materials
        /// from being reapplied every frame.
        /// </summary>
        private void UpdateGumViewport() {
            if (!GumUI.IsInitialized) return;

            var size = new Point(
                DesignViewport.PixelWidth,
                DesignViewport.PixelHeight);
            var editor = Scene is EditorScene;
            if (size == _lastGumPixelSize && editor == _lastGumEditorWorkspace) return;

            _lastGumPixelSize = size;
            _lastGumEditorWorkspace = editor;
            GumUI.Renderer.Camera.Zoom = editor ? 1f : DesignViewport.Scale;
            GumUI.CanvasWidth = editor ? size.X : DesignViewport.DesignWidth;
            GumUI.CanvasHeight = editor ? size.Y : DesignViewport.DesignHeight;
            GumFontMaterials.ReapplyAll();
        }
    }
}
