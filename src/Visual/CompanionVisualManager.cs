/*
 * Owns the single active companion visual and builds it from a mode string. A failed requested
 * mode falls back to a 2D sprite (GLB mode only), then to a built-in model, then to a geometric
 * placeholder. The current expression and base color live here, so each rebuilt visual gets them
 * again. An optional Spout2 receiver is created lazily and kept across rebuilds; TickSpout
 * connects or disconnects it and renders its crops each frame. The ghost overlay and the shading
 * and shadow flags are reset whenever the active visual is disposed.
 */
using System;
using System.IO;
using BepInEx.Logging;
using PeakCompanion.Config;
using PeakCompanion.UI;
using UnityEngine;

namespace PeakCompanion.Visual
{
    public sealed class CompanionVisualManager
    {
        private readonly string _assetsDir;
        private readonly string _modelsDir;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Null until the first Rebuild, and again after Dispose.
        /// </summary>
        private ICompanionVisual _active;
        private Spout2Receiver _spoutReceiver;
        private bool _ghostMode;
        /// <summary>
        /// True once shading alignment with a player has succeeded for the current visual; until
        /// then each sync call tries again.
        /// </summary>
        private bool _peakShadingAligned;
        /// <summary>
        /// Set by SyncSpoutConfig; keeps the receiver wanted even outside Live2D modes.
        /// </summary>
        private bool _wantPortraitBubble;

        public string RequestedMode { get; private set; } = "placeholder";
        public string CurrentExpression { get; private set; } = "neutral";
        public Color CurrentBaseColor { get; private set; } = new Color(0.55f, 0.84f, 0.98f, 1f);
        public string LastLoadSummary { get; private set; } = string.Empty;
        public string LastLoadError { get; private set; } = string.Empty;
        public string AssetsDir => _assetsDir;
        public string ModelsDir => _modelsDir;
        public string ActiveMode => _active == null ? "none" : _active.ModeId;
        public bool IsGhostMode => _ghostMode;
        public Spout2Receiver SpoutReceiver => _spoutReceiver;
        /// <summary>
        /// Accepts the "live2d" alias, though Rebuild normalizes it to "live2d_spout2".
        /// </summary>
        public bool IsLive2DModeRequested => RequestedMode == "live2d_spout2" || RequestedMode == "live2d";
        public bool IsSpoutWanted => IsLive2DModeRequested || _wantPortraitBubble;
        public bool IsLive2DFeedActive => _active is SpoutLive2DVisual spout && spout.IsLiveFeedReady;
        public bool IsBillboardActive => _active is BillboardVisual imgp && imgp.CurrentTexture != null;
        public bool UsesScreenSideAttach => IsLive2DFeedActive || IsBillboardActive;
        /// <summary>
        /// Null unless the portrait bubble is wanted and the receiver has a live sender.
        /// </summary>
        public UnityEngine.Texture LivePortraitTexture => (_wantPortraitBubble && _spoutReceiver != null && _spoutReceiver.IsLive) ? _spoutReceiver.PortraitTexture : null;

        /// <summary>
        /// The Spout feed is checked first. A ready feed with a null texture still fills the
        /// outputs but returns false. Billboard aspect is passed through unclamped. When there is
        /// no flat visual, the outputs are null, 1 and 0.5.
        /// </summary>
        public bool TryGetActiveFlatFeed(out UnityEngine.Texture texture, out float aspect, out float worldHeight)
        {
            if (_active is SpoutLive2DVisual spout && spout.IsLiveFeedReady && _spoutReceiver != null)
            {
                texture = _spoutReceiver.FullBodyTexture;
                aspect = Mathf.Clamp(_spoutReceiver.BodyAspect, 0.35f, 1.8f);
                worldHeight = spout.WorldBaseHeight;
                return texture != null;
            }
            if (_active is BillboardVisual imgp && imgp.CurrentTexture != null)
            {
                texture = imgp.CurrentTexture;
                aspect = imgp.CurrentAspect;
                worldHeight = imgp.WorldBaseHeight;
                return true;
            }
            texture = null;
            aspect = 1f;
            worldHeight = 0.5f;
            return false;
        }

