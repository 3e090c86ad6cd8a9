/*
 * Declares the editor's nested helper types and the routine that draws the full-stage world view.
 * WorkspaceState bundles one document's path, view settings, name, saved JSON, undo history and
 * camera, and EditorTool enumerates the paintable tools. Inside the renderer's Workspace, small
 * records carry copied regions, object drags and per-stage preview art. ComposeWorld draws every
 * room preview onto the world canvas, then overlays selection, issue and hover outlines, reading
 * shared renderer state and colour constants.
 */
using Gum.Forms.Controls;
using Gum.GueDeriving;
using Microsoft.Xna.Framework.Input;
using Nez.Sprites;
using KingsValley.Core.Stages;
using KingsValley.Engine.Assets;
using KingsValley.Engine.Graphics;
using KingsValley.Engine.Input;
using KingsValley.Engine.Navigation;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

using Nez;

namespace KingsValley.Engine.Scenes;

public partial class EditorScene : SceneBase
{
    /// <summary>
    /// The History initializer runs per instance, so each workspace keeps its own undo stack rather
    /// than sharing one.
    /// </summary>
    sealed class WorkspaceState
    {
        public string Path;
        public bool FullStage;
        public int RoomZoom;
        public string Name = "Untitled";
        public string SavedJson = "";
        public EditorHistory History = new();
        public EditorWorldCameraState? WorldCamera;
    }

    /// <summary>
    /// Soft is first, so a default-initialised EditorTool is Soft.
    /// </summary>
    enum EditorTool
    {
        Soft,
        Wall,
        Ladder,
        Player,
        Enemy,
        Mechanism,
        Item,
        SoulStone,
        ExitDoor
    }

    sealed partial class EditorRenderer : RenderableComponent, IUpdatable
    {
        sealed partial class Workspace : IDisposable
        {
            sealed record ClipboardRegion(string Json, int Room, Rectangle Cells);
            /// <summary>
            /// Target, Room, Start and Origin are fixed at creation, while Moved alone can change
            /// during the drag.
            /// </summary>
            sealed record ObjectDrag(StageObject Target, int Room, Point Start, StagePoint Origin)
            { public bool Moved { get; set; } }
            sealed class StagePreview
            {
                public StageDefinition Stage;
                /// <summary>
                /// Art, Painted and their owners are readonly references: contents may change but
                /// the collections are never replaced, and Painted ignores duplicate points.
                /// </summary>
                public readonly Dictionary<Point, RenderTarget2D> Art = new();
                public Texture2D Schematic;
                public readonly HashSet<Point> Painted = new();
            }
        /// <summary>
        /// Bound rooms without a preview are skipped rather than drawn as placeholders. Selection,
        /// issue and hover outlines are drawn after every room, so they sit on top of all previews.
        /// </summary>
        void ComposeWorld()
        {
            var device = Nez.Core.GraphicsDevice;
            device.SetRenderTarget(_worldCanvas);
            device.Clear(new Color(7, 12, 21));
            _batcher.Begin(BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
            foreach (var entry in _worldBounds)
            {
                if (!_worldPreviews.TryGetValue(entry.Key, out var image))
                    continue;
                var drawn = CanvasPixels(entry.Value);
                _batcher.Draw(image, drawn, Color.White);
                var current = entry.Key == _editor.RoomNumber;
                Outline(_batcher, drawn, current ? Gold : Border);
                // Both the tab and its label scale with _uiScale, so they keep their size relative
                // to the room image.
                var tab = new Rectangle(drawn.X, drawn.Y, Rows * _uiScale, 12 * _uiScale);
                MsxScreen.Fill(_batcher, tab, current ? Gold : Panel);
                // For room 7 the label is "07", giving sprites digit_0 and digit_7 at offsets 3
                // and 11 units from the room's left edge.
                var label = entry.Key.ToString("00");
                for (var i = 0; i < label.Length; i++)
                    MsxScreen.Draw(_batcher,"digit_"+label[i], drawn.X + (3 + i * 8) * _uiScale, drawn.Y + 2 * _uiScale, _uiScale, false,
                        current ? Background : TextColor);
            }

            if (_selection is { } selection && _worldBounds.ContainsKey(_selectionRoom))
                Outline(_batcher, WorldCellPixels(_selectionRoom, selection), Gold);
            if (_issueMarker is { } issue && _worldBounds.ContainsKey(issue.Room))
                Outline(_batcher, WorldCellPixels(issue.Room, issue.Rect), IssueColor);
            // The hover outline is hidden while a modal is open or the view is being panned.
            if (_hoverCell is { } hover && _worldBounds.ContainsKey(_hoverRoom) && _modal == null && !_panning)
                Outline(_batcher, WorldCellPixels(_hoverRoom, new Rectangle(hover.X, hover.Y, 1, 1)), Color.White);
            _batcher.End();
        }
        static readonly Color Background = new(10, 16, 28), Panel = new(20, 29, 45), Border = new(58, 78, 108), TextColor = new(231, 237, 246), Muted = new(166, 185, 210), Gold = new(255, 211, 78), IssueColor = new(255, 86, 86);
        /// <summary>
        /// Pairs of key text and action text.
        /// </summary>
        static readonly (string Keys, string Action)[] Shortcuts =
        {
            ("Ctrl+N / Ctrl+O", "New / Open"), ("Ctrl+S / Ctrl+Shift+S", "Save / Save As"), ("Ctrl+Z / Ctrl+Y", "Undo / Redo"),
            ("Ctrl+C / Ctrl+V", "Copy / Paste selection"), ("Delete", "Erase the selection"), ("B / F / V / E", "Brush / Fill / Select / Eraser"),
            ("Right mouse button", "Erase while held"), ("G", "Grid on or off"), ("PageUp / PageDown", "Previous / next room"),
            ("F7", "Check level, next problem"), ("F5 or P", "Test; Escape or F5 returns"), ("Wheel / Space+drag", "Zoom / pan (full stage)"),
            ("F11", "Switch MSX1 / MSX2 graphics"), ("Escape", "Close dialog or leave")
        };
        /// <summary>
        /// Entries are read by position, so reordering them changes the colour each index maps to.
        /// </summary>
        static readonly Color[] ThumbnailColors = { Color.Transparent, new(14, 20, 34), new(111, 182, 216), new(200, 145, 60), new(140, 150, 180), new(155, 227, 123), new(255, 90, 90), new(255, 211, 78), new(245, 245, 245), new(0, 255, 255) };
    }
    }
}
