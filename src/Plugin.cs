using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PeakCompanion.Audio;
using PeakCompanion.Bridge;
using PeakCompanion.Config;
using PeakCompanion.Core;
using PeakCompanion.Network;
using PeakCompanion.UI;
using PeakCompanion.Visual;
using UnityEngine;

namespace PeakCompanion
{
    /// <summary>
    /// 插件壳：BepInEx 创建它，它按依赖顺序创建伴侣的各个部分，并在每帧驱动状态推送、桥接队列与语音 HUD。
    /// The static members are the hooks that the Harmony patches and the settings panel call.
    /// Every hook does nothing (or answers false) while the plug-in or the part it reaches is
    /// missing, since patches may run before the start or after the end.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string GUID = "peak.companion";
        public const string NAME = "PeakCompanion";
        public const string VERSION = "1.0.0";

        private static Plugin _instance;

        public static ManualLogSource LogSource { get; private set; }
        public static GameVoiceCapture VoiceCaptureInstance { get; private set; }

        /// <summary>Ragdoll reports need the companion, whose prank controller matches throws.</summary>
        public static bool IsRagdollTrackingReady => _instance != null && _instance._companion != null;

        private CompanionConfig _config;
        private CompanionController _companion;
        private StateSampler _stateSampler;
        private LocalBridgeServer _bridge;
        private BridgeCommandRouter _router;
        private NativeVoiceHudUI _voiceHud;
        private Harmony _harmony;
        private float _nextStatePushAt;

        private void Awake()
        {
            _instance = this;
            LogSource = Logger;

            // 1. Config first: every part takes it.
            _config = new CompanionConfig(Config);

            // 2. Language and name before any UI or bubble is built.
            Loc.Mode = _config.UiLanguage.Value;
            Loc.CompanionName = _config.CompanionName.Value;

            // 3. The GLB importer before the companion builds its visual.
            GlbVisualLoader.RegisterImporter(new RuntimeGlbImporter(Logger));

            // 4. The companion: its own persistent object, since its transform is its body.
            string pluginDir = ResolvePluginDir();
            var companionGo = new GameObject("PeakCompanion_Companion");
            DontDestroyOnLoad(companionGo);
            _companion = companionGo.AddComponent<CompanionController>();
            _companion.Initialize(_config, pluginDir, IsBridgeConnected, Logger);
            if (!_config.Enabled.Value)
            {
                _companion.SetMasterDisabled(true);
            }
            Logger.LogInfo($"[Plugin] 伴侣已创建（目录 {pluginDir}）。");

            // 5-6. Room sync and the cutscene director subscribe to the companion's parts, which
            // exist only after Initialize.
            gameObject.AddComponent<PhotonSync>().Initialize(_config, _companion, Logger);
            gameObject.AddComponent<CutsceneCompanionDirector>().Initialize(_companion, Logger);
            Logger.LogInfo("[Plugin] PhotonSync 与过场导演已创建。");

            // 7-8. State sampler and the bridge to the companion app.
            _stateSampler = new StateSampler(Logger);
            _router = new BridgeCommandRouter(_companion, _stateSampler, () => _bridge, () => _voiceHud, Logger);
            _router.SubscribeEvents();
            RestartBridge(_config.BridgeHost.Value, _config.BridgePort.Value, _config.BridgeToken.Value, true);

            // 9-10. Voice capture and its HUD.
            // A world that speaks this protocol answers push-to-talk sessions with ptt_feedback.
            VoiceCaptureInstance = gameObject.AddComponent<GameVoiceCapture>();
            VoiceCaptureInstance.Initialize(_config, IsBridgeConnected, IsBridgeConnected, Logger);
            _voiceHud = new NativeVoiceHudUI(Logger);
            VoiceCaptureInstance.LocalCueRaised += _voiceHud.OnLocalPttCue;
            _router.SubscribeVoice(VoiceCaptureInstance);
            Logger.LogInfo("[Plugin] 语音采集与语音 HUD 已创建。");

            // 11. The settings panel (Alt+C).
            gameObject.AddComponent<CompanionSettingsUI>().Initialize(
                _config, _companion, () => _bridge, RestartBridge, IsToggleAllowed, TrySetEnabled, Logger);
            Config.SettingChanged += OnSettingChanged;
            Logger.LogInfo("[Plugin] 设置面板已创建。");

            // 12. Harmony, class by class, so one missing target does not stop the others.
            _harmony = new Harmony(GUID);
            int applied = 0;
            int failed = 0;
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                try
                {
                    List<System.Reflection.MethodInfo> patched = _harmony.CreateClassProcessor(type).Patch();
                    if (patched != null && patched.Count > 0)
                    {
                        applied++;
                        Logger.LogInfo($"[Plugin] Harmony 补丁已应用: {type.Name} ({patched.Count})");
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    Logger.LogWarning($"[Plugin] Harmony 补丁失败: {type.Name}: {ex.Message}");
                }
            }
            Logger.LogInfo($"[Plugin] {NAME} {VERSION} 已启动：{applied} 个补丁类已应用，{failed} 个失败。");
        }