        /// <summary>
        /// Only the flag that matches the active visual's type is used; other visual types ignore
        /// the call.
        /// </summary>
        public void SetFlatWorldQuadSuppressed(bool suppressLive2D, bool suppressBillboard)
        {
            if (_active is SpoutLive2DVisual spout)
            {
                spout.SetWorldQuadSuppressed(suppressLive2D);
                return;
            }
            if (_active is BillboardVisual imgp)
            {
                imgp.SetWorldQuadSuppressed(suppressBillboard);
            }
        }
        private readonly GhostEffectOverlay _ghostOverlay = new GhostEffectOverlay();
        /// <summary>
        /// Last shadow-casting setting applied; reset to true whenever the visual is disposed.
        /// </summary>
        private bool _lastCastShadows = true;

        /// <summary>
        /// Only computes the two folder paths; EnsureDirectories creates them.
        /// </summary>
        public CompanionVisualManager(string pluginDir, ManualLogSource log)
        {
            _assetsDir = Path.Combine(pluginDir, "assets");
            _modelsDir = Path.Combine(pluginDir, "models");
            _log = log;
        }

        /// <summary>
        /// Creates the receiver once and reuses it for later calls and rebuilds.
        /// </summary>
        public Spout2Receiver EnsureSpoutReceiver()
        {
            if (_spoutReceiver == null)
            {
                _spoutReceiver = new Spout2Receiver(_log);
            }
            return _spoutReceiver;
        }

        public void SyncSpoutConfig(CompanionConfig cfg)
        {
            if (cfg == null)
            {
                return;
            }

            bool isLive2D = IsLive2DModeRequested;
            // The portrait setting comes from one of two config entries, depending on
            // RequestedMode. Call this after Rebuild so it reads the current mode.
            _wantPortraitBubble = isLive2D ? cfg.Live2DBubblePortrait.Value : cfg.Live2DBubblePortraitWithOtherModels.Value;

            if (!IsSpoutWanted)
            {
                // When Spout is not wanted, the receiver is told to disconnect but is kept for
                // reuse.
                _spoutReceiver?.UpdateConnection(false);
                return;
            }

            var recv = EnsureSpoutReceiver();
            // A null sender name becomes an empty string.
            recv.WantedSender = cfg.SpoutSenderName.Value ?? string.Empty;
            recv.FlipY = cfg.SpoutFlipY.Value;
            recv.BodyZoom = cfg.SpoutBodyZoom.Value;
            recv.BodyCenterX = cfg.SpoutBodyCenterX.Value;
            recv.BodyCenterY = cfg.SpoutBodyCenterY.Value;
            recv.BodyAspect = cfg.SpoutBodyAspect.Value;
            recv.PortraitZoom = cfg.SpoutPortraitZoom.Value;
            recv.PortraitCenterX = cfg.SpoutPortraitCenterX.Value;
            recv.PortraitCenterY = cfg.SpoutPortraitCenterY.Value;
        }

