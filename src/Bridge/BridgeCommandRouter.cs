/*
 * Routes JSON command frames from a local bridge server to the companion's subsystems, and pushes
 * state and event frames back to connected clients. DrainInbound pulls queued frames and passes
 * each to Handle. Handle parses the frame, picks a handler by its type field, refuses in-world
 * commands while the companion is blocked, and turns every outcome, including exceptions, into
 * exactly one result frame that echoes the request id. Handlers read fields through Req, Opt and
 * OptVector, which turn missing or badly typed values into readable errors. The server and voice
 * HUD are fetched through getters on every use, so either may be absent or replaced after
 * construction.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PeakCompanion.Audio;
using PeakCompanion.Core;
using PeakCompanion.Network;
using PeakCompanion.UI;
using UnityEngine;

namespace PeakCompanion.Bridge
{
    /// <summary>
    /// 桥接协议：帧为 UTF-8 JSON 文本。
    /// In:  {"type": COMMAND, "id": ANY, ...fields} — each gets one
    ///      {"type":"result","id":...,"ok":BOOL,"message":TEXT,"data":OBJECT}.
    /// Out: {"type":"state","snapshot":...,"edges":[...]} on every PushState, and
    ///      {"type":"event","edgeType":...,"severity":...,"summary":...,"data":{...}} for each event.
    /// Everything here runs on the main thread: the plug-in's Update drains the inbound queue.
    /// Fields are named after the parameters of the method that a command calls.
    /// </summary>
    public sealed class BridgeCommandRouter
    {
        /// <summary>
        /// Marks expected, client-facing failures: Handle copies the message into the result frame
        /// as-is and does not log it, unlike other exceptions.
        /// </summary>
        private sealed class CommandException : Exception
        {
            public CommandException(string message) : base(message) { }
        }

        /// <summary>
        /// The return value becomes the frame's ok, and message and data go into the same frame; a
        /// handler may throw CommandException instead of returning false.
        /// </summary>
        private delegate bool Handler(JObject req, out string message, out object data);

        private readonly CompanionController _companion;
        private readonly StateSampler _sampler;
        /// <summary>
        /// A getter rather than an instance, resolved on each DrainInbound and Broadcast call, so a
        /// null or replaced server is handled at that moment.
        /// </summary>
        private readonly Func<LocalBridgeServer> _bridgeGetter;
        private readonly Func<NativeVoiceHudUI> _voiceHudGetter;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Built with StringComparer.OrdinalIgnoreCase in the constructor, so "PEAK_SAY" and
        /// "peak_say" reach the same handler.
        /// </summary>
        private readonly Dictionary<string, Handler> _handlers;
        /// <summary>Commands that only make sense with the companion in a run and visible.</summary>
        private readonly HashSet<string> _inWorldCommands = new HashSet<string>
        {
            "peak_say", "peak_move", "peak_scout", "peak_terrain_scan", "peak_prank",
            "peak_helping_hand", "peak_bag", "peak_rescue",
        };

        public BridgeCommandRouter(
            CompanionController companion,
            StateSampler sampler,
            Func<LocalBridgeServer> bridgeGetter,
            Func<NativeVoiceHudUI> voiceHudGetter,
            ManualLogSource log)
        {
            _companion = companion;
            _sampler = sampler;
            _bridgeGetter = bridgeGetter;
            _voiceHudGetter = voiceHudGetter;
            _log = log;
            // peak_voice, peak_preview, ptt_feedback and get_state are not in _inWorldCommands, so
            // they run while the companion is blocked; Voice checks the block itself, and only for
            // play.
            _handlers = new Dictionary<string, Handler>(StringComparer.OrdinalIgnoreCase)
            {
                ["peak_say"] = Say,
                ["peak_voice"] = Voice,
                ["peak_move"] = Move,
                ["peak_scout"] = Scout,
                ["peak_terrain_scan"] = TerrainScan,
                ["peak_prank"] = Prank,
                ["peak_helping_hand"] = HelpingHand,
                ["peak_bag"] = Bag,
                ["peak_rescue"] = Rescue,
                ["peak_preview"] = Preview,
                ["ptt_feedback"] = PttFeedback,
                ["get_state"] = GetState,
            };
        }

        /// <summary>Subscribes to the events that go to the app as event frames.</summary>
        public void SubscribeEvents()
        {
            // The lambdas are not stored, so these subscriptions can't be removed; calling this
            // method a second time would send every event twice.
            _companion.OnProactiveEvent += (edgeType, severity, summary) => PublishEvent(edgeType, severity, summary, null);
            // Optional modules are checked for null only now; a module that is still null here
            // never gets its events forwarded.
            if (_companion.HelpingHand != null)
            {
                _companion.HelpingHand.OnHelpingHandEvent += (edgeType, severity, summary, data) => PublishEvent(edgeType, severity, summary, data);
            }
            if (_companion.Inventory != null)
            {
                // Bag changes get a fixed edgeType and normal severity, with the change kind and
                // the current bag item carried in data.
                _companion.Inventory.OnBagChanged += (changeKind, summary, current) =>
                    PublishEvent("bag_changed", "normal", summary, new Dictionary<string, object> { ["changeKind"] = changeKind, ["bagItem"] = current });
            }
            if (_companion.PrankController != null)
            {
                // The watch event has no arguments, so the prank-watch DTO is built when the event
                // fires, and the summary is left empty.
                _companion.PrankController.OnPrankWatchChanged += () =>
                    PublishEvent("prank_watch_changed", "normal", string.Empty,
                        new Dictionary<string, object> { ["prankWatch"] = _companion.PrankController.BuildPrankWatchDto() });
            }
            if (_companion.RescueDirector != null)
            {
                _companion.RescueDirector.OnRescueEvent += (edgeType, severity, summary, data) => PublishEvent(edgeType, severity, summary, data);
            }
            if (CutsceneCompanionDirector.Instance != null)
            {
                // The director text becomes the summary and the stage key goes into data, always
                // at high severity.
                CutsceneCompanionDirector.Instance.OnRealCutsceneStageEntered += (stageKey, directorText) =>
                    PublishEvent("cutscene_stage_entered", "high", directorText, new Dictionary<string, object> { ["stageKey"] = stageKey });
            }
        }

        /// <summary>Utterances and push-to-talk states go to the app for speech recognition.</summary>
        public void SubscribeVoice(GameVoiceCapture capture)
        {
            // The whole utterance object is sent as data and serialized by Json.NET; force-wake
            // utterances go out as high severity, and the summary reads like "{SpeakerName}: 1200
            // ms".
            capture.UtteranceReady += u =>
                PublishEvent("voice_utterance", u.ForceWake ? "high" : "normal", $"{u.SpeakerName}: {u.DurationMs} ms", u);
            capture.PttStateReady += p =>
                PublishEvent("voice_ptt_state", "normal", p.Phase, p);
        }

        /// <summary>
        /// Fills gaps so every event frame has all its keys: null or empty severity becomes
        /// "normal", a null summary becomes "", and null data becomes {} rather than JSON null;
        /// edgeType is sent as given.
        /// </summary>
        public void PublishEvent(string edgeType, string severity, string summary, object data)
        {
            Broadcast(new
            {
                type = "event",
                edgeType,
                severity = string.IsNullOrEmpty(severity) ? "normal" : severity,
                summary = summary ?? string.Empty,
                data = data ?? new Dictionary<string, object>(),
            });
        }

        /// <summary>
        /// Samples the state with edge detection and sends it. Runs even with no client, because
        /// the sampler's edge and trend baselines advance only here.
        /// </summary>
        public void PushState()
        {
            // detectEdges: true advances the sampler's baselines, and the edges found since the
            // last push go out in the same frame as the snapshot.
            GameStateSnapshot snapshot = _sampler.Capture(_companion.BuildCompanionState(), out List<StateEdgeEvent> edges, detectEdges: true);
            // Broadcast returns before serializing when no client is connected, so sampling still
            // happens but serialization does not.
            Broadcast(new { type = "state", snapshot, edges });
        }

        /// <summary>Handles every frame received since the last call.</summary>
        public void DrainInbound()
        {
            LocalBridgeServer bridge = _bridgeGetter();
            if (bridge == null) return;
            // Loops until the queue is empty, so a burst of frames is handled in one call; each
            // reply goes only to the client that sent the frame, in arrival order.
            while (bridge.TryDequeue(out LocalBridgeServer.Inbound frame))
            {
                bridge.Send(frame.ClientId, Handle(frame.Text));
            }
        }

        /// <summary>Runs one command frame and returns its result frame.</summary>
        public string Handle(string text)
        {
            // Declared before the try so that a frame failing to parse still gets a result frame,
            // with id null; any JSON token used as the id is echoed back unchanged.
            JToken id = null;
            bool ok;
            string message;
            object data = null;
            try
            {
                // Malformed text, or a root that is not an object such as an array, throws a
                // JsonReaderException, which the JsonException catch below reports.
                JObject req = JObject.Parse(text);
                id = req["id"];
                // A numeric type token converts to its text; an object or array type token throws,
                // and the generic catch reports it.
                string type = (string)req["type"];
                if (string.IsNullOrWhiteSpace(type))
                {
                    throw new CommandException("缺少字段 type。");
                }
                if (!_handlers.TryGetValue(type, out Handler handler))
                {
                    throw new CommandException($"未知命令：{type}。");
                }
                // The block check runs before the handler, so a blocked in-world command returns
                // ok false with the block reason and none of its fields are validated.
                if (_inWorldCommands.Contains(type)
                    && StateSampler.TryGetCompanionInGameBlockReason(_companion, out string blockReason, out _))
                {
                    ok = false;
                    message = blockReason;
                }
                else
                {
                    // If the handler throws, anything it wrote to message or data is dropped, and
                    // the catch blocks set the values instead.
                    ok = handler(req, out message, out data);
                }
            }
            catch (CommandException ex)
            {
                ok = false;
                message = ex.Message;
            }
            catch (JsonException ex)
            {
                ok = false;
                message = "无法解析的 JSON 帧：" + ex.Message;
            }
            catch (Exception ex)
            {
                ok = false;
                message = "命令执行异常：" + ex.Message;
                _log?.LogWarning($"[Bridge] 命令执行异常: {ex}");
            }

            // A null message is sent as "", and null data as JSON null; the anonymous type's
            // property names become the frame's keys.
            return JsonConvert.SerializeObject(new { type = "result", id, ok, message = message ?? string.Empty, data });
        }

        private void Broadcast(object frame)
        {
            LocalBridgeServer bridge = _bridgeGetter();
            // Skips serialization entirely when nobody is listening.
            if (bridge == null || bridge.ClientCount == 0) return;
            bridge.Broadcast(JsonConvert.SerializeObject(frame));
        }

        // ═══ Commands ═══

        private bool Say(JObject req, out string message, out object data)
        {
            // Read before the call because it is needed again afterwards to decide whether to
            // relay the audio to the room.
            string audioWavBase64 = Opt<string>(req, "audioWavBase64");
            // Arguments are evaluated left to right, so a missing text or a badly typed field
            // throws before Say runs, and nothing is spoken.
            _companion.Say(
                Req<string>(req, "text"),
                Opt<string>(req, "expression"),
                Opt<string>(req, "emote"),
                Opt<float?>(req, "durationSec"),
                audioWavBase64,
                out string audioNote,
                Opt<bool>(req, "expectVoice"));
            // The audio is relayed only when it was supplied and audioNote is null, meaning local
            // playback reported no problem; a note blocks the relay but the command still
            // succeeds.
            if (!string.IsNullOrWhiteSpace(audioWavBase64) && audioNote == null)
            {
                BroadcastVoiceToRoom(audioWavBase64);
            }
            message = audioNote == null ? "已说出。" : "已说出，但语音未播放：" + audioNote;
            data = null;
            return true;
        }

        private bool Voice(JObject req, out string message, out object data)
        {
            data = null;
            // Trimmed and lower-cased so that " Play " matches "play"; Req throws if action is
            // missing or blank.
            string action = Req<string>(req, "action").Trim().ToLowerInvariant();
            if (action == "stop")
            {
                // Stopping also cuts the subtitle, so text does not stay on screen after the audio
                // ends.
                _companion.StopVoice();
                _companion.CutVtuberSubtitle();
                message = "已停止语音。";
                return true;
            }
            if (action == "subtitle")
            {
                _companion.ShowVtuberSubtitle(Req<string>(req, "text"), Opt<float>(req, "speakDurationSec"));
                message = "已显示字幕。";
                return true;
            }
            if (action != "play")
            {
                throw new CommandException($"未知的 action：{action}（可用 play / stop / subtitle）。");
            }
            // Only play is gated here, because peak_voice is outside _inWorldCommands and stop or
            // subtitle must work while blocked.
            if (StateSampler.TryGetCompanionInGameBlockReason(_companion, out string blockReason, out _))
            {
                message = blockReason;
                return false;
            }

            string audioWavBase64 = Req<string>(req, "audioWavBase64");
            // A missing volumeOverride is passed as null, not 0, so PlayVoice can tell the
            // difference.
            if (!_companion.PlayVoice(audioWavBase64, Opt<float?>(req, "volumeOverride"), out string error))
            {
                message = error;
                return false;
            }
            // Relayed only after local playback accepted the clip.
            BroadcastVoiceToRoom(audioWavBase64);
            message = "正在播放语音。";
            return true;
        }

        private void BroadcastVoiceToRoom(string audioWavBase64)
        {
            // Without a room sync instance the voice plays locally only.
            if (PhotonSync.Instance == null) return;
            try
            {
                // Malformed base64 raises FormatException, which only skips the relay; the reply
                // already decided by the caller is unchanged.
                PhotonSync.Instance.BroadcastVoiceWav(Convert.FromBase64String(audioWavBase64));
            }
            catch (FormatException)
            {
            }
        }

        private bool Move(JObject req, out string message, out object data)
        {
            data = null;
            string mode = Req<string>(req, "mode").Trim().ToLowerInvariant();
            // Read once for every mode; hug does not use it, and a missing value arrives as 0.
            float durationSec = Opt<float>(req, "durationSec");
            if (mode == "hug")
            {
                return _companion.TryStartHug(true, Opt<bool>(req, "forCollapseRescue"), out message);
            }
            if (mode == "guide")
            {
                // targetId goes first, then the waypoints in listed order, with duplicates kept;
                // targetId "a" with waypoints ["b","c"] gives [a, b, c].
                var ids = new List<string>();
                string targetId = Opt<string>(req, "targetId");
                if (!string.IsNullOrWhiteSpace(targetId)) ids.Add(targetId);
                if (req["waypoints"] is JArray listed)
                {
                    foreach (JToken t in listed) ids.Add((string)t);
                }
                if (ids.Count == 0)
                {
                    throw new CommandException("guide 模式缺少字段 targetId 或 waypoints。");
                }

                var waypoints = new List<TerrainScanner.CachedWaypoint>();
                // Resolution is all-or-nothing: the first id that can't be resolved fails the
                // command with its error, and no guide starts.
                foreach (string wpId in ids)
                {
                    if (!TerrainScanner.TryGetCachedWaypoint(wpId, out TerrainScanner.CachedWaypoint wp, out string error))
                    {
                        message = error;
                        return false;
                    }
                    waypoints.Add(wp);
                }
                return _companion.StartGuideWaypoints(waypoints, durationSec, out message);
            }

            // SetMoveMode returns nothing, so success is judged afterwards by reading MoveMode.
            _companion.SetMoveMode(mode, durationSec, Opt<float>(req, "offsetMeters"));
            // Only ahead, high and orbit are expected to stay as requested; any other string,
            // including an unknown one, is expected to end as "follow", so "wander" counts as
            // success when MoveMode reads "follow".
            string expected = mode == "ahead" || mode == "high" || mode == "orbit" ? mode : "follow";
            if (_companion.MoveMode != expected)
            {
                message = $"当前处于救援、物理眩晕或融合态，移动模式仍为 {_companion.MoveMode}。";
                return false;
            }
            message = $"移动模式已切换为 {_companion.MoveMode}。";
            return true;
        }

        private bool Scout(JObject req, out string message, out object data)
        {
            // Missing numeric fields arrive as 0.
            bool ok = _companion.CaptureScout(
                Opt<float>(req, "forwardMeters"),
                Opt<float>(req, "upMeters"),
                Opt<float>(req, "pitchDeg"),
                Opt<int>(req, "width"),
                Opt<int>(req, "height"),
                out ScoutResultDto result,
                out string error);
            data = result;
            // data is set whether or not the capture succeeded; message is the terrain summary on
            // success and the error otherwise.
            message = ok ? result.TerrainSummary : error;
            return ok;
        }

        private bool TerrainScan(JObject req, out string message, out object data)
        {
            // focus defaults to "player" when absent or null.
            bool ok = _companion.CaptureTerrainScan(
                Opt<string>(req, "focus") ?? "player",
                Opt<float>(req, "gridStepMeters"),
                out TerrainScanResultDto result,
                out string error);
            data = result;
            message = ok ? result.CompactSummary : error;
            return ok;
        }

        private bool Prank(JObject req, out string message, out object data)
        {
            if (_companion.PrankController == null)
            {
                throw new CommandException("恶作剧模块尚未就绪。");
            }
            // action is optional here, so a missing action is passed on as null for the prank
            // controller to judge.
            bool ok = _companion.PrankController.TryHandlePrankTool(
                Opt<string>(req, "action"),
                Opt<string>(req, "targetSpecifier"),
                Opt<string>(req, "itemPreference"),
                out object resultData,
                out string error);
            data = resultData;
            // The message is read from the result's "message" property by converting it to a
            // JObject; the result must serialize to a JSON object, and if the property is missing,
            // the frame gets "".
            message = ok && resultData != null ? (string)JObject.FromObject(resultData)["message"] : error;
            return ok;
        }

        private bool HelpingHand(JObject req, out string message, out object data)
        {
            data = null;
            CompanionHelpingHandController hand = _companion.HelpingHand;
            if (hand == null)
            {
                throw new CommandException("伸手协助模块尚未就绪。");
            }
            string action = Req<string>(req, "action").Trim().ToLowerInvariant();
            switch (action)
            {
                case "lend":
                    // preferredLedgePos is null unless it is sent as an object; a missing
                    // durationSec arrives as 0.
                    return hand.TryStartSingleLendHand(StateSampler.TryGetLocalCharacter(), OptVector(req, "preferredLedgePos"),
                        Opt<float>(req, "durationSec"), true, out message);
                case "escort":
                    // requestedDurationSec is nullable, so leaving it out is different from
                    // sending 0.
                    return hand.TryStartEscortClimb(StateSampler.TryGetLocalCharacter(), Opt<float?>(req, "requestedDurationSec"), true, out message);
                case "cancel":
                    return hand.TryCancelHelpingHand(true, out message);
                default:
                    throw new CommandException($"未知的 action：{action}（可用 lend / escort / cancel）。");
            }
        }

        private bool Bag(JObject req, out string message, out object data)
        {
            data = null;
            CompanionInventory inventory = _companion.Inventory;
            if (inventory == null)
            {
                throw new CommandException("背包模块尚未就绪。");
            }
            Character local = StateSampler.TryGetLocalCharacter();
            string action = Req<string>(req, "action").Trim().ToLowerInvariant();
            // targetSpecifier defaults to "player".
            string targetSpecifier = Opt<string>(req, "targetSpecifier") ?? "player";
            bool ok;
            Vector3? spot;
            switch (action)
            {
                case "use":
                    // useAtPing refuses a deploy without a ping instead of searching nearby
                    // surfaces.
                    ok = inventory.TryUseStoredItem(local, targetSpecifier, _companion.RecentPingPoint, _companion.RecentPingNormal,
                        out spot, out message, Opt<bool>(req, "confirm"), Opt<bool>(req, "useAtPing"));
                    break;
                case "drop":
                    ok = inventory.TryDropStoredItem(local, targetSpecifier, out spot, out message);
                    break;
                default:
                    throw new CommandException($"未知的 action：{action}（可用 use / drop）。");
            }
            // After a successful use or drop that reports a spot, the companion briefly flies
            // there; no spot means no flight.
            if (ok && spot.HasValue)
            {
                _companion.FlyToSpotBriefly(spot.Value);
            }
            return ok;
        }

        private bool Rescue(JObject req, out string message, out object data)
        {
            data = null;
            CompanionRescueDirector rescue = _companion.RescueDirector;
            if (rescue == null)
            {
                throw new CommandException("救援模块尚未就绪。");
            }
            string action = Req<string>(req, "action").Trim().ToLowerInvariant();
            switch (action)
            {
                case "arm":
                    return rescue.TryArmGripRescue(out message);
                case "disarm":
                    return rescue.TryDisarmGripRescue(out message);
                case "grab":
                    return rescue.TryGrabNow(out message);
                case "decide":
                    // sacrifice is required: a missing or null value fails, while false is a valid
                    // choice.
                    return rescue.TryResolveSacrificeDecision(Req<bool>(req, "sacrifice"), out message);
                default:
                    throw new CommandException($"未知的 action：{action}（可用 arm / disarm / grab / decide）。");
            }
        }

        private bool Preview(JObject req, out string message, out object data)
        {
            data = null;
            string action = Req<string>(req, "action").Trim().ToLowerInvariant();
            switch (action)
            {
                case "bubble":
                    _companion.ShowPreviewBubble(Req<string>(req, "text"));
                    break;
                case "expression":
                    _companion.PreviewExpression(Req<string>(req, "expression"));
                    break;
                case "ghost":
                    _companion.SetDebugGhostPreview(Req<bool>(req, "enabled"));
                    break;
                default:
                    throw new CommandException($"未知的 action：{action}（可用 bubble / expression / ghost）。");
            }
            message = "已预览。";
            return true;
        }

        private bool PttFeedback(JObject req, out string message, out object data)
        {
            data = null;
            // Fetched on each call, so the HUD can appear after construction.
            NativeVoiceHudUI hud = _voiceHudGetter();
            if (hud == null)
            {
                throw new CommandException("语音 HUD 尚未就绪。");
            }
            // Only phase is required; the other fields pass null or 0 when absent.
            hud.ApplyRemoteFeedback(
                Opt<string>(req, "sessionId"),
                Req<string>(req, "phase"),
                Opt<string>(req, "text"),
                Opt<string>(req, "detail"),
                Opt<int>(req, "historyCount"),
                Opt<string>(req, "code"),
                Opt<float?>(req, "audioDurationSec"));
            message = "已更新语音提示。";
            return true;
        }

        private bool GetState(JObject req, out string message, out object data)
        {
            // detectEdges: false, so get_state neither advances baselines nor uses up edges that
            // the next PushState would report.
            data = _sampler.Capture(_companion.BuildCompanionState(), out _, detectEdges: false);
            message = string.Empty;
            return true;
        }

        // ═══ Fields ═══

        private static T Req<T>(JObject req, string name)
        {
            JToken token = req[name];
            // Absent, null and blank-string values all count as missing, so "text":"  " fails;
            // non-string values such as 0 or false pass.
            if (token == null || token.Type == JTokenType.Null || (token.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)token)))
            {
                throw new CommandException($"缺少字段 {name}。");
            }
            return ConvertField<T>(token, name);
        }

        private static T Opt<T>(JObject req, string name)
        {
            JToken token = req[name];
            // An absent or null field gives default(T): 0, false, or null for string and float?.
            return token == null || token.Type == JTokenType.Null ? default : ConvertField<T>(token, name);
        }

        private static T ConvertField<T>(JToken token, string name)
        {
            try
            {
                // Any conversion failure becomes a CommandException that names the field and shows
                // its raw JSON, so the client sees why the value was rejected.
                return token.ToObject<T>();
            }
            catch (Exception)
            {
                throw new CommandException($"字段 {name} 的值无效：{token.ToString(Formatting.None)}。");
            }
        }

        private static Vector3? OptVector(JObject req, string name)
        {
            // Anything but a JSON object yields null; missing components become 0, so
            // {"x":1,"y":2} gives (1, 2, 0).
            if (!(req[name] is JObject v)) return null;
            return new Vector3(Opt<float>(v, "x"), Opt<float>(v, "y"), Opt<float>(v, "z"));
        }
    }
}
