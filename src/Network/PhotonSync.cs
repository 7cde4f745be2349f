/*
 * Mirrors each player's companion across a Photon room by sending custom events and rebuilding
 * remote companions as local proxy objects. Every packet is an object array that starts with a
 * magic string, a version byte and a subtype byte, and all packets share one configurable event
 * code. Update drives the timed sends: capability heartbeats, pose snapshots and sacrifice-mark
 * keep-alives. Local companion events push bubbles, emotes, hit stuns, hide/reveal and mark
 * changes as they happen. OnEvent checks the header and then branches on subtype: capability masks
 * fill a per-actor table that gates master-client requests, master requests go to MasterItemRelay,
 * acknowledgements complete pending callbacks by request id, and everything else reaches a
 * per-actor RemoteCompanionProxy. Room-scoped tables are cleared when the room is left, when an
 * actor leaves, when the master switches, on scene load and on destroy.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using PeakCompanion.Config;
using PeakCompanion.Core;
using PeakCompanion.Audio;
using PeakCompanion.Visual;
using PeakCompanion.UI;

namespace PeakCompanion.Network
{
    /// <summary>
    /// 联机伴侣同步组件（拍平 RaiseEvent 方案）。
    ///
    /// 数据面（本事件）完全与语音通道解耦：
    /// 1. 事件码（cfg.SafePhotonEventCode）+ PacketMagic="PKCP" + PacketVersion=1 签名；
    /// 2. SubType=1 姿态包：(magic, ver, type, x, y, z, yaw, name, visualMode, expression, scale, r, g, b, ...)；
    /// 3. SubType=2 气泡：(magic, ver, type(2), text, expression, durationSec(0=默认), name) 可靠通道发送；
    /// 4. SubType=3 动作：(magic, ver, type(3), emote, duration)；
    /// 5. 只在线上房间 (IsInOnlineRoom) 广播；离线/未就绪短路；
    /// 6. 自己收到自己的事件靠 Sender 跳过；理论上 Dispatch 本就不投递给自己，这里加一层 actor 双保险。
    ///
    /// 附带能力：
    /// - OnPlayerLeftRoom 清理断线玩家的代理；
    /// - 场景切换重置所有代理与远端创可贴；
    /// - SubType=5 伴侣隐藏：短时间宽限窗口内忽略姿态快照；SubType=18 重新现身：结束宽限窗口；
    /// - SubType=6 牺牲标记：远端创可贴视觉；
    /// - SubType=7 解粘：按 PhotonView 解粘；
    /// - SubType=8/9/10 语音 ADPCM 分片 / 受击眩晕 / 远端命中请求；
    /// - SubType=11 能力位：仅允许已安装同 mod 的房客解释增强事件。
    /// </summary>
    public sealed class PhotonSync : MonoBehaviour, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>当前有效的同步组件实例（供补丁/控制器层查询）。</summary>
        public static PhotonSync Instance { get; private set; }


        // ════════════ 事件负载签名 / 子类型 ════════════
        private const string PacketMagic = "PKCP";
        /// <summary>
        /// The receiver drops any packet whose version byte differs, so changing this value stops
        /// this client from talking to clients that still send the old value.
        /// </summary>
        private const byte PacketVersion = 1;

        /// <summary>
        /// OnEvent branches on these exact byte values, so each one must stay unique and identical
        /// on every client; the receiver also requires the subtype slot to arrive as a boxed byte.
        /// </summary>
        private const byte SubTypePose = 1;
        private const byte SubTypeBubble = 2;
        private const byte SubTypeEmote = 3;
        private const byte SubTypeHide = 5;
        private const byte SubTypeSacrificeMark = 6;
        private const byte SubTypeUnstickItem = 7;
        private const byte SubTypeVoiceChunk = 8;
        private const byte SubTypeHitStun = 9;
        private const byte SubTypeRemoteHitRequest = 10;
        private const byte SubTypeCapabilities = 11;
        private const byte SubTypeMasterBagGiveOrSwap = 12;
        private const byte SubTypeMasterBagGiveAck = 13;
        private const byte SubTypeMasterSpawnItem = 14;
        private const byte SubTypeMasterPrankControl = 15;
        private const byte SubTypeClearWebRequest = 16;
        private const byte SubTypeQuicksaveBagSync = 17;
        private const byte SubTypeReveal = 18;
        private const byte SubTypeMasterConsumeFakeItem = 20;
        private const byte SubTypeMasterConsumeFakeItemAck = 21;
        private const byte SubTypeLightState = 22;
        private const byte SubTypeMasterWarpPlayer = 23;

        // 能力位：平台层按位判断对端是否支持对应的同步分支；AllCapabilities 为自身能力位全集。
        public const int CapItemRelay = 1;
        /// <summary>
        /// These are bit flags checked as (caps &amp; mask) == mask, so a request that needs
        /// several bits succeeds only when the peer announced all of them.
        /// </summary>
        public const int CapQuicksaveSync = 2;
        public const int CapWebClear = 4;
        public const int CapPrankRelay = 8;
        public const int CapFakeItemConsume = 16;
        public const int CapLightSync = 32;
        public const int CapWarpRelay = 64;
        /// <summary>
        /// 127 is 1+2+4+8+16+32+64, every flag above; a new flag must be added here too, or this
        /// client never announces it.
        /// </summary>
        public const int AllCapabilities = 127; // 上述能力位全集
        /// <summary>
        /// Operation codes carried in the byte slot [3] of a SubType=17 packet; the receiver maps
        /// them to inventory save, load and destroy calls and ignores any other value.
        /// </summary>
        public const byte QuicksaveOpSave = 0;
        public const byte QuicksaveOpLoad = 1;
        public const byte QuicksaveOpDestroy = 2;

        /// <summary>
        /// Assigned in Initialize; Update, OnEvent and the send paths return early or fail quietly
        /// while the config is still null.
        /// </summary>
        private CompanionConfig _config;
        private CompanionController _localCompanion;
        private ManualLogSource _log;

        /// <summary>
        /// Unscaled-time deadline for the next pose snapshot; Update sends once the time passes and
        /// moves the deadline forward by 1/hz.
        /// </summary>
        private float _nextPoseBroadcastTime;
        /// <summary>
        /// Deadline for the next four-second sacrifice-mark keep-alive, which is sent only while
        /// the local mark is active.
        /// </summary>
        private float _nextMarkHeartbeatTime;
        /// <summary>
        /// Deadline for the next capability announcement; setting it to zero forces a send on the
        /// next Update after room entry, a player joining, a master switch or a scene load.
        /// </summary>
        private float _nextCapHeartbeatTime;
        /// <summary>
        /// Remembers the previous frame's room state so that room entry and exit are each handled
        /// once, on the frame the state changes.
        /// </summary>
        private bool _wasInRoom;
        /// <summary>
        /// Set only after AddCallbackTarget succeeds; it keeps the callback target from being added
        /// twice and tells OnDestroy whether to remove it.
        /// </summary>
        private bool _registered;
        /// <summary>已装载本 mod 的远端 ActorNumber → 能力位掩码。只有握手到的对象允许要求做同控改动。</summary>
        private readonly Dictionary<int, int> _moddedActorCaps = new Dictionary<int, int>();
        /// <summary>远端“已隐藏”收到后短时间内的宽限时间；窗口内到达的普通姿态快照一律忽略。</summary>
        private readonly Dictionary<int, float> _hiddenActorsUntil = new Dictionary<int, float>();

        /// <summary>
        /// One proxy per remote actor number. Each proxy is a standalone GameObject, so every path
        /// that drops an entry must also destroy the GameObject.
        /// </summary>
        private readonly Dictionary<int, RemoteCompanionProxy> _remotes = new Dictionary<int, RemoteCompanionProxy>();
        /// <summary>远端牺牲标记创可贴状态。</summary>
        private readonly Dictionary<int, RemoteSacrificeMarkEntry> _remoteMarks = new Dictionary<int, RemoteSacrificeMarkEntry>();

        /// <summary>
        /// Built in Initialize; it handles the master-side work for item, prank, fake-item and warp
        /// requests and is cleared on room exit, master switch and scene load.
        /// </summary>
        private MasterItemRelay _masterRelay;
        /// <summary>
        /// Bumped for every voice broadcast, so receivers can tell chunks of a new utterance from
        /// those of the one it replaced.
        /// </summary>
        private int _voiceSessionSeq;
        /// <summary>
        /// Request ids start at 1 because of the pre-increment. They are unique only per sender,
        /// which is enough because acks are matched against this client's own pending tables.
        /// </summary>
        private int _bagGiveReqSeq;
        private int _fakeConsumeReqSeq;
        /// <summary>
        /// Pending requests keyed by request id. Each entry ends once: resolved by its ack, failed
        /// by the deadline check, or failed in bulk when the room or master changes.
        /// </summary>
        private readonly Dictionary<int, PendingBagGiveOp> _pendingBagGiveOps = new Dictionary<int, PendingBagGiveOp>();
        private readonly Dictionary<int, PendingFakeConsumeOp> _pendingFakeConsumeOps = new Dictionary<int, PendingFakeConsumeOp>();
        /// <summary>
        /// Callback state for a bag give/swap request: OnComplete receives (ok, added) from the
        /// master's ack, or (false, false) on timeout or bulk failure.
        /// </summary>
        private sealed class PendingBagGiveOp
        {
            public int ReqId;
            public float Deadline;
            public Action<bool /*ok*/, bool /*added*/> OnComplete;
        }
        /// <summary>
        /// Callback state for a fake-item consume request: OnComplete receives (ok, viewId) from
        /// the ack, or (false, -1) on timeout or bulk failure.
        /// </summary>
        private sealed class PendingFakeConsumeOp
        {
            public int ReqId;
            public float Deadline;
            public Action<bool /*ok*/, int /*spawnedViewId*/> OnComplete;
        }
        /// <summary>
        /// Handle of the one active voice stream; a new voice broadcast stops it before starting
        /// its own.
        /// </summary>
        private Coroutine _voiceStreamRoutine;

        /// <summary>
        /// Outgoing voice is resampled to 12 kHz. At IMA-ADPCM's four bits per sample, one
        /// 8192-byte chunk holds about 16384 samples, roughly 1.37 seconds.
        /// </summary>
        private const int VoiceBroadcastSampleRate = 12000;
        private const int VoiceChunkBytes = 8192;
        /// <summary>
        /// Caps a single utterance at 24 chunks, about 196608 ADPCM bytes or roughly 33 seconds at
        /// 12 kHz. The value is also passed to the resampler.
        /// </summary>
        private const int MaxVoiceChunks = 24;

        /// <summary>远端牺牲标记创可贴状态条目。</summary>
        private sealed class RemoteSacrificeMarkEntry
        {
            /// <summary>
            /// Visual is created with isLocalPlayer false and disposed when the entry is removed.
            /// LastSeenTime is refreshed by each incoming mark packet and compared against the
            /// 15-second expiry in TickRemoteMarks.
            /// </summary>
            public SacrificeMarkVisual Visual;
            public bool IsMergedPhase;
            public Color Color;
            public float LastSeenTime;
        }

        /// <summary>房间内是否具备广播条件。</summary>
        public bool IsInOnlineRoom
        {
            // All three flags must hold. Excluding OfflineMode keeps a local offline session from
            // sending events, and any exception from Photon is read as not online.
            get
            {
                try
                {
                    return PhotonNetwork.IsConnected && PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
                }
                catch
                {
                    return false;
                }
            }
        }

        #region 生命周期

        /// <summary>
        /// 当前房间主机（MasterClient）是否安装并启用了本 mod，且具备 requiredCapMask 指定的能力位。
        /// 「请求房主落地」链路只在此条件满足时才往返——对没装 mod 的房主，请求必然打水漂。
        /// </summary>
        public bool IsMasterClientModded(int requiredCapMask = CapItemRelay)
        {
            // The check fails when not online or when sync is disabled, so callers fall back to
            // local handling instead of sending requests the master would never answer.
            if (!IsInOnlineRoom || _config == null || !_config.EnablePhotonSync.Value)
            {
                return false;
            }

            try
            {
                // The local master counts as modded without checking the mask.
                if (PhotonNetwork.IsMasterClient)
                {
                    return true;
                }

                // The master must have announced capabilities first. For example, a cached mask of
                // 127 with required mask 8 gives 127&8=8, so true; a cached mask of 1 gives 0, so
                // false. A master with no heartbeat received yet gives false.
                Photon.Realtime.Player master = PhotonNetwork.MasterClient;
                return master != null
                    && _moddedActorCaps.TryGetValue(master.ActorNumber, out int caps)
                    && (caps & requiredCapMask) == requiredCapMask;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>指定 actor（未必是房主）是否握手到本 mod 且具备指定能力位。</summary>
        public bool IsActorModded(int actorNumber, int requiredCapMask = CapItemRelay)
        {
            // Actor numbers of zero or less never belong to a player, so they are rejected before
            // any lookup.
            if (actorNumber <= 0 || !IsInOnlineRoom || _config == null || !_config.EnablePhotonSync.Value)
            {
                return false;
            }

            try
            {
                // The local actor always counts as modded, because this client is the one asking.
                Photon.Realtime.Player local = PhotonNetwork.LocalPlayer;
                if (local != null && local.ActorNumber == actorNumber)
                {
                    return true;
                }

                return _moddedActorCaps.TryGetValue(actorNumber, out int caps)
                    && (caps & requiredCapMask) == requiredCapMask;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>插件壳在创建组件后调用初始化。</summary>
        public void Initialize(CompanionConfig config, CompanionController localCompanion, ManualLogSource log)
        {
            // Each call replaces the static instance; OnDestroy clears it only if it still points
            // at this component.
            Instance = this;
            _config = config;
            _localCompanion = localCompanion;
            _log = log;
            // The relay receives this component for two of its constructor parameters.
            _masterRelay = new MasterItemRelay(this, this, _log);

            // 订阅本地伴侣事件：气泡与动作
            if (_localCompanion != null)
            {
                // Each subscription here has a matching unsubscribe in OnDestroy; keep the pairs
                // in step, or the companion keeps invoking handlers on a destroyed component.
                _localCompanion.OnSpoken += BroadcastBubble;
                _localCompanion.OnEmoteTriggered += BroadcastEmote;

                // 本地受击眩晕物理事件广播。
                _localCompanion.OnStunnedPhysicsTriggered += BroadcastHitStun;

                // 伴侣消失 → 房客侧隐藏；重新现身 → 房客侧恢复显示；牺牲标记变化 → 房客侧远端创可贴视觉。
                if (_localCompanion.RescueDirector != null)
                {
                    // These subscriptions happen only when RescueDirector already exists at
                    // Initialize; they are not retried later.
                    _localCompanion.RescueDirector.OnCompanionVanishedInWorld += BroadcastHide;
                    _localCompanion.RescueDirector.OnCompanionRevealedInWorld += BroadcastReveal;
                    _localCompanion.RescueDirector.OnSacrificeMarkChanged += BroadcastSacrificeMark;
                }
            }

            // 场景切换：代理的父节点会被销毁，需要重置状态（下一帧重新挂载）
            SceneManager.sceneLoaded += HandleSceneLoaded;

            // Registration comes last, so Photon callbacks can only arrive after the config,
            // companion and relay fields are set.
            RegisterCallbacks();
        }

        private void RegisterCallbacks()
        {
            // Repeated calls return here, so the target is added to Photon at most once.
            if (_registered)
            {
                return;
            }

            try
            {
                // 注册 OnEvent 与房间回调。
                PhotonNetwork.AddCallbackTarget(this);
                // Left false when AddCallbackTarget throws; the component then receives no events
                // and OnDestroy skips the removal.
                _registered = true;
            }
            catch (Exception e)
            {
                _log?.LogWarning($"[PhotonSync] 注册 Photon 回调失败（已降级为纯本地模式）: {e.Message}");
            }
        }

        /// <summary>是否可以广播当前帧的本地姿态（综合开关 + 在线 + 已就绪）。</summary>
        private bool CanBroadcast()
        {
            // The pose, bubble, emote, hit-stun and voice paths need both the master Enabled
            // switch and EnablePhotonSync, plus a local companion.
            if (_config == null || !_config.Enabled.Value || !_config.EnablePhotonSync.Value || _localCompanion == null)
            {
                return false;
            }

            // 尚未挂载/进入关卡时本地伴侣会被隐藏，此时纯粹发镜像姿态没意义
            if (!_localCompanion.IsVisible)
            {
                // A hidden local companion blocks all of these sends, including voice chunks that
                // are still waiting in the stream coroutine.
                return false;
            }

            return IsInOnlineRoom;
        }

        private void Update()
        {
            // Nothing runs until Initialize has supplied the config.
            if (_config == null)
            {
                return;
            }

            if (!IsInOnlineRoom)
            {
                // Runs once on the frame the room is left, clearing proxies, marks, capability and
                // hide tables, relay state, and failing any pending requests.
                if (_wasInRoom)
                {
                    _wasInRoom = false;
                    ResetRoomScopedState();
                }
                else
                {
                    // 房间外也要把陈旧代理清空（例如房客被踢）
                    if (_remotes.Count > 0)
                    {
                        // While outside a room, any proxy or mark that was still created, for
                        // example by a late event, is cleared on the next frame.
                        ClearAllRemotes();
                    }

                    if (_remoteMarks.Count > 0)
                    {
                        ClearRemoteMarks();
                    }
                }

                return;
            }

            if (!_wasInRoom)
            {
                // First frame in a room: the zero deadline makes this frame send capabilities, so
                // peers learn this client's mask without waiting a full interval.
                _wasInRoom = true;
                // 进入房间后立即补一次能力位心跳
                _nextCapHeartbeatTime = 0f;
            }

            if (_config.EnablePhotonSync.Value && Time.unscaledTime >= _nextCapHeartbeatTime)
            {
                // The master repeats every 4 seconds and guests every 6, and a repeat runs even
                // when peers already know the mask.
                _nextCapHeartbeatTime = Time.unscaledTime + (PhotonNetwork.IsMasterClient ? 4f : 6f);
                BroadcastCapabilities();
            }

            if (CanBroadcast() && Time.unscaledTime >= _nextPoseBroadcastTime)
            {
                // 伴侣处于 StunnedPhysics 时把发送频率抬到至少 20 Hz，
                // 让远端镜像紧跟本端真实姿态（缓解回弹）。
                float hz = Mathf.Clamp(_config.PhotonSyncHz.Value, 1f, 20f);
                if (_localCompanion != null
                    && _localCompanion.InteractionState == CompanionInteractionState.StunnedPhysics)
                {
                    hz = Mathf.Max(hz, 20f);
                }
                // The deadline is set from the current time, not the previous deadline, so a long
                // frame delays the next send instead of causing a burst.
                _nextPoseBroadcastTime = Time.unscaledTime + (1f / hz);
                BroadcastPose();
            }

            // 本地牺牲标记保活心跳（每 4 秒），丢包/迟到者也能恢复远端视觉。
            if (_config.Enabled.Value && _config.EnablePhotonSync.Value
                && _localCompanion != null && _localCompanion.RescueDirector != null
                && _localCompanion.RescueDirector.HasActiveSacrificeMark
                && Time.unscaledTime >= _nextMarkHeartbeatTime)
            {
                // Four seconds sits well under the receiver's 15-second expiry, so about three
                // keep-alives can be lost before a remote mark is dropped.
                _nextMarkHeartbeatTime = Time.unscaledTime + 4f;
                BroadcastSacrificeMark(
                    true,
                    _localCompanion.RescueDirector.SacrificeMarkIsMergedPhase,
                    _localCompanion.CurrentBaseColor);
            }

            // Housekeeping runs every online frame even when nothing is sent: request timeouts
            // first, then relay maintenance, then proxy and remote-mark ticks.
            TickPendingBagGiveTimeouts();
            _masterRelay?.TickMaintenance();
            TickAndPruneRemotes();
            TickRemoteMarks(Time.deltaTime);
        }

        #endregion

        #region 广播

        private void BroadcastPose()
        {
            try
            {
                // The companion supplies the position to send, plus the mover rotation and a
                // frozen-grab flag from out parameters.
                Vector3 pos = _localCompanion.GetNetworkBroadcastPose(out Quaternion moverRotation, out bool frozenGrabHold);
                _localCompanion.GetNetworkLightSyncState(out bool lightLit, out ushort lightItemId);
                // Only the Euler Y angle goes in slot [6]. The full rotation is appended later at
                // [14]-[17] for receivers that read the longer layout.
                float yaw = moverRotation.eulerAngles.y;

                // 末尾追加外观字段（向前兼容：接收端按长度判断，缺失时置默认）：
                // [11]Color r,[12]Color g,[13]Color b,[14-17]Mover quaternion,[18]frozenGrabHold
                // [19]LightLit,[20]LightItemId
                Color c = _localCompanion.CurrentBaseColor;
                // The receiver decides by array length: at least 10 items for the base pose, 11
                // for scale, 14 for colour, 18 for rotation, 19 for the frozen-grab flag and 21
                // for light state. New fields can only be appended.
                object[] content = new object[]
                {
                    PacketMagic,                                           // [0]
                    PacketVersion,                                         // [1]
                    SubTypePose,                                           // [2]
                    pos.x, pos.y, pos.z,                                   // [3]-[5]
                    yaw,                                                   // [6]
                    Loc.Name,                                              // [7]
                    _localCompanion.ActiveVisualMode ?? "placeholder",     // [8]
                    _localCompanion.CurrentExpression ?? "neutral",        // [9]
                    _config.CompanionScale.Value,                          // [10]
                    c.r, c.g, c.b,                                         // [11]-[13] base color
                    moverRotation.x, moverRotation.y, moverRotation.z, moverRotation.w,
                    frozenGrabHold,                                        // [18]
                    lightLit,
                    (int)lightItemId,
                };

                // DoNotCache keeps the server from replaying old snapshots to players who join
                // later; they wait for the next live send instead.
                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others,
                    CachingOption = EventCaching.DoNotCache,
                };

                // 姿态走不可靠通道：丢一帧无所谓，下一帧会补上
                PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendUnreliable);
            }
            catch (Exception e)
            {
                // Send failures are logged only with verbose logging on; otherwise a failed
                // snapshot is skipped and the next interval sends a new one.
                if (_config.VerboseLogging.Value)
                {
                    _log?.LogDebug($"[PhotonSync] 广播位姿失败: {e.Message}");
                }
            }
        }

        /// <summary>广播本地受击眩晕事件。
        /// 独立于 SubTypePose 拍平字段：可靠通道发送（丢一次会让远端无法进入眩晕分支）。</summary>
        public void BroadcastHitStun(Vector3 pos, Vector3 launchVel, Vector3 angVel, float durationSec, string ailmentKind)
        {
            // Uses the same visibility and online gate as the pose snapshot.
            if (!CanBroadcast())
            {
                return;
            }

            try
            {
                // The duration is clamped before sending: 0.5 s goes out as 1.5 s, 20 s as 14 s.
                // The 14 fields match the receiver's length check of at least 14.
                object[] content = new object[]
                {
                    PacketMagic,                      // [0]
                    PacketVersion,                    // [1]
                    SubTypeHitStun,                   // [2]
                    pos.x, pos.y, pos.z,              // [3]-[5]
                    launchVel.x, launchVel.y, launchVel.z, // [6]-[8]
                    angVel.x, angVel.y, angVel.z,          // [9]-[11]
                    Mathf.Clamp(durationSec, 1.5f, 14f),   // [12]（上限 14）
                    ailmentKind ?? "bonked",          // [13]
                };

                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others,
                    CachingOption = EventCaching.DoNotCache,
                };

                PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                if (_config.VerboseLogging.Value)
                {
                    _log?.LogDebug($"[PhotonSync] 广播受击眩晕事件失败: {e.Message}");
                }
            }
        }

        /// <summary>远端物品命中：冲击体向伴侣拥有者发起命中请求（SubType=10）；拥有者在
        /// <see cref="CompanionPrankController.ApplyNetworkPredictedHit"/> 内裁决。</summary>
        internal void SendRemoteHitRequest(
            int targetOwnerActorNr,
            Vector3 impactPos,
            Vector3 launchVel,
            Vector3 angVel,
            string itemName,
            string itemKind,
            float impactSpeed,
            string throwerName)
        {
            // Only EnablePhotonSync and room state are checked, not CanBroadcast, so a hit request
            // goes out even when the local companion is hidden or the master Enabled switch is
            // off.
            if (_config == null || !_config.EnablePhotonSync.Value) return;
            if (targetOwnerActorNr <= 0) return;
            try
            {
                if (!PhotonNetwork.IsConnected || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
                {
                    return;
                }

                // The layout has 16 slots, which matches the receiver's length check of at least
                // 16. Null names fall back to the same defaults the receiver applies.
                object[] content = new object[]
                {
                    PacketMagic,
                    PacketVersion,
                    SubTypeRemoteHitRequest,             // [2] SubType=10
                    impactPos.x, impactPos.y, impactPos.z,
                    launchVel.x, launchVel.y, launchVel.z,
                    angVel.x, angVel.y, angVel.z,
                    itemName ?? "道具",                  // [12] 显示名
                    itemKind ?? "bonked",                // [13] 触发器种类
                    impactSpeed,                         // [14] 冲击体自算相对速率（拥有者复核后采纳）
                    throwerName ?? string.Empty,         // [15] 冲击体 Thrower 名（显示用）
                };

                // TargetActors sends the packet only to the owner of the hit companion, so no
                // other guest processes it.
                RaiseEventOptions options = new RaiseEventOptions
                {
                    TargetActors = new[] { targetOwnerActorNr },
                    CachingOption = EventCaching.DoNotCache,
                };

                PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                if (_config.VerboseLogging.Value)
                {
                    _log?.LogDebug($"[PhotonSync] 发送远端伴侣命中预判请求失败: {e.Message}");
                }
            }
        }

        /// <summary>广播一条伴侣气泡（可靠通道；durationSec 为 null 表示由房客侧自行计算驻留）。</summary>
        public void BroadcastBubble(string text, string expression, float? durationSec)
        {
            // Blank or whitespace-only text is never sent.
            if (!CanBroadcast() || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            try
            {
                // A null duration travels as 0. The receiver treats any value of 0.5 or less as
                // "use the default", so an explicit 0.3 s also becomes the default duration.
                object[] content = new object[]
                {
                    PacketMagic,                   // [0]
                    PacketVersion,                 // [1]
                    SubTypeBubble,                 // [2]
                    text,                          // [3]
                    expression ?? "neutral",       // [4]
                    durationSec ?? 0f,             // [5] 0 表示使用默认（气泡层自行按长度算）
                    Loc.Name                       // [6] 发送端名称
                };

                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others,
                    CachingOption = EventCaching.DoNotCache,
                };

                PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                if (_config.VerboseLogging.Value)
                {
                    _log?.LogDebug($"[PhotonSync] 广播气泡失败: {e.Message}");
                }
            }
        }

        /// <summary>广播一次非语言动作（可靠通道）。</summary>
        public void BroadcastEmote(string emote, float durationSec)
        {
            // Blank emote names are dropped; the receiver falls back to "hop" only when the slot
            // is not a string.
            if (!CanBroadcast() || string.IsNullOrWhiteSpace(emote))
            {
                return;
            }

            try
            {
                object[] content = new object[]
                {
                    PacketMagic,   // [0]
                    PacketVersion, // [1]
                    SubTypeEmote,  // [2]
                    emote,         // [3]
                    durationSec    // [4]
                };

                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others,
                    CachingOption = EventCaching.DoNotCache,
                };

                PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                if (_config.VerboseLogging.Value)
                {
                    _log?.LogDebug($"[PhotonSync] 广播动作失败: {e.Message}");
                }
            }
        }

        /// <summary>
        /// 广播伴侣语音 WAV。解码、重采样、IMA-ADPCM 编码后分片，由协程逐片可靠发送。
        /// 新语音会替换旧广播协程，避免远端把旧语音和新语音拼在一起。
        ///
        /// ADPCM 不追求极致语音质量，但相比 16-bit PCM 减少 75% 体积。
        /// </summary>
        public void BroadcastVoiceWav(byte[] wavBytes)
        {
            // 44 bytes is the size of a canonical WAV header, so shorter input cannot hold any
            // samples.
            if (!CanBroadcast() || wavBytes == null || wavBytes.Length < 44)
            {
                return;
            }

            try
            {
                // Decoding yields float samples plus the channel count and sample rate, which the
                // resampler needs next.
                if (!CompanionVoiceOutput.TryDecodePcm16Wav(wavBytes, out float[] floats, out int channels, out int srcRate, out string decodeDetail))
                {
                    if (_config.VerboseLogging.Value)
                    {
                        _log?.LogDebug($"[PhotonSync] 广播语音解码失败: {decodeDetail}");
                    }
                    return;
                }

                // The result is 16-bit PCM at 12 kHz; an empty result ends the broadcast without
                // stopping any stream already running.
                short[] pcm = AdpcmCodec.DownmixAndResampleToPcm16(
                    floats, channels, srcRate, VoiceBroadcastSampleRate, MaxVoiceChunks);
                if (pcm == null || pcm.Length == 0)
                {
                    return;
                }

                // The ADPCM bytes are what get split into chunks; the PCM length travels
                // separately so the receiver knows the sample count.
                byte[] adpcm = AdpcmCodec.EncodeImaAdpcm(pcm);
                if (adpcm == null || adpcm.Length == 0)
                {
                    return;
                }

                // Ceiling division: 20000 bytes gives (20000+8191)/8192 = 3 chunks, the last
                // holding 3616 bytes.
                int totalChunks = (adpcm.Length + VoiceChunkBytes - 1) / VoiceChunkBytes;
                // Past 24 chunks, the remaining ADPCM bytes are not sent.
                if (totalChunks > MaxVoiceChunks)
                {
                    totalChunks = MaxVoiceChunks;
                }

                // Stopping the old coroutine drops its unsent chunks. The handle is nulled here
                // because a stopped coroutine never reaches its own clearing line.
                if (_voiceStreamRoutine != null)
                {
                    StopCoroutine(_voiceStreamRoutine);
                    _voiceStreamRoutine = null;
                }

                // The new session id makes receivers start a fresh utterance instead of merging
                // chunks from the old one.
                int sessionId = ++_voiceSessionSeq;
                _voiceStreamRoutine = StartCoroutine(
                    StreamVoiceChunksRoutine(sessionId, VoiceBroadcastSampleRate, pcm.Length, adpcm, totalChunks));
            }
            catch (Exception e)
            {
                if (_config.VerboseLogging.Value)
                {
                    _log?.LogDebug($"[PhotonSync] 广播伴侣语音失败: {e.Message}");
                }
            }
        }

        private IEnumerator StreamVoiceChunksRoutine(
            int sessionId,
            int sampleRate,
            int totalSampleCount,
            byte[] adpcm,
            int totalChunks)
        {
            RaiseEventOptions options = new RaiseEventOptions
            {
                Receivers = ReceiverGroup.Others,
                CachingOption = EventCaching.DoNotCache,
            };

            // CanBroadcast is checked again before each chunk, so leaving the room or hiding the
            // companion ends the stream early.
            for (int chunkIndex = 0; chunkIndex < totalChunks && CanBroadcast(); chunkIndex++)
            {
                // Example with 3 chunks over 20000 bytes: offsets 0, 8192 and 16384, lengths 8192,
                // 8192 and 3616.
                int offset = chunkIndex * VoiceChunkBytes;
                int len = Mathf.Min(VoiceChunkBytes, adpcm.Length - offset);
                if (len <= 0)
                {
                    break;
                }

                // Each chunk gets its own array of exactly len bytes, so the final, shorter chunk
                // carries no padding.
                byte[] chunk = new byte[len];
                Buffer.BlockCopy(adpcm, offset, chunk, 0, len);

                // Nine slots: session, index, total, rate and sample count, then the bytes at [8].
                // The receiver requires at least 9 items and a byte array at [8].
                object[] content = new object[]
                {
                    PacketMagic,
                    PacketVersion,
                    SubTypeVoiceChunk,
                    sessionId,
                    chunkIndex,
                    totalChunks,
                    sampleRate,
                    totalSampleCount,
                    chunk
                };

                try
                {
                    PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
                }
                catch (Exception e)
                {
                    if (_config.VerboseLogging.Value)
                    {
                        _log?.LogDebug($"[PhotonSync] 发送语音分片 {chunkIndex + 1}/{totalChunks} 失败: {e.Message}");
                    }
                    // After a send failure the remaining chunks are abandoned, since the receiver
                    // could not complete the utterance anyway.
                    break;
                }

                // A 22 ms real-time gap separates chunks, with none after the last; 24 chunks
                // therefore take about 23 × 22 ms ≈ 0.5 s to send.
                if (chunkIndex + 1 < totalChunks)
                {
                    yield return new WaitForSecondsRealtime(0.022f);
                }
            }

            // Reached only when the loop finishes or breaks, not when another broadcast stopped
            // this coroutine.
            _voiceStreamRoutine = null;
        }

        /// <summary>伴侣消失时广播给房客（房客侧隐藏代理并进入宽限窗口；可靠通道）。</summary>
        public void BroadcastHide()
        {
            // Unlike CanBroadcast, this skips the master Enabled switch and the visibility check,
            // so the hide notice still goes out when the companion is not visible.
            if (_config == null || !_config.EnablePhotonSync.Value)
            {
                return;
            }

            try
            {
                if (!PhotonNetwork.IsConnected || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
                {
                    return;
                }

                // The header alone is enough: the receiver acts on the sender's actor number.
                object[] content = new object[] { PacketMagic, PacketVersion, SubTypeHide };
                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others,
                    CachingOption = EventCaching.DoNotCache,
                };
                PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>广播牺牲标记状态，用于远端创可贴视觉（可靠通道）。</summary>
        public void BroadcastSacrificeMark(bool active, bool isMergedPhase, Color color)
        {
            // Called both from RescueDirector events and from the four-second keep-alive in
            // Update; it skips the visibility gate that pose snapshots use.
            if (_config == null || !_config.EnablePhotonSync.Value)
            {
                return;
            }

            try
            {
                if (!PhotonNetwork.IsConnected || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
                {
                    return;
                }

                // Eight slots, matching the receiver's length check of at least 8. The receiver
                // clamps each colour component to 0..1 and forces alpha to 1.
                object[] content = new object[]
                {
                    PacketMagic,         // [0]
                    PacketVersion,       // [1]
                    SubTypeSacrificeMark,// [2]
                    active,              // [3]
                    isMergedPhase,       // [4]
                    color.r,             // [5]
                    color.g,             // [6]
                    color.b              // [7]
                };

                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others,
                    CachingOption = EventCaching.DoNotCache,
                };

                PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>SubType=7：广播解粘请求（按 PhotonView 目标解；可靠通道）。</summary>
        public void BroadcastUnstickItem(int itemViewId)
        {
            // View ids of zero or less are rejected before any network check, matching the
            // receiver's own guard.
            if (_config == null || !_config.EnablePhotonSync.Value || itemViewId <= 0)
            {
                return;
            }

            try
            {
                if (!IsInOnlineRoom)
                {
                    return;
                }

                // Every other client looks up the sticky item with this PhotonView id and unsticks
                // only that one.
                object[] content = new object[]
                {
                    PacketMagic,         // [0]
                    PacketVersion,       // [1]
                    SubTypeUnstickItem,  // [2]
                    itemViewId           // [3]
                };

                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others,
                    CachingOption = EventCaching.DoNotCache,
                };

                PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>
        /// 能力位播报：让同房 PKCP 客户端知道本端具备哪些增强收包能力（可靠通道）。
        /// 房主每 4 秒、房客每 6 秒重播。未装 mod 看不见此事件 → 永久原版收包。
        /// </summary>
        private void BroadcastCapabilities()
        {
            // Any client with sync enabled announces itself, master or guest, so every peer can
            // check every other peer's mask.
            if (_config == null || !_config.EnablePhotonSync.Value || !IsInOnlineRoom)
            {
                return;
            }

            try
            {
                // The full mask is always sent; receivers store it as is, replacing any earlier
                // value for this sender.
                object[] content = new object[]
                {
                    PacketMagic,
                    PacketVersion,
                    SubTypeCapabilities,
                    AllCapabilities
                };

                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others,
                    CachingOption = EventCaching.DoNotCache
                };

                PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>伴侣重新现身时广播给房客，结束房客侧的宽限窗口（可靠通道）。</summary>
        public void BroadcastReveal()
        {
            // Receivers drop the sender's hide grace window on this packet, so the next pose
            // snapshot shows the proxy again without waiting 2.8 seconds.
            if (_config == null || !_config.EnablePhotonSync.Value || !IsInOnlineRoom)
            {
                return;
            }

            try
            {
                object[] content = new object[] { PacketMagic, PacketVersion, SubTypeReveal };
                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others,
                    CachingOption = EventCaching.DoNotCache
                };
                PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>广播伴侣灯具状态（可靠通道）。</summary>
        public void BroadcastLightState(bool lit, ushort itemId)
        {
            // Dedicated light packets make the receiver play sound effects; the light state
            // carried in pose snapshots applies silently.
            if (_config == null || !_config.EnablePhotonSync.Value || !IsInOnlineRoom)
            {
                return;
            }

            try
            {
                // The item id is widened to int for transport; the receiver clamps it to 0..65535
                // and casts it back to ushort.
                object[] content = new object[]
                {
                    PacketMagic,
                    PacketVersion,
                    SubTypeLightState,
                    lit,
                    (int)itemId
                };
                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others,
                    CachingOption = EventCaching.DoNotCache
                };
                PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>
        /// 非房主时，请求房主原子完成「取出/互换物品」；随包携带序列化的 ItemInstanceData。
        /// 房主处理后回 ACK；超时视为失败。
        /// </summary>
        public bool RequestMasterBagGiveOrSwap(
            ushort giveItemId,
            ItemInstanceData giveData,
            Vector3 dropFallbackPos,
            bool clearHotbarFirst,
            byte clearSlotIdx,
            Action<bool, bool> onComplete)
        {
            // Only a guest whose master announced CapItemRelay sends this; the master itself and
            // unmodded masters get false and handle the item locally.
            if (!IsInOnlineRoom || PhotonNetwork.IsMasterClient || !IsMasterClientModded(CapItemRelay))
            {
                return false;
            }

            try
            {
                // The id is taken before the send, so a failed send uses up a number; ids never
                // repeat within this component's lifetime.
                int reqId = ++_bagGiveReqSeq;
                byte[] payload = CompanionBagPersistence.SerializeItemDataBytes(giveData, _log);
                // Eleven slots, matching the master's check of at least 11; [5] carries the
                // serialized item data as a byte array.
                object[] content = new object[]
                {
                    PacketMagic,
                    PacketVersion,
                    SubTypeMasterBagGiveOrSwap,
                    reqId,
                    (int)giveItemId,
                    payload,
                    dropFallbackPos.x, dropFallbackPos.y, dropFallbackPos.z,
                    clearHotbarFirst,
                    clearSlotIdx
                };
                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.MasterClient,
                    CachingOption = EventCaching.DoNotCache
                };
                // When RaiseEvent reports failure, nothing is registered and the caller's callback
                // is never invoked.
                if (!PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable))
                {
                    return false;
                }

                // With a null callback no pending entry exists, so a later ack for this id is
                // ignored.
                if (onComplete != null)
                {
                    // The master has 3.5 seconds of unscaled time to answer before
                    // TickPendingBagGiveTimeouts reports (false, false).
                    _pendingBagGiveOps[reqId] = new PendingBagGiveOp
                    {
                        ReqId = reqId,
                        Deadline = Time.unscaledTime + 3.5f,
                        OnComplete = onComplete
                    };
                }
                return true;
            }
            catch (Exception e)
            {
                _log?.LogWarning($"[PhotonSync] 发送房主原子取出/互换请求失败: {e.Message}");
                return false;
            }
        }

        internal void SendMasterBagGiveAck(int targetActorNr, int reqId, bool ok, bool addedToSlot)
        {
            // Called on the master by the relay; the ack goes only to the requesting actor, and
            // its reqId is matched against that client's pending table.
            if (!IsInOnlineRoom || targetActorNr <= 0) return;
            try
            {
                object[] content = new object[] { PacketMagic, PacketVersion, SubTypeMasterBagGiveAck, reqId, ok, addedToSlot };
                RaiseEventOptions options = new RaiseEventOptions
                {
                    TargetActors = new[] { targetActorNr },
                    CachingOption = EventCaching.DoNotCache
                };
                PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>
        /// 请求房主在主机本地生成房间物品：房主按包内 mode 解释附带参数，
        /// 生成的房间对象由主机持有 PhotonView，自然同步给全员。
        /// </summary>
        public bool RequestMasterSpawnItem(
            byte mode,
            int itemId,
            string prefabName,
            ItemInstanceData data,
            Vector3 pos,
            Quaternion rot,
            Vector3 vec1,
            Vector3 vec2,
            int intParam1 = 0,
            int intParam2 = 0,
            float floatParam1 = 0f,
            float floatParam2 = 0f,
            bool boolParam1 = false,
            bool boolParam2 = false)
        {
            if (!IsInOnlineRoom || PhotonNetwork.IsMasterClient || !IsMasterClientModded(CapItemRelay))
            {
                return false;
            }

            try
            {
                // Missing item data is sent as an empty array instead of null, so slot [6] always
                // holds a byte array.
                byte[] payload = data != null
                    ? CompanionBagPersistence.SerializeItemDataBytes(data, _log)
                    : Array.Empty<byte>();
                // Twenty-six slots in fixed order: mode, item id, prefab name, data, position
                // [7]-[9], rotation [10]-[13], vec1, vec2, two ints, two floats, two bools. The
                // master requires at least 26.
                object[] content = new object[]
                {
                    PacketMagic,
                    PacketVersion,
                    SubTypeMasterSpawnItem,
                    mode,
                    itemId,
                    prefabName ?? string.Empty,
                    payload,
                    pos.x, pos.y, pos.z,
                    rot.x, rot.y, rot.z, rot.w,
                    vec1.x, vec1.y, vec1.z,
                    vec2.x, vec2.y, vec2.z,
                    intParam1,
                    intParam2,
                    floatParam1,
                    floatParam2,
                    boolParam1,
                    boolParam2
                };
                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.MasterClient,
                    CachingOption = EventCaching.DoNotCache
                };
                return PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                _log?.LogWarning($"[PhotonSync] 发送房主生成房间物品请求失败 (mode={mode}): {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// 非房主时，把恶作剧物品的动作阶段交给房主执行；主机按同 viewId 定位自己的对象。
        /// phase 为 1 时走不可靠通道，其余走可靠通道。
        /// </summary>
        public bool SendMasterPrankControl(
            byte phase,
            int itemViewId,
            Vector3 pos,
            Quaternion rot,
            Vector3 launchVel,
            Vector3 angVel,
            int throwerViewId = -1,
            bool aimedAtOwnerNullThrower = false,
            bool lightDynamite = false)
        {
            // 需要房主具备 Prank 能力位。
            if (!IsInOnlineRoom || PhotonNetwork.IsMasterClient || itemViewId <= 0 || !IsMasterClientModded(CapPrankRelay))
            {
                // Unlike the spawn and bag requests, this one needs the master's CapPrankRelay
                // bit, not CapItemRelay.
                return false;
            }

            try
            {
                // Twenty-one slots, matching the master's check of at least 21; [18]-[20] hold the
                // thrower view id and the two flags.
                object[] content = new object[]
                {
                    PacketMagic,
                    PacketVersion,
                    SubTypeMasterPrankControl,
                    phase,
                    itemViewId,
                    pos.x, pos.y, pos.z,
                    rot.x, rot.y, rot.z, rot.w,
                    launchVel.x, launchVel.y, launchVel.z,
                    angVel.x, angVel.y, angVel.z,
                    throwerViewId,
                    aimedAtOwnerNullThrower,
                    lightDynamite
                };
                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.MasterClient,
                    CachingOption = EventCaching.DoNotCache
                };
                // Only the relay's move phase is sent unreliably; every other phase is reliable,
                // so it arrives and arrives in order.
                SendOptions qos = phase == MasterItemRelay.PrankPhaseMove ? SendOptions.SendUnreliable : SendOptions.SendReliable;
                return PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, qos);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>请求目标房客单播 SubType=16，由对方在本机清除自身的蛛网；
        /// 须已知对方装了本模组并具备 CapWebClear 能力位，否则返回 false。</summary>
        public bool RequestClearTeammateWeb(int targetActorNr)
        {
            // The target must have announced CapWebClear; the local actor also passes
            // IsActorModded, so the caller should pass another player's actor number.
            if (!IsInOnlineRoom || targetActorNr <= 0 || !IsActorModded(targetActorNr, CapWebClear))
            {
                return false;
            }

            try
            {
                // No payload beyond the header: the receiver clears the web on its own local
                // character.
                object[] content = new object[]
                {
                    PacketMagic,
                    PacketVersion,
                    SubTypeClearWebRequest
                };

                RaiseEventOptions options = new RaiseEventOptions
                {
                    TargetActors = new[] { targetActorNr },
                    CachingOption = EventCaching.DoNotCache
                };
                return PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>房主广播快存背包操作（save/load/destroy），各端在本地执行。</summary>
        public void BroadcastQuicksaveBagSync(byte op, string runId)
        {
            // Only the current master sends this, and receivers also ignore quicksave packets from
            // anyone but the current master.
            if (_config == null || !_config.EnablePhotonSync.Value || !IsInOnlineRoom || !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            try
            {
                object[] content = new object[]
                {
                    PacketMagic,
                    PacketVersion,
                    SubTypeQuicksaveBagSync,
                    op,
                    runId ?? string.Empty
                };

                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others,
                    CachingOption = EventCaching.DoNotCache
                };

                PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>
        /// 非房主时，请求房主消费 FakeItem 并在指定位置生成物品；房主回 ACK 携带生成的 viewId。
        /// </summary>
        public bool RequestMasterConsumeFakeItem(int fakeItemIndex, Vector3 spawnPos, Quaternion spawnRot, Action<bool, int> onComplete)
        {
            // 房主未具备 CapFakeItemConsume 能力位时不发包。
            if (!IsInOnlineRoom || PhotonNetwork.IsMasterClient || fakeItemIndex < 0 || !IsMasterClientModded(CapFakeItemConsume))
            {
                // A negative index is rejected here; the master still validates the index itself
                // in the relay.
                return false;
            }

            try
            {
                int reqId = ++_fakeConsumeReqSeq;
                // Twelve slots, matching the master's check of at least 12: request id, index,
                // position and rotation.
                object[] content = new object[]
                {
                    PacketMagic,
                    PacketVersion,
                    SubTypeMasterConsumeFakeItem,
                    reqId,
                    fakeItemIndex,
                    spawnPos.x, spawnPos.y, spawnPos.z,
                    spawnRot.x, spawnRot.y, spawnRot.z, spawnRot.w
                };
                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.MasterClient,
                    CachingOption = EventCaching.DoNotCache
                };
                if (!PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable))
                {
                    return false;
                }

                if (onComplete != null)
                {
                    // The fake-item deadline is 2.5 seconds, shorter than the 3.5 seconds used for
                    // bag give.
                    _pendingFakeConsumeOps[reqId] = new PendingFakeConsumeOp
                    {
                        ReqId = reqId,
                        Deadline = Time.unscaledTime + 2.5f,
                        OnComplete = onComplete
                    };
                }
                return true;
            }
            catch (Exception e)
            {
                _log?.LogWarning($"[PhotonSync] 发送房主消费 FakeItem 请求失败: {e.Message}");
                return false;
            }
        }

        internal void SendMasterConsumeFakeItemAck(int targetActorNr, int reqId, bool ok, int spawnedViewId)
        {
            // Runs on the master; the spawned view id travels back to the requester, which
            // receives it in its callback.
            if (!IsInOnlineRoom || targetActorNr <= 0)
            {
                return;
            }

            try
            {
                object[] content = new object[] { PacketMagic, PacketVersion, SubTypeMasterConsumeFakeItemAck, reqId, ok, spawnedViewId };
                RaiseEventOptions options = new RaiseEventOptions
                {
                    TargetActors = new[] { targetActorNr },
                    CachingOption = EventCaching.DoNotCache
                };
                PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>
        /// 非房主时，请求房主在主机本地执行传送到 destPos（poof 控制是否附带传送特效）。
        /// 房主未具备 CapWarpRelay 能力位时直接返回 false，由调用方提示。
        /// </summary>
        public bool RequestMasterWarpPlayer(Vector3 destPos, bool poof = true)
        {
            if (!IsInOnlineRoom || PhotonNetwork.IsMasterClient || !IsMasterClientModded(CapWarpRelay))
            {
                return false;
            }

            try
            {
                // Seven slots: destination x, y, z and the poof flag; the master requires at least
                // 7.
                object[] content = new object[]
                {
                    PacketMagic,
                    PacketVersion,
                    SubTypeMasterWarpPlayer,
                    destPos.x, destPos.y, destPos.z,
                    poof
                };
                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.MasterClient,
                    CachingOption = EventCaching.DoNotCache
                };
                return PhotonNetwork.RaiseEvent(_config.SafePhotonEventCode, content, options, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                _log?.LogWarning($"[PhotonSync] 发送房主权威传送请求失败: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// 非房主生成物品后，延迟一小段时间把 Item 上的 PhotonView 所有权交给房主。
        /// </summary>
        public void ScheduleHandoverItemToMaster(Item item, float delaySec = 0.08f)
        {
            // Only a guest hands ownership over; on the master, or offline, the item is already
            // where it should be.
            if (item == null || !IsInOnlineRoom || PhotonNetwork.IsMasterClient)
            {
                return;
            }

            // The coroutine runs on this component, so destroying it cancels a handover that has
            // not yet run.
            StartCoroutine(HandoverItemToMasterRoutine(item, delaySec));
        }

        private IEnumerator HandoverItemToMasterRoutine(Item item, float delaySec)
        {
            // The delay uses scaled time, unlike the voice stream's real-time waits, so a paused
            // time scale postpones the handover.
            if (delaySec > 0f)
            {
                yield return new WaitForSeconds(delaySec);
            }
            else
            {
                // A zero or negative delay still waits one frame before checking the item.
                yield return null;
            }

            // Unity's overloaded equality catches items destroyed during the wait.
            if (item == null || item.gameObject == null)
            {
                yield break;
            }

            try
            {
                // Room and master state are checked again after the wait, since this client may
                // have left or become master in the meantime.
                if (!IsInOnlineRoom || PhotonNetwork.IsMasterClient || PhotonNetwork.MasterClient == null)
                {
                    yield break;
                }

                // 只在物品处于地面状态时转交
                if (item.itemState != ItemState.Ground)
                {
                    yield break;
                }

                PhotonView pv = item.photonView;
                // Only the current owner may transfer a PhotonView, so the transfer is skipped if
                // ownership already moved.
                if (pv != null && pv.IsMine)
                {
                    pv.TransferOwnership(PhotonNetwork.MasterClient);
                }
            }
            catch { }
        }

        #endregion

        #region OnEvent 分发（接收远端 → 代理）

        public void OnEvent(EventData photonEvent)
        {
            // All incoming custom events pass through here; when sync is disabled, every kind is
            // ignored, including capability announcements.
            if (photonEvent == null || _config == null || !_config.EnablePhotonSync.Value)
            {
                return;
            }

            // Every subtype shares this one event code; the subtype byte inside the payload
            // selects the branch.
            if (photonEvent.Code != _config.SafePhotonEventCode)
            {
                return;
            }

            int sender = photonEvent.Sender;

            // 忽略自己发的事件：Dispatch 本就不向发送者投递，但多一层防线
            if (sender <= 0)
            {
                // Non-positive senders do not belong to any player actor and are dropped.
                return;
            }

            try
            {
                if (PhotonNetwork.LocalPlayer != null && sender == PhotonNetwork.LocalPlayer.ActorNumber)
                {
                    return;
                }
            }
            catch { }

            // The payload must be an object array with at least the three header slots before any
            // slot is read.
            if (!(photonEvent.CustomData is object[] content) || content.Length < 3)
            {
                return;
            }

            // 签名校验
            if (!(content[0] is string magic) || magic != PacketMagic)
            {
                return;
            }
            if (!(content[1] is byte ver) || ver != PacketVersion)
            {
                return;
            }
            // The subtype must arrive as a boxed byte; an int of the same value fails this pattern
            // match and the packet is dropped.
            if (!(content[2] is byte subType))
            {
                return;
            }

            try
            {
                // Capability, master-request, ack, web-clear, quicksave, reveal, mark, unstick,
                // hide and hit-request branches all return before a proxy lookup, so they never
                // create a proxy.
                if (subType == SubTypeCapabilities && content.Length >= 4)
                {
                    // The sender's mask is overwritten on every announcement and removed only when
                    // the actor leaves or room state is reset.
                    int caps = Convert.ToInt32(content[3]);
                    _moddedActorCaps[sender] = caps;
                    return;
                }

                if (subType == SubTypeMasterBagGiveOrSwap && content.Length >= 11)
                {
                    // Only the master handles give/swap requests; other clients ignore them.
                    if (!PhotonNetwork.IsMasterClient)
                    {
                        return;
                    }

                    int reqId = Convert.ToInt32(content[3]);
                    // Out-of-range ids are clamped, not rejected: 70000 becomes 65535 and -5
                    // becomes 0.
                    ushort giveItemId = (ushort)Mathf.Clamp(Convert.ToInt32(content[4]), 0, 65535);
                    // Null if slot [5] is not a byte array; the relay receives it as is.
                    byte[] payload = content[5] as byte[];
                    Vector3 dropFallback = new Vector3(
                        Convert.ToSingle(content[6]),
                        Convert.ToSingle(content[7]),
                        Convert.ToSingle(content[8]));
                    bool clearHotbarFirst = Convert.ToBoolean(content[9]);
                    byte clearSlotIdx = Convert.ToByte(content[10]);
                    _masterRelay?.HandleBagGiveOrSwap(sender, reqId, giveItemId, payload, dropFallback, clearHotbarFirst, clearSlotIdx);
                    return;
                }

                if (subType == SubTypeMasterBagGiveAck && content.Length >= 6)
                {
                    int reqId = Convert.ToInt32(content[3]);
                    bool ok = Convert.ToBoolean(content[4]);
                    bool added = Convert.ToBoolean(content[5]);
                    // Acks for unknown or already timed-out ids are ignored. The entry is removed
                    // before the callback runs, so the callback fires at most once.
                    if (_pendingBagGiveOps.TryGetValue(reqId, out PendingBagGiveOp pend))
                    {
                        _pendingBagGiveOps.Remove(reqId);
                        try
                        {
                            pend.OnComplete?.Invoke(ok, added);
                        }
                        catch { }
                    }
                    return;
                }

                if (subType == SubTypeMasterSpawnItem && content.Length >= 26)
                {
                    if (!PhotonNetwork.IsMasterClient)
                    {
                        return;
                    }

                    byte mode = Convert.ToByte(content[3]);
                    int itemId = Convert.ToInt32(content[4]);
                    string prefabName = content[5] as string ?? string.Empty;
                    byte[] data = content[6] as byte[];
                    Vector3 pos = new Vector3(
                        Convert.ToSingle(content[7]),
                        Convert.ToSingle(content[8]),
                        Convert.ToSingle(content[9]));
                    Quaternion rot = new Quaternion(
                        Convert.ToSingle(content[10]),
                        Convert.ToSingle(content[11]),
                        Convert.ToSingle(content[12]),
                        Convert.ToSingle(content[13]));
                    // A near-zero quaternion becomes identity; any other is normalised, so (0, 0,
                    // 0, 2) becomes (0, 0, 0, 1).
                    if (rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w < 0.0001f)
                    {
                        rot = Quaternion.identity;
                    }
                    else
                    {
                        rot = Quaternion.Normalize(rot);
                    }

                    Vector3 vec1 = new Vector3(
                        Convert.ToSingle(content[14]),
                        Convert.ToSingle(content[15]),
                        Convert.ToSingle(content[16]));
                    Vector3 vec2 = new Vector3(
                        Convert.ToSingle(content[17]),
                        Convert.ToSingle(content[18]),
                        Convert.ToSingle(content[19]));
                    int intParam1 = Convert.ToInt32(content[20]);
                    int intParam2 = Convert.ToInt32(content[21]);
                    float floatParam1 = Convert.ToSingle(content[22]);
                    float floatParam2 = Convert.ToSingle(content[23]);
                    bool boolParam1 = Convert.ToBoolean(content[24]);
                    bool boolParam2 = Convert.ToBoolean(content[25]);

                    _masterRelay?.HandleMasterSpawnItem(
                        sender,
                        mode,
                        itemId,
                        prefabName,
                        data,
                        pos,
                        rot,
                        vec1,
                        vec2,
                        intParam1,
                        intParam2,
                        floatParam1,
                        floatParam2,
                        boolParam1,
                        boolParam2);
                    return;
                }

                if (subType == SubTypeMasterPrankControl && content.Length >= 21)
                {
                    if (!PhotonNetwork.IsMasterClient)
                    {
                        return;
                    }

                    byte phase = Convert.ToByte(content[3]);
                    int viewId = Convert.ToInt32(content[4]);
                    Vector3 pos = new Vector3(
                        Convert.ToSingle(content[5]),
                        Convert.ToSingle(content[6]),
                        Convert.ToSingle(content[7]));
                    Quaternion rot = new Quaternion(
                        Convert.ToSingle(content[8]),
                        Convert.ToSingle(content[9]),
                        Convert.ToSingle(content[10]),
                        Convert.ToSingle(content[11]));
                    if (rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w < 0.0001f)
                    {
                        rot = Quaternion.identity;
                    }
                    else
                    {
                        rot = Quaternion.Normalize(rot);
                    }
                    Vector3 vel = new Vector3(
                        Convert.ToSingle(content[12]),
                        Convert.ToSingle(content[13]),
                        Convert.ToSingle(content[14]));
                    Vector3 angVel = new Vector3(
                        Convert.ToSingle(content[15]),
                        Convert.ToSingle(content[16]),
                        Convert.ToSingle(content[17]));
                    // [18] 投掷者 viewId，[19] 无投掷者瞄准拥有者标志，[20] 点燃导火索标志。
                    int throwerViewId = Convert.ToInt32(content[18]);
                    bool aimedAtOwnerNullThrower = Convert.ToBoolean(content[19]);
                    bool lightDynamite = Convert.ToBoolean(content[20]);

                    _masterRelay?.HandleMasterPrankControl(
                        sender,
                        phase,
                        viewId,
                        pos,
                        rot,
                        vel,
                        angVel,
                        throwerViewId,
                        aimedAtOwnerNullThrower,
                        lightDynamite);
                    return;
                }

                if (subType == SubTypeClearWebRequest)
                {
                    // No capability or sender check is made here: any modded peer's request clears
                    // the web on this client's local character, if one is found.
                    Character ch = StateSampler.TryGetLocalCharacter();
                    if (ch != null)
                    {
                        BodyAttachmentHelper.ClearLocalWebAuthoritative(ch, _log);
                    }
                    return;
                }

                if (subType == SubTypeQuicksaveBagSync && content.Length >= 5)
                {
                    // Quicksave operations from anyone but the current master are ignored.
                    if (PhotonNetwork.MasterClient == null || sender != PhotonNetwork.MasterClient.ActorNumber)
                    {
                        return;
                    }

                    byte op = Convert.ToByte(content[3]);
                    string runId = content[4] as string ?? string.Empty;
                    // Without a local companion or inventory the operation is dropped; unknown op
                    // codes do nothing either.
                    CompanionInventory inv = _localCompanion != null ? _localCompanion.Inventory : null;
                    if (inv != null)
                    {
                        if (op == QuicksaveOpSave)
                        {
                            inv.OnQuicksaveSaved(runId, broadcastToRoom: true);
                        }
                        else if (op == QuicksaveOpLoad)
                        {
                            inv.OnQuicksaveLoaded(runId, broadcastToRoom: true);
                        }
                        else if (op == QuicksaveOpDestroy)
                        {
                            inv.OnQuicksaveDestroyed(broadcastToRoom: true);
                        }
                    }
                    return;
                }

                if (subType == SubTypeReveal)
                {
                    // 发送方重新现身：允许姿态快照重新进入（结束宽限窗）。
                    _hiddenActorsUntil.Remove(sender);
                    return;
                }

                if (subType == SubTypeMasterConsumeFakeItem && content.Length >= 12)
                {
                    if (!PhotonNetwork.IsMasterClient)
                    {
                        return;
                    }
                    int reqId = Convert.ToInt32(content[3]);
                    int fakeItemIndex = Convert.ToInt32(content[4]);
                    Vector3 pos = new Vector3(
                        Convert.ToSingle(content[5]), Convert.ToSingle(content[6]), Convert.ToSingle(content[7]));
                    Quaternion rot = new Quaternion(
                        Convert.ToSingle(content[8]), Convert.ToSingle(content[9]),
                        Convert.ToSingle(content[10]), Convert.ToSingle(content[11]));
                    // Same near-zero guard as the spawn branch before the rotation reaches the
                    // relay.
                    if (rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w < 0.0001f)
                    {
                        rot = Quaternion.identity;
                    }
                    else
                    {
                        rot = Quaternion.Normalize(rot);
                    }
                    _masterRelay?.HandleConsumeFakeItemForPrank(sender, reqId, fakeItemIndex, pos, rot);
                    return;
                }

                if (subType == SubTypeMasterConsumeFakeItemAck && content.Length >= 6)
                {
                    int reqId = Convert.ToInt32(content[3]);
                    bool ok = Convert.ToBoolean(content[4]);
                    int viewId = Convert.ToInt32(content[5]);
                    // Handled like the bag-give ack: an unknown id is ignored, and removal before
                    // the callback prevents a double invocation.
                    if (_pendingFakeConsumeOps.TryGetValue(reqId, out PendingFakeConsumeOp pend))
                    {
                        _pendingFakeConsumeOps.Remove(reqId);
                        try
                        {
                            pend.OnComplete?.Invoke(ok, viewId);
                        }
                        catch { }
                    }
                    return;
                }

                if (subType == SubTypeMasterWarpPlayer && content.Length >= 7)
                {
                    if (!PhotonNetwork.IsMasterClient)
                    {
                        return;
                    }

                    Vector3 destPos = new Vector3(
                        Convert.ToSingle(content[3]),
                        Convert.ToSingle(content[4]),
                        Convert.ToSingle(content[5]));
                    bool poof = Convert.ToBoolean(content[6]);
                    _masterRelay?.HandleMasterWarpPlayer(sender, destPos, poof);
                    return;
                }

                if (subType == SubTypeSacrificeMark && content.Length >= 8)
                {
                    bool active = Convert.ToBoolean(content[3]);
                    bool isMerged = Convert.ToBoolean(content[4]);
                    // Components are clamped to 0..1 and alpha is forced to 1, so a sender cannot
                    // make the mark transparent or out of range.
                    Color color = new Color(
                        Mathf.Clamp01(Convert.ToSingle(content[5])),
                        Mathf.Clamp01(Convert.ToSingle(content[6])),
                        Mathf.Clamp01(Convert.ToSingle(content[7])),
                        1f);
                    ApplyRemoteSacrificeMark(sender, active, isMerged, color);
                    return;
                }

                if (subType == SubTypeUnstickItem && content.Length >= 4)
                {
                    int viewId = Convert.ToInt32(content[3]);
                    ApplyRemoteUnstickItem(viewId);
                    return;
                }

                if (subType == SubTypeHide)
                {
                    // For 2.8 seconds of unscaled time after this, pose snapshots from the sender
                    // are ignored. The proxy is destroyed now and is rebuilt by the first snapshot
                    // after the window or after a reveal.
                    _hiddenActorsUntil[sender] = Time.unscaledTime + 2.8f;
                    if (_remotes.TryGetValue(sender, out RemoteCompanionProxy hidden) && hidden != null)
                    {
                        Destroy(hidden.gameObject);
                    }
                    _remotes.Remove(sender);
                    return;
                }

                // SubType=10：远端物品命中请求；拥有者在 CompanionPrankController.ApplyNetworkPredictedHit 内判定命中真伪。
                if (subType == SubTypeRemoteHitRequest && content.Length >= 16)
                {
                    Vector3 impactPos = new Vector3(
                        Convert.ToSingle(content[3]), Convert.ToSingle(content[4]), Convert.ToSingle(content[5]));
                    Vector3 launchVel = new Vector3(
                        Convert.ToSingle(content[6]), Convert.ToSingle(content[7]), Convert.ToSingle(content[8]));
                    Vector3 angVel = new Vector3(
                        Convert.ToSingle(content[9]), Convert.ToSingle(content[10]), Convert.ToSingle(content[11]));
                    string itemName = content[12] as string ?? "道具";
                    string itemKind = content[13] as string ?? "bonked";
                    float impactSpeed = Convert.ToSingle(content[14]);
                    string throwerName = content[15] as string ?? string.Empty;

                    // 拥有者侧裁决（CompanionPrankController 内）。无 PrankController 时安静丢弃。
                    if (_localCompanion != null && _localCompanion.PrankController != null)
                    {
                        _localCompanion.PrankController.ApplyNetworkPredictedHit(sender, throwerName, impactPos, launchVel, angVel, itemName, itemKind, impactSpeed);
                    }
                    return;
                }

                // 宽限窗内忽略姿态快照，避免隐藏后闪现；超时后再让快照自动复活。
                if (subType == SubTypePose && _hiddenActorsUntil.TryGetValue(sender, out float hideUntil))
                {
                    if (Time.unscaledTime < hideUntil)
                    {
                        return;
                    }
                    _hiddenActorsUntil.Remove(sender);
                }

                // 以发送者的 ActorNumber 直接建/复用代理
                RemoteCompanionProxy proxy = GetOrCreateRemote(sender);
                if (proxy == null)
                {
                    return;
                }

                if (subType == SubTypeVoiceChunk && content.Length >= 9)
                {
                    if (!(content[8] is byte[] chunk))
                    {
                        return;
                    }

                    // With voice output disabled the chunk is dropped, although the proxy has
                    // already been created above.
                    if (!_config.EnableVoiceOutput.Value)
                    {
                        return;
                    }

                    int sessionId = Convert.ToInt32(content[3]);
                    int chunkIndex = Convert.ToInt32(content[4]);
                    int totalChunks = Convert.ToInt32(content[5]);
                    int sampleRate = Convert.ToInt32(content[6]);
                    int totalSampleCount = Convert.ToInt32(content[7]);

                    proxy.ReceiveVoiceChunk(sessionId, chunkIndex, totalChunks, sampleRate, totalSampleCount, chunk);
                    return;
                }

                if (subType == SubTypeLightState && content.Length >= 5)
                {
                    bool lit = Convert.ToBoolean(content[3]);
                    // Clamped like the bag-give id, then applied with sound because this is a
                    // dedicated light change.
                    ushort itemId = (ushort)Mathf.Clamp(Convert.ToInt32(content[4]), 0, 65535);
                    proxy.ApplyRemoteLightState(lit, itemId, playSfx: true);
                }
                else if (subType == SubTypeHitStun && content.Length >= 14)
                {
                    Vector3 stunPos = new Vector3(
                        Convert.ToSingle(content[3]), Convert.ToSingle(content[4]), Convert.ToSingle(content[5]));
                    Vector3 launchVel = new Vector3(
                        Convert.ToSingle(content[6]), Convert.ToSingle(content[7]), Convert.ToSingle(content[8]));
                    Vector3 angVel = new Vector3(
                        Convert.ToSingle(content[9]), Convert.ToSingle(content[10]), Convert.ToSingle(content[11]));
                    // The duration is used as received; only the sender clamped it to 1.5..14
                    // seconds.
                    float duration = Convert.ToSingle(content[12]);
                    string ailmentKind = content[13] as string ?? "bonked";
                    proxy.ApplyRemoteHitStun(stunPos, launchVel, angVel, duration, ailmentKind);
                }
                else if (subType == SubTypePose && content.Length >= 10)
                {
                    float x = Convert.ToSingle(content[3]);
                    float y = Convert.ToSingle(content[4]);
                    float z = Convert.ToSingle(content[5]);
                    float yaw = Convert.ToSingle(content[6]);
                    // Slot [8], the visual mode, is not read here.
                    string companionName = content[7] as string ?? Loc.T("伴侣", "Companion");
                    string expression = content[9] as string ?? "neutral";
                    // Ten-item packets carry no scale, so 0.38 is used for them.
                    float scale = content.Length >= 11 ? Convert.ToSingle(content[10]) : 0.38f;

                    // 旧版包只有 11 项（含 scale）；存在时解析底色。
                    Color? color = null;
                    if (content.Length >= 14)
                    {
                        color = new Color(
                            Mathf.Clamp01(Convert.ToSingle(content[11])),
                            Mathf.Clamp01(Convert.ToSingle(content[12])),
                            Mathf.Clamp01(Convert.ToSingle(content[13])),
                            1f);
                    }

                    Quaternion? moverRotation = null;
                    if (content.Length >= 18)
                    {
                        Quaternion q = new Quaternion(
                            Convert.ToSingle(content[14]), Convert.ToSingle(content[15]),
                            Convert.ToSingle(content[16]), Convert.ToSingle(content[17]));
                        // A zero-length rotation leaves moverRotation null, so the proxy keeps the
                        // yaw-only orientation.
                        if (q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w > 0.0001f)
                        {
                            moverRotation = Quaternion.Normalize(q);
                        }
                    }

                    // Packets shorter than 19 items read as not frozen.
                    bool frozenGrabHold = content.Length >= 19 && Convert.ToBoolean(content[18]);

                    proxy.UpdateTarget(new Vector3(x, y, z), yaw, companionName, expression, scale, color, moverRotation, frozenGrabHold);

                    // 与 pose 同包的灯同步（旧版包无灯槽时跳过）。
                    if (content.Length >= 21)
                    {
                        bool lit = Convert.ToBoolean(content[19]);
                        ushort itemId = (ushort)Mathf.Clamp(Convert.ToInt32(content[20]), 0, 65535);
                        proxy.ApplyRemoteLightState(lit, itemId, playSfx: false);
                    }
                }
                else if (subType == SubTypeBubble && content.Length >= 6)
                {
                    string text = content[3] as string ?? string.Empty;
                    string expression = content[4] as string ?? "neutral";
                    float durationSec = Convert.ToSingle(content[5]);
                    string speakerName = content.Length >= 7 ? content[6] as string : null; // 旧版包无此槽 → null

                    // Durations of 0.5 s or less, including the 0 sent for a null duration, become
                    // null so the proxy picks its own duration.
                    float? finalDuration = (durationSec > 0.5f) ? (float?)durationSec : null;

                    proxy.ShowBubble(text, expression, finalDuration, speakerName);
                }
                else if (subType == SubTypeEmote && content.Length >= 5)
                {
                    string emote = content[3] as string ?? "hop";
                    float duration = Convert.ToSingle(content[4]);

                    proxy.TriggerEmote(emote, duration);
                }
            }
            catch (Exception e)
            {
                // Conversion errors from wrongly typed slots end up here; the packet is dropped
                // and logged only with verbose logging on.
                if (_config.VerboseLogging.Value)
                {
                    _log?.LogDebug($"[PhotonSync] 处理远端事件失败 (sender={sender}): {e.Message}");
                }
            }
        }

        private RemoteCompanionProxy GetOrCreateRemote(int actorNumber)
        {
            // An entry whose proxy Unity already destroyed fails the null check and is replaced by
            // a new object.
            if (_remotes.TryGetValue(actorNumber, out RemoteCompanionProxy existing) && existing != null)
            {
                return existing;
            }

            // 代理使用独立 GameObject（DontDestroyOnLoad），不依附于任何玩家 GameObject
            GameObject go = new GameObject($"PeakCompanion_Remote_{actorNumber}");
            // DontDestroyOnLoad keeps proxies alive across scene loads; HandleSceneLoaded resets
            // them instead of rebuilding them.
            UnityEngine.Object.DontDestroyOnLoad(go);
            RemoteCompanionProxy proxy = go.AddComponent<RemoteCompanionProxy>();
            // Initialized with the actor number and this component, before it is stored in the
            // table.
            proxy.Initialize(actorNumber, this, _config, _log);
            _remotes[actorNumber] = proxy;
            return proxy;
        }

        /// <summary>查询指定远端玩家的牺牲标记状态；没有时返回默认颜色。</summary>
        public bool TryGetRemoteSacrificeMark(int actorNumber, out bool isMergedPhase, out Color color)
        {
            // The fallback colour comes with a false return, so callers can tell "no mark" from a
            // real mark in that colour.
            if (_remoteMarks.TryGetValue(actorNumber, out RemoteSacrificeMarkEntry e) && e != null)
            {
                isMergedPhase = e.IsMergedPhase;
                color = e.Color;
                return true;
            }

            isMergedPhase = false;
            color = new Color(0.42f, 0.8f, 0.96f, 1f);
            return false;
        }

        private void TickAndPruneRemotes()
        {
            if (_remotes.Count == 0)
            {
                return;
            }

            // During an active cutscene the cutscene camera is used when it exists, otherwise the
            // main camera.
            Camera cam = CutsceneCompanionDirector.Instance != null && CutsceneCompanionDirector.Instance.IsCutsceneActive
                ? CutsceneCompanionDirector.Instance.ActiveCutsceneCamera ?? ScoutCamera.ResolveMainCamera()
                : ScoutCamera.ResolveMainCamera();
            float now = Time.unscaledTime;

            List<int> remove = null;
            bool cutsceneForRemotes = CutsceneCompanionDirector.Instance != null
                                       && CutsceneCompanionDirector.Instance.IsCutsceneActive;
            foreach (KeyValuePair<int, RemoteCompanionProxy> kvp in _remotes)
            {
                // 超过 6 秒未收包的代理回收（过场期间不回收）
                if (kvp.Value == null || (!cutsceneForRemotes && now - kvp.Value.LastPacketTime > 6f))
                {
                    if (remove == null)
                    {
                        remove = new List<int>();
                    }
                    remove.Add(kvp.Key);
                    continue;
                }

                // 找到该房客对应的角色目标
                Character tgt = FindCharacterByActorNumber(kvp.Key);
                bool tgtDead = tgt != null && tgt.data != null && tgt.data.dead;

                Vector3 cutscenePos = Vector3.zero;
                Quaternion cutsceneRot = Quaternion.identity;
                string cutsceneExpression = null;
                // A cutscene pose for this actor takes precedence over normal following, and ghost
                // mode is not updated during that tick.
                if (CutsceneCompanionDirector.Instance != null
                    && CutsceneCompanionDirector.Instance.TryComputeRemoteCompanionPose(
                        kvp.Key, Time.deltaTime, out cutscenePos, out cutsceneRot, out cutsceneExpression))
                {
                    kvp.Value.TickInCutscene(Time.deltaTime, cutscenePos, cutsceneRot, cutsceneExpression, cam);
                }
                else
                {
                    // 常规模式：目标角色死亡时切换幽灵表现
                    kvp.Value.SetGhostMode(tgtDead);
                    kvp.Value.Tick(Time.deltaTime, cam, tgt);
                }
            }

            // Removal waits until after the loop, because changing the dictionary during
            // enumeration would throw.
            if (remove != null)
            {
                for (int i = 0; i < remove.Count; i++)
                {
                    int key = remove[i];
                    if (_remotes.TryGetValue(key, out RemoteCompanionProxy rem) && rem != null)
                    {
                        Destroy(rem.gameObject);
                    }
                    _remotes.Remove(key);
                }
            }
        }

        private void ApplyRemoteSacrificeMark(int actorNumber, bool active, bool isMergedPhase, Color color)
        {
            // An inactive mark disposes its visual and drops the entry; there is nothing to do
            // when no entry exists.
            if (!active)
            {
                if (_remoteMarks.TryGetValue(actorNumber, out RemoteSacrificeMarkEntry existing))
                {
                    existing?.Visual?.Dispose();
                    _remoteMarks.Remove(actorNumber);
                }
                return;
            }

            // The first active packet for an actor creates the visual; later packets reuse it.
            if (!_remoteMarks.TryGetValue(actorNumber, out RemoteSacrificeMarkEntry entry) || entry == null)
            {
                entry = new RemoteSacrificeMarkEntry
                {
                    Visual = new SacrificeMarkVisual(isLocalPlayer: false)
                };
                _remoteMarks[actorNumber] = entry;
            }

            entry.IsMergedPhase = isMergedPhase;
            entry.Color = color;
            entry.LastSeenTime = Time.unscaledTime;

            // When the character is not found yet, the state is still stored, and TickRemoteMarks
            // turns the visual on once the character appears.
            Character ch = FindCharacterByActorNumber(actorNumber);
            if (ch != null)
            {
                entry.Visual.SetState(ch, true, isMergedPhase, color);
            }
        }

        /// <summary>
        /// 按 PhotonView 在本端解粘 StickyItemComponent（SubType=7），避免全局枚举误伤其他粘连物。
        /// </summary>
        private static void ApplyRemoteUnstickItem(int itemViewId)
        {
            if (itemViewId <= 0 || StickyItemComponent.ALL_STUCK_ITEMS == null)
            {
                return;
            }

            try
            {
                // Walks the shared stuck-item list backwards and stops at the first item whose
                // view id matches, so only that one item is unstuck.
                for (int i = StickyItemComponent.ALL_STUCK_ITEMS.Count - 1; i >= 0; i--)
                {
                    StickyItemComponent sic = StickyItemComponent.ALL_STUCK_ITEMS[i];
                    if (sic == null || sic.item == null || sic.item.photonView == null)
                    {
                        continue;
                    }

                    if (sic.item.photonView.ViewID != itemViewId)
                    {
                        continue;
                    }

                    BodyAttachmentHelper.InvokeUnstick(sic);
                    break;
                }
            }
            catch { }
        }

        /// <summary>按 ActorNumber 从场景内玩家中匹配角色。</summary>
        internal static Character FindCharacterByActorNumber(int actorNumber)
        {
            try
            {
                // A linear scan that returns the first player character whose PhotonView owner
                // matches, or null when none matches or the lookup throws.
                List<Character> all = PlayerHandler.GetAllPlayerCharacters();
                if (all == null)
                {
                    return null;
                }
                for (int i = 0; i < all.Count; i++)
                {
                    Character ch = all[i];
                    if (ch == null || ch.photonView == null)
                    {
                        continue;
                    }
                    if (ch.photonView.OwnerActorNr == actorNumber)
                    {
                        return ch;
                    }
                }
            }
            catch { }
            return null;
        }

        private void TickPendingBagGiveTimeouts()
        {
            // Expired entries are collected first and removed afterwards, because removing during
            // enumeration would throw; each expired callback receives failure values.
            float now = Time.unscaledTime;
            if (_pendingBagGiveOps.Count > 0)
            {
                List<PendingBagGiveOp> timedOut = null;
                foreach (KeyValuePair<int, PendingBagGiveOp> kvp in _pendingBagGiveOps)
                {
                    if (now >= kvp.Value.Deadline)
                    {
                        if (timedOut == null) timedOut = new List<PendingBagGiveOp>();
                        timedOut.Add(kvp.Value);
                    }
                }
                if (timedOut != null)
                {
                    for (int i = 0; i < timedOut.Count; i++)
                    {
                        _pendingBagGiveOps.Remove(timedOut[i].ReqId);
                        // Callback exceptions are swallowed, so one faulty callback does not stop
                        // the others from timing out.
                        try { timedOut[i].OnComplete?.Invoke(false, false); } catch { }
                    }
                }
            }

            if (_pendingFakeConsumeOps.Count > 0)
            {
                List<PendingFakeConsumeOp> timedOut = null;
                foreach (KeyValuePair<int, PendingFakeConsumeOp> kvp in _pendingFakeConsumeOps)
                {
                    if (now >= kvp.Value.Deadline)
                    {
                        if (timedOut == null) timedOut = new List<PendingFakeConsumeOp>();
                        timedOut.Add(kvp.Value);
                    }
                }
                if (timedOut != null)
                {
                    for (int i = 0; i < timedOut.Count; i++)
                    {
                        _pendingFakeConsumeOps.Remove(timedOut[i].ReqId);
                        try { timedOut[i].OnComplete?.Invoke(false, -1); } catch { }
                    }
                }
            }
        }

        private void FailAllPendingBagGiveOps()
        {
            if (_pendingBagGiveOps.Count > 0)
            {
                // The tables are copied and cleared before any callback runs, so a callback that
                // starts a new request adds it to the cleared table and it is not failed too.
                List<PendingBagGiveOp> all = new List<PendingBagGiveOp>(_pendingBagGiveOps.Values);
                _pendingBagGiveOps.Clear();
                for (int i = 0; i < all.Count; i++)
                {
                    try { all[i].OnComplete?.Invoke(false, false); } catch { }
                }
            }

            if (_pendingFakeConsumeOps.Count > 0)
            {
                List<PendingFakeConsumeOp> all = new List<PendingFakeConsumeOp>(_pendingFakeConsumeOps.Values);
                _pendingFakeConsumeOps.Clear();
                for (int i = 0; i < all.Count; i++)
                {
                    try { all[i].OnComplete?.Invoke(false, -1); } catch { }
                }
            }
        }

        private void ResetRoomScopedState()
        {
            // Shared by the room-exit edge in Update and by OnDestroy; it clears every table that
            // belongs to a room.
            ClearAllRemotes();
            ClearRemoteMarks();
            _moddedActorCaps.Clear();
            _hiddenActorsUntil.Clear();
            _masterRelay?.ClearAll();
            FailAllPendingBagGiveOps();
        }

        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // 换关时清理宽限窗口、房主中继状态与路点缓存。
            _hiddenActorsUntil.Clear();
            // Proxies are reset here, not destroyed; they survive the load because of
            // DontDestroyOnLoad.
            _masterRelay?.ClearAll();
            TerrainScanner.ClearWaypointCache();
            // 新关卡加载后父节点已失效：让每个代理重置以便下一帧重新挂载。
            foreach (KeyValuePair<int, RemoteCompanionProxy> kvp in _remotes)
            {
                kvp.Value?.ResetForSceneChange();
            }

            // 切关后 Character 已被重建，旧引用会失效 → 先关闭远端创可贴视觉。
            foreach (KeyValuePair<int, RemoteSacrificeMarkEntry> kvp in _remoteMarks)
            {
                // Mark entries are kept but their visuals are switched off; TickRemoteMarks turns
                // them back on once the rebuilt character is found.
                kvp.Value?.Visual?.SetState(null, false, false, kvp.Value.Color);
            }

            // While online, a zero deadline makes the next Update announce capabilities right
            // after the load.
            if (IsInOnlineRoom)
            {
                // 切关后尽快重播能力位
                _nextCapHeartbeatTime = 0f;
            }
        }

        #endregion

        #region IInRoomCallbacks

        /// <summary>新房客入房后立即补播能力位。</summary>
        public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
            // A newcomer has no mask for this client yet, so the next Update announces it instead
            // of waiting up to 6 seconds.
            _nextCapHeartbeatTime = 0f;
        }

        public void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
        {
            if (otherPlayer == null)
            {
                return;
            }
            // Clears every per-actor entry for the leaving player: capability mask, hide window,
            // prank grabs held in the relay, proxy and mark visual.
            int actorNumber = otherPlayer.ActorNumber;
            _moddedActorCaps.Remove(actorNumber);
            _hiddenActorsUntil.Remove(actorNumber);
            _masterRelay?.ReleasePrankGrabsByActor(actorNumber);
            if (_remotes.TryGetValue(actorNumber, out RemoteCompanionProxy proxy))
            {
                if (proxy != null)
                {
                    Destroy(proxy.gameObject);
                }
                _remotes.Remove(actorNumber);
            }

            // 房客离开时一并释放其创可贴视觉。
            if (_remoteMarks.TryGetValue(actorNumber, out RemoteSacrificeMarkEntry mark))
            {
                mark?.Visual?.Dispose();
                _remoteMarks.Remove(actorNumber);
            }
        }

        /// <summary>主机切换时清空房主中继状态并让挂起请求失败。</summary>
        public void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
        {
            // Pending requests were sent to the old master, which will never answer, so they fail
            // now instead of waiting for their deadlines; capabilities are announced again to the
            // new master.
            _nextCapHeartbeatTime = 0f;
            _masterRelay?.ClearAll();
            FailAllPendingBagGiveOps();
        }

        /// <summary>
        /// Required by IInRoomCallbacks; property changes play no part in this sync.
        /// </summary>
        public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged) { }
        public void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps) { }

        #endregion

        #region 远端创可贴视觉

        private void TickRemoteMarks(float dt)
        {
            if (_remoteMarks.Count == 0)
            {
                return;
            }

            // Marks always use the main camera, unlike proxies, which switch cameras during
            // cutscenes.
            Camera cam = ScoutCamera.ResolveMainCamera();
            float now = Time.unscaledTime;
            List<int> stale = null;

            foreach (KeyValuePair<int, RemoteSacrificeMarkEntry> kvp in _remoteMarks)
            {
                RemoteSacrificeMarkEntry e = kvp.Value;
                if (e == null || e.Visual == null)
                {
                    if (stale == null) stale = new List<int>();
                    stale.Add(kvp.Key);
                    continue;
                }

                // 15 秒没更新 → 视为过期，直接清理。
                if (now - e.LastSeenTime > 15f)
                {
                    if (stale == null) stale = new List<int>();
                    stale.Add(kvp.Key);
                    continue;
                }

                Character ch = FindCharacterByActorNumber(kvp.Key);
                // When the character is missing or in the airport, the visual is switched off but
                // the entry is kept for when it returns.
                if (ch == null || ch.inAirport)
                {
                    e.Visual.SetState(null, false, false, e.Color);
                    continue;
                }

                // Reactivates a visual that was switched off by a scene load, a late-appearing
                // character or an airport visit, using the stored phase and colour.
                if (!e.Visual.IsActive)
                {
                    e.Visual.SetState(ch, true, e.IsMergedPhase, e.Color);
                }

                e.Visual.Tick(ch, cam, dt);
            }

            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                {
                    int key = stale[i];
                    if (_remoteMarks.TryGetValue(key, out RemoteSacrificeMarkEntry e) && e != null)
                    {
                        e.Visual?.Dispose();
                    }
                    _remoteMarks.Remove(key);
                }
            }
        }

        private void ClearRemoteMarks()
        {
            // Disposes every visual before clearing, so no mark objects are left behind.
            foreach (KeyValuePair<int, RemoteSacrificeMarkEntry> kvp in _remoteMarks)
            {
                kvp.Value?.Visual?.Dispose();
            }
            _remoteMarks.Clear();
        }

        #endregion

        private void ClearAllRemotes()
        {
            // Destroys the proxy GameObjects; clearing the table alone would leave them in the
            // scene, since they survive scene loads.
            foreach (KeyValuePair<int, RemoteCompanionProxy> kvp in _remotes)
            {
                if (kvp.Value != null)
                {
                    Destroy(kvp.Value.gameObject);
                }
            }
            _remotes.Clear();
        }

        private void OnDestroy()
        {
            // Removes the scene hook first, so a load during teardown cannot reach cleared state.
            SceneManager.sceneLoaded -= HandleSceneLoaded;

            if (Instance == this)
            {
                Instance = null;
            }

            if (_localCompanion != null)
            {
                // Mirrors the subscriptions made in Initialize, so the companion stops calling
                // into a destroyed component.
                _localCompanion.OnSpoken -= BroadcastBubble;
                _localCompanion.OnEmoteTriggered -= BroadcastEmote;
                _localCompanion.OnStunnedPhysicsTriggered -= BroadcastHitStun;
                if (_localCompanion.RescueDirector != null)
                {
                    _localCompanion.RescueDirector.OnCompanionVanishedInWorld -= BroadcastHide;
                    _localCompanion.RescueDirector.OnCompanionRevealedInWorld -= BroadcastReveal;
                    _localCompanion.RescueDirector.OnSacrificeMarkChanged -= BroadcastSacrificeMark;
                }
            }

            if (_registered)
            {
                try
                {
                    // Removed only if registration succeeded; errors are ignored because the
                    // component is being destroyed anyway.
                    PhotonNetwork.RemoveCallbackTarget(this);
                }
                catch { }
                _registered = false;
            }

            // Destroys proxies and mark visuals and fails pending requests, so their callbacks
            // receive failure instead of never running.
            ResetRoomScopedState();
        }
    }
}