        /// <summary>
        /// Failures are logged as warnings and not thrown.
        /// </summary>
        public void EnsureDirectories()
        {
            try
            {
                if (!Directory.Exists(_assetsDir))
                {
                    Directory.CreateDirectory(_assetsDir);
                }
                if (!Directory.Exists(_modelsDir))
                {
                    Directory.CreateDirectory(_modelsDir);
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[Visual] 创建资源目录失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Disposes the old visual first. Every candidate whose Build fails is disposed before the
        /// next fallback is tried.
        /// </summary>
        public void Rebuild(Transform parent, string mode, string glbFileName, float scale)
        {
            DisposeActiveVisualOnly();

            // Example: " Live2D " becomes "live2d", then "live2d_spout2". Empty or blank input
            // means "placeholder".
            RequestedMode = string.IsNullOrWhiteSpace(mode) ? "placeholder" : mode.Trim().ToLowerInvariant();
            if (RequestedMode == "live2d") RequestedMode = "live2d_spout2";
            LastLoadError = string.Empty;
            LastLoadSummary = string.Empty;

            if (RequestedMode == "live2d_spout2")
            {
                var recv = EnsureSpoutReceiver();
                var spoutVisual = new SpoutLive2DVisual(recv, CurrentBaseColor, _log);
                // Building succeeds even before a sender is live; the summary then reports that it
                // is waiting.
                if (spoutVisual.Build(parent, scale))
                {
                    _active = spoutVisual;
                    _active.SetExpression(CurrentExpression);
                    LastLoadSummary = recv.IsLive
                        ? Loc.F("Live2D (Spout2) 已接入：{0} ({1}×{2})", "Live2D (Spout2) live: {0} ({1}x{2})", recv.ActiveSenderName, recv.SourceWidth, recv.SourceHeight)
                        : Loc.T("Live2D (Spout2) 等待 VTube Studio 输出", "Live2D (Spout2) waiting for VTube Studio");
                    _log?.LogInfo("[Visual] 当前外观模式：live2d_spout2（可选 Live2D Spout2 透明画面）。");
                    return;
                }

                spoutVisual.Dispose();
            }
            else if (RequestedMode == "glb")
            {
                var glb = new GlbVisualLoader(_modelsDir, glbFileName, _log);
                if (glb.Build(parent, scale))
                {
                    _active = glb;
                    _active.SetExpression(CurrentExpression);
                    LastLoadSummary = Loc.F("3D 模型：{0}", "3D Model: {0}", glb.LastSummary);
                    return;
                }
                // The GLB error is kept even when the sprite fallback below succeeds, so both the
                // error and the summary describe the outcome.
                LastLoadError = glb.LastError ?? Loc.T("未找到可用的 .glb 模型，已回退。", "No usable .glb model found; fell back.");
                glb.Dispose();

                var imgp = new BillboardVisual(_assetsDir, _log);
                if (imgp.Build(parent, scale))
                {
                    _active = imgp;
                    _active.SetExpression(CurrentExpression);
                    LastLoadSummary = Loc.T("GLB 未生效，已回退至 2D 立绘。", "GLB unavailable; fell back to 2D sprite.");
                    return;
                }
                imgp.Dispose();
            }
            else if (RequestedMode == "billboard")
            {
                var imgp = new BillboardVisual(_assetsDir, _log);
                if (imgp.Build(parent, scale))
                {
                    _active = imgp;
                    _active.SetExpression(CurrentExpression);
                    LastLoadSummary = Loc.T("2D 立绘模式 · assets/", "2D Sprite · assets/");
                    return;
                }
                LastLoadError = Loc.T("assets/ 目录未找到 .png 表情立绘，已回退至默认模型。", "No .png sprites in assets/; fell back to default model.");
                imgp.Dispose();
            }

            // Reached when the requested mode failed, or when it named no handled mode, including
            // "placeholder".
            if (GlbVisualLoader.HasEmbeddedDefaultFish())
            {
                var builtIn = GlbVisualLoader.CreateBuiltInFish(_log);
                // The built-in model gets its color before Build; the placeholder gets it after.
                builtIn.SetBaseColor(CurrentBaseColor);
                if (builtIn.Build(parent, scale))
                {
                    _active = builtIn;
                    _active.SetExpression(CurrentExpression);
                    LastLoadSummary = builtIn.LastSummary;
                    _log?.LogInfo("[Visual] 当前外观模式：内置默认 3D 模型（配置值：" + RequestedMode + "）。");
                    return;
                }
                builtIn.Dispose();
            }

            // The placeholder's Build result is not checked; it always becomes the active visual.
            var placeholder = new PlaceholderVisual(_log);
            placeholder.Build(parent, scale);
            placeholder.SetBaseColor(CurrentBaseColor);
            _active = placeholder;
            _active.SetExpression(CurrentExpression);
            LastLoadSummary = Loc.T("备用几何伴侣模型", "Fallback geometric companion");
            _log?.LogInfo("[Visual] 当前外观模式：" + _active.ModeId + "（配置值：" + RequestedMode + "）。");
        }

        /// <summary>
        /// Alpha is forced to 1. A billboard visual is not recolored, but the stored color still
        /// applies to later rebuilds and to the ghost overlay.
        /// </summary>
        public void SetBaseColor(Color color)
        {
            color.a = 1f;
            CurrentBaseColor = color;
            if (_active is GlbVisualLoader glb)
            {
                glb.SetBaseColor(color);
            }
            else if (_active is PlaceholderVisual placeholder)
            {
                placeholder.SetBaseColor(color);
            }
            else if (_active is SpoutLive2DVisual spoutVis)
            {
                spoutVis.SetBaseColor(color);
            }
        }

        /// <summary>
        /// Shading alignment runs until it succeeds, and not while ghost mode is on. Afterwards,
        /// only a change in the shadow setting touches the visual, and it switches shadow casting
        /// without reassigning materials.
        /// </summary>
        public void SyncPeakWorldRendering(Character referencePlayer, bool allowCastShadows)
        {
            Transform active = _active != null ? _active.Root : null;
            if (active == null || referencePlayer == null)
            {
                return;
            }

            if (!_peakShadingAligned && !_ghostMode)
            {
                _peakShadingAligned = ShaderHelper.TryAlignVisualWithPeakPlayer(active, referencePlayer, allowCastShadows, _log);
                _lastCastShadows = allowCastShadows;
            }
            else if (_lastCastShadows != allowCastShadows)
            {
                // 仅切换投射阴影开关，不重铺材质
                _lastCastShadows = allowCastShadows;
                ShaderHelper.SetCompanionShadowCasting(active, allowCastShadows);
            }
        }

        /// <summary>
        /// Returns the distance from the pivot down to the lowest rendered point, and the total
        /// rendered height. On failure the outputs keep their defaults of 0.13 and 0.26.
        /// </summary>
        public bool TryMeasureVisualBounds(Transform pivotRoot, out float bottomBelowPivot, out float totalHeight)
        {
            bottomBelowPivot = 0.13f;
            totalHeight = 0.26f;
            if (_active == null || pivotRoot == null)
            {
                return false;
            }

            Transform root = _active.Root;
            if (root == null)
            {
                return false;
            }

            // Only active renderers are gathered; disabled ones are skipped in the loop.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(false);
            bool anySum = false;
            Bounds combined = default(Bounds);

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null || !r.enabled)
                {
                    continue;
                }
                // Particle, trail and line renderers are left out so effects do not stretch the
                // bounds.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                {
                    continue;
                }
                Bounds b = r.bounds;
                // Skips renderers whose bounds diagonal is under 0.001.
                if (b.size.sqrMagnitude < 1e-6f)
                {
                    continue;
                }
                if (!anySum)
                {
                    combined = b;
                    anySum = true;
                }
                else
                {
                    combined.Encapsulate(b);
                }
            }

            if (!anySum)
            {
                // With no usable renderers, a flat feed's height comes from its world base height,
                // and its bottom is assumed at half that below the pivot.
                if (_active is SpoutLive2DVisual spoutV && spoutV.IsLiveFeedReady)
                {
                    totalHeight = Mathf.Clamp(spoutV.WorldBaseHeight, 0.22f, 2.5f);
                    bottomBelowPivot = totalHeight * 0.5f;
                    return true;
                }
                if (_active is BillboardVisual imgVis && imgVis.CurrentTexture != null)
                {
                    totalHeight = Mathf.Clamp(imgVis.WorldBaseHeight, 0.22f, 2.5f);
                    bottomBelowPivot = totalHeight * 0.5f;
                    return true;
                }
                return false;
            }

            // Example: pivot at y 10 and lowest point at 9.7 gives 0.3. Both results are clamped
            // to fixed ranges.
            bottomBelowPivot = Mathf.Clamp(pivotRoot.position.y - combined.min.y, 0.02f, 2.5f);
            totalHeight = Mathf.Clamp(combined.size.y, 0.08f, 4.0f);
            return true;
        }