        private void Update()
        {
            _router?.DrainInbound();

            if (_router != null && Time.unscaledTime >= _nextStatePushAt)
            {
                _nextStatePushAt = Time.unscaledTime + _config.StateSampleIntervalSec.Value;
                try
                {
                    _router.PushState();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"[Plugin] 状态采集异常: {ex.Message}");
                }
            }

            _voiceHud?.Tick(VoiceCaptureInstance);
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(GUID);
            _bridge?.Stop();
            _voiceHud?.Dispose();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// The folder that holds assets/ and models/: the assembly's folder when the loader loaded
        /// it from its plug-in folder, otherwise plugins/PeakCompanion.
        /// </summary>
        private string ResolvePluginDir()
        {
            string dir = string.IsNullOrEmpty(Info?.Location) ? null : Path.GetDirectoryName(Path.GetFullPath(Info.Location));
            string root = Path.GetFullPath(Paths.PluginPath);
            if (dir != null && dir.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return dir;
            }
            return Path.Combine(root, NAME);
        }

        private bool IsBridgeConnected() => _config.Enabled.Value && _bridge != null && _bridge.ClientCount > 0;

        /// <summary>Stops the listener and starts a new one; the panel reads the new instance.</summary>
        private bool RestartBridge(string host, int port, string token, bool allowFallback)
        {
            _bridge?.Stop();
            _bridge = new LocalBridgeServer(host, port, token, Logger);
            return _bridge.Start(allowFallback);
        }

        /// <summary>The master switch moves only outside a run: in the Airport or with no local character.</summary>
        private bool IsToggleAllowed()
        {
            Character local = StateSampler.TryGetLocalCharacter();
            return local == null || local.inAirport;
        }

        private bool TrySetEnabled(bool enable, out string feedback)
        {
            if (!IsToggleAllowed())
            {
                feedback = Loc.T("局内无法切换，请返回机场后再试。", "Locked during a run; switch it at the Airport.");
                return false;
            }

            // The held item goes back to the player (or to the ground) before the companion hides.
            string note = string.Empty;
            if (!enable)
            {
                _companion.Inventory?.TryReturnItemBeforeDisable(StateSampler.TryGetLocalCharacter(), out note);
            }

            _config.Enabled.Value = enable;
            _companion.SetMasterDisabled(!enable);
            feedback = enable
                ? Loc.F("{0}已启用。", "{0} enabled.", Loc.Name)
                : (string.IsNullOrEmpty(note) ? Loc.F("{0}已关闭。", "{0} disabled.", Loc.Name) : Loc.F("{0}已关闭。{1}", "{0} disabled. {1}", Loc.Name, note));
            return true;
        }

