/*
 * Plays the opening logo. The scene decodes the logo screen file into a texture and takes a
 * backdrop colour from its first pixel, then gives both, with a fast-boot flag, to one renderer
 * component. The renderer accumulates elapsed time and asks OpeningPresentation for the frame at
 * that time: a vertical offset, how many logo rows to reveal, and whether to enter the menu. A
 * confirm key, pointer press or pad A/Start leaves early for the main menu.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using KingsValley.Core.Screens;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Input;
using KingsValley.Engine.Navigation;
using Nez;

namespace KingsValley.Engine.Scenes;

public class SplashScene : SceneBase
{
    private static (Texture2D? Texture, Color Backdrop) LoadLogo()
    {
        string path = RomContent.ScreenPath("konami");
        // Without the file, the texture is null and Render shows a plain "KONAMI" text fallback.
        if (!System.IO.File.Exists(path))
            return (null, Color.Black);

        ScreenData data = ScreenAssembler.DecodeFile(path);
        // The palette colour of the first pixel becomes the backdrop that fills the logo area.
        ScreenColor first = data.Palette[data.Indices[0]];
        return (ScreenBuilder.BuildTexture(Nez.Core.GraphicsDevice, data), new Color(first.R, first.G, first.B, first.A));
    }

    protected override void OnInitialize()
    {
        (Texture2D? logo, Color backdrop) = LoadLogo();
        // Skip the long wipe timeline when fast boot is requested.
        bool fast = Environment.GetEnvironmentVariable("KINGSVALLEY_FAST_BOOT") == "1";
        var splashEntity = new Entity("splash");
        AddEntity(splashEntity);
        splashEntity.AddComponent(new SplashRenderer(fast, logo, backdrop));
    }

    public override void OnGfxVariantChanged()
    {
        FindEntity("splash")?.GetComponent<SplashRenderer>()?.ReloadGraphics();
    }

    private sealed class SplashRenderer : RenderableComponent, IUpdatable
    {
        private readonly bool _fast;
        private Texture2D? _logo;
        private Color _backdrop;
        /// <summary>
        /// Seconds since the component was created, driving the Frame timeline.
        /// </summary>
        private float _time;

        public SplashRenderer(bool fast, Texture2D? logo, Color backdrop)
        {
            _fast = fast;
            _logo = logo;
            _backdrop = backdrop;
        }

        public void ReloadGraphics()
        {
            _logo?.Dispose();
            (Texture2D? logo, Color backdrop) = SplashScene.LoadLogo();
            _logo = logo;
            _backdrop = backdrop;
        }

        public override RectangleF Bounds => new(0, 0, 256, 212);

        /// <summary>
        /// Recomputed on each access. Without a logo, the height passed is 192 for MSX1 art and 212
        /// otherwise.
        /// </summary>
        private OpeningLogoFrame Frame => OpeningPresentation.At(_time, _logo?.Height ?? (RomContent.Flavor == ArtFlavor.Msx1 ? 192 : 212), _fast);

        public void Update()
        {
            _time += Time.DeltaTime;

            bool advance = Nez.Input.IsKeyPressed(Keys.Enter) || Nez.Input.IsKeyPressed(Keys.Space) || UnifiedPointer.IsJustPressed;
            foreach (var pad in Nez.Input.GamePads)
            {
                if (pad.IsConnected() && (pad.IsButtonPressed(Buttons.A) || pad.IsButtonPressed(Buttons.Start)))
                    advance = true;
            }

            if (advance || Frame.EnterMenu)
            {
                GameNavigation.GoTo(GameSceneId.MainMenu);
                // Destroying the entity after GoTo removes this renderer along with it.
                Entity?.Destroy();
            }
        }

        public override void Render(Batcher batcher, Camera camera)
        {
            MsxScreen.Fill(batcher, new Rectangle(0, 0, 256, 212), Color.Black);
            if (_logo == null)
            {
                MsxScreen.Text(batcher, "KONAMI", 104, 100, Color.White);
                return;
            }

            OpeningLogoFrame frame = Frame;
            // The backdrop covers the logo's full area, including rows not yet revealed.
            MsxScreen.Fill(batcher, new Rectangle(0, frame.OffsetY, _logo.Width, _logo.Height), _backdrop);
            // Clipping the source to SourceHeight rows reveals the logo progressively from the
            // top.
            var source = new Rectangle(0, 0, _logo.Width, frame.SourceHeight);
            batcher.Draw(_logo, new Vector2(0, frame.OffsetY), source, Color.White, 0, Vector2.Zero, Vector2.One, SpriteEffects.None, 0);
        }
    }
}