        /// <summary>
        /// The overlay is applied to whatever root is active now. A later rebuild clears it, and
        /// Tick reattaches it.
        /// </summary>
        public void SetGhostMode(bool enabled)
        {
            _ghostMode = enabled;
            Transform active = _active != null ? _active.Root : null;
            _ghostOverlay.SetActive(active, enabled, CurrentBaseColor);
        }

        /// <summary>
        /// forceConnect can connect the receiver even when no mode or bubble wants it.
        /// </summary>
        public void TickSpout(bool needFullBody, bool needPortrait, bool forceConnect = false)
        {
            bool wanted = forceConnect || IsSpoutWanted;
            if (!wanted)
            {
                _spoutReceiver?.UpdateConnection(false);
                return;
            }

            var recv = EnsureSpoutReceiver();
            recv.UpdateConnection(true);
            if (recv.IsLive)
            {
                // The full-body crop is always rendered in Live2D mode, and the portrait crop
                // whenever the bubble is wanted.
                bool full = needFullBody || IsLive2DModeRequested;
                bool portrait = needPortrait || _wantPortraitBubble;
                recv.RenderCrops(full, portrait);

                if (IsLive2DModeRequested)
                {
                    // The summary is refreshed on every tick, so it tracks sender size and
                    // connection problems.
                    LastLoadSummary = Loc.F("Live2D (Spout2) 已接入：{0} ({1}×{2})", "Live2D (Spout2) live: {0} ({1}x{2})", recv.ActiveSenderName, recv.SourceWidth, recv.SourceHeight);
                }
            }
            else if (IsLive2DModeRequested)
            {
                LastLoadSummary = string.IsNullOrEmpty(recv.Problem)
                    ? Loc.T("Live2D (Spout2) 等待发送端上线", "Live2D (Spout2) waiting for sender")
                    : Loc.F("Live2D (Spout2) 等待中：{0}", "Live2D (Spout2) waiting: {0}", recv.Problem);
            }
        }

