using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nez;
using Garmetix.MonoGameHelper.UI;

using System;
using System.Collections.Generic;
using System.IO;
using KingsValley.Engine.Graphics;

namespace KingsValley.Engine.Scenes;

/// <summary>
/// Fixes a 256x212 point-sampled canvas with a black clear, and releases owned disposables on
/// Unload.
/// </summary>
public abstract class SceneBase : Scene
{
    private readonly List<IDisposable> _owned = new();

    /// <summary>Initializes the concrete scene.</summary>
    protected abstract void OnInitialize();

    public sealed override void Initialize()
    {
        base.Initialize();

        // Matches the RoomRenderer canvas of 256x212.
        SetDesignResolution(256, 212, SceneResolutionPolicy.None);

        // Point sampling on every layer — crisp pixels, the whole point.
        SamplerState = SamplerState.PointClamp;
        ClearColor = Color.Black;

        Camera?.Entity?.AddComponent(new DesignViewportCamera());
        // Cleared before OnInitialize runs in OnStart, so overlays the new scene adds survive.
        PostUiOverlay.Clear();
    }

    public sealed override void OnStart()
    {
        base.OnStart();
        OnInitialize();
        Localization.LogMissingKeys();
    }

    /// <summary>Own a scene-created renderable so Unload releases its GPU resources deterministically.</summary>
    protected T Own<T>(T disposable) where T : IDisposable
    {
        // Rejecting null keeps Unload from meeting null entries.
        ArgumentNullException.ThrowIfNull(disposable);
        _owned.Add(disposable);
        return disposable;
    }

    protected Texture2D LoadTexture(string relativePath)
    {
        string path = ResolveTexturePath(relativePath);
        // Only the stream is disposed here. The texture belongs to the scene until Unload.
        using var stream = File.OpenRead(path);
        return Own(Texture2D.FromStream(Nez.Core.GraphicsDevice, stream));
    }

    protected Texture2D LoadTexturePremultiplied(string relativePath)
    {
        string path = ResolveTexturePath(relativePath);
        using var stream = File.OpenRead(path);
        return Own(Nez.Textures.TextureUtils.TextureFromStreamPreMultiplied(stream));
    }

    private static string ResolveTexturePath(string relativePath)
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);
        // App runs from the repository root: let relative folders resolve too.
        if (!File.Exists(path)) path = relativePath;
        return path;
    }

    public override void Unload()
    {
        // Released in reverse order, so later resources go first.
        for (int i = _owned.Count - 1; i >= 0; i--)
        {
            try
            {
                _owned[i].Dispose();
            }
            catch (Exception ex)
            {
                // A failing Dispose is logged and the rest are still released. The list is cleared
                // regardless.
                Console.WriteLine($"[SceneBase] Failed to release resource: {ex.Message}");
            }
        }
        _owned.Clear();
        // The shared PostUiOverlay list is not cleared here: the incoming scene's Initialize
        // may already have added its overlay components, and Initialize clears it itself.
        base.Unload();
    }

    public virtual void OnGfxVariantChanged()
    {
        // Default implementation does nothing; subclasses may override to react to
        // changes in the graphics filter/renderer variant (for example to rebuild
        // cached textures or update shader parameters).
    }
}
