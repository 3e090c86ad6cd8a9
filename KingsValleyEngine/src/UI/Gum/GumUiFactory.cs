using Nez;
using Gum.Managers;
using Gum.DataTypes;
using Gum.GueDeriving;
using Nez.Sprites;
using Nez.Textures;
using System;
using System.Linq;

namespace KingsValley.Engine.UI.Gum;

/// <summary>
/// Fabrique d'elements Gum a partir des assets Nez externes a Gum (atlas, sprites).
/// Le rendu visuel et la maquette passent par Gum ; Nez ne fournit que les donnees
/// brutes (Texture2D + SourceRect).
/// </summary>
internal static class GumUiFactory
{
    /// <summary>
    /// Resout un sprite d'un SpriteAtlas par son nom (enregistrement de cadre de
    /// l'atlas). Null si l'atlas est absent ou si le sprite n'y est pas packe —
    /// l'appelant doit alors omettre la couche visuelle plutot que de la dessiner
    /// a vide.
    /// </summary>
    public static Sprite? FindSprite(SpriteAtlas? atlas, string spriteName)
    {
        if (atlas is null)
            return null;
        // Names are compared ordinally and case-sensitively, and GetSprite is reached only for a
        // name that is present.
        foreach (var name in atlas.Names)
        {
            if (name == spriteName)
                return atlas.GetSprite(spriteName);
        }
        Console.WriteLine($"[GumUiFactory] sprite '{spriteName}' not found in the atlas — omitted.");
        return null;
    }

    /// <summary>
    /// Applique un sprite d'atlas a un SpriteRuntime (texture de l'atlas + rectangle source ;
    /// TextureWidth/Height portent les dimensions de la texture complete).
    /// <paramref name="maxWidth"/> et <paramref name="maxHeight"/>, quand tous deux positifs,
    /// imposent un cadre absolu : le sprite est alors redimensionne pour y tenir en gardant
    /// ses proportions. Sinon les dimensions de l'element restent inchangees.
    /// </summary>
    public static bool ApplySprite(SpriteRuntime? target, SpriteAtlas? atlas, string spriteName, float maxWidth = 0f, float maxHeight = 0f)
    {
        // False means the target was left untouched; callers use it to skip the visual layer.
        if (target is null)
            return false;
        var sprite = FindSprite(atlas, spriteName);
        if (sprite is null)
            return false;
        var rect = sprite.SourceRect;
        // The source rectangle is in atlas pixels, so TextureWidth/Height carry the full page, not
        // the slice.
        target.Texture = sprite.Texture2D;
        target.TextureWidth = sprite.Texture2D.Width;
        target.TextureHeight = sprite.Texture2D.Height;
        target.SourceRectangle = rect;
        // TextureAddress explicite (Custom) : garde la semantique du SourceRectangle
        // en coordonnees d'atlas.
        target.TextureAddress = TextureAddress.Custom;
        // Both bounds must be positive; with either at 0 the element keeps its size and units.
        if (maxWidth > 0f && maxHeight > 0f)
        {
            // Uniform fit to the tighter bound, e.g. a 16x8 slice in a 40x40 frame gets scale
            // min(2.5, 5) = 2.5 and becomes 40x20.
            var scale = MathF.Min(maxWidth / rect.Width, maxHeight / rect.Height);
            target.WidthUnits = DimensionUnitType.Absolute;
            target.HeightUnits = DimensionUnitType.Absolute;
            target.Width = rect.Width * scale;
            target.Height = rect.Height * scale;
        }
        return true;
    }
}