        /// <summary>
        /// The visual ticks first. In ghost mode, the overlay is reattached if the visual was
        /// rebuilt since ghost mode was enabled.
        /// </summary>
        public void Tick(float deltaTime, Vector3 velocity, Camera mainCamera)
        {
            _active?.Tick(deltaTime, velocity, mainCamera);
            if (_ghostMode)
            {
                Transform active = _active != null ? _active.Root : null;
                if (active != null && !_ghostOverlay.IsActive)
                {
                    _ghostOverlay.SetActive(active, true, CurrentBaseColor);
                }
                _ghostOverlay.Tick(deltaTime, CurrentBaseColor);
            }
        }

        public void SetExpression(string expression)
        {
            // Stored normalized, so later rebuilds can apply the same expression again.
            CurrentExpression = string.IsNullOrWhiteSpace(expression) ? "neutral" : expression.Trim().ToLowerInvariant();
            _active?.SetExpression(CurrentExpression);
        }

        /// <summary>
        /// Restores the ghost overlay before disposing the visual, and resets the alignment flags
        /// so the next visual is aligned afresh. The Spout receiver is kept.
        /// </summary>
        private void DisposeActiveVisualOnly()
        {
            _peakShadingAligned = false;
            _lastCastShadows = true;
            _ghostOverlay.RestoreAndClear();
            if (_active != null)
            {
                _active.Dispose();
                _active = null;
            }
        }

        /// <summary>
        /// Unlike a rebuild, full disposal also releases the Spout receiver.
        /// </summary>
        public void Dispose()
        {
            DisposeActiveVisualOnly();
            if (_spoutReceiver != null)
            {
                _spoutReceiver.Dispose();
                _spoutReceiver = null;
            }
        }
    }
}
