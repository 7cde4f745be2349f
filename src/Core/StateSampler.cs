/*
 * Builds a snapshot of the running PEAK session (scene, Photon connection, map segment and biome,
 * the local character's body, stamina and affliction values, and the other human players) as a
 * GameStateSnapshot. It can also compare that snapshot with the previous in-game one to emit edge
 * events such as death, collapse, recovery, falls, low stamina, altitude milestones and teammate
 * collapses. Capture is the entry point: it fills the multiplayer and map parts first, then either
 * clears the edge memory when there is no local character or reads the player and teammates and
 * runs DetectEdges. DetectEdges keeps its memory in private fields (previous flags, affliction
 * baselines, collapse timers and per-teammate dictionaries), so one instance should be sampled
 * repeatedly by one caller. Engine reads are wrapped so that a throwing property leaves its field
 * at the default instead of aborting the sample, and static helpers expose end-screen detection,
 * local-character lookup and segment and biome names.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Zorro.Core;
using UnityEngine;

namespace PeakCompanion.Core
{
    /// <summary>
    /// 游戏状态采样器。
    /// 负责读取 PEAK 当前游戏状态快照，并与上一次快照做「边沿Edge」对比，
    /// 产出「有意义的事件（即存在边沿）」（死亡、晕倒、从晕倒中苏醒、失足坠落、体力告急、海拔里程碑等）。
    /// 这样 Agent 拿到快照后便有了环境感知能力，可以据此主动做出反应。
    /// </summary>
    public sealed class StateSampler
    {
        /// <summary>
        /// May be null; every log call in this class goes through the null-conditional operator.
        /// </summary>
        private readonly ManualLogSource _log;

        // 上一次快照的状态，用于边沿检测
        private bool _hasPrev;

        /// <summary>
        /// Together with _hasPrev, this decides whether the next DetectEdges call only seeds the
        /// baselines or compares against them. ResetInGameEdgeState sets it false, which forces a
        /// reseed on the next in-game sample.
        /// </summary>
        private bool _prevInGame;
        private bool _prevInEndScreen;
        private bool _prevFalling;
        private bool _prevPassedOut;
        private bool _prevDead;
        private bool _prevLowStamina;
        private bool _prevHighAffliction;
        /// <summary>
        /// Altitude bucket, in 100 m steps, of the highest milestone already announced. For
        /// example, 345 m is bucket 3, so the next announcement would be 400 m.
        /// </summary>
        private int _lastMilestoneBucket;
        /// <summary>
        /// Compared with snap.Segment to raise segment_changed or summit_reached. It is overwritten
        /// on every sample, including with "Unknown".
        /// </summary>
        private string _prevSegment = "Unknown";
        /// <summary>
        /// Latched while climbing at 14% total stamina or less. It is released by landing on the
        /// ground, which emits near_miss, or it is cleared in the airport or while dead or passed
        /// out.
        /// </summary>
        private bool _wasClimbingLowStamina;
        /// <summary>
        /// Per-status values from the previous in-game sample. The current value minus these gives
        /// the per-sample deltas that drive the heavy_bump and ouch_moment edges.
        /// </summary>
        private float _prevInjury;
        private float _prevPoison;
        private float _prevThorns;
        private float _prevSpores;
        private float _prevHot;
        private float _prevCold;

        // 本次倒地是否已发出过 passed_out
        private bool _passedOutEdgeEmittedThisCollapse;

        // 「持续恶化」外部化播报：记录本次倒地刚发生时的临时项 StatusSum 基线
        private float _collapseStartTempSum;
        /// <summary>
        /// -1 means no worsening streak is running. Otherwise it holds the unscaled time at which
        /// hazard_worsening was first seen in the current collapse.
        /// </summary>
        private float _collapseWorseningSince = -1f;
        /// <summary>
        /// Unscaled-time deadline for the delayed passed_out edge; it only matters while
        /// _pendingPassedOutEmit is true.
        /// </summary>
        private float _pendingPassedOutEmitAt;
        private bool _pendingPassedOutEmit;
        /// <summary>
        /// Keeps collapse_worsening to at most one event per collapse.
        /// </summary>
        private bool _worseningAlertSentThisCollapse;

        /// <summary>
        /// Keyed by actor number, or by -(index+1) when the actor is unknown. Both dictionaries are
        /// rebuilt from scratch after every comparison, so players who leave drop out.
        /// </summary>
        private readonly Dictionary<int, bool> _prevTeammateDown = new Dictionary<int, bool>();
        private readonly Dictionary<int, bool> _prevTeammateDead = new Dictionary<int, bool>();

        /// <summary>最近一次已采集完成的结构化快照。</summary>
        public GameStateSnapshot LastSnapshot { get; private set; }

        /// <summary>
        /// Only stores the logger. All edge state starts in the not-yet-seeded condition, so the
        /// first in-game capture emits no edges.
        /// </summary>
        public StateSampler(ManualLogSource log)
        {
            _log = log;
        }

        /// <summary>
        /// 采集当前快照以触发新的必要状态更新。
        /// </summary>
        /// <param name="companionState">陪伴者状态(如情绪倾向), 由调用方提供.</param>
        /// <param name="edges">边沿事件列表(Output).</param>
        /// <param name="detectEdges">是否依循快照生成边沿事件.</param>
        /// <returns>当前世界快照。</returns>
        public GameStateSnapshot Capture(CompanionStateDto companionState, out List<StateEdgeEvent> edges, bool detectEdges = true)
        {
            // The list is always non-null, even when detection is skipped or the player is not in
            // a run.
            edges = new List<StateEdgeEvent>();
            // A null companion state is replaced with an empty DTO so consumers can always
            // dereference Companion.
            GameStateSnapshot snap = new GameStateSnapshot { Companion = companionState ?? new CompanionStateDto() };

            // 获取场景名称
            try
            {
                // An invalid scene gives an empty name; if the call throws, Scene keeps whatever
                // the snapshot initialises it to.
                var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                snap.Scene = scene.IsValid() ? scene.name : string.Empty;
            }
            catch { }

            // 构建多人连接状态、正在游戏中的区域 / 高度 / 生物群落等信息
            FillMultiplayer(snap.Multiplayer);
            // Runs before the in-game check, so ascent, run time, segment and biome can be filled
            // even from the main menu.
            FillMapInfo(snap);

            Character local = TryGetLocalCharacter();
            // With no usable local character, the snapshot is marked out of game with a null
            // Player, and teammates are not read at all.
            if (local == null || local.data == null)
            {
                snap.InGame = false;
                snap.Player = null;
                // LastSnapshot is updated on both return paths, so it always holds the result of
                // the latest call.
                LastSnapshot = snap;
                // The reset happens only when detectEdges is true. An out-of-game capture with
                // detection off leaves the edge memory as it was.
                if (detectEdges)
                {
                    // 退出局内（返回主菜单）后清理状态，避免下次进局误触发假边沿
                    ResetInGameEdgeState();
                }
                return snap;
            }

            snap.InGame = true;
            // Read in its own guard; if inAirport throws, InAirport keeps its default.
            try { snap.InAirport = local.inAirport; } catch { }

            // ===== 结算/终局检测 =====
            snap.InEndScreen = IsEndScreenOrRunEnded(local, out string endReason);
            // IsEndScreenOrRunEnded sets detail to empty when it returns false, so the reason is
            // empty whenever InEndScreen is false.
            snap.EndScreenReason = endReason ?? string.Empty;

            // The Photon actor number filled above becomes the fallback when the character's own
            // view owner cannot be read.
            snap.Player = ReadPlayerState(local, snap.Multiplayer.ActorNumber);
            ReadTeammates(local, snap.Teammates);

            if (detectEdges)
            {
                // Must run after ReadPlayerState and ReadTeammates, because it compares both the
                // player and teammate lists against the stored baselines.
                DetectEdges(snap, edges);
            }
            LastSnapshot = snap;
            return snap;
        }

        /// <summary>
        /// 判定游戏内形象与气泡当前是否不可用，并给出可读原因。
        /// </summary>
        public static bool TryGetCompanionInGameBlockReason(CompanionController companion, out string reason, out bool isEndScreen)
        {
            // Both outputs are set up front so every return path leaves them defined.
            isEndScreen = false;
            reason = null;

            Character local = TryGetLocalCharacter();
            // Checked before the null-character test because the end-screen probe accepts a null
            // character. The end-screen reason therefore wins even while the character is
            // unavailable.
            if (IsEndScreenOrRunEnded(local, out string endReason))
            {
                isEndScreen = true;
                reason = "当前游戏已结束并处于结算界面（" + endReason + "），游戏内实体与气泡已隐藏停用。";
                return true;
            }

            // The checks run in a fixed order and the first match supplies the reason. If none
            // match, the method returns false with a null reason.
            if (local == null || local.data == null)
            {
                reason = "当前不在《PEAK》局内（处于主菜单或场景加载中），游戏内实体不可见，气泡不可用。";
                return true;
            }

            // Reached only inside a live run, so a missing controller is reported separately from
            // the menu or loading case.
            if (companion == null)
            {
                reason = "游戏内形象控制器尚未就绪，游戏内气泡暂不可用。";
                return true;
            }

            // 逝者模式：已牺牲且与玩家融为一体（至点燃下一处篝火前游戏内不可见）
            if (companion.MergedWithPlayer)
            {
                reason = "已牺牲实体与玩家融为一体（至点燃下一处篝火前游戏内不可见，气泡与实体动作暂不可用）。";
                return true;
            }

            // Runs after the merged check, so a merged companion, which is also invisible, gets
            // the more specific message.
            if (!companion.IsVisible)
            {
                reason = "游戏内实体当前处于隐藏/不可见状态，游戏内气泡不可用。";
                return true;
            }

            // false means the companion and bubble are usable, and reason stays null.
            return false;
        }

        /// <summary>
        /// 判定当前游戏局是否已经结束并进入结算界面（或全员阵亡、即将进入结算）。
        /// 调试预览与过场进行中视为仍在局内。
        /// </summary>
        /// <param name="local">已取得的本地角色（避免重复查询；可为 null）</param>
        /// <param name="detail">供日志/AI 参考的可读原因</param>
        public static bool IsEndScreenOrRunEnded(Character local, out string detail)
        {
            // Stays empty whenever the method returns false.
            detail = string.Empty;

            // ---- 调试预览中：仍视为局内 ----
            if (CutsceneCompanionDirector.Instance != null && CutsceneCompanionDirector.Instance.IsDebugPreviewActive)
            {
                // An active debug preview short-circuits everything, even an open end screen.
                return false;
            }

            // ---- 终局结算：EndScreen 或登机/结算确认界面 ----
            try
            {
                // The static instance is preferred; GUIManager's reference is used only when it is
                // null.
                EndScreen endScreen = EndScreen.instance;
                if (endScreen == null && GUIManager.instance != null)
                {
                    endScreen = GUIManager.instance.endScreen;
                }
                if (endScreen != null)
                {
                    // The waiting-for-players panel counts as the end screen even when isOpen is
                    // false.
                    bool waitingPanel = endScreen.WaitingForPlayersUI != null &&
                        endScreen.WaitingForPlayersUI.gameObject.activeInHierarchy;
                    // The screen counts as shown if it is open, if the waiting panel is up, or if
                    // its object is active and it either has no canvas group or its alpha is above
                    // 0.05 (for example while it is fading in).
                    if (endScreen.isOpen || waitingPanel ||
                        (endScreen.gameObject.activeInHierarchy &&
                         (endScreen.canvasGroup == null || endScreen.canvasGroup.alpha > 0.05f)))
                    {
                        // The reason is chosen in priority order: waiting panel, all-dead banner,
                        // any of the three win banners, then a generic label.
                        if (waitingPanel)
                        {
                            detail = "登机/结算确认页（等待玩家点击确认）";
                        }
                        else if (endScreen.deadBanner != null && endScreen.deadBanner.activeInHierarchy)
                        {
                            detail = "全员阵亡结算页";
                        }
                        else if ((endScreen.peakBanner != null && endScreen.peakBanner.activeInHierarchy) ||
                                 (endScreen.miniWinBanner != null && endScreen.miniWinBanner.activeInHierarchy) ||
                                 (endScreen.yourFriendsWonBanner != null && endScreen.yourFriendsWonBanner.activeInHierarchy))
                        {
                            detail = "登顶胜利结算页";
                        }
                        else
                        {
                            detail = "本局结算页面";
                        }
                        return true;
                    }
                }
            }
            catch { }

            // ---- 过场进行中：仍在局内 ----
            if (CutsceneCompanionDirector.Instance != null && CutsceneCompanionDirector.Instance.IsCutsceneActive)
            {
                // Sits after the end-screen probe, so a visible end screen still wins over a
                // cutscene. During a cutscene, however, the endgame-counter and all-dead checks
                // below are skipped.
                return false;
            }

            // ---- 终局结算计数器 EndgameCounter：全员阵亡 / 登顶的过渡画面 ----
            try
            {
                // The EndgameCounter transition counts only while its object is active and the
                // matching group's alpha exceeds 0.08.
                EndgameCounter endgame = GUIManager.instance != null ? GUIManager.instance.endgame : null;
                if (endgame != null && endgame.gameObject.activeInHierarchy)
                {
                    // The lose group is checked before the win group, so if both are visible the
                    // run is reported as lost.
                    if (endgame.loseGroup != null && endgame.loseGroup.gameObject.activeInHierarchy &&
                        endgame.loseGroup.alpha > 0.08f)
                    {
                        detail = "全员阵亡结算过渡中";
                        return true;
                    }

                    if (endgame.winGroup != null && endgame.winGroup.gameObject.activeInHierarchy &&
                        endgame.winGroup.alpha > 0.08f)
                    {
                        detail = "全员登顶结算过渡中";
                        return true;
                    }
                }
            }
            catch { }

            // ---- 本地角色已阵亡且无人存活：即将/正在进入结算 ----
            if (local != null && local.data != null && !local.inAirport && local.data.dead)
            {
                // This path is considered only when the local character is dead and outside the
                // airport. If NobodyIsAlive throws, the method falls through to false.
                try
                {
                    if (FallLethalityEstimator.NobodyIsAlive(local, false))
                    {
                        detail = "本局全员已阵亡（即将/正在进入结算页）";
                        return true;
                    }
                }
                catch { }
            }

            return false;
        }

        /// <summary>获取本地玩家的 Character；当前没有处于局内则为 null。</summary>
        public static Character TryGetLocalCharacter()
        {
            // localCharacterExists is checked before localCharacter is read; any exception is
            // turned into null.
            try
            {
                if (Character.localCharacterExists && Character.localCharacter != null)
                {
                    return Character.localCharacter;
                }
            }
            catch { }
            return null;
        }

        /// <summary>读取当前所处地图区域。</summary>
        public static string ResolveSegmentName()
        {
            try
            {
                // Returns the Segment enum's name. DetectEdges treats the same "Unknown" fallback
                // as "no segment" and never raises a segment edge for it.
                if (MapHandler.Exists)
                {
                    Segment seg = MapHandler.CurrentSegmentNumber;
                    return seg.ToString();
                }
            }
            catch { }
            return "Unknown";
        }

        /// <summary>读取当前生物群落。</summary>
        public static string ResolveBiomeName()
        {
            try
            {
                // Needs both MapHandler.Exists and a non-null singleton instance; otherwise, or on
                // any exception, the result is "Unknown".
                if (MapHandler.Exists && Zorro.Core.Singleton<global::MapHandler>.Instance != null)
                {
                    Biome.BiomeType b = Zorro.Core.Singleton<global::MapHandler>.Instance.GetCurrentBiome();
                    return b.ToString();
                }
            }
            catch { }
            return "Unknown";
        }

        // ------------------------------------------------------------------
        // 内部读取
        // ------------------------------------------------------------------
        private void FillMultiplayer(MultiplayerStateDto mp)
        {
            // A single guard covers all four Photon reads, so if one throws, the fields assigned
            // before it keep their values and the rest stay at their defaults.
            try
            {
                mp.Connected = Photon.Pun.PhotonNetwork.IsConnected;
                // An offline-mode room is reported as not in a room.
                mp.InRoom = Photon.Pun.PhotonNetwork.InRoom && !Photon.Pun.PhotonNetwork.OfflineMode;
                // -1 marks a missing local Photon player.
                mp.ActorNumber = Photon.Pun.PhotonNetwork.LocalPlayer != null ? Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber : -1;
                // When PlayerList is null, the count is 1 if in a room and 0 otherwise.
                mp.PlayerCount = Photon.Pun.PhotonNetwork.PlayerList != null
                    ? Photon.Pun.PhotonNetwork.PlayerList.Length
                    : (mp.InRoom ? 1 : 0);
            }
            catch (Exception ex)
            {
                _log?.LogDebug($"[StateSampler] 读取 Photon 状态失败: {ex.Message}");
            }
        }

        private void FillMapInfo(GameStateSnapshot snap)
        {
            // Ascent and run time each have their own guard, so one failing read does not block
            // the other.
            try { snap.Ascent = Ascents.currentAscent; } catch { }
            try
            {
                if (RunManager.Instance != null)
                {
                    // Clamped so a negative elapsed time is reported as 0.
                    snap.RunSeconds = Mathf.Max(0f, RunManager.Instance.TimeSinceRunStarted);
                }
            }
            catch { }
            try
            {
                if (MapHandler.Exists)
                {
                    // The segment can be set without a biome, because the biome also needs the
                    // singleton instance to be non-null.
                    snap.Segment = MapHandler.CurrentSegmentNumber.ToString();
                    if (Zorro.Core.Singleton<global::MapHandler>.Instance != null)
                    {
                        snap.Biome = Zorro.Core.Singleton<global::MapHandler>.Instance.GetCurrentBiome().ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogDebug($"[StateSampler] 读取 MapHandler 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Each engine property is read under its own guard. A failing read leaves that DTO field
        /// at its default while the rest of the player state is still filled.
        /// </summary>
        private PlayerStateDto ReadPlayerState(Character local, int fallbackActorNumber)
        {
            var p = new PlayerStateDto();

            // A blank name, or a read that throws, is replaced by "Player".
            try { p.Name = !string.IsNullOrWhiteSpace(local.characterName) ? local.characterName : "Player"; }
            catch { p.Name = "Player"; }
            try
            {
                // 角色自身的网络 ActorNumber，取不到时回退为 Photon 本地号
                if (local.refs != null && local.refs.view != null && local.refs.view.Owner != null)
                    p.ActorNumber = local.refs.view.Owner.ActorNumber;
                else
                    p.ActorNumber = fallbackActorNumber;
            }
            catch { p.ActorNumber = fallbackActorNumber; }

            Vector3 pos = Vector3.zero;
            // Center is preferred, then transform.position, and finally Vector3.zero if both
            // throw.
            try { pos = local.Center; } catch { try { pos = local.transform.position; } catch { } }
            p.Position = new Vec3Dto { X = Round2(pos.x), Y = Round2(pos.y), Z = Round2(pos.z) };

            // 海拔：优先使用 CharacterStats.heightInMeters
            float altitude = pos.y;
            // Raw world Y is the altitude unless the stats component exists and reports
            // IsInitialized.
            try
            {
                if (local.refs != null && local.refs.stats != null && local.refs.stats.IsInitialized)
                {
                    altitude = local.refs.stats.heightInMeters;
                }
            }
            catch { }
            p.AltitudeMeters = Round1(altitude);

            // Without CharacterData, stamina, movement, collapse and held-item fields all stay at
            // their defaults.
            CharacterData data = local.data;
            if (data != null)
            {
                try { p.Stamina = Round3(data.currentStamina); } catch { }
                try { p.ExtraStamina = Round3(data.extraStamina); } catch { }
                try { p.TotalStamina = Round3(data.TotalStamina); } catch { }
                try { p.IsClimbing = data.isClimbingAnything; } catch { }
                try { p.IsRopeClimbing = data.isRopeClimbing; } catch { }
                try { p.IsVineClimbing = data.isVineClimbing; } catch { }
                try { p.IsGrounded = data.isGrounded; } catch { }
                try { p.FallSeconds = Round2(data.fallSeconds); } catch { }
                // Falling requires being neither grounded nor climbing and being airborne for at
                // least 0.45 s. For example, 0.3 s after stepping off a ledge is not yet a fall.
                try { p.IsFalling = !data.isGrounded && !data.isClimbingAnything && data.fallSeconds >= 0.45f; } catch { }
                try { p.IsInWater = data.isInWater; } catch { }
                try { p.HasParachute = data.hasParachute; } catch { }
                // 离地净距离（攀爬中/正在坠落时测量；着地后保持默认 null）
                try
                {
                    // Ground clearance is measured only while airborne and either climbing or
                    // airborne for more than 0.1 s. On the ground it keeps its default, and the
                    // raycast-hit output is not used.
                    if (!data.isGrounded && (data.isClimbingAnything || data.fallSeconds > 0.1f))
                    {
                        bool raycastHit;
                        float clearance = FallLethalityEstimator.MeasureGroundClearance(local, out raycastHit);
                        p.GroundClearanceMeters = Round1(clearance);
                    }
                }
                catch { }
                try { p.PassedOut = data.passedOut; } catch { }
                try { p.FullyPassedOut = data.fullyPassedOut; } catch { }
                try { p.Dead = data.dead; } catch { }
                try { p.Zombified = data.zombified; } catch { }
                try
                {
                    if (data.currentItem != null)
                    {
                        // The inspector's name is used when available; otherwise the Unity object
                        // name, or empty.
                        p.HeldItemInfo = ItemInspector.InspectItem(data.currentItem, null);
                        p.HeldItem = p.HeldItemInfo != null ? p.HeldItemInfo.Name : (data.currentItem.name ?? string.Empty);
                    }
                }
                catch { }
            }

            try
            {
                CharacterAfflictions aff = local.refs != null ? local.refs.afflictions : null;
                if (aff != null)
                {
                    p.Afflictions = ReadAfflictions(aff);
                    // permanentSum = 永久项；StatusSum - permanentSum = 临时项。
                    // 同时采样 StatusTrendAnalyzer，以便在晕倒时诊断状态是在自愈还是在持续恶化。
                    float permanentSum = FallLethalityEstimator.ComputePermanentStatusSum(local);
                    // The temporary share is StatusSum minus the permanent part, clamped at zero.
                    // For example, a sum of 1.10 with a permanent part of 0.40 gives 0.70.
                    float tempSum = Mathf.Max(0f, p.Afflictions.StatusSum - permanentSum);
                    // The shared trend analyzer is sampled on every capture where afflictions can
                    // be read, whether or not the player is down, and before any diagnosis is
                    // built from it.
                    StatusTrendAnalyzer.Shared.Sample(local);
                    if (p.PassedOut || p.FullyPassedOut)
                    {
                        // 仍在晕迷中：每 tick 更新诊断
                        if (!p.Dead)
                        {
                            // A diagnosis exists only while passed out and alive; otherwise
                            // CollapseDiagnosis keeps its default, which DetectEdges treats as "no
                            // diagnosis".
                            p.CollapseDiagnosis = StatusTrendAnalyzer.Shared.BuildCollapseDiagnosis(local, p.Afflictions, permanentSum, tempSum);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here can leave Afflictions filled but without a diagnosis, since both
                // are assigned inside the same guard.
                _log?.LogDebug($"[StateSampler] 读取 CharacterAfflictions 失败: {ex.Message}");
            }

            try
            {
                // AttachedHazards is replaced only when at least one attachment is found.
                BodyAttachmentSummary attachSummary = BodyAttachmentHelper.Inspect(local);
                if (attachSummary.TotalCount > 0)
                {
                    p.AttachedHazards = attachSummary.ToCompactLabels();
                }
            }
            catch { }

            return p;
        }

        /// <summary>
        /// Each status value is clamped at zero and rounded to three decimals. StatusSum comes
        /// directly from aff.statusSum rather than from adding the ten fields.
        /// </summary>
        internal static AfflictionSnapshot ReadAfflictions(CharacterAfflictions aff)
        {
            var a = new AfflictionSnapshot();
            a.Injury  = Round3(SafeGetStatus(aff, CharacterAfflictions.STATUSTYPE.Injury));
            a.Hunger  = Round3(SafeGetStatus(aff, CharacterAfflictions.STATUSTYPE.Hunger));
            a.Cold    = Round3(SafeGetStatus(aff, CharacterAfflictions.STATUSTYPE.Cold));
            a.Poison  = Round3(SafeGetStatus(aff, CharacterAfflictions.STATUSTYPE.Poison));
            a.Hot     = Round3(SafeGetStatus(aff, CharacterAfflictions.STATUSTYPE.Hot));
            a.Drowsy  = Round3(SafeGetStatus(aff, CharacterAfflictions.STATUSTYPE.Drowsy));
            a.Curse   = Round3(SafeGetStatus(aff, CharacterAfflictions.STATUSTYPE.Cursed));
            a.Weight  = Round3(SafeGetStatus(aff, CharacterAfflictions.STATUSTYPE.Weight));
            a.Thorns  = Round3(SafeGetStatus(aff, CharacterAfflictions.STATUSTYPE.Thorns));
            a.Spores  = Round3(SafeGetStatus(aff, CharacterAfflictions.STATUSTYPE.Spores));
            a.StatusSum = Round3(aff.statusSum);
            return a;
        }

        /// <summary>
        /// Negative readings become 0, and a throwing lookup also yields 0.
        /// </summary>
        private static float SafeGetStatus(CharacterAfflictions aff, CharacterAfflictions.STATUSTYPE type)
        {
            try { return Mathf.Max(0f, aff.GetCurrentStatus(type)); }
            catch { return 0f; }
        }

        /// <summary>
        /// Appends one entry per other human player to the caller's list. It prefers
        /// PlayerHandler's list and falls back to Character.AllCharacters, and returns with nothing
        /// added if both are unavailable.
        /// </summary>
        private void ReadTeammates(Character local, List<TeammateStateDto> result)
        {
            List<Character> all = null;
            try { all = PlayerHandler.GetAllPlayerCharacters(); } catch { }
            if (all == null)
            {
                try { all = Character.AllCharacters; } catch { }
            }
            if (all == null) return;

            Vector3 localPos = Vector3.zero;
            // If Center throws, localPos stays at the origin and teammate distances are measured
            // from there.
            try { localPos = local.Center; } catch { }

            for (int i = 0; i < all.Count; i++)
            {
                Character ch = all[i];
                // The local character itself is skipped by reference here, and again by IsLocal
                // below.
                if (ch == null || ch == local) continue;
                try
                {
                    // Bots and the scoutmaster are excluded, so only human teammates produce
                    // entries and teammate edges.
                    if (ch.IsLocal || ch.isBot || ch.isScoutmaster) continue;

                    // -1 when the view owner is unavailable; the fallback name then becomes
                    // "Teammate#-1".
                    int actor = -1;
                    if (ch.refs != null && ch.refs.view != null && ch.refs.view.Owner != null)
                        actor = ch.refs.view.Owner.ActorNumber;

                    // If Center throws, the outer catch skips this teammate entirely instead of
                    // adding a partial entry.
                    Vector3 pos = ch.Center;
                    float altitude = pos.y;
                    if (ch.refs != null && ch.refs.stats != null && ch.refs.stats.IsInitialized)
                    {
                        altitude = ch.refs.stats.heightInMeters;
                    }

                    float statusSum = 0f;
                    if (ch.refs != null && ch.refs.afflictions != null)
                    {
                        statusSum = ch.refs.afflictions.statusSum;
                    }

                    string heldName = string.Empty;
                    try
                    {
                        if (ch.data != null && ch.data.currentItem != null)
                        {
                            ItemInfoDto info = ItemInspector.InspectItem(ch.data.currentItem, null);
                            heldName = info != null ? info.Name : (ch.data.currentItem.name ?? string.Empty);
                        }
                    }
                    catch { }

                    // Each teammate gets its own list, which is empty rather than null when
                    // nothing is attached.
                    List<string> attachLabels = new List<string>();
                    try
                    {
                        BodyAttachmentSummary attachSummary = BodyAttachmentHelper.Inspect(ch);
                        if (attachSummary.TotalCount > 0)
                        {
                            attachLabels = attachSummary.ToCompactLabels();
                        }
                    }
                    catch { }

                    // PassedOut here merges passedOut and fullyPassedOut, unlike the player DTO,
                    // which keeps them separate.
                    result.Add(new TeammateStateDto
                    {
                        Name = !string.IsNullOrWhiteSpace(ch.characterName) ? ch.characterName : $"Teammate#{actor}",
                        ActorNumber = actor,
                        DistanceMeters = Round1(Vector3.Distance(localPos, pos)),
                        AltitudeMeters = Round1(altitude),
                        IsClimbing = ch.data != null && ch.data.isClimbingAnything,
                        PassedOut = ch.data != null && (ch.data.passedOut || ch.data.fullyPassedOut),
                        Dead = ch.data != null && ch.data.dead,
                        IsGhost = ch.IsGhost,
                        StatusSum = Round3(statusSum),
                        HeldItem = heldName,
                        AttachedHazards = attachLabels
                    });
                }
                catch { }
            }
        }

        // ------------------------------------------------------------------
        // 边沿检测
        // ------------------------------------------------------------------
        private void DetectEdges(GameStateSnapshot snap, List<StateEdgeEvent> edges)
        {
            // Compares this sample with the stored previous one, appends edge events and then
            // commits this sample as the new baseline. It is only called with an in-game snapshot.
            PlayerStateDto p = snap.Player;
            if (p == null) return;

            // Both collapse flags count as "passed out" for every edge decision below.
            bool passedOut = p.PassedOut || p.FullyPassedOut;
            // Low stamina means outside the airport, alive, conscious and at 15% total stamina or
            // less. For example, 0.15 qualifies and 0.16 does not.
            bool lowStamina = !snap.InAirport && p.TotalStamina <= 0.15f && !p.Dead && !passedOut;
            // High affliction means a status sum of 0.72 or more while alive and outside the
            // airport; passing out does not cancel it.
            bool highAffliction = !snap.InAirport && p.Afflictions != null && p.Afflictions.StatusSum >= 0.72f && !p.Dead;

            // Seeding path for the first in-game sample, or the first after leaving a run. It
            // copies the current state and returns without edges, so loading in already dead,
            // falling or collapsed raises nothing.
            if (!_hasPrev || !_prevInGame)
            {
                _hasPrev = true;
                _prevInGame = true;
                _prevInEndScreen = snap.InEndScreen;
                _prevFalling = p.IsFalling;
                _prevPassedOut = passedOut;
                // 若首次检测时角色已处于 passedOut 状态，视为本次倒地已播报过 passed_out，
                // 这样之后角色苏醒时仍能发出「从晕倒中苏醒」边沿。
                _passedOutEdgeEmittedThisCollapse = passedOut;
                _prevDead = p.Dead;
                _prevLowStamina = lowStamina;
                _prevHighAffliction = highAffliction;
                _prevSegment = snap.Segment;
                // The milestone bucket is seeded from the current altitude. For example, joining
                // at 350 m seeds bucket 3, so the first announcement will be 400 m.
                _lastMilestoneBucket = snap.InAirport ? 0 : Mathf.Max(0, Mathf.FloorToInt(p.AltitudeMeters / 100f));
                _wasClimbingLowStamina = false;
                SyncAfflictionBaselines(p.Afflictions);
                SyncTeammateEdgeCache(snap.Teammates);
                return;
            }

            // Set when the death edge already carries the end-screen note, which suppresses a
            // separate end_screen_entered in the same sample.
            bool emittedDeathEdge = false;

            // 死亡 / 复活
            if (p.Dead && !_prevDead)
            {
                // The note is appended only when death and the end screen are detected in the same
                // sample.
                string deathNote = snap.InEndScreen
                    ? "｜【本局已结束并进入结算界面（" + snap.EndScreenReason + "），游戏内实体与气泡已停用】"
                    : string.Empty;
                if (snap.InEndScreen)
                {
                    emittedDeathEdge = true;   // 死亡边沿已带上结算说明，不再单独播报进入结算界面
                }
                edges.Add(Make("died", "high",
                    $"玩家 {p.Name} 阵亡了（海拔 {p.AltitudeMeters}m）{deathNote}",
                    new Dictionary<string, object>
                    {
                        ["altitudeMeters"] = p.AltitudeMeters,
                        ["segment"] = snap.Segment,
                        ["inEndScreen"] = snap.InEndScreen,
                        ["endScreenReason"] = snap.EndScreenReason
                    }));
            }
            else if (!p.Dead && _prevDead)
            {
                // Fires only on a dead-to-alive transition between two consecutive in-game
                // samples.
                edges.Add(Make("revived", "normal", $"玩家 {p.Name} 已复活",
                    new Dictionary<string, object> { ["altitudeMeters"] = p.AltitudeMeters }));
            }

            // 进入结算界面：每局只播报一次
            if (snap.InEndScreen && !_prevInEndScreen && !emittedDeathEdge)
            {
                // Falls back to the generic label when the probe gave no reason.
                string reason = string.IsNullOrEmpty(snap.EndScreenReason) ? "本局结算页面" : snap.EndScreenReason;
                edges.Add(Make("end_screen_entered", "high",
                    $"本局《PEAK》已结束并进入结算界面（{reason}），游戏内实体与气泡已隐藏停用。",
                    new Dictionary<string, object>
                    {
                        ["endScreenReason"] = reason,
                        ["segment"] = snap.Segment,
                        ["altitudeMeters"] = p.AltitudeMeters
                    }));
            }

            // 晕倒了：不可逆真死立即播报，其余情形延迟 1.25s 再播报 passed_out
            if (passedOut && !_prevPassedOut && !p.Dead)
            {
                // On a new collapse, the temporary-sum baseline is recorded and the worsening
                // tracking is cleared.
                _collapseStartTempSum = p.CollapseDiagnosis != null ? p.CollapseDiagnosis.TempStatusSum : 0f;
                _collapseWorseningSince = -1f;   // -1 表示尚未进入「持续恶化」
                _worseningAlertSentThisCollapse = false;
                CollapseDiagnosisDto firstCd = p.CollapseDiagnosis;
                // A permanent_fatal diagnosis is announced at once. Any other diagnosis, or none,
                // waits 1.25 s of unscaled time so a later sample can announce it with a settled
                // diagnosis.
                if (firstCd != null && firstCd.Kind == "permanent_fatal")
                {
                    _pendingPassedOutEmit = false;
                    _passedOutEdgeEmittedThisCollapse = true;
                    EmitPassedOutEdge(p, edges);
                }
                else
                {
                    _pendingPassedOutEmit = true;
                    // For example, a collapse seen at unscaled time 100.0 is announced on the
                    // first sample at or after 101.25, or earlier if the diagnosis turns
                    // permanent_fatal.
                    _pendingPassedOutEmitAt = Time.unscaledTime + 1.25f;
                    _passedOutEdgeEmittedThisCollapse = false;
                }
            }
            else if (passedOut && _prevPassedOut && !p.Dead)
            {
                // 倒地期间：补发延迟的 passed_out，必要时对「持续恶化」发一次外部化播报
                if (_pendingPassedOutEmit)
                {
                    CollapseDiagnosisDto pendDiag = p.CollapseDiagnosis;
                    bool permFatalNow = pendDiag != null && pendDiag.Kind == "permanent_fatal";
                    // The delayed passed_out is sent once the deadline passes, or immediately if
                    // the diagnosis becomes permanent_fatal first.
                    if (permFatalNow || Time.unscaledTime >= _pendingPassedOutEmitAt)
                    {
                        _pendingPassedOutEmit = false;
                        _passedOutEdgeEmittedThisCollapse = true;
                        // The baseline is taken again at emission time, so the worsening rise
                        // below is measured from the moment of the announcement.
                        _collapseStartTempSum = p.CollapseDiagnosis != null ? p.CollapseDiagnosis.TempStatusSum : 0f;
                        // If the diagnosis is already hazard_worsening, the passed_out text
                        // carries the worsening note, so the separate alert is marked as already
                        // sent.
                        _worseningAlertSentThisCollapse = p.CollapseDiagnosis != null
                            && p.CollapseDiagnosis.Kind == "hazard_worsening";
                        EmitPassedOutEdge(p, edges);
                    }
                }
                else if (!snap.InAirport && p.CollapseDiagnosis != null)
                {
                    // Reached only after passed_out has been emitted for this collapse, because a
                    // pending emit takes the branch above.
                    var cd = p.CollapseDiagnosis;
                    bool worsening = cd.Kind == "hazard_worsening";
                    // Rise of the temporary sum since the baseline taken at announcement.
                    float moved = cd.TempStatusSum - _collapseStartTempSum;
                    if (worsening)
                    {
                        if (_collapseWorseningSince < 0f) _collapseWorseningSince = Time.unscaledTime;
                        // The alert fires once, when worsening has lasted at least 2.8 s or the
                        // temporary sum has risen by 0.08 or more. For example, a baseline of 0.30
                        // and a current 0.39 gives a rise of 0.09, which fires even if the streak
                        // just began.
                        if (!_worseningAlertSentThisCollapse && (Time.unscaledTime - _collapseWorseningSince >= 2.8f || moved >= 0.08f))
                        {
                            _worseningAlertSentThisCollapse = true;
                            // Without a named hazard, the text shows the per-second rise, with
                            // negatives clamped to zero. For example, 0.025 per second becomes
                            // "+2.5%/s".
                            string hazardNote = !string.IsNullOrEmpty(cd.RisingHazard) ? cd.RisingHazard : $"临时项+{Mathf.Max(0f, cd.TempStatusDeltaPerSec) * 100f:F1}%/s";
                            edges.Add(Make("collapse_worsening", "high",
                                $"玩家晕倒后状态未回落，正在持续恶化！【危险·持续恶化（未在自愈！）】永久项 {cd.PermanentStatusSum:P0} + 临时项 {cd.TempStatusSum:P0}｜持续受创：{hazardNote}｜死亡倒计时 deathTimer={cd.DeathTimer:P0}（距判死还剩约 {cd.RemainingSeconds:F1}s，绝不会自动苏醒！）",
                                new Dictionary<string, object>
                                {
                                    ["collapseKind"] = cd.Kind,
                                    ["tempStatusTrend"] = cd.TempStatusTrend,
                                    ["risingHazard"] = cd.RisingHazard,
                                    ["deathTimer"] = cd.DeathTimer,
                                    ["remainingSeconds"] = cd.RemainingSeconds
                                }));
                        }
                    }
                    else
                    {
                        // Any other diagnosis restarts the 2.8 s streak clock, but the alert
                        // already sent for this collapse is not re-armed.
                        _collapseWorseningSince = -1f;   // 停止恶化/回落了， reset 监视
                    }
                }
            }

            // 从晕倒中恢复：仅当本次倒地已播报过 passed_out，或刚松开倒地贴贴时才发「恢复清醒」。
            else if (!passedOut && _prevPassedOut && !p.Dead && !_prevDead)
            {
                // Recovery needs the player alive in both this sample and the previous one, so
                // coming back from death is handled by revived instead.
                CompanionController recoveredCompanion = CompanionController.ActiveInstance;
                // Called whenever a companion exists on a recovery transition, including when it
                // is merged; its result picks the wording and is stored in the event data.
                bool releasedCollapseHug = recoveredCompanion != null
                    && recoveredCompanion.ConsumeRecentCollapseHugRelease(4.5f);

                // No event while the companion is merged with the player. Otherwise an event needs
                // either an announced passed_out or a hug release. For example, waking within 1.25
                // s of collapsing, without a hug, emits nothing because passed_out was still
                // pending.
                if (!(recoveredCompanion != null && recoveredCompanion.MergedWithPlayer)
                    && (_passedOutEdgeEmittedThisCollapse || releasedCollapseHug))
                {
                    string afflNote = p.Afflictions != null
                        ? $"（当前负面状态合计 {p.Afflictions.StatusSum:P0}）"
                        : string.Empty;
                    string releaseNote = releasedCollapseHug
                        ? $"玩家 {p.Name} 已从晕倒中苏醒{afflNote}，你已自动松开贴贴返回玩家身旁待命。"
                        : $"玩家 {p.Name} 已从晕倒中苏醒{afflNote}。";
                    // Logged only when the recovery edge is actually emitted.
                    _log?.LogInfo($"[StateSampler] {releaseNote} (releasedHug={releasedCollapseHug})");
                    edges.Add(Make("recovered_from_passout", "high", releaseNote,
                        new Dictionary<string, object>
                        {
                            ["statusSum"] = p.Afflictions != null ? p.Afflictions.StatusSum : 0f,
                            ["altitudeMeters"] = p.AltitudeMeters,
                            ["releasedCollapseHug"] = releasedCollapseHug
                        }));
                }

                // Per-collapse state is cleared whether or not the recovery edge was sent.
                _pendingPassedOutEmit = false;
                _passedOutEdgeEmittedThisCollapse = false;
                _collapseWorseningSince = -1f;
                _worseningAlertSentThisCollapse = false;
            }
            else if (!passedOut || p.Dead)
            {
                _pendingPassedOutEmit = false;
                // 死亡时清除本次倒地的播报标记
                if (p.Dead) { _passedOutEdgeEmittedThisCollapse = false; }
                // The worsening tracking is cleared every time no collapse is in progress.
                _collapseWorseningSince = -1f;
                _worseningAlertSentThisCollapse = false;
            }

            // 失足坠落
            if (p.IsFalling && !_prevFalling && !p.Dead)
            {
                // Fires on the transition into falling, except while dead. The previous flag is
                // updated even while dead.
                edges.Add(Make("fall_started", "normal", $"玩家正在失足坠落（海拔 {p.AltitudeMeters}m）",
                    new Dictionary<string, object> { ["fallSeconds"] = p.FallSeconds, ["altitudeMeters"] = p.AltitudeMeters }));
            }

            // 体力告急
            if (lowStamina && !_prevLowStamina)
            {
                // Fires on each entry into the low-stamina state; recovering above 15% and
                // dropping again fires it again.
                edges.Add(Make("stamina_critical", "normal", $"玩家体力告急（剩余 {p.TotalStamina:P0}）",
                    new Dictionary<string, object> { ["totalStamina"] = p.TotalStamina, ["isClimbing"] = p.IsClimbing }));
            }

            // 高负面状态偏高
            if (highAffliction && !_prevHighAffliction)
            {
                // As with stamina, it fires on each crossing upward into the 0.72 band.
                edges.Add(Make("affliction_warning", "normal", $"玩家负面状态偏高（合计 {p.Afflictions.StatusSum:P0}）",
                    new Dictionary<string, object> { ["statusSum"] = p.Afflictions.StatusSum }));
            }

            // 区域变化（营地过渡 / 登顶）
            if (!string.Equals(snap.Segment, _prevSegment, StringComparison.Ordinal)
                && !string.Equals(snap.Segment, "Unknown", StringComparison.Ordinal))
            {
                // "Peak" in any letter case is reported as summit_reached with high severity.
                // Moves into "Unknown" are ignored, but the baseline still becomes "Unknown", so
                // the next known segment fires again with from set to "Unknown".
                string type = string.Equals(snap.Segment, "Peak", StringComparison.OrdinalIgnoreCase) ? "summit_reached" : "segment_changed";
                edges.Add(Make(type, type == "summit_reached" ? "high" : "normal",
                    $"进入新区域：{snap.Segment}（生物群系：{snap.Biome}）",
                    new Dictionary<string, object> { ["from"] = _prevSegment, ["to"] = snap.Segment, ["biome"] = snap.Biome }));
            }

            // 海拔里程碑
            if (snap.InAirport)
            {
                // In the airport, the milestone bucket is reset to zero so the next climb
                // announces its milestones again.
                _lastMilestoneBucket = 0;
                _wasClimbingLowStamina = false;
            }
            else if (!p.Dead && !passedOut)
            {
                // Milestones are tracked only while alive and conscious; otherwise only the
                // low-stamina latch is cleared.
                int bucket = Mathf.FloorToInt(p.AltitudeMeters / 100f);
                // At most one milestone per sample, jumping straight to the current bucket. For
                // example, with a previous bucket of 2 and an altitude of 430 m, 400 m is
                // announced and 300 m is skipped.
                if (bucket >= 1 && bucket > _lastMilestoneBucket)
                {
                    _lastMilestoneBucket = bucket;
                    edges.Add(Make("altitude_milestone", "normal",
                        $"玩家已攀升突破海拔 {bucket * 100}m（当前区域：{snap.Segment} / {snap.Biome}，实际海拔 {p.AltitudeMeters:F0}m）",
                        new Dictionary<string, object> { ["milestoneMeters"] = bucket * 100, ["altitudeMeters"] = p.AltitudeMeters, ["segment"] = snap.Segment }));
                }
                else if (p.AltitudeMeters < (_lastMilestoneBucket - 1) * 100f)
                {
                    // The milestone re-arms only after dropping below the bucket beneath the last
                    // one. For example, with the last milestone at 500 m, going below 400 m to 380
                    // m sets bucket 3, so climbing back to 400 m announces it again.
                    _lastMilestoneBucket = Mathf.Max(0, bucket);
                }

                // ---- 惊险体验边沿 ----
                // 1) 惊险攀爬：攀爬中体力几近耗尽(≤14%)，随后成功回到落脚点 → near_miss
                if (p.IsClimbing && p.TotalStamina <= 0.14f)
                {
                    // The latch stays set until a grounded sample. Dying or passing out first
                    // clears it through the final else branch instead.
                    _wasClimbingLowStamina = true;
                }
                else if (p.IsGrounded && _wasClimbingLowStamina)
                {
                    // This ledge near_miss can fire in the same sample as the injury-based
                    // near_miss below.
                    _wasClimbingLowStamina = false;
                    edges.Add(Make("near_miss", "normal",
                        $"玩家刚在体力仅剩一丝的惊险状态下成功攀上落脚点（海拔 {p.AltitudeMeters:F0}m，剩余体力 {p.TotalStamina:P0}）",
                        new Dictionary<string, object> { ["kind"] = "low_stamina_ledge", ["altitudeMeters"] = p.AltitudeMeters }));
                }
                // 2) 与上次快照比较伤势/中毒/扎刺/孢子/灼热/寒冷的增量
                if (p.Afflictions != null)
                {
                    // Deltas are measured against the previous sample, and the baselines are
                    // refreshed on every in-game sample, including in the airport, while dead or
                    // while collapsed. Each delta is therefore a per-sample jump, not a running
                    // total.
                    float dInjury = p.Afflictions.Injury - _prevInjury;
                    float dPoison = p.Afflictions.Poison - _prevPoison;
                    float dThorns = p.Afflictions.Thorns - _prevThorns;
                    float dSpores = p.Afflictions.Spores - _prevSpores;
                    float dHot = p.Afflictions.Hot - _prevHot;
                    float dCold = p.Afflictions.Cold - _prevCold;
                    // The else-if chain allows at most one affliction event per sample, in the
                    // order injury, poison, thorns, spores, heat, cold. For example, injury rising
                    // from 0.10 to 0.30 gives +0.20 and a heavy_bump, even if poison also rose.
                    if (dInjury >= 0.18f)
                    {
                        edges.Add(Make("near_miss", "normal",
                            $"玩家刚重重摔/撞了一下但撑住了没晕倒（新增伤势 +{dInjury:P0}，当前伤势 {p.Afflictions.Injury:P0}）",
                            new Dictionary<string, object> { ["kind"] = "heavy_bump", ["deltaInjury"] = Round3(dInjury), ["injury"] = p.Afflictions.Injury }));
                    }
                    else if (dPoison >= 0.12f)
                    {
                        edges.Add(Make("ouch_moment", "normal",
                            $"玩家刚刚中了毒！（新增中毒 +{dPoison:P0}，当前中毒 {p.Afflictions.Poison:P0}）",
                            new Dictionary<string, object> { ["kind"] = "poison", ["value"] = p.Afflictions.Poison }));
                    }
                    else if (dThorns >= 0.10f)
                    {
                        edges.Add(Make("ouch_moment", "normal",
                            $"玩家刚刚被尖刺/荆棘扎到了！（当前扎刺 {p.Afflictions.Thorns:P0}）",
                            new Dictionary<string, object> { ["kind"] = "thorns", ["value"] = p.Afflictions.Thorns }));
                    }
                    else if (dSpores >= 0.12f)
                    {
                        edges.Add(Make("ouch_moment", "normal",
                            $"玩家刚刚沾染了孢子毒雾！（当前孢子 {p.Afflictions.Spores:P0}）",
                            new Dictionary<string, object> { ["kind"] = "spores", ["value"] = p.Afflictions.Spores }));
                    }
                    else if (dHot >= 0.18f)
                    {
                        edges.Add(Make("ouch_moment", "normal",
                            $"玩家刚刚被高温/岩浆烤了一下！（当前灼热 {p.Afflictions.Hot:P0}）",
                            new Dictionary<string, object> { ["kind"] = "hot", ["value"] = p.Afflictions.Hot }));
                    }
                    else if (dCold >= 0.22f)
                    {
                        edges.Add(Make("ouch_moment", "normal",
                            $"寒潮袭来，玩家体温骤降！（当前寒冷 {p.Afflictions.Cold:P0}）",
                            new Dictionary<string, object> { ["kind"] = "cold", ["value"] = p.Afflictions.Cold }));
                    }
                }
            }
            else
            {
                // Dead or passed out: the near-miss latch is dropped so a later landing does not
                // count as a narrow escape.
                _wasClimbingLowStamina = false;
            }

            // 队友 晕倒 / 死亡
            for (int i = 0; i < snap.Teammates.Count; i++)
            {
                TeammateStateDto t = snap.Teammates[i];
                // Uses the same key scheme as SyncTeammateEdgeCache. Index-based keys for unknown
                // actors follow list position, so they only match if the order is unchanged.
                int key = t.ActorNumber >= 0 ? t.ActorNumber : -(i + 1);
                // A missing key counts as "not down" and "not dead", so a teammate first seen
                // already dead or down raises an edge on that sample.
                bool wasDown = _prevTeammateDown.TryGetValue(key, out bool down) && down;
                bool wasDead = _prevTeammateDead.TryGetValue(key, out bool dead) && dead;

                // A death takes priority over a collapse in the same sample, and teammate_down is
                // only raised for a living teammate.
                if (t.Dead && !wasDead)
                {
                    edges.Add(Make("teammate_died", "high", $"队友 {t.Name} 阵亡了（距离 {t.DistanceMeters}m）",
                        new Dictionary<string, object> { ["teammate"] = t.Name, ["actorNumber"] = t.ActorNumber, ["distanceMeters"] = t.DistanceMeters }));
                }
                else if (t.PassedOut && !wasDown && !t.Dead)
                {
                    edges.Add(Make("teammate_down", "normal", $"队友 {t.Name} 晕倒了（距离 {t.DistanceMeters}m）",
                        new Dictionary<string, object> { ["teammate"] = t.Name, ["actorNumber"] = t.ActorNumber, ["distanceMeters"] = t.DistanceMeters }));
                }
            }
            // The teammate cache is rebuilt only after all comparisons above have used the
            // previous values.
            SyncTeammateEdgeCache(snap.Teammates);

            // The player baselines are committed last, so every comparison above saw the previous
            // sample.
            _prevInEndScreen = snap.InEndScreen;
            _prevFalling = p.IsFalling;
            _prevPassedOut = passedOut;
            _prevDead = p.Dead;
            _prevLowStamina = lowStamina;
            _prevHighAffliction = highAffliction;
            _prevSegment = snap.Segment;
            SyncAfflictionBaselines(p.Afflictions);
        }

        /// <summary>
        /// A null snapshot zeroes all six baselines, so after a reset the first deltas are measured
        /// from zero.
        /// </summary>
        private void SyncAfflictionBaselines(AfflictionSnapshot aff)
        {
            if (aff == null)
            {
                _prevInjury = 0f; _prevPoison = 0f; _prevThorns = 0f; _prevSpores = 0f; _prevHot = 0f; _prevCold = 0f;
                return;
            }
            _prevInjury = aff.Injury;
            _prevPoison = aff.Poison;
            _prevThorns = aff.Thorns;
            _prevSpores = aff.Spores;
            _prevHot = aff.Hot;
            _prevCold = aff.Cold;
        }

        /// <summary>
        /// Clears and refills both dictionaries from the current list, so only the teammates
        /// present in this sample are remembered.
        /// </summary>
        private void SyncTeammateEdgeCache(List<TeammateStateDto> teammates)
        {
            _prevTeammateDown.Clear();
            _prevTeammateDead.Clear();
            for (int i = 0; i < teammates.Count; i++)
            {
                TeammateStateDto t = teammates[i];
                int key = t.ActorNumber >= 0 ? t.ActorNumber : -(i + 1);
                _prevTeammateDown[key] = t.PassedOut;
                _prevTeammateDead[key] = t.Dead;
            }
        }

        /// <summary>
        /// Clearing _prevInGame makes the next in-game DetectEdges reseed instead of comparing. It
        /// also resets the shared StatusTrendAnalyzer, which other users of that shared instance
        /// will see.
        /// </summary>
        private void ResetInGameEdgeState()
        {
            _prevInGame = false;
            _prevInEndScreen = false;
            _prevFalling = false;
            _prevPassedOut = false;
            _prevDead = false;
            _prevLowStamina = false;
            _prevHighAffliction = false;
            _lastMilestoneBucket = 0;
            _wasClimbingLowStamina = false;
            _pendingPassedOutEmit = false;
            _passedOutEdgeEmittedThisCollapse = false;
            _collapseWorseningSince = -1f;
            _worseningAlertSentThisCollapse = false;
            StatusTrendAnalyzer.Shared.Reset();
            SyncAfflictionBaselines(null);
            _prevTeammateDown.Clear();
            _prevTeammateDead.Clear();
        }

        /// <summary>
        /// The event data falls back to "unknown" for the kind and "stable" for the trend when
        /// there is no diagnosis.
        /// </summary>
        private static void EmitPassedOutEdge(PlayerStateDto p, List<StateEdgeEvent> edges)
        {
            string statusNote = FormatCollapseEdgeNote(p.CollapseDiagnosis);
            edges.Add(Make("passed_out", "high", $"玩家 {p.Name} 晕倒了（负面状态合计 {p.Afflictions.StatusSum:P0}{statusNote}）",
                new Dictionary<string, object>
                {
                    ["statusSum"] = p.Afflictions.StatusSum,
                    ["altitudeMeters"] = p.AltitudeMeters,
                    ["collapseKind"] = p.CollapseDiagnosis != null ? p.CollapseDiagnosis.Kind : "unknown",
                    ["tempStatusTrend"] = p.CollapseDiagnosis != null ? p.CollapseDiagnosis.TempStatusTrend : "stable"
                }));
        }

        /// <summary>
        /// 将倒地诊断写进 passed_out 事件文案。
        /// </summary>
        private static string FormatCollapseEdgeNote(CollapseDiagnosisDto cd)
        {
            // Without a diagnosis, no note is appended to the passed_out text.
            if (cd == null) return string.Empty;
            // The trend text adds an explicit plus sign when rising, so 0.012 per second reads
            // "+1.2%/s". A falling rate is usually negative and prints its own minus sign.
            string trendPart = cd.TempStatusTrend == "rising"
                ? $"↑上涨({(cd.TempStatusDeltaPerSec >= 0f ? "+" : "")}{cd.TempStatusDeltaPerSec * 100f:F1}%/s)"
                : cd.TempStatusTrend == "falling" ? $"↓回落({cd.TempStatusDeltaPerSec * 100f:F1}%/s)" : "—平稳(0.0%/s)";
            // permanent_fatal returns early and never carries the hug hint.
            if (cd.Kind == "permanent_fatal")
            {
                return $"｜【不可逆真死】永久项 {cd.PermanentStatusSum:P0} >= 100%，无法自然苏醒｜死亡倒计时距判死约 {cd.RemainingSeconds:F1}s";
            }
            // The hug hint is added to the remaining kinds only when the diagnosis lists
            // hug-rescuable statuses.
            string hugHint = !string.IsNullOrEmpty(cd.HugRescuableLabels)
                ? "｜可主动贴贴救助：玩家含可消退的" + cd.HugRescuableLabels + "（非真死），可自主决定是否调 peak_move(mode=\"hug\") 主动贴贴助其消退苏醒"
                : string.Empty;
            if (cd.Kind == "hazard_worsening")
            {
                // A named rising hazard is preferred; otherwise the trend text is shown.
                string rising = !string.IsNullOrEmpty(cd.RisingHazard) ? cd.RisingHazard : trendPart;
                return $"｜【危险·持续恶化（未在自愈！）】永久项 {cd.PermanentStatusSum:P0} + 临时项 {cd.TempStatusSum:P0}｜持续受创：{rising}｜死亡倒计时距判死约 {cd.RemainingSeconds:F0}s{hugHint}";
            }

            if (cd.Kind == "recovering")
            {
                string estNote = string.Empty;
                if (cd.EstimatedRecoverSeconds.HasValue)
                {
                    // The recovery estimate is compared with the remaining death time. For
                    // example, an estimate of 12 s against 8 s remaining selects the warning
                    // variant.
                    estNote = cd.EstimatedRecoverSeconds.Value > cd.RemainingSeconds
                        ? $"，预计自愈约 {cd.EstimatedRecoverSeconds.Value:F1}s 后跌破 100%（注意：慢于死线，未必来得及！）"
                        : $"，预计自愈约 {cd.EstimatedRecoverSeconds.Value:F1}s 后跌破 100%";
                }
                return $"｜【正在回落·可自愈】永久项 {cd.PermanentStatusSum:P0} + 临时项 {cd.TempStatusSum:P0}｜临时项趋势：{trendPart}{estNote}｜死亡倒计时距判死约 {cd.RemainingSeconds:F0}s{hugHint}";
            }

            if (cd.Kind == "cooldown_pending")
            {
                // Shows the remaining cooldown when known; otherwise a generic waiting message.
                string coolNote = cd.CooldownRemainingSeconds.HasValue
                    ? $"已离开伤害源，约 {cd.CooldownRemainingSeconds.Value:F1}s 后进入自然消退"
                    : "已离开伤害源，正等待原生消退冷却结束";
                string estNote = string.Empty;
                if (cd.EstimatedRecoverSeconds.HasValue)
                {
                    // Same comparison as in the recovering branch, but the estimate here covers
                    // the cooldown plus natural decay.
                    estNote = cd.EstimatedRecoverSeconds.Value > cd.RemainingSeconds
                        ? $"（预计总计约 {cd.EstimatedRecoverSeconds.Value:F1}s 后醒，注意慢于死线！）"
                        : $"（预计总计约 {cd.EstimatedRecoverSeconds.Value:F1}s 后苏醒）";
                }
                return $"｜【已离源·待自然回落】永久项 {cd.PermanentStatusSum:P0} + 临时项 {cd.TempStatusSum:P0}｜{coolNote}{estNote}｜死亡倒计时距判死约 {cd.RemainingSeconds:F0}s{hugHint}";
            }

            // Used for any other Kind, such as a stalled trend, and warns that no decay does not
            // mean recovery.
            return $"｜【晕倒·未见回落（尚不能判定会自愈）】永久项 {cd.PermanentStatusSum:P0} + 临时项 {cd.TempStatusSum:P0}｜临时项趋势：{trendPart}｜死亡倒计时距判死约 {cd.RemainingSeconds:F0}s（注意：停滞不等于会自愈，若处于雾寒或棘刺可能无法及时自愈）{hugHint}";
        }

        // ------------------------------------------------------------------
        private static StateEdgeEvent Make(string type, string severity, string summary, Dictionary<string, object> data)
        {
            // Wraps the four values into one event without copying or validating them.
            return new StateEdgeEvent { EdgeType = type, Severity = severity, Summary = summary, Data = data };
        }

        /// <summary>
        /// Each helper rounds through Math.Round on a double and casts back to float, so the
        /// results are close to, not exactly, the decimal value.
        /// </summary>
        private static float Round1(float v) { return (float)Math.Round(v, 1); }
        private static float Round2(float v) { return (float)Math.Round(v, 2); }
        private static float Round3(float v) { return (float)Math.Round(v, 3); }
    }
}
