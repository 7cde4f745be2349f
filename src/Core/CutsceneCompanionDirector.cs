using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Peak;
using Photon.Pun;
using PeakCompanion.Network;
using PeakCompanion.UI;
using PeakCompanion.Visual;
using Zorro.Core;
using UnityEngine;

namespace PeakCompanion.Core
{
    /// <summary>
    /// 结局过场导演：在 PrepareEndCutscene 拿到过场替身 scout 后注册绑定，
    /// 为本机与远端伙伴计算“与过场角色同一空间”的坐标。
    ///
    /// 额外提供“实机过场预览”：
    /// 在爬山地图中克隆当前场景的 endCutscene / endCutsceneFinal 过场物体，
    /// 直接用原版镜头、登机/起飞顺序和替身表现演一遍。预览结束后会还原场景状态。
    /// </summary>
    public sealed class CutsceneCompanionDirector : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize and cleared in OnDestroy only if it still points at this instance, so
        /// a replacement director is not unset by an older one being destroyed.
        /// </summary>
        public static CutsceneCompanionDirector Instance { get; private set; }

        /// <summary>
        /// 实机结局过场进入新阶段时触发（仅真实过场链路，预览不触发）。
        /// 参数：stageKey（如 boarding_with_scoutmaster / takeoff_finale）、导演上下文文案。
        /// </summary>
        public event Action<string, string> OnRealCutsceneStageEntered;

        /// <summary>
        /// One entry per character; the key comes from GetActorKey (-1 for the local character, the
        /// Photon owner actor number for remote ones, otherwise the Unity instance ID). Cleared
        /// whenever a cutscene or preview starts or ends.
        /// </summary>
        private readonly Dictionary<int, CutsceneCharacterBinding> _bindings = new Dictionary<int, CutsceneCharacterBinding>();

        /// <summary>
        /// Flags used for every PeakHandler field lookup below, so private and public instance
        /// fields are both found.
        /// </summary>
        private static readonly BindingFlags AnyInstance =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Each FieldInfo is resolved once per type load; Type.GetField returns null when no field
        /// of that name exists, and GetField&lt;T&gt; then yields default, so a missing field
        /// degrades to "object absent" instead of throwing.
        /// </summary>
        private static readonly FieldInfo EndCutsceneField =
            typeof(PeakHandler).GetField("endCutscene", AnyInstance);

        private static readonly FieldInfo EndCutsceneFinalField =
            typeof(PeakHandler).GetField("endCutsceneFinal", AnyInstance);

        private static readonly FieldInfo EndCutsceneFinalSpecialDayField =
            typeof(PeakHandler).GetField("endCutsceneFinalSpecialDay", AnyInstance);

        private static readonly FieldInfo NormalSpecialDayField =
            typeof(PeakHandler).GetField("normalSpecialDay", AnyInstance);

        private static readonly FieldInfo EndCutsceneAnimatorField =
            typeof(PeakHandler).GetField("endCutsceneAnimator", AnyInstance);

        private static readonly FieldInfo FinalCutsceneAnimField =
            typeof(PeakHandler).GetField("finalCutsceneAnim", AnyInstance);

        private static readonly FieldInfo FirstCutsceneScoutField =
            typeof(PeakHandler).GetField("firstCutsceneScout", AnyInstance);

        private static readonly FieldInfo CutsceneScoutRefsField =
            typeof(PeakHandler).GetField("cutsceneScoutRefs", AnyInstance);

        private static readonly FieldInfo FinalCutsceneScoutRefsField =
            typeof(PeakHandler).GetField("finalCutsceneScoutRefs", AnyInstance);

        /// <summary>
        /// Read only when the preview starts, to size how long the cabin shot lasts before takeoff
        /// is triggered automatically.
        /// </summary>
        private static readonly FieldInfo SecondsUntilEndscreenField =
            typeof(PeakHandler).GetField("secondsUntilEndscreen", AnyInstance);

        private static readonly FieldInfo ScoutmasterField =
            typeof(PeakHandler).GetField("scoutmaster", AnyInstance);

        private static readonly FieldInfo FlareBoxField =
            typeof(PeakHandler).GetField("flareBox", AnyInstance);

        /// <summary>
        /// The two object lists toggled by ApplyHiddenStageEnvironment: the "enable" list follows
        /// the active flag and the "disable" list gets its inverse.
        /// </summary>
        private static readonly FieldInfo EnableOnFinalField =
            typeof(PeakHandler).GetField("enableOnEndCutsceneFinal", AnyInstance);

        private static readonly FieldInfo DisableOnFinalField =
            typeof(PeakHandler).GetField("disableOnEndCutsceneFinal", AnyInstance);

        private static readonly FieldInfo FinalDayNightProfileField =
            typeof(PeakHandler).GetField("finalCutsceneDayNightProfile", AnyInstance);

        /// <summary>
        /// Source of the mark colour and rescue state in TryResolveMarkForCharacter and target of
        /// the T-key live test in Update; may be null if Initialize was not called.
        /// </summary>
        private CompanionController _companion;
        private ManualLogSource _log;

        /// <summary>
        /// The handler whose cutscene is being tracked; OnCutsceneDestroyed ignores any other
        /// handler, and IsAnyCutsceneObjectActive reads its cutscene objects.
        /// </summary>
        private PeakHandler _activeHandler;
        private bool _isCutsceneActive;
        private CutsceneStageKind _activeStageKind;
        /// <summary>
        /// Unscaled start time of the current stage; drives the 1 s and 2 s grace periods before
        /// auto-ending, the 0.35 s delay before the diagnostic log, and the phase of the remote
        /// companion's bobbing.
        /// </summary>
        private float _cutsceneStartedAt;

        private bool _isDebugPreview;
        private CutscenePreviewVariant _previewVariant;
        /// <summary>
        /// When true, the local character gets a mark in the preview even without an active
        /// sacrifice mark (see TryResolveMarkForCharacter).
        /// </summary>
        private bool _previewForceMark;
        /// <summary>
        /// True while the hidden-chase preview still shows the final clone; the Space key, the
        /// lifecycle coroutine and the banner all branch on it.
        /// </summary>
        private bool _previewInHiddenPart1;
        /// <summary>
        /// Set once "Next" has been sent to the cloned animator; a second Space press after that
        /// ends the preview.
        /// </summary>
        private bool _previewTakeoffTriggered;
        private GameObject _previewEndClone;
        private GameObject _previewFinalClone;
        private Animator _previewEndAnimator;
        /// <summary>
        /// Non-null only while a preview owns scene changes; StopDebugPreviewAndRestore takes it
        /// and sets the field to null before restoring.
        /// </summary>
        private PreviewSnapshot _previewSnapshot;
        private Coroutine _previewLifecycleCoroutine;

        /// <summary>本局/预览已解析到的过场相机（有效性失败时回退 Camera.main + 扫描）。</summary>
        private Camera _cachedCutsceneCam;

        /// <summary>
        /// Built lazily on the first OnGUI call of a preview and reused afterwards; the background
        /// texture is destroyed in OnDestroy.
        /// </summary>
        private GUIStyle _previewBannerStyle;
        private Texture2D _previewBannerBg;
        /// <summary>
        /// Limits the [CutsceneDiag] line in TryBuildBindingAnchor to one per stage; reset whenever
        /// the stage or its camera changes.
        /// </summary>
        private bool _diagLoggedForCutscene;

        private sealed class CutsceneCharacterBinding
        {
            public int ActorKey;
            public bool IsLocal;

            /// <summary>槽位排序：登机/席位/终末可能是 players 数组顺序（本机恒为索引 0）。</summary>
            public int SeatIndex;

            public Character CharacterRef;
            public CustomizationRefs BoardingRef;
            public Transform BoardingTorso;
            public CustomizationRefs SeatRef;
            public Transform SeatTorso;
            public CustomizationRefs FinalRef;
            public Transform FinalTorso;

            public CustomizationRefs LastSelectedRef;

            /// <summary>
            /// Owned by the binding; every rebuild in AttachMarksForActiveBindings and every
            /// ClearBindings disposes the existing entries before clearing the list.
            /// </summary>
            public readonly List<SacrificeMarkVisual> Marks = new List<SacrificeMarkVisual>();
        }

        /// <summary>
        /// One object's activeSelf as it was before the preview first touched it.
        /// </summary>
        private struct SavedActiveState
        {
            public GameObject Go;
            public bool WasActive;
        }

        /// <summary>
        /// Holds everything the preview changes in the scene so RestorePreviewSnapshot can put it
        /// back: object active states, disabled renderers, cameras and listeners, the day/night
        /// profile, letterbox, HUD and cursor.
        /// </summary>
        private sealed class PreviewSnapshot
        {
            public readonly List<SavedActiveState> SavedObjectStates = new List<SavedActiveState>();
            /// <summary>
            /// Guards SavedObjectStates so each object is recorded at most once.
            /// </summary>
            public readonly HashSet<GameObject> TrackedObjects = new HashSet<GameObject>();
            public readonly List<Camera> DisabledCameras = new List<Camera>();

            /// <summary>禁用的本局外置 AudioListener（避免与克隆 cam 双 Listener）。</summary>
            public readonly List<AudioListener> DisabledListeners = new List<AudioListener>();
            public readonly List<Renderer> DisabledCharacterRenderers = new List<Renderer>();

            /// <summary>
            /// An AudioListener added to the stage camera only when the stage has none of its own;
            /// destroyed on every stage switch and on restore.
            /// </summary>
            public AudioListener TempAddedListener;

            /// <summary>
            /// Set on the first profile swap so that re-entering the hidden environment does not
            /// overwrite the original profile with the already-changed one.
            /// </summary>
            public bool SavedDayNightProfile;
            public DayNightProfile PrevDayNightProfile;
            public GameObject LetterboxGo;
            public bool LetterboxWasActive;
            public Canvas HudCanvas;
            public bool HudWasEnabled;

            public CursorLockMode CursorLock;
            public bool CursorVisible;

            /// <summary>
            /// HashSet.Add returns false for an object already tracked, so only the first call
            /// records activeSelf; this keeps the pre-preview state even when later steps touch the
            /// same object after it has been changed.
            /// </summary>
            public void RecordActiveStateOnce(GameObject go)
            {
                if (go == null || !TrackedObjects.Add(go)) return;
                SavedObjectStates.Add(new SavedActiveState
                {
                    Go = go,
                    WasActive = go.activeSelf
                });
            }
        }

