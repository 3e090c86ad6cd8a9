/*
 * Shows a loading screen that runs a list of queued work steps a few at a time per frame, then
 * navigates to a target scene. LoadingScene only stores the target, the steps and a minimum
 * display time, and on initialization passes them to a private overlay component. Each frame, the
 * overlay's Update runs steps until a time budget is used up. Its draw pass paints a progress bar
 * that mixes step progress with elapsed time. Navigation happens once all steps have run and the
 * minimum time has passed.
 */
using KingsValley.Engine.Navigation;
using Nez;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using KingsValley.Engine.UI;

namespace KingsValley.Engine.Scenes;

/// <summary>
/// Transition screen that performs deferred work in bounded time‑slices instead of
/// synchronously during a scene change, preventing visible stalls.
/// </summary>
public class LoadingScene : SceneBase
{
    private readonly GameSceneId _target;
    private readonly List<LoadStep> _steps;
    private readonly float _minimumDuration;

    /// <summary>
    /// With no arguments the screen has no steps and returns to the main menu after half a second.
    /// </summary>
    public LoadingScene() : this(GameSceneId.MainMenu, null, 0.5f) { }

    public LoadingScene(GameSceneId target, IEnumerable<LoadStep>? steps = null, float minimumDuration = 0.9f)
    {
        _target = target;
        // The steps are copied into a new list. Null gives an empty list, so only the minimum
        // duration controls when the screen exits.
        _steps = steps != null ? new List<LoadStep>(steps) : new List<LoadStep>();
        _minimumDuration = minimumDuration;
    }

    protected override void OnInitialize()
    {
        var overlay = AddEntity(new Nez.Entity("loading"));
        overlay.AddComponent(new LoadingOverlay(_steps, _minimumDuration, _target));
    }

    private sealed class LoadingOverlay : ScreenOverlay
    {
        private const float BudgetMs = 6f;
        private readonly List<LoadStep> _steps;
        private readonly float _minimumDuration;
        private readonly GameSceneId _target;
        private int _index;
        private float _elapsed;
        private bool _done;
        /// <summary>
        /// Started at construction and restarted only when the budget is exceeded, so it measures
        /// time since creation or since the last restart.
        /// </summary>
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public LoadingOverlay(List<LoadStep> steps, float minimumDuration, GameSceneId target)
        {
            _steps = steps;
            _minimumDuration = minimumDuration;
            _target = target;
        }

        public override void Update()
        {
            var dt = Time.DeltaTime;
            _elapsed += dt;
            if (_done) return;

            // do as much work as budget allows
            while (_index < _steps.Count)
            {
                var step = _steps[_index];
                // A step that throws is logged and still counted as done, so it is not retried and
                // the bar keeps advancing.
                try { step.Work(); }
                catch (Exception ex) { System.Console.WriteLine($"[Loading] step '{step.Name}' failed: {ex.Message}"); }
                _index++;
                if (_watch.Elapsed.TotalMilliseconds >= BudgetMs)
                {
                    _watch.Restart();
                    // yield to next frame – progress bar keeps updating
                    break;
                }
            }

            // done when all work completed AND minimum display time exceeded
            if (_index >= _steps.Count && _elapsed >= _minimumDuration)
            {
                // Setting _done stops further work and keeps GoTo from being called again on later
                // frames.
                _done = true;
                GameNavigation.GoTo(_target);
            }
        }

        public override void DrawPostUi(SpriteBatch batch)
        {
            // background
            Fill(batch, 0, 0, DesignW, DesignH, new Color(12, 12, 18));
            float progress = _steps.Count == 0 ? 1f : (float)_index / _steps.Count;
            float elapsedPct = Math.Clamp(_elapsed / _minimumDuration, 0f, 1f);
            // Step progress weighs 70% and elapsed time 30%. With 4 steps, 2 done, and 0.45 of 0.9
            // seconds elapsed, pct is 0.5*0.7 + 0.5*0.3 = 0.5.
            float pct = Math.Clamp(progress * 0.7f + elapsedPct * 0.3f, 0f, 1f);
            float barW = DesignW * 0.6f;
            float barX = (DesignW - barW) / 2f;
            float barY = DesignH * 0.5f;
            Fill(batch, barX, barY, barW, 10, new Color(60, 55, 45));
            Fill(batch, barX, barY, barW * pct, 10, new Color(230, 200, 90));
        }
    }
}