        /// <summary>
        /// The panel only writes config; the effects are applied here at once, since the panel
        /// redraws right after each write and reads the new language, name and visual state.
        /// </summary>
        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            ConfigEntryBase s = e.ChangedSetting;
            if (s == _config.UiLanguage) Loc.Mode = _config.UiLanguage.Value;
            else if (s == _config.CompanionName || s == _config.EnableVoiceOutput || s == _config.VoiceOutputVolume) _companion?.ApplyAudioAndNameConfig();
            else if (s == _config.VisualMode || s == _config.GlbFileName || s == _config.CompanionScale
                || s == _config.Live2DBubblePlacement) _companion?.ReloadVisualFromConfig();
        }

        // ═══ Hooks called by the patches ═══

        private static CompanionController Companion => _instance != null ? _instance._companion : null;

        public static bool TryMatchCompanionThrownItem(Item item, Character victim, out string itemName, out string itemKind)
        {
            itemName = string.Empty;
            itemKind = string.Empty;
            CompanionPrankController prank = Companion?.PrankController;
            return prank != null && prank.TryMatchRecentCompanionThrow(item, victim, out itemName, out itemKind);
        }

        public static void MarkCompanionThrowOutcomeReported(Item item, Character victim)
        {
            Companion?.PrankController?.MarkRecentCompanionThrowOutcomeReported(item, victim);
        }

        /// <summary>Ragdoll attribution of the player's and teammates' falls, sent to the app.</summary>
        public static void NotifyCharacterRagdolled(string eventCode, string priority, string summary, Dictionary<string, object> data)
        {
            _instance?._router?.PublishEvent(eventCode, priority, summary, data);
        }

        public static bool ShouldBlockAccidentalGripCancel(Character character, bool grabWall)
        {
            CompanionRescueDirector rescue = Companion?.RescueDirector;
            return rescue != null && rescue.ShouldBlockAccidentalGripCancel(character, grabWall);
        }

        public static void NotifyLocalPlayerPassedOut(Character character)
        {
            Companion?.RescueDirector?.NotifyLocalPlayerPassedOut(character);
        }

        public static void ApplySacrificeDecisionGrace(Character character)
        {
            Companion?.RescueDirector?.ApplySacrificeDecisionGrace(character);
        }

        public static bool ShouldInterceptPetrifyDeath(Character character)
        {
            CompanionRescueDirector rescue = Companion?.RescueDirector;
            return rescue != null && rescue.ShouldInterceptPetrifyDeath(character);
        }

        public static void NotifyCampfireLit(Campfire campfire)
        {
            Companion?.HelpingHand?.OnCampfireLit(campfire);
            Companion?.RescueDirector?.OnCampfireLit(campfire);
        }

        public static void NotifyLocalPlayerPing(Vector3 point, Vector3 hitNormal)
        {
            Companion?.FlyToPing(point, hitNormal);
        }

        public static void NotifyQuicksaveSaved()
        {
            Companion?.Inventory?.OnQuicksaveSaved();
        }

        public static void NotifyQuicksaveLoaded(string runId)
        {
            Companion?.Inventory?.OnQuicksaveLoaded(runId);
        }

        public static void NotifyQuicksaveDestroyed()
        {
            Companion?.Inventory?.OnQuicksaveDestroyed();
        }

        public static void NotifyCutscenePrepared(PeakHandler ph)
        {
            CutsceneCompanionDirector.Instance?.OnCutscenePrepared(ph);
        }

        public static void NotifyCutsceneScoutBound(PeakHandler ph, Character character, CustomizationRefs customizationRef)
        {
            CutsceneCompanionDirector.Instance?.OnCutsceneScoutBound(ph, character, customizationRef);
        }

        public static void NotifyCutsceneStageActivated(PeakHandler ph, string stageName)
        {
            CutsceneCompanionDirector.Instance?.OnCutsceneStageActivated(ph, stageName);
        }

        public static void NotifyCutsceneDestroyed(PeakHandler ph)
        {
            CutsceneCompanionDirector.Instance?.OnCutsceneDestroyed(ph);
        }
    }
}
