// Stand-in for the Nez framework (Core, Screen, Emitter): only the members the game calls.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Nez;

public enum CoreEvents { GraphicsDeviceReset }

/// <summary>Runs the MonoGame loop around the active <see cref="Scene"/>.</summary>
public class Core : Game
{
    private static Core _instance;
    private Scene _scene;
    private Scene _nextScene;
    private Batcher _batcher;

    public static Core Instance => _instance;
    public static new GraphicsDevice GraphicsDevice => ((Game)_instance)?.GraphicsDevice;
    public static bool PauseOnFocusLost { get; set; } = true;
    public static bool ExitOnEscapeKeypress { get; set; } = true;
    public static SamplerState DefaultSamplerState { get; set; } = SamplerState.PointClamp;
    public static Emitter<CoreEvents> Emitter { get; } = new();

    /// <summary>The active scene. Setting it takes effect at the start of the next update.</summary>
    public static Scene Scene
    {
        get => _instance?._scene;
        // Even the first scene waits here for the next Update, unlike Nez, which begins a scene at
        // once when none is active.
        set => _instance._nextScene = value;
    }

    public Core(int width, int height, bool isFullScreen, string windowTitle, string contentDirectory, bool hardwareModeSwitch)
    {
        _instance = this;
        Screen.GraphicsDeviceManager = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = width,
            PreferredBackBufferHeight = height,
            IsFullScreen = isFullScreen,
            HardwareModeSwitch = hardwareModeSwitch,
        };
        Window.Title = windowTitle;
        Content.RootDirectory = contentDirectory;
        IsMouseVisible = true;
    }

    public static new void Exit() => ((Game)_instance)?.Exit();

    protected override void Update(GameTime gameTime)
    {
        Time.Update(gameTime);
        Input.Update();
        if (ExitOnEscapeKeypress && Input.IsKeyPressed(Keys.Escape))
        {
            Exit();
            return;
        }

        if (!PauseOnFocusLost || IsActive)
        {
            // In this stub the new scene takes over before any scene updates this frame; Nez swaps
            // at the end of Update, after the old scene has run.
            if (_nextScene != null)
            {
                var next = _nextScene;
                _nextScene = null;
                _scene?.End();
                _scene = next;
                Console.WriteLine("[Nez] scene: " + next.GetType().Name);
                _scene.Begin();
            }
            _scene?.Update();
        }
        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        var device = GraphicsDevice;
        device.SetRenderTarget(null);
        device.Clear(_scene?.ClearColor ?? Color.Black);
        if (_scene != null)
        {
            _batcher ??= new Batcher(device);
            _scene.Render(_batcher);
        }
        base.Draw(gameTime);
    }
}

/// <summary>Window and back-buffer access.</summary>
public static class Screen
{
    public static GraphicsDeviceManager GraphicsDeviceManager { get; internal set; }

    public static void SetSize(int width, int height)
    {
        GraphicsDeviceManager.PreferredBackBufferWidth = width;
        GraphicsDeviceManager.PreferredBackBufferHeight = height;
        GraphicsDeviceManager.ApplyChanges();
    }
}

/// <summary>Calls the observers registered for an event.</summary>
public class Emitter<T> where T : notnull
{
    private readonly Dictionary<T, List<Action>> _observers = new();

    public void AddObserver(T eventType, Action handler)
    {
        if (!_observers.TryGetValue(eventType, out var list))
            _observers[eventType] = list = new List<Action>();
        list.Add(handler);
    }

    public void RemoveObserver(T eventType, Action handler)
    {
        if (_observers.TryGetValue(eventType, out var list))
            list.Remove(handler);
    }

    public void Emit(T eventType)
    {
        if (_observers.TryGetValue(eventType, out var list))
            foreach (var handler in list.ToArray())
                handler();
    }
}