        /// <summary>
        /// The default branch covers NormalNoScoutmaster and any value not listed; used for the
        /// start feedback, the log line and the banner.
        /// </summary>
        public static string GetPreviewVariantLabel(CutscenePreviewVariant variant)
        {
            switch (variant)
            {
                case CutscenePreviewVariant.NormalWithScoutmaster:
                    return Loc.T("带队长结局（登机）", "With Scoutmaster");
                case CutscenePreviewVariant.HiddenScoutmasterChase:
                    return Loc.T("队长追上来（隐藏）", "Scoutmaster Chase");
                default:
                    return Loc.T("普通结局（无队长）", "Normal (No Scoutmaster)");
            }
        }

        // ======================================================================
        // 公共事件与属性
        // ======================================================================
        public bool IsCutsceneActive => _isCutsceneActive;
        /// <summary>
        /// These getters expose the current state to other code; ActiveCutsceneCamera runs the full
        /// camera resolution on every read instead of returning a stored value.
        /// </summary>
        public bool IsDebugPreviewActive => _isDebugPreview;
        public CutscenePreviewVariant ActivePreviewVariant => _previewVariant;
        public CutsceneStageKind ActiveStageKind => _activeStageKind;
        public Camera ActiveCutsceneCamera => ResolveCutsceneCamera();

        /// <summary>
        /// Must run before any cutscene hook; until then _log and _companion are null, so logging
        /// is skipped and no marks or live tests can be produced.
        /// </summary>
        public void Initialize(CompanionController companion, ManualLogSource log)
        {
            Instance = this;
            _companion = companion;
            _log = log;
        }

        /// <summary>
        /// Reset point for a real cutscene; during a preview it returns at once so the preview's
        /// bindings survive. A null handler leaves tracking inactive.
        /// </summary>
        public void OnCutscenePrepared(PeakHandler ph)
        {
            if (_isDebugPreview) return; // 实机预览时忽略真实结局触发

            // Disposes the marks of any previous cutscene before the new handler is adopted.
            ClearBindings();

            _activeHandler = ph;
            _isCutsceneActive = ph != null;
            _activeStageKind = CutsceneStageKind.None;
            _cutsceneStartedAt = Time.unscaledTime;
            _cachedCutsceneCam = null;
            _diagLoggedForCutscene = false;

            _log?.LogInfo("[Cutscene] PrepareEndCutscene 前置重置完成（handler=" + (ph != null ? ph.name : "null") + "），等待绑定过场替身。");
        }

        public void OnCutsceneScoutBound(PeakHandler ph, Character ch, CustomizationRefs scoutRef)
        {
            if (_isDebugPreview) return;
            if (ph == null || ch == null || scoutRef == null) return;

            if (!_isCutsceneActive || _activeHandler != ph)
            {
                OnCutscenePrepared(ph);
            }

            int actorKey = GetActorKey(ch);
            if (!_bindings.TryGetValue(actorKey, out var binding))
            {
                binding = new CutsceneCharacterBinding
                {
                    ActorKey = actorKey,
                    IsLocal = ch.IsLocal,
                    SeatIndex = _bindings.Count,
                    CharacterRef = ch
                };
                _bindings[actorKey] = binding;
            }
            else
            {
                binding.CharacterRef = ch;
                if (ch.IsLocal) binding.IsLocal = true;
            }

            Transform trunk = ResolveScoutTorsoTransform(scoutRef);

            CustomizationRefs boarding = GetField<CustomizationRefs>(ph, FirstCutsceneScoutField);
            CustomizationRefs[] seatArr = GetField<CustomizationRefs[]>(ph, CutsceneScoutRefsField);
            CustomizationRefs[] finalArr = GetField<CustomizationRefs[]>(ph, FinalCutsceneScoutRefsField);

            if (ReferenceEquals(scoutRef, boarding))
            {
                binding.BoardingRef = scoutRef;
                binding.BoardingTorso = trunk;
            }
            else if (TryFindIndex(seatArr, scoutRef, out int seatIdx))
            {
                binding.SeatRef = scoutRef;
                binding.SeatTorso = trunk;
                binding.SeatIndex = seatIdx;
            }
            else if (TryFindIndex(finalArr, scoutRef, out int finIdx))
            {
                binding.FinalRef = scoutRef;
                binding.FinalTorso = trunk;
                binding.SeatIndex = finIdx;
            }
            else if (binding.SeatRef == null)
            {
                // 未知替身：保底记到 seat 槽，避免松散指针
                binding.SeatRef = scoutRef;
                binding.SeatTorso = trunk;
            }
        }

        /// <summary>
        /// Called when a real cutscene object is switched on. It resets the stage timing and camera
        /// cache, picks the stage kind, rebuilds the marks and raises the stage event.
        /// </summary>
        public void OnCutsceneStageActivated(PeakHandler ph, string stageName)
        {
            if (_isDebugPreview || ph == null) return;

            _activeHandler = ph;
            _isCutsceneActive = true;
            _cutsceneStartedAt = Time.unscaledTime;
            _cachedCutsceneCam = null;
            _diagLoggedForCutscene = false;

            GameObject sm = GetField<GameObject>(ph, ScoutmasterField);
            // activeSelf is read on the scoutmaster object itself, so a scoutmaster switched on
            // under an inactive parent still counts as present.
            bool hasSmNow = sm != null && sm.activeSelf;

            // Stage name wins over scoutmaster presence: "EndCutsceneFinal" is always the hidden
            // chase, "ContinueFinalCutscene" is always boarding with the scoutmaster, and any
            // other name depends on whether the scoutmaster is active.
            if (string.Equals(stageName, "EndCutsceneFinal", StringComparison.Ordinal))
            {
                _activeStageKind = CutsceneStageKind.HiddenScoutmasterChase;
            }
            else if (string.Equals(stageName, "ContinueFinalCutscene", StringComparison.Ordinal) || hasSmNow)
            {
                _activeStageKind = CutsceneStageKind.WithScoutmasterBoarding;
            }
            else
            {
                _activeStageKind = CutsceneStageKind.NormalBoarding;
            }

            AttachMarksForActiveBindings();

            Camera stageCam = ResolveCutsceneCamera();
            _log?.LogInfo($"[Cutscene] 实机过场舞台已激活：stage={stageName}, kind={_activeStageKind}, bindings={_bindings.Count}, " +
                          $"scoutmaster={hasSmNow}, cam={(stageCam != null ? $"{stageCam.name} (depth={stageCam.depth:0.#}, mask=0x{stageCam.cullingMask:X})" : "null")}");

            EmitRealCutsceneStageNotice(stageName, hasSmNow);
        }

        /// <summary>把当前过场阶段翻译成导演台文案，并通过事件广播出去。</summary>
        private void EmitRealCutsceneStageNotice(string stageName, bool hasScoutmaster)
        {
            // Nothing is built when no handler subscribes. Otherwise each known stage name maps to
            // a fixed stage key and context text, and every other name falls through to the
            // boarding text.
            if (OnRealCutsceneStageEntered == null) return;

            if (string.Equals(stageName, "EndCutsceneFinal", StringComparison.Ordinal))
            {
                OnRealCutsceneStageEntered.Invoke(
                    "hidden_scoutmaster_chase",
                    "隐藏结局实机过场已开始：童军队长正从后方追上山顶！你此刻正陪玩家一起出现在实机 3D 镜头里，可直接用 peak_say 开口反应并附带表情和动作，不受影响。");
                return;
            }

            if (string.Equals(stageName, "ContinueFinalCutscene", StringComparison.Ordinal))
            {
                OnRealCutsceneStageEntered.Invoke(
                    "boarding_with_scoutmaster",
                    "隐藏结局已转入登机过场：玩家正带着童军队长一起登上直升机！你正在机舱实机 3D 镜头中陪飞，可直接用 peak_say 庆祝并配动作表情。");
                return;
            }

            if (string.Equals(stageName, "EndCutsceneTakeoff", StringComparison.Ordinal))
            {
                OnRealCutsceneStageEntered.Invoke(
                    "takeoff_finale",
                    "结算页已关闭，直升机正拉升起飞驶向日落！你已重新现身实机机舱镜头里，可以自由说句告别或庆祝台词并做动作。");
                return;
            }

            // Any unrecognised stage name lands here, with boarding_normal or
            // boarding_with_scoutmaster chosen only by the scoutmaster flag passed in.
            string variantNote = hasScoutmaster ? "（带童军队长同乘）" : "（普通结局，无童军队长）";
            OnRealCutsceneStageEntered.Invoke(
                hasScoutmaster ? "boarding_with_scoutmaster" : "boarding_normal",
                "登顶登机实机过场已开始" + variantNote + "！你此刻正陪玩家出现在直升机实机 3D 镜头里，可直接用 peak_say 欢呼说话并配动作表情，不受影响。");
        }

        /// <summary>
        /// Only the tracked handler ends anything. During a preview this also tears down the clones
        /// and restores the scene, because the clones hang under the handler's objects.
        /// </summary>
        public void OnCutsceneDestroyed(PeakHandler ph)
        {
            if (ph == null || ph != _activeHandler) return;

            if (_isDebugPreview)
            {
                StopDebugPreviewAndRestore();
                return;
            }

            EndCutsceneTracking();
        }

        // ======================================================================
        // 实机过场预览（克隆真实场景对象，非自造场景）
        // ======================================================================
        public bool TryStartDebugCutscenePreview(bool forceMarkPreview, out string feedback)
        {
            // Starts the normal, no-scoutmaster variant.
            return TryStartDebugCutscenePreview(CutscenePreviewVariant.NormalNoScoutmaster, forceMarkPreview, out feedback);
        }

        /// <summary>
        /// Checks run in order (preview already running, local character present, not in the
        /// airport, PeakHandler found, source objects present), and each writes user-facing
        /// feedback and returns false before any scene change. After that, scene changes are
        /// recorded in the snapshot, and any exception restores them through
        /// StopDebugPreviewAndRestore.
        /// </summary>
        public bool TryStartDebugCutscenePreview(CutscenePreviewVariant variant, bool forceMarkPreview, out string feedback)
        {
            if (_isDebugPreview)
            {
                feedback = Loc.T("过场预览正在播放中，按 Esc 可随时退出返回局内。", "Cutscene preview is already running; press Esc to return.");
                return false;
            }

            Character local = StateSampler.TryGetLocalCharacter();
            if (local == null || local.data == null)
            {
                feedback = Loc.T("当前尚未进入角色场景，请先进入一局地图再预览结局过场。", "Not in a character scene yet; enter a run first.");
                return false;
            }
            if (local.inAirport)
            {
                feedback = Loc.T("机场大厅没有山顶结局过场资源，请先开一局进入海滩/爬山地图后再点击预览。", "Airport has no summit cutscene; start a run (Beach) first.");
                return false;
            }

            PeakHandler ph = FindScenePeakHandler();
            if (ph == null)
            {
                feedback = Loc.T("当前场景未找到山顶过场组件（PeakHandler），请确认已进入爬山地图。", "PeakHandler not found in current scene.");
                return false;
            }

            GameObject endSrc = GetField<GameObject>(ph, EndCutsceneField);
            GameObject finSrc = GetField<GameObject>(ph, EndCutsceneFinalField);
            if (endSrc == null)
            {
                feedback = Loc.T("当前场景的 PeakHandler 缺少 endCutscene 过场物体，无法预览。", "PeakHandler.endCutscene is missing.");
                return false;
            }
            // Only the hidden variant needs endCutsceneFinal; the other two variants play from
            // endCutscene alone.
            if (variant == CutscenePreviewVariant.HiddenScoutmasterChase && finSrc == null)
            {
                feedback = Loc.T("当前场景的 PeakHandler 缺少 endCutsceneFinal（队长追上来隐藏动画）物体，无法预览此版本。", "PeakHandler.endCutsceneFinal is missing in this scene.");
                return false;
            }

            // Cursor state is saved first, because it is restored unconditionally at the end of
            // RestorePreviewSnapshot.
            PreviewSnapshot snap = new PreviewSnapshot
            {
                CursorLock = Cursor.lockState,
                CursorVisible = Cursor.visible
            };

            GameObject buildHolder = null;
            try
            {
                ActivatePeakBackdropSafely(snap);

                // This field is looked up by reflection on every call, not cached like the others;
                // hiding it is recorded so restore can switch it back on.
                GameObject peakSeq = GetField<GameObject>(ph, typeof(PeakHandler).GetField("peakSequence", AnyInstance));
                if (peakSeq != null && peakSeq.activeSelf)
                {
                    snap.RecordActiveStateOnce(peakSeq);
                    peakSeq.SetActive(false);
                }

                // Only renderers that are currently enabled are switched off and listed, so
                // restore turns back on exactly those and leaves renderers that were already
                // hidden alone.
                if (Character.AllCharacters != null)
                {
                    for (int i = 0; i < Character.AllCharacters.Count; i++)
                    {
                        Character other = Character.AllCharacters[i];
                        if (other == null || other.refs == null || other.refs.animator == null) continue;
                        Renderer[] rs = other.refs.animator.GetComponentsInChildren<Renderer>(false);
                        for (int r = 0; r < rs.Length; r++)
                        {
                            if (rs[r] == null || !rs[r].enabled) continue;
                            rs[r].enabled = false;
                            snap.DisabledCharacterRenderers.Add(rs[r]);
                        }
                    }
                }

                buildHolder = new GameObject("PeakCompanion_PreviewBuildHolder");
                buildHolder.SetActive(false);

                // Both the with-scoutmaster and hidden-chase variants show the scoutmaster; only
                // the plain variant hides it.
                bool showScoutmaster = variant != CutscenePreviewVariant.NormalNoScoutmaster;
                bool isHiddenChase = variant == CutscenePreviewVariant.HiddenScoutmasterChase;

                // The boarding clone loses its FinalCutsceneTrigger components, while the final
                // clone keeps them (keepFinalTrigger true).
                GameObject endClone = CloneCutsceneHierarchy(endSrc, buildHolder.transform, "PeakCompanion_Preview_EndCutscene", false);
                GameObject finClone = null;
                if (isHiddenChase)
                {
                    finClone = CloneCutsceneHierarchy(finSrc, buildHolder.transform, "PeakCompanion_Preview_EndCutsceneFinal", true);
                }

                // The camera must come from the clone that plays first. Without one, the clones
                // and holder are destroyed and the snapshot restored directly, because
                // _previewSnapshot is not assigned yet.
                GameObject cameraSourceRoot = isHiddenChase ? finClone : endClone;
                if (FindBestCameraInHierarchy(cameraSourceRoot, true) == null)
                {
                    UnityEngine.Object.Destroy(endClone);
                    if (finClone != null) UnityEngine.Object.Destroy(finClone);
                    UnityEngine.Object.Destroy(buildHolder);
                    RestorePreviewSnapshot(snap);
                    feedback = Loc.T("过场资源中未找到可用实机相机，已取消预览。", "No cutscene camera found inside cutscene hierarchy.");
                    return false;
                }

                // Moves each clone next to its source, under the same parent and with the same
                // local transform, so any parent-relative animation lines up with the original.
                AttachCloneToOriginalParent(endClone, endSrc);
                if (finClone != null) AttachCloneToOriginalParent(finClone, finSrc);

                // Safe to destroy now that both clones have been moved out of the holder; the
                // variable is nulled so the catch block does not destroy it a second time.
                UnityEngine.Object.Destroy(buildHolder);
                buildHolder = null;

                List<Character> previewPlayers = CollectPreviewCharacters(local);
                bool onlyLocal = previewPlayers.Count <= 1;

                // With one or fewer players the cloned scout helpers are told they are alone.
                ApplyAloneFlag(endClone, onlyLocal);
                if (finClone != null) ApplyAloneFlag(finClone, onlyLocal);

                // Setting _isDebugPreview here makes the real-cutscene hooks return early from now
                // on; bindings are cleared before the preview builds its own.
                ClearBindings();
                _activeHandler = ph;
                _isDebugPreview = true;
                _previewVariant = variant;
                _previewForceMark = forceMarkPreview;
                _previewInHiddenPart1 = isHiddenChase;
                _previewTakeoffTriggered = false;
                _isCutsceneActive = true;
                _activeStageKind = isHiddenChase
                    ? CutsceneStageKind.HiddenScoutmasterChase
                    : (showScoutmaster ? CutsceneStageKind.WithScoutmasterBoarding : CutsceneStageKind.NormalBoarding);
                _cutsceneStartedAt = Time.unscaledTime;
                _previewEndClone = endClone;
                _previewFinalClone = finClone;

                // The animator is found by its relative path from the source root; if that fails,
                // the first Animator anywhere in the clone, including inactive ones, is used.
                _previewEndAnimator = MapComponentInClone(endSrc.transform, endClone.transform, GetField<Animator>(ph, EndCutsceneAnimatorField));
                if (_previewEndAnimator == null)
                    _previewEndAnimator = endClone.GetComponentInChildren<Animator>(true);

                // From here on the snapshot belongs to the preview; earlier failures pass it
                // through the catch block instead.
                _previewSnapshot = snap;

                CustomizationRefs firstRef = GetField<CustomizationRefs>(ph, FirstCutsceneScoutField);
                CustomizationRefs[] arrB = GetField<CustomizationRefs[]>(ph, CutsceneScoutRefsField);
                CustomizationRefs[] arrF = GetField<CustomizationRefs[]>(ph, FinalCutsceneScoutRefsField);

                CustomizationRefs boardingClone = MapComponentInClone(endSrc.transform, endClone.transform, firstRef);
                CustomizationRefs[] boardClones = MapComponentsInClone(endSrc.transform, endClone.transform, arrB);
                CustomizationRefs[] finalClones = finClone != null
                    ? MapComponentsInClone(finSrc.transform, finClone.transform, arrF)
                    : null;

                if (boardingClone != null && previewPlayers.Count > 0)
                {
                    ApplyPreviewScoutCosmeticsAndBind(previewPlayers[0], boardingClone, 0, 0);
                }

                // Seat slot i goes to player i and unused seat slots are hidden; the final array
                // is bound only for the hidden chase, with slot kind 2.
                BindScoutArrayInClone(previewPlayers, boardClones, 1);
                if (finalClones != null && finClone != null)
                {
                    BindScoutArrayInClone(previewPlayers, finalClones, 2);
                }

                if (_bindings.Count == 0 && previewPlayers.Count > 0)
                {
                    CustomizationRefs[] fallback = cameraSourceRoot.GetComponentsInChildren<CustomizationRefs>(true);
                    for (int i = 0, used = 0; i < fallback.Length && used < previewPlayers.Count; i++)
                    {
                        if (fallback[i] == null) continue;
                        fallback[i].gameObject.SetActive(true);
                        ApplyPreviewScoutCosmeticsAndBind(previewPlayers[used], fallback[i], isHiddenChase ? 2 : 1, used);
                        used++;
                    }
                }

                GameObject srcScout = GetField<GameObject>(ph, ScoutmasterField);
                ApplyPreviewScoutmasterVisibility(ph, endSrc, endClone, finClone, srcScout, showScoutmaster, snap);

                if (isHiddenChase)
                {
                    ApplyHiddenStageEnvironment(ph, finSrc, finClone, snap, true);
                }

                // Hides every other enabled on-screen camera; cameras under either clone and
                // cameras rendering to a texture are kept, and each one disabled is listed for
                // restore.
                foreach (Camera c in Camera.allCameras)
                {
                    if (c == null || !c.enabled || c.targetTexture != null) continue;
                    if (!c.transform.IsChildOf(endClone.transform))
                    {
                        if (finClone == null || !c.transform.IsChildOf(finClone.transform))
                        {
                            c.enabled = false;
                            snap.DisabledCameras.Add(c);
                        }
                    }
                }

                DisableExternalAudioListeners(snap, endClone.transform, finClone != null ? finClone.transform : null);

                // The hidden chase opens on the final clone and keeps the boarding clone off until
                // part two; the other variants start on the boarding clone.
                if (isHiddenChase)
                {
                    endClone.SetActive(false);
                    finClone.SetActive(true);
                }
                else
                {
                    endClone.SetActive(true);
                }

                // Must run after activation: it picks the highest-depth camera in the now-active
                // stage and sets up a single audio listener there.
                ActivatePreviewStageCameraAndAudio(cameraSourceRoot, snap);

                AttachMarksForActiveBindings();

                // Letterbox on and HUD off while the preview runs; their original state goes into
                // the snapshot.
                if (GUIManager.instance != null)
                {
                    if (GUIManager.instance.letterboxCanvas != null)
                    {
                        snap.LetterboxGo = GUIManager.instance.letterboxCanvas.gameObject;
                        snap.LetterboxWasActive = snap.LetterboxGo.activeSelf;
                        snap.LetterboxGo.SetActive(true);
                    }

                    if (GUIManager.instance.hudCanvas != null)
                    {
                        snap.HudCanvas = GUIManager.instance.hudCanvas;
                        snap.HudWasEnabled = snap.HudCanvas.enabled;
                        snap.HudCanvas.enabled = false;
                    }
                }

                // Cabin time before automatic takeoff: 13 s by default. If the handler's value is
                // above 2 it is clamped to 8–20, so 25 gives 20 and 5 gives 8; a value of 1.5 or a
                // missing field (0) keeps 13.
                float cabinSeconds = 13f;
                try
                {
                    float secondsUntilEndscreen = GetField<float>(ph, SecondsUntilEndscreenField);
                    if (secondsUntilEndscreen > 2f) cabinSeconds = Mathf.Clamp(secondsUntilEndscreen, 8f, 20f);
                }
                catch { }

                _previewLifecycleCoroutine = StartCoroutine(DebugPreviewLifecycleRoutine(cabinSeconds));

                string variantName = GetPreviewVariantLabel(variant);
                _log?.LogInfo($"[CutscenePreview] 已启动 1:1 实机过场预览：variant={variant}（{variantName}），forceMark={forceMarkPreview}，scouts={_bindings.Count}，cam={(_cachedCutsceneCam != null ? _cachedCutsceneCam.name : "null")}。");
                feedback = Loc.F("已启动「{0}」实机预览（Space 跳下一段/起飞，T 测小鱼说话动作，Esc 随时返回）。", "Started '{0}' live preview (Space: next/takeoff, T: test fish speech & emote, Esc: exit).", variantName);
                return true;
            }
            catch (Exception ex)
            {
                if (buildHolder != null) Destroy(buildHolder);
                _log?.LogWarning("[CutscenePreview] 启动过场预览异常: " + ex.Message);
                _previewSnapshot = snap;
                StopDebugPreviewAndRestore();
                feedback = Loc.F("启动过场预览失败：{0}", "Failed to start cutscene preview: {0}", ex.Message);
                return false;
            }
        }

        public void OnPreviewFinalCutsceneContinueRequested()
        {
            // Only meaningful in part one of the hidden-chase preview. If the boarding clone or
            // handler has gone, the preview is stopped instead.
            if (!_isDebugPreview || !_previewInHiddenPart1) return;
            if (_previewEndClone == null || _activeHandler == null)
            {
                StopDebugPreviewAndRestore();
                return;
            }

            // Part two is a fresh stage, so the takeoff flag, start time, camera cache and
            // diagnostic flag are reset before the boarding clone takes over.
            _previewInHiddenPart1 = false;
            _previewTakeoffTriggered = false;
            _activeStageKind = CutsceneStageKind.WithScoutmasterBoarding;
            _cutsceneStartedAt = Time.unscaledTime;
            _cachedCutsceneCam = null;
            _diagLoggedForCutscene = false;

            if (_previewFinalClone != null)
                _previewFinalClone.SetActive(false);

            // With active false only the enable/disable lists are flipped back; the special-day
            // objects and day/night profile set for part one stay until the final restore.
            ApplyHiddenStageEnvironment(_activeHandler, null, null, _previewSnapshot, false);

            _previewEndClone.SetActive(true);
            ActivatePreviewStageCameraAndAudio(_previewEndClone, _previewSnapshot);
            AttachMarksForActiveBindings();

            _log?.LogInfo("[CutscenePreview] 隐藏动画第一段结束，已无缝衔接至第二段（带队长登机）。");
        }

        /// <summary>
        /// Space steps through the preview: in hidden part one it jumps to boarding, the first
        /// press afterwards sends "Next" to start takeoff, and the next press ends the preview.
        /// </summary>
        public void TriggerPreviewTakeoffOrAdvance()
        {
            if (!_isDebugPreview) return;

            if (_previewInHiddenPart1)
            {
                OnPreviewFinalCutsceneContinueRequested();
                return;
            }

            if (!_previewTakeoffTriggered)
            {
                _previewTakeoffTriggered = true;
                if (_previewEndAnimator != null)
                {
                    try { _previewEndAnimator.SetBool("Next", true); } catch { }
                }
                _log?.LogInfo("[CutscenePreview] 已触发原版直升机起飞尾声（endCutsceneAnimator Next=true）。");
            }
            else
            {
                StopDebugPreviewAndRestore();
            }
        }

        /// <summary>
        /// Safe to call with no preview running, because a null snapshot makes restore a no-op. The
        /// coroutine is stopped first so it cannot call back in mid-teardown, and fields are
        /// cleared before clones are destroyed so other callbacks see the preview as finished.
        /// </summary>
        public void StopDebugPreviewAndRestore()
        {
            if (_previewLifecycleCoroutine != null)
            {
                try { StopCoroutine(_previewLifecycleCoroutine); } catch { }
                _previewLifecycleCoroutine = null;
            }

            PreviewSnapshot snap = _previewSnapshot;
            _previewSnapshot = null;

            GameObject cloneAir = _previewEndClone;
            GameObject cloneFin = _previewFinalClone;
            _previewEndClone = null;
            _previewFinalClone = null;
            _previewEndAnimator = null;

            _isDebugPreview = false;
            _previewForceMark = false;
            _previewInHiddenPart1 = false;
            _previewTakeoffTriggered = false;

            EndCutsceneTracking();

            if (cloneAir != null)
            {
                try { Destroy(cloneAir); } catch { }
            }
            if (cloneFin != null)
            {
                try { Destroy(cloneFin); } catch { }
            }

            RestorePreviewSnapshot(snap);

            _log?.LogInfo("[CutscenePreview] 已退出实机过场预览并无损还原局内场景、相机、音频与昼夜状态。");
        }

        /// <summary>
        /// Undoes a snapshot. The temporary listener goes first, then the day/night profile, then
        /// object states in reverse recording order, then renderers, cameras, listeners, letterbox,
        /// HUD and cursor. A single try wraps everything, so one exception skips all later steps.
        /// </summary>
        private void RestorePreviewSnapshot(PreviewSnapshot snap)
        {
            if (snap == null) return;

            try
            {
                if (snap.TempAddedListener != null)
                {
                    Destroy(snap.TempAddedListener);
                    snap.TempAddedListener = null;
                }

                if (snap.SavedDayNightProfile && DayNightManager.instance != null && snap.PrevDayNightProfile != null)
                {
                    try { DayNightManager.instance.BlendProfiles(snap.PrevDayNightProfile); } catch { }
                }

                // Walking backwards restores states in the reverse order they were recorded.
                for (int i = snap.SavedObjectStates.Count - 1; i >= 0; i--)
                {
                    SavedActiveState st = snap.SavedObjectStates[i];
                    if (st.Go != null) st.Go.SetActive(st.WasActive);
                }

                for (int i = 0; i < snap.DisabledCharacterRenderers.Count; i++)
                {
                    if (snap.DisabledCharacterRenderers[i] != null)
                        snap.DisabledCharacterRenderers[i].enabled = true;
                }

                for (int i = 0; i < snap.DisabledCameras.Count; i++)
                {
                    if (snap.DisabledCameras[i] != null) snap.DisabledCameras[i].enabled = true;
                }

                for (int i = 0; i < snap.DisabledListeners.Count; i++)
                {
                    if (snap.DisabledListeners[i] != null) snap.DisabledListeners[i].enabled = true;
                }

                if (snap.LetterboxGo != null) snap.LetterboxGo.SetActive(snap.LetterboxWasActive);
                if (snap.HudCanvas != null) snap.HudCanvas.enabled = snap.HudWasEnabled;

                Cursor.lockState = snap.CursorLock;
                Cursor.visible = snap.CursorVisible;
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[CutscenePreview] 复原场景与相机状态时遇到小异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Drives an unattended preview through three phases. Hidden part one for up to 36 s, then
        /// boarding for cabinSeconds before "Next" is sent, then 9.5 s of takeoff before stopping.
        /// Each loop also checks the flags that Space changes, so manual steps cut a phase short.
        /// Normal variant with 13 s: takeoff at about 13 s, exit at about 22.5 s.
        /// </summary>
        private IEnumerator DebugPreviewLifecycleRoutine(float cabinSeconds)
        {
            float hiddenStart = Time.unscaledTime;
            while (_isDebugPreview && _previewInHiddenPart1)
            {
                if (Time.unscaledTime - hiddenStart >= 36f)
                {
                    OnPreviewFinalCutsceneContinueRequested();
                    break;
                }
                yield return null;
            }

            // The boarding timer starts when part one ends, whether by timeout or by a manual
            // advance.
            float boardingStart = Time.unscaledTime;
            while (_isDebugPreview && !_previewTakeoffTriggered)
            {
                if (Time.unscaledTime - boardingStart >= cabinSeconds)
                {
                    _previewTakeoffTriggered = true;
                    if (_previewEndAnimator != null)
                    {
                        try { _previewEndAnimator.SetBool("Next", true); } catch { }
                    }
                    break;
                }
                yield return null;
            }

            // The takeoff timer starts when this coroutine notices the flag; takeoff triggered by
            // Space therefore still gets the full 9.5 s.
            float takeoffStart = Time.unscaledTime;
            while (_isDebugPreview && (Time.unscaledTime - takeoffStart) < 9.5f)
            {
                yield return null;
            }

            if (_isDebugPreview)
            {
                StopDebugPreviewAndRestore();
            }
        }

        // ======================================================================
        // 查表 / 形变（companion 调用）
        // ======================================================================
        public bool TryResolveLocalScoutAnchor(
            Character local,
            bool mergedWithPlayer,
            out bool showCompanion,
            out CutsceneScoutAnchor anchor)
        {
            // Returns false only when there is no usable cutscene. Otherwise it returns true, with
            // showCompanion telling the caller whether to draw the companion at the anchor and
            // anchor.CutsceneCam always set.
            showCompanion = false;
            anchor = default(CutsceneScoutAnchor);
            if (!_isCutsceneActive || local == null) return false;

            // In a real cutscene, once no cutscene object has been active for more than 1 s after
            // the stage started, tracking ends here as well as in Update.
            if (!IsAnyCutsceneObjectActive())
            {
                if (!_isDebugPreview && (Time.unscaledTime - _cutsceneStartedAt) > 1.0f)
                    EndCutsceneTracking();
                return false;
            }

            Camera cutsceneCam = ResolveCutsceneCamera();

            // When the companion is merged with the player it stays hidden, but the caller still
            // gets the camera.
            if (mergedWithPlayer)
            {
                showCompanion = false;
                anchor.CutsceneCam = cutsceneCam;
                return true;
            }

            // Looks up the local binding by its fixed key -1 first, then by the IsLocal flag in
            // case the key differed.
            if (!_bindings.TryGetValue(-1, out var binding))
            {
                foreach (var kvp in _bindings)
                {
                    if (kvp.Value != null && kvp.Value.IsLocal) { binding = kvp.Value; break; }
                }
            }
            if (binding == null)
            {
                showCompanion = false;
                anchor.CutsceneCam = cutsceneCam;
                return true;
            }

            showCompanion = TryBuildBindingAnchor(binding, cutsceneCam, out anchor);
            return true;
        }

        public bool TryComputeRemoteCompanionPose(
            int actorNumber,
            float dt,
            out Vector3 position,
            out Quaternion rotation,
            out string expression,
            float companionBottomBelowPivot = 0.13f)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            expression = "neutral";
            if (!_isCutsceneActive || !IsAnyCutsceneObjectActive()) return false;

            if (!_bindings.TryGetValue(actorNumber, out var binding) || binding == null)
                return false;

            Camera cutsceneCam = ResolveCutsceneCamera();
            if (!TryBuildBindingAnchor(binding, cutsceneCam, out var anchor))
                return false;

            float side = (anchor.SeatIndex % 2 == 0) ? 1f : -1f;
            float lateral = anchor.IsCabinSeat ? 0.56f : 0.78f;
            float forward = anchor.IsCabinSeat ? 0.18f : 0.22f;
            float height = anchor.IsCabinSeat ? 0.22f : 0.30f;

            // Bobbing of ±0.045 at 2.4 rad/s, phase-shifted by 1.3 rad per seat index so
            // neighbouring companions do not move in sync.
            float breath = Mathf.Sin(Mathf.Max(0f, Time.unscaledTime - _cutsceneStartedAt) * 2.4f + anchor.SeatIndex * 1.3f) * 0.045f;
            position = anchor.BodyCenter + anchor.WorldRight * (lateral * side)
                     + anchor.WorldForward * forward
                     + Vector3.up * (height + breath);

            Vector3 lookDir = anchor.WorldForward;
            if (cutsceneCam != null)
            {
                Vector3 toCam = Vector3.ProjectOnPlane(cutsceneCam.transform.position - position, Vector3.up);
                if (toCam.sqrMagnitude > 0.001f)
                    lookDir = Vector3.Slerp(anchor.WorldForward, toCam.normalized, 0.35f);
            }
            rotation = lookDir.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(lookDir.normalized, Vector3.up)
                : Quaternion.identity;
            return true;
        }

        private bool TryBuildBindingAnchor(CutsceneCharacterBinding binding, Camera cutsceneCam, out CutsceneScoutAnchor anchor)
        {
            anchor = default(CutsceneScoutAnchor);

            SelectBestVisibleCutsceneScout(binding, cutsceneCam, out var activeRef, out var torsoTf, out int shotKind, out bool chosenVisible);
            if (activeRef == null && torsoTf == null) return false;

            Vector3 bodyCenter, worldFwd, worldRight;
            if (!TryResolveScoutBodyFrame(activeRef, torsoTf, out bodyCenter, out worldFwd, out worldRight))
                return false;

            binding.LastSelectedRef = activeRef;

            anchor = new CutsceneScoutAnchor
            {
                ActiveRef = activeRef,
                BodyCenter = bodyCenter,
                WorldForward = worldFwd,
                WorldRight = worldRight,
                IsCabinSeat = shotKind == 1,
                IsHiddenChase = shotKind == 2,
                ScoutVisibleInCam = chosenVisible,
                SeatIndex = binding.SeatIndex,
                CutsceneCam = cutsceneCam
            };

            float sinceStart = Mathf.Max(0f, Time.unscaledTime - _cutsceneStartedAt);
            // Logs the first resolved local anchor once per stage, and only after 0.35 s so the
            // stage's own camera has had time to take over.
            if (!_diagLoggedForCutscene && binding.IsLocal && sinceStart > 0.35f)
            {
                _diagLoggedForCutscene = true;
                string camInfo = cutsceneCam != null
                    ? $"{cutsceneCam.name}@{cutsceneCam.transform.position:F2}"
                    : "null";
                _log?.LogInfo($"[CutsceneDiag] stage={_activeStageKind}, shotKind={shotKind}, visible={chosenVisible}, " +
                              $"bodyCenter={bodyCenter:F2}, fwd={worldFwd:F2}, cam={camInfo}");
            }

            return true;
        }

        private static void SelectBestVisibleCutsceneScout(
            CutsceneCharacterBinding binding,
            Camera cutsceneCam,
            out CustomizationRefs chosenRef,
            out Transform chosenTorso,
            out int shotKind,
            out bool chosenVisibleInCam)
        {
            chosenRef = null;
            chosenTorso = null;
            shotKind = 1;
            chosenVisibleInCam = false;

            float bestScore = float.PositiveInfinity;

            EvaluateScoutCandidate(binding.FinalRef, binding.FinalTorso, 2, binding.LastSelectedRef, cutsceneCam,
                ref chosenRef, ref chosenTorso, ref shotKind, ref chosenVisibleInCam, ref bestScore);
            EvaluateScoutCandidate(binding.SeatRef, binding.SeatTorso, 1, binding.LastSelectedRef, cutsceneCam,
                ref chosenRef, ref chosenTorso, ref shotKind, ref chosenVisibleInCam, ref bestScore);
            EvaluateScoutCandidate(binding.BoardingRef, binding.BoardingTorso, 0, binding.LastSelectedRef, cutsceneCam,
                ref chosenRef, ref chosenTorso, ref shotKind, ref chosenVisibleInCam, ref bestScore);

            if (chosenRef == null)
            {
                if (binding.FinalRef != null && binding.FinalRef.gameObject.activeInHierarchy)
                {
                    chosenRef = binding.FinalRef;
                    chosenTorso = binding.FinalTorso;
                    shotKind = 2;
                }
                else if (binding.SeatRef != null && binding.SeatRef.gameObject.activeInHierarchy)
                {
                    chosenRef = binding.SeatRef;
                    chosenTorso = binding.SeatTorso;
                    shotKind = 1;
                }
                else if (binding.BoardingRef != null && binding.BoardingRef.gameObject.activeInHierarchy)
                {
                    chosenRef = binding.BoardingRef;
                    chosenTorso = binding.BoardingTorso;
                    shotKind = 0;
                }
            }
        }

        /// <summary>
        /// Lower score is better. Without a camera, boarding scores 1.0 and the others 0.9. With
        /// one, a point is visible if its depth is between 0.25 and 75 and it lies within 6%
        /// outside the viewport edges. Off-screen points score 100 plus their distance from the
        /// centre. Visible points score the squared distance from the centre plus 0.012 per unit of
        /// depth, minus 0.14 if previously chosen. At (0.6, 0.5, 10) that is 0.13, or −0.01 if
        /// sticky, which still beats a new one at (0.5, 0.5, 5) scoring 0.06.
        /// </summary>
        private static void EvaluateScoutCandidate(
            CustomizationRefs scoutRef,
            Transform torsoTf,
            int candKind,
            CustomizationRefs prevSelected,
            Camera cam,
            ref CustomizationRefs bestRef,
            ref Transform bestTorso,
            ref int bestKind,
            ref bool bestVisible,
            ref float bestScore)
        {
            if (scoutRef == null || !scoutRef.gameObject.activeInHierarchy) return;
            if (scoutRef.mainRenderer != null && !scoutRef.mainRenderer.enabled) return;

            Vector3 probe = torsoTf != null
                ? torsoTf.position
                : (scoutRef.mainRenderer != null
                    ? scoutRef.mainRenderer.bounds.center
                    : scoutRef.transform.position);

            bool visible = true;
            float score = candKind == 0 ? 1.0f : 0.9f;

            if (cam != null)
            {
                Vector3 vp = cam.WorldToViewportPoint(probe);
                visible = vp.z > 0.25f && vp.z < 75f
                    && vp.x >= -0.06f && vp.x <= 1.06f
                    && vp.y >= -0.06f && vp.y <= 1.06f;

                if (!visible)
                {
                    score = 100f + Mathf.Abs(vp.x - 0.5f) + Mathf.Abs(vp.y - 0.5f);
                }
                else
                {
                    float dx = vp.x - 0.5f;
                    float dy = vp.y - 0.5f;
                    score = dx * dx + dy * dy + vp.z * 0.012f;
                    if (ReferenceEquals(scoutRef, prevSelected)) score -= 0.14f;
                }
            }

            if (score < bestScore)
            {
                bestScore = score;
                bestRef = scoutRef;
                bestTorso = torsoTf;
                bestKind = candKind;
                bestVisible = visible;
            }
        }

        private static bool TryResolveScoutBodyFrame(
            CustomizationRefs scoutRef,
            Transform torsoBone,
            out Vector3 bodyCenter,
            out Vector3 worldFwd,
            out Vector3 worldRight)
        {
            bodyCenter = Vector3.zero;
            worldFwd = Vector3.forward;
            worldRight = Vector3.right;

            if (scoutRef == null && torsoBone == null) return false;

            if (torsoBone != null && (scoutRef == null || !ReferenceEquals(torsoBone, scoutRef.transform)))
            {
                bodyCenter = torsoBone.position;
            }
            else if (scoutRef != null && scoutRef.mainRenderer != null && scoutRef.mainRenderer.enabled
                     && scoutRef.mainRenderer.gameObject.activeInHierarchy)
            {
                bodyCenter = scoutRef.mainRenderer.bounds.center;
            }
            else if (scoutRef != null)
            {
                bodyCenter = scoutRef.transform.position + Vector3.up * 0.85f;
            }
            else
            {
                bodyCenter = torsoBone.position;
            }

            Vector3 rawFwd = Vector3.zero;
            if (scoutRef != null) rawFwd = Vector3.ProjectOnPlane(scoutRef.transform.forward, Vector3.up);
            if (rawFwd.sqrMagnitude < 0.001f && torsoBone != null)
                rawFwd = Vector3.ProjectOnPlane(torsoBone.forward, Vector3.up);
            if (rawFwd.sqrMagnitude < 0.001f) rawFwd = Vector3.forward;

            worldFwd = rawFwd.normalized;
            worldRight = Vector3.Cross(Vector3.up, worldFwd);
            if (worldRight.sqrMagnitude < 0.001f) worldRight = Vector3.right;
            else worldRight.Normalize();

            return true;
        }

        // ======================================================================
        // 内部流程
        // ======================================================================
        private void Update()
        {
            if (!_isCutsceneActive) return;

            if (_isDebugPreview)
            {
                if (InputKeyHelper.GetKeyDown(KeyCode.Escape) || InputKeyHelper.GetKeyDown(KeyCode.Backspace))
                {
                    StopDebugPreviewAndRestore();
                    return;
                }
                if (InputKeyHelper.GetKeyDown(KeyCode.Space))
                {
                    TriggerPreviewTakeoffOrAdvance();
                    return;
                }
                if (InputKeyHelper.GetKeyDown(KeyCode.T))
                {
                    _companion?.TriggerCutsceneLiveTest(_activeStageKind);
                }
            }

            // The clamp keeps mark animation within 0.0001–0.1 s per frame, so a hitch does not
            // cause a large jump.
            float dt = Mathf.Clamp(Time.deltaTime, 0.0001f, 0.1f);
            Camera cutsceneCam = ResolveCutsceneCamera();

            foreach (var kvp in _bindings)
            {
                var b = kvp.Value;
                if (b == null) continue;
                for (int i = 0; i < b.Marks.Count; i++)
                {
                    b.Marks[i]?.TickCutscene(dt, cutsceneCam);
                }
            }

            // Real cutscenes end on their own 2 s after the stage started if no cutscene object is
            // active; previews end only through the stop path.
            if (!_isDebugPreview && (Time.unscaledTime - _cutsceneStartedAt) > 2.0f && !IsAnyCutsceneObjectActive())
            {
                EndCutsceneTracking();
            }
        }

        /// <summary>
        /// Draws the preview banner; the style and 1×1 background texture are built on the first
        /// call and reused. The phase label and hint follow the part-one and takeoff flags, and the
        /// banner is 700 px wide (or screen width minus 36) and centred 16 px from the top.
        /// </summary>
        private void OnGUI()
        {
            if (!_isDebugPreview) return;

            if (_previewBannerStyle == null)
            {
                _previewBannerBg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _previewBannerBg.SetPixel(0, 0, new Color(0.08f, 0.12f, 0.17f, 0.84f));
                _previewBannerBg.Apply();

                _previewBannerStyle = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 13,
                    fontStyle = FontStyle.Bold,
                    padding = new RectOffset(14, 14, 6, 6)
                };
                _previewBannerStyle.normal.textColor = new Color(1f, 0.94f, 0.72f, 1f);
                _previewBannerStyle.normal.background = _previewBannerBg;
            }

            string phaseTag = _previewInHiddenPart1
                ? Loc.T("队长追上来（隐藏段）", "Scoutmaster Chase (Part 1)")
                : (_previewTakeoffTriggered ? Loc.T("直升机起飞离场", "Helicopter Takeoff")
                                            : GetPreviewVariantLabel(_previewVariant));
            string hint = _previewInHiddenPart1
                ? Loc.T("Space 切带队长登机", "Space: Boarding")
                : (_previewTakeoffTriggered ? Loc.T("Space 结束", "Space: Finish") : Loc.T("Space 触发起飞", "Space: Takeoff"));
            string text = Loc.F("实机预览：{0}（无结算） | {1} | T 测小鱼说话动作 | Esc 退出", "Live Preview: {0} (No Settlement) | {1} | T: Test Speech/Emote | Esc: Exit", phaseTag, hint);

            const float bannerW = 700f;
            float w = Mathf.Min(Screen.width - 36f, bannerW);
            GUI.Box(new Rect((Screen.width - w) * 0.5f, 16f, w, 34f), text, _previewBannerStyle);
        }

        /// <summary>
        /// In a preview only the clones count; in a real cutscene the handler's two cutscene
        /// objects are checked with activeInHierarchy.
        /// </summary>
        private bool IsAnyCutsceneObjectActive()
        {
            if (_isDebugPreview)
            {
                return (_previewEndClone != null && _previewEndClone.activeInHierarchy)
                    || (_previewFinalClone != null && _previewFinalClone.activeInHierarchy);
            }

            if (_activeHandler == null) return false;

            GameObject goA = GetField<GameObject>(_activeHandler, EndCutsceneField);
            GameObject goB = GetField<GameObject>(_activeHandler, EndCutsceneFinalField);
            return (goA != null && goA.activeInHierarchy) || (goB != null && goB.activeInHierarchy);
        }

        /// <summary>
        /// Camera choice has four levels. First, the best enabled camera in the active stage root.
        /// Second, the enabled, active on-screen camera with the highest depth in the scene (a
        /// later camera wins a tie). Third, the cached camera if it is still enabled. Fourth,
        /// Camera.main. The first two levels update the cache.
        /// </summary>
        private Camera ResolveCutsceneCamera()
        {
            GameObject activeRoot = ResolveActiveCutsceneStageRoot();
            if (activeRoot != null)
            {
                Camera rootCam = FindBestCameraInHierarchy(activeRoot, false);
                if (rootCam != null)
                {
                    _cachedCutsceneCam = rootCam;
                    return rootCam;
                }
            }

            Camera[] all = Camera.allCameras;
            Camera best = null;
            float bestDepth = float.NegativeInfinity;

            for (int i = 0; i < all.Length; i++)
            {
                Camera cam = all[i];
                if (cam == null || !cam.enabled) continue;
                if (cam.targetTexture != null) continue;
                if (!cam.gameObject.activeInHierarchy) continue;
                if (cam.depth < bestDepth) continue;
                bestDepth = cam.depth;
                best = cam;
            }

            if (best != null)
            {
                _cachedCutsceneCam = best;
                return best;
            }

            if (_cachedCutsceneCam != null && _cachedCutsceneCam.enabled && _cachedCutsceneCam.gameObject.activeInHierarchy)
                return _cachedCutsceneCam;

            return Camera.main;
        }

        /// <summary>
        /// The final object takes priority over the boarding one, in both preview and real mode,
        /// because the hidden chase plays on it.
        /// </summary>
        private GameObject ResolveActiveCutsceneStageRoot()
        {
            if (_isDebugPreview)
            {
                if (_previewFinalClone != null && _previewFinalClone.activeInHierarchy)
                    return _previewFinalClone;
                if (_previewEndClone != null && _previewEndClone.activeInHierarchy)
                    return _previewEndClone;
                return null;
            }

            if (_activeHandler == null) return null;
            GameObject fin = GetField<GameObject>(_activeHandler, EndCutsceneFinalField);
            if (fin != null && fin.activeInHierarchy) return fin;
            GameObject air = GetField<GameObject>(_activeHandler, EndCutsceneField);
            if (air != null && air.activeInHierarchy) return air;
            return null;
        }

        /// <summary>
        /// Switches on two map segments as backdrop (the parent of segment 3's segment parent, and
        /// segment 4's segment parent), recording each state first. Missing segments or a too-short
        /// array skip that part, and exceptions are logged instead of aborting the preview.
        /// </summary>
        private void ActivatePeakBackdropSafely(PreviewSnapshot snap)
        {
            try
            {
                if (!MapHandler.Exists || Singleton<MapHandler>.Instance == null || Singleton<MapHandler>.Instance.segments == null) return;

                var segs = Singleton<MapHandler>.Instance.segments;
                if (segs.Length > 3 && segs[3] != null && segs[3].segmentParent != null && segs[3].segmentParent.transform.parent != null)
                {
                    GameObject parent3 = segs[3].segmentParent.transform.parent.gameObject;
                    snap.RecordActiveStateOnce(parent3);
                    if (!parent3.activeSelf) parent3.SetActive(true);
                }

                if (segs.Length > 4 && segs[4] != null && segs[4].segmentParent != null)
                {
                    GameObject parent4 = segs[4].segmentParent;
                    snap.RecordActiveStateOnce(parent4);
                    if (!parent4.activeSelf) parent4.SetActive(true);
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[CutscenePreview] 激活山顶背景分段跳过小异常: " + ex.Message);
            }
        }

        /// <summary>
        /// The clone is created at the source's world position and rotation under the inactive
        /// holder, then marked inactive itself. Disabling AnimatedMouth components covers inactive
        /// children too.
        /// </summary>
        private static GameObject CloneCutsceneHierarchy(GameObject src, Transform inactiveParent, string cloneName, bool keepFinalTrigger)
        {
            GameObject clone = UnityEngine.Object.Instantiate(src, src.transform.position, src.transform.rotation, inactiveParent);
            clone.name = cloneName;
            clone.SetActive(false);

            if (!keepFinalTrigger)
            {
                Peak.FinalCutsceneTrigger[] trigs = clone.GetComponentsInChildren<Peak.FinalCutsceneTrigger>(true);
                for (int i = 0; i < trigs.Length; i++)
                {
                    if (trigs[i] != null) Destroy(trigs[i]);
                }
            }

            AnimatedMouth[] mouths = clone.GetComponentsInChildren<AnimatedMouth>(true);
            for (int i = 0; i < mouths.Length; i++)
            {
                if (mouths[i] != null) mouths[i].enabled = false;
            }

            return clone;
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the clone's local values, which are then
        /// overwritten with the source's so both share the same place under the same parent.
        /// </summary>
        private static void AttachCloneToOriginalParent(GameObject clone, GameObject src)
        {
            if (clone == null || src == null) return;
            clone.transform.SetParent(src.transform.parent, false);
            clone.transform.localPosition = src.transform.localPosition;
            clone.transform.localRotation = src.transform.localRotation;
            clone.transform.localScale = src.transform.localScale;
        }

        private static void ApplyAloneFlag(GameObject root, bool isAlone)
        {
            if (root == null) return;
            EndCutsceneScoutHelper[] helpers = root.GetComponentsInChildren<EndCutsceneScoutHelper>(true);
            for (int i = 0; i < helpers.Length; i++)
            {
                if (helpers[i] != null) helpers[i].alone = isAlone;
            }
        }

        /// <summary>
        /// Slot index and player index are the same: player i fills slot i, and slots past the
        /// player count are deactivated so empty seats stay hidden. Null slots are skipped.
        /// </summary>
        private void BindScoutArrayInClone(List<Character> players, CustomizationRefs[] clonedRefs, int slotKind)
        {
            if (clonedRefs == null) return;
            for (int i = 0; i < clonedRefs.Length; i++)
            {
                CustomizationRefs refC = clonedRefs[i];
                if (refC == null) continue;

                if (i < players.Count)
                {
                    refC.gameObject.SetActive(true);
                    ApplyPreviewScoutCosmeticsAndBind(players[i], refC, slotKind, i);
                }
                else
                {
                    refC.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The scoutmaster object is mapped by relative path into each clone and toggled there.
        /// Only when it lies in neither cutscene hierarchy is the scene original toggled, with its
        /// state recorded for restore.
        /// </summary>
        private void ApplyPreviewScoutmasterVisibility(
            PeakHandler ph,
            GameObject endSrc,
            GameObject endClone,
            GameObject finalClone,
            GameObject srcScoutmaster,
            bool showScoutmaster,
            PreviewSnapshot snap)
        {
            if (srcScoutmaster == null) return;

            bool applied = false;
            GameObject cloneSmOnEnd = MapGameObjectInClone(endSrc.transform, endClone.transform, srcScoutmaster);
            if (cloneSmOnEnd != null)
            {
                cloneSmOnEnd.SetActive(showScoutmaster);
                applied = true;
            }

            if (finalClone != null)
            {
                GameObject finRoot = GetField<GameObject>(ph, EndCutsceneFinalField);
                if (finRoot != null)
                {
                    GameObject cloneSmOnFin = MapGameObjectInClone(finRoot.transform, finalClone.transform, srcScoutmaster);
                    if (cloneSmOnFin != null)
                    {
                        cloneSmOnFin.SetActive(showScoutmaster);
                        applied = true;
                    }
                }
            }

            if (!applied)
            {
                snap.RecordActiveStateOnce(srcScoutmaster);
                srcScoutmaster.SetActive(showScoutmaster);
            }
        }

        /// <summary>
        /// With active true, the final special-day object is shown and the normal one hidden. The
        /// final day/night profile is blended in, saving the previous profile once, and the flare
        /// is hidden when the current ascent is 4 or higher. In both directions the handler's
        /// enable list follows the flag and its disable list gets the inverse, with every touched
        /// object recorded.
        /// </summary>
        private void ApplyHiddenStageEnvironment(
            PeakHandler ph,
            GameObject finalSrc,
            GameObject finalClone,
            PreviewSnapshot snap,
            bool active)
        {
            if (ph == null || snap == null) return;

            try
            {
                if (active)
                {
                    GameObject spFinal = GetField<GameObject>(ph, EndCutsceneFinalSpecialDayField);
                    if (spFinal != null)
                    {
                        snap.RecordActiveStateOnce(spFinal);
                        spFinal.SetActive(true);
                    }

                    GameObject spNormal = GetField<GameObject>(ph, NormalSpecialDayField);
                    if (spNormal != null)
                    {
                        snap.RecordActiveStateOnce(spNormal);
                        spNormal.SetActive(false);
                    }

                    DayNightProfile finalProfile = GetField<DayNightProfile>(ph, FinalDayNightProfileField);
                    if (DayNightManager.instance != null && finalProfile != null)
                    {
                        if (!snap.SavedDayNightProfile)
                        {
                            snap.PrevDayNightProfile = DayNightManager.instance.currentProfile;
                            snap.SavedDayNightProfile = true;
                        }
                        DayNightManager.instance.BlendProfiles(finalProfile);
                    }

                    bool hideFlare = Ascents.currentAscent >= 4;
                    Animator srcFinalAnim = GetField<Animator>(ph, FinalCutsceneAnimField);
                    // Prefers the clone of the handler's final animator; if that cannot be mapped,
                    // any Animator in the final clone gets the HideFlare flag.
                    Animator cloneFinalAnim = finalSrc != null && finalClone != null
                        ? MapComponentInClone(finalSrc.transform, finalClone.transform, srcFinalAnim)
                        : null;
                    if (cloneFinalAnim == null && finalClone != null)
                        cloneFinalAnim = finalClone.GetComponentInChildren<Animator>(true);

                    if (cloneFinalAnim != null)
                    {
                        try { cloneFinalAnim.SetBool("HideFlare", hideFlare); } catch { }
                    }

                    GameObject srcFlare = GetField<GameObject>(ph, FlareBoxField);
                    if (srcFlare != null)
                    {
                        // As with the scoutmaster, the scene flare is toggled (and recorded) only
                        // when it is not found inside the final clone.
                        GameObject cloneFlare = finalSrc != null && finalClone != null
                            ? MapGameObjectInClone(finalSrc.transform, finalClone.transform, srcFlare)
                            : null;
                        if (cloneFlare != null)
                        {
                            cloneFlare.SetActive(!hideFlare);
                        }
                        else
                        {
                            snap.RecordActiveStateOnce(srcFlare);
                            srcFlare.SetActive(!hideFlare);
                        }
                    }
                }

                GameObject[] enableList = GetField<GameObject[]>(ph, EnableOnFinalField);
                if (enableList != null)
                {
                    for (int i = 0; i < enableList.Length; i++)
                    {
                        GameObject go = enableList[i];
                        if (go == null) continue;
                        snap.RecordActiveStateOnce(go);
                        go.SetActive(active);
                    }
                }

                GameObject[] disableList = GetField<GameObject[]>(ph, DisableOnFinalField);
                if (disableList != null)
                {
                    for (int i = 0; i < disableList.Length; i++)
                    {
                        GameObject go = disableList[i];
                        if (go == null) continue;
                        snap.RecordActiveStateOnce(go);
                        go.SetActive(!active);
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[CutscenePreview] 应用隐藏结局环境参数时跳过小异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns off every enabled listener outside the two clone roots and lists it for restore,
        /// so the stage listener is the only one active.
        /// </summary>
        private void DisableExternalAudioListeners(PreviewSnapshot snap, Transform excludeA, Transform excludeB)
        {
            if (snap == null) return;
            try
            {
                AudioListener[] listeners = UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None);
                for (int i = 0; i < listeners.Length; i++)
                {
                    AudioListener al = listeners[i];
                    if (al == null || !al.enabled) continue;
                    if (excludeA != null && al.transform.IsChildOf(excludeA)) continue;
                    if (excludeB != null && al.transform.IsChildOf(excludeB)) continue;

                    al.enabled = false;
                    snap.DisabledListeners.Add(al);
                }
            }
            catch { }
        }

        /// <summary>
        /// Activates the stage camera, including one that is inactive, and raises its depth to at
        /// least 50 so it renders over scene cameras. Then it keeps one listener: the first active
        /// listener in the stage is enabled and all others there are disabled. If there is none, a
        /// temporary listener is added to the camera and recorded in the snapshot.
        /// </summary>
        private void ActivatePreviewStageCameraAndAudio(GameObject stageRoot, PreviewSnapshot snap)
        {
            if (stageRoot == null) return;

            Camera stageCam = FindBestCameraInHierarchy(stageRoot, true);
            if (stageCam == null) return;

            stageCam.gameObject.SetActive(true);
            stageCam.enabled = true;
            if (stageCam.depth < 50f) stageCam.depth = 50f;
            _cachedCutsceneCam = stageCam;
            _diagLoggedForCutscene = false;

            if (snap != null && snap.TempAddedListener != null)
            {
                Destroy(snap.TempAddedListener);
                snap.TempAddedListener = null;
            }

            AudioListener[] listeners = stageRoot.GetComponentsInChildren<AudioListener>(true);
            bool hasActiveListener = false;
            for (int i = 0; i < listeners.Length; i++)
            {
                AudioListener al = listeners[i];
                if (al == null) continue;
                if (!hasActiveListener && al.gameObject.activeInHierarchy)
                {
                    al.enabled = true;
                    hasActiveListener = true;
                }
                else
                {
                    al.enabled = false;
                }
            }

            if (!hasActiveListener && snap != null)
            {
                snap.TempAddedListener = stageCam.gameObject.AddComponent<AudioListener>();
            }
        }

        private void ApplyPreviewScoutCosmeticsAndBind(Character ch, CustomizationRefs scoutRef, int slotKind, int seatIndex)
        {
            if (ch == null || scoutRef == null) return;

            try
            {
                if (ch.refs != null && ch.refs.customization != null)
                    ch.refs.customization.SetCustomizationForRef(scoutRef);

                if (ch.data != null && ch.data.isSkeleton)
                    scoutRef.SetSkeleton(true, false);

                if (scoutRef.sashRenderer != null)
                    BadgeUnlocker.SetBadges(ch, scoutRef.sashRenderer);
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[CutscenePreview] 替身换装跳过小异常: " + ex.Message);
            }

            int key = GetActorKey(ch);
            if (!_bindings.TryGetValue(key, out var binding))
            {
                binding = new CutsceneCharacterBinding
                {
                    ActorKey = key,
                    IsLocal = ch.IsLocal,
                    SeatIndex = seatIndex,
                    CharacterRef = ch
                };
                _bindings[key] = binding;
            }
            else if (binding.CharacterRef == null)
            {
                binding.CharacterRef = ch;
            }

            Transform trunk = ResolveScoutTorsoTransform(scoutRef);

            if (slotKind == 0)
            {
                binding.BoardingRef = scoutRef;
                binding.BoardingTorso = trunk;
            }
            else if (slotKind == 2)
            {
                binding.FinalRef = scoutRef;
                binding.FinalTorso = trunk;
                binding.SeatIndex = seatIndex;
            }
            else
            {
                binding.SeatRef = scoutRef;
                binding.SeatTorso = trunk;
                binding.SeatIndex = seatIndex;
            }
        }

        /// <summary>
        /// 绑定过场替身后：若本机几何体层不在实机切入相机的 cullingMask 中，则自动切换至相机可见层。
        /// </summary>
        public static void EnsureVisibleToCutsceneCamera(Transform visualRoot, Camera cutsceneCam, ManualLogSource log = null)
        {
            // Returns early for a mask of 0. The first enabled renderer on a culled layer triggers
            // the move; if every renderer passes, the root's own layer is checked. The whole
            // hierarchy then moves to the lowest layer the camera draws, so mask 0x30 gives layer
            // 4.
            if (visualRoot == null || cutsceneCam == null) return;

            int camMask = cutsceneCam.cullingMask;
            if (camMask == 0) return;

            bool anyCulled = false;
            int offendingLayer = -1;
            Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(false);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer rend = renderers[i];
                if (rend == null || !rend.enabled) continue;
                int layer = rend.gameObject.layer;
                if ((camMask & (1 << layer)) == 0) { anyCulled = true; offendingLayer = layer; break; }
            }

            if (!anyCulled)
            {
                int rootLayer = visualRoot.gameObject.layer;
                if ((camMask & (1 << rootLayer)) != 0) return;
                offendingLayer = rootLayer;
            }

            // Since the mask is non-zero here, the loop always finds a set bit and replaces this
            // starting value with the lowest visible layer.
            int safeLayer = (camMask & 0x000000000001) != 0 ? 0 : -1;
            for (int i = 0; i < 32; i++) { if ((camMask & (1 << i)) != 0) { safeLayer = i; break; } }
            if (safeLayer < 0) return;

            SetLayerRecursive(visualRoot, safeLayer);
            log?.LogInfo($"[Cutscene] 过场相机「{cutsceneCam.name}」剔除了图层 {offendingLayer}（mask=0x{camMask:X}），已自动切至可见图层 {safeLayer}。");
        }

        /// <summary>
        /// Depth-first; every descendant is relayered, including inactive children and ones without
        /// renderers.
        /// </summary>
        private static void SetLayerRecursive(Transform root, int layer)
        {
            if (root == null) return;
            root.gameObject.layer = layer;
            int childCount = root.childCount;
            for (int i = 0; i < childCount; i++)
            {
                SetLayerRecursive(root.GetChild(i), layer);
            }
        }

        private void AttachMarksForActiveBindings()
        {
            bool useMergedPhase = _isDebugPreview
                ? _previewInHiddenPart1
                : (_activeHandler != null && GetField<GameObject>(_activeHandler, EndCutsceneFinalField) is GameObject fin && fin.activeInHierarchy);

            foreach (var kvp in _bindings)
            {
                var b = kvp.Value;
                if (b == null) continue;

                for (int i = 0; i < b.Marks.Count; i++)
                {
                    b.Marks[i]?.Dispose();
                }
                b.Marks.Clear();

                if (b.CharacterRef == null) continue;
                if (!TryResolveMarkForCharacter(b.CharacterRef, out bool isMergedFlag, out Color markColor)) continue;

                if (useMergedPhase)
                {
                    TryAttachCutsceneMark(b, b.FinalRef, isMergedFlag, markColor);
                }
                else
                {
                    TryAttachCutsceneMark(b, b.BoardingRef, isMergedFlag, markColor);
                    TryAttachCutsceneMark(b, b.SeatRef, isMergedFlag, markColor);
                }
            }
        }

        private static void TryAttachCutsceneMark(
            CutsceneCharacterBinding b,
            CustomizationRefs scoutRef,
            bool isMergedPhase,
            Color markColor)
        {
            if (b == null || scoutRef == null) return;

            SacrificeMarkVisual visual = new SacrificeMarkVisual(false);
            visual.SetCutsceneTarget(scoutRef, true, isMergedPhase, markColor);
            b.Marks.Add(visual);
        }

        /// <summary>
        /// Local character first, then every other character that is neither a bot nor the
        /// scoutmaster, in AllCharacters order.
        /// </summary>
        private static List<Character> CollectPreviewCharacters(Character local)
        {
            List<Character> list = new List<Character>();
            if (local != null) list.Add(local);
            if (Character.AllCharacters != null)
            {
                for (int i = 0; i < Character.AllCharacters.Count; i++)
                {
                    Character c = Character.AllCharacters[i];
                    if (c == null || c == local || c.isBot || c.isScoutmaster) continue;
                    list.Add(c);
                }
            }
            return list;
        }

        /// <summary>
        /// Three levels. First, enabled and active on-screen cameras, highest depth (ties go to the
        /// later one). With includeInactive, then the highest-depth on-screen camera regardless of
        /// state, then the first render-texture camera. Without includeInactive only the first
        /// level counts.
        /// </summary>
        private static Camera FindBestCameraInHierarchy(GameObject root, bool includeInactive)
        {
            if (root == null) return null;
            Camera[] cams = root.GetComponentsInChildren<Camera>(includeInactive);
            Camera bestMain = null;
            float bestMainDepth = float.NegativeInfinity;
            Camera fallbackMain = null;
            float fallbackDepth = float.NegativeInfinity;
            Camera fallbackAny = null;

            for (int i = 0; i < cams.Length; i++)
            {
                Camera cam = cams[i];
                if (cam == null) continue;
                if (cam.targetTexture == null)
                {
                    if (cam.enabled && cam.gameObject.activeInHierarchy && cam.depth >= bestMainDepth)
                    {
                        bestMainDepth = cam.depth;
                        bestMain = cam;
                    }
                    if (cam.depth >= fallbackDepth)
                    {
                        fallbackDepth = cam.depth;
                        fallbackMain = cam;
                    }
                }
                else if (fallbackAny == null)
                {
                    fallbackAny = cam;
                }
            }

            return bestMain ?? (includeInactive ? fallbackMain ?? fallbackAny : null);
        }

        /// <summary>
        /// Maps a source object to its clone counterpart through the relative name path; an empty
        /// path means the root itself.
        /// </summary>
        private static GameObject MapGameObjectInClone(Transform srcRoot, Transform cloneRoot, GameObject srcGo)
        {
            if (srcRoot == null || cloneRoot == null || srcGo == null) return null;
            if (!TryGetRelativePath(srcRoot, srcGo.transform, out string path)) return null;

            Transform cloneTf = string.IsNullOrEmpty(path) ? cloneRoot : cloneRoot.Find(path);
            return cloneTf != null ? cloneTf.gameObject : null;
        }

        /// <summary>
        /// Same mapping for a component: it reads the component of type T on the matching clone
        /// transform, or null if the path or component is missing.
        /// </summary>
        private static T MapComponentInClone<T>(Transform srcRoot, Transform cloneRoot, T srcComp) where T : Component
        {
            if (srcRoot == null || cloneRoot == null || srcComp == null) return null;
            if (!TryGetRelativePath(srcRoot, srcComp.transform, out string path)) return null;

            Transform cloneTf = string.IsNullOrEmpty(path) ? cloneRoot : cloneRoot.Find(path);
            return cloneTf != null ? cloneTf.GetComponent<T>() : null;
        }

        /// <summary>
        /// Keeps array positions: entry i maps source entry i, so seat numbers line up with the
        /// handler's arrays; unmapped entries stay null.
        /// </summary>
        private static T[] MapComponentsInClone<T>(Transform srcRoot, Transform cloneRoot, T[] srcArr) where T : Component
        {
            if (srcArr == null || srcArr.Length == 0) return Array.Empty<T>();
            T[] arr = new T[srcArr.Length];
            for (int i = 0; i < srcArr.Length; i++)
            {
                arr[i] = MapComponentInClone(srcRoot, cloneRoot, srcArr[i]);
            }
            return arr;
        }

        /// <summary>
        /// Builds a slash-separated name path from root down to target. Root R with target R/A/B
        /// gives "A/B"; target equal to root gives ""; a target not under root returns false.
        /// </summary>
        private static bool TryGetRelativePath(Transform root, Transform target, out string path)
        {
            path = null;
            if (root == null || target == null) return false;
            if (target == root)
            {
                path = string.Empty;
                return true;
            }

            List<string> parts = new List<string>();
            Transform current = target;
            while (current != null && current != root)
            {
                parts.Add(current.name);
                current = current.parent;
            }

            if (current != root) return false;
            parts.Reverse();
            path = string.Join("/", parts);
            return true;
        }

        /// <summary>
        /// Colour defaults to the companion's base colour. The local character is marked when the
        /// rescue director has an active sacrifice mark, or when a forced preview mark is on
        /// (merged when the debug mode is 1). Remote characters are marked only if PhotonSync holds
        /// a mark for their owner actor number, which also sets the colour.
        /// </summary>
        private bool TryResolveMarkForCharacter(Character ch, out bool isMergedPhase, out Color color)
        {
            isMergedPhase = false;
            color = _companion != null ? _companion.CurrentBaseColor : new Color(0.42f, 0.8f, 0.96f, 1f);

            if (ch.IsLocal)
            {
                CompanionRescueDirector rescue = _companion != null ? _companion.RescueDirector : null;
                if (rescue != null && rescue.HasActiveSacrificeMark)
                {
                    isMergedPhase = rescue.SacrificeMarkIsMergedPhase;
                    return true;
                }
                if (_isDebugPreview && _previewForceMark)
                {
                    isMergedPhase = rescue != null && rescue.DebugMarkPreviewMode == 1;
                    return true;
                }
                return false;
            }

            return ch.photonView != null && PhotonSync.Instance != null
                   && PhotonSync.Instance.TryGetRemoteSacrificeMark(ch.photonView.OwnerActorNr, out isMergedPhase, out color);
        }

        private static Transform ResolveScoutTorsoTransform(CustomizationRefs scoutRef)
        {
            if (scoutRef == null) return null;

            SkinnedMeshRenderer sm = scoutRef.mainRenderer ?? scoutRef.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (sm != null && sm.bones != null)
            {
                Transform bestSpine = null;
                Transform bestPelvis = null;

                for (int i = 0; i < sm.bones.Length; i++)
                {
                    Transform bone = sm.bones[i];
                    if (bone == null) continue;
                    string n = bone.name.ToLowerInvariant();
                    if (n.Contains("chest") || n.Contains("torso") || n.Contains("upperbody"))
                        return bone;
                    if (bestSpine == null && n.Contains("spine")) bestSpine = bone;
                    if (bestPelvis == null && (n.Contains("hip") || n.Contains("pelvis"))) bestPelvis = bone;
                }

                if (bestSpine != null) return bestSpine;
                if (bestPelvis != null) return bestPelvis;
            }

            return scoutRef.transform;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets; the valid-scene check
        /// leaves only handlers that live in a loaded scene, and the first one found is used.
        /// </summary>
        private static PeakHandler FindScenePeakHandler()
        {
            PeakHandler[] all = Resources.FindObjectsOfTypeAll<PeakHandler>();
            for (int i = 0; i < all.Length; i++)
            {
                PeakHandler ph = all[i];
                if (ph == null || ph.gameObject == null) continue;
                if (!ph.gameObject.scene.IsValid()) continue;
                return ph;
            }
            return null;
        }

        /// <summary>
        /// Keys: 0 for null, -1 for the local character, Photon owner actor number for remote
        /// characters, instance ID otherwise; TryResolveLocalScoutAnchor relies on -1.
        /// </summary>
        private static int GetActorKey(Character ch)
        {
            if (ch == null) return 0;
            if (ch.IsLocal) return -1;
            if (ch.photonView != null) return ch.photonView.OwnerActorNr;
            return ch.GetInstanceID();
        }

        private static bool TryFindIndex<T>(T[] arr, T target, out int index) where T : class
        {
            index = -1;
            if (arr == null || target == null) return false;
            for (int i = 0; i < arr.Length; i++)
            {
                if (ReferenceEquals(arr[i], target))
                {
                    index = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null object, missing field, wrong type or throwing read all give default(T); a missing
        /// float field gives 0, which the cabin-time check treats as absent.
        /// </summary>
        private static T GetField<T>(object obj, FieldInfo fi)
        {
            if (obj == null || fi == null) return default(T);
            try
            {
                object val = fi.GetValue(obj);
                return val is T ? (T)val : default(T);
            }
            catch { return default(T); }
        }

        /// <summary>
        /// Ends real tracking and clears bindings; it does not touch preview fields, so the preview
        /// path runs it as one step of its own teardown.
        /// </summary>
        private void EndCutsceneTracking()
        {
            _isCutsceneActive = false;
            _activeStageKind = CutsceneStageKind.None;
            _activeHandler = null;
            _cachedCutsceneCam = null;
            ClearBindings();
        }

        private void ClearBindings()
        {
            foreach (var kvp in _bindings)
            {
                CutsceneCharacterBinding b = kvp.Value;
                if (b == null) continue;
                for (int i = 0; i < b.Marks.Count; i++)
                {
                    b.Marks[i]?.Dispose();
                }
                b.Marks.Clear();
            }
            _bindings.Clear();
        }

        /// <summary>
        /// A running preview is torn down with full restore so the scene is not left changed;
        /// otherwise only tracking is ended. The banner texture is freed in both cases.
        /// </summary>
        private void OnDestroy()
        {
            if (_isDebugPreview) StopDebugPreviewAndRestore();
            else EndCutsceneTracking();

            if (_previewBannerBg != null)
            {
                Destroy(_previewBannerBg);
                _previewBannerBg = null;
            }

            if (Instance == this) Instance = null;
        }
    }
}
