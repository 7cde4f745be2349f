/*
 * Implements the companion's command methods: reading a state snapshot, speaking, playing voice,
 * switching movement mode, hugging, waypoint guiding, emotes and scout image capture. Most
 * commands first refuse, or return early, while grip rescue, physics stun or the
 * merged-with-player state is active. They then reset related fields before they overwrite
 * _interactionState. Before any bubble text is shown, EnsureFreshLivePortraitForBubble is called
 * so that the bubble's portrait and placement match the current config. Optional collaborators
 * such as the bubble UI, voice output, sound synth, prank controller and helping hand are
 * null-checked, and the snapshot reports neutral values when they are absent.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using PeakCompanion.Config;
using PeakCompanion.UI;
using PeakCompanion.Visual;
using UnityEngine;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionController : MonoBehaviour
    {
        /// <summary>
        /// Builds a snapshot of the companion state.
        /// </summary>
        public CompanionStateDto BuildCompanionState()
        {
            // Both RequestedVisualMode and ActiveVisualMode are reported, so a caller can see when
            // the requested mode has not taken effect.
            var state = new CompanionStateDto
            {
                Name = Loc.Name,
                VisualMode = RequestedVisualMode,
                ActiveVisualMode = ActiveVisualMode,
                MoveMode = _moveMode,
                Expression = CurrentExpression
            };
            // Merging overrides the reported interaction state: while MergedWithPlayer is true the
            // string is "merged", whatever InteractionStateName holds.
            state.InteractionState = MergedWithPlayer ? "merged" : InteractionStateName;
            state.PreferredSide = PreferredSideName;
            // Rescue flags read false when there is no rescue director, so a missing director
            // looks like a rescue that is neither armed nor used.
            state.GripRescueArmed = _rescueDirector != null && _rescueDirector.GripRescueArmed;
            state.GripRescueUsedThisRun = _rescueDirector != null && _rescueDirector.GripRescueUsedThisRun;
            state.SacrificeReviveUsedThisRun = _rescueDirector != null && _rescueDirector.SacrificeReviveUsedThisRun;
            state.MergedWithPlayer = MergedWithPlayer;
            state.PendingFatalCollapse = _rescueDirector != null && _rescueDirector.IsPendingFatalCollapse;
            state.ThermalComfortActive = _thermalComfortActive;
            state.ThermalComfortMode = _thermalComfortMode;
            state.HugSharedItem = _inventory != null ? _inventory.ActiveHugShareLabel : string.Empty;
            state.HugRegenBoost = CompanionInventory.IsGroundedRegenBoostingNow;
            // The bonus ratio becomes a whole percentage only while the grounded regen boost is
            // running; for example, a ratio of 0.254 becomes 25. Otherwise 0 is reported.
            state.HugRegenBoostPct = CompanionInventory.IsGroundedRegenBoostingNow
                ? Mathf.RoundToInt(CompanionInventory.ActiveHugGroundedRegenBonusRatio * 100f)
                : 0;
            // The hug assist tier and the balance profile are resolved from config on every
            // snapshot, not cached.
            state.HugAssistTier = CompanionBalancePolicy.ResolveHugAssist(_config).TierId;
            state.HasGliderReady = _inventory != null && _inventory.HasGliderReady;
            state.BalanceProfile = CompanionBalancePolicy.Resolve(_config).ProfileId;
            // Without a prank controller, the mischief mode reads "playful" and the ailment reads
            // "none".
            state.MischiefMode = _prankController != null ? _prankController.ResolveNormalizedMischiefMode() : "playful";
            state.ActiveAilment = _prankController != null ? _prankController.ActiveAilment : "none";
            // Timers are rounded to one decimal through double, so 3.46 seconds is reported as
            // 3.5.
            state.AilmentRemainingSec = _prankController != null
                ? (float)Math.Round((double)_prankController.AilmentRemainingSec, 1)
                : 0f;
            state.PrankCooldownRemainingSec = _prankController != null
                ? (float)Math.Round((double)_prankController.PrankCooldownRemainingSec, 1)
                : 0f;
            // Nearby prank items fall back to an empty list, but PrankWatch falls back to null.
            state.NearbyPrankItems = _prankController != null ? _prankController.GetNearbyPrankItemsSnapshot(false) : new List<NearbyPrankItemDto>();
            state.PrankWatch = _prankController != null ? _prankController.BuildPrankWatchDto() : null;
            // Helping-hand fields are nullable: each one is null when the component is missing or
            // its feature is inactive, so an idle helping hand reports nulls instead of zeros.
            state.HelpingHandPhase = _helpingHand != null && _helpingHand.Phase != HelpingHandPhase.Idle
                ? _helpingHand.PhaseName
                : null;
            // Wait and cooldown timers at or under 0.1 seconds count as finished and report null
            // rather than 0.0.
            state.HelpingHandWaitSec = _helpingHand != null && _helpingHand.WaitRemainingSec > 0.1f
                ? (float)Math.Round(_helpingHand.WaitRemainingSec, 1)
                : (float?)null;
            state.HelpingHandEscortActive = _helpingHand != null && _helpingHand.IsEscortActive ? true : (bool?)null;
            state.HelpingHandEscortRemainingUses = _helpingHand != null && _helpingHand.IsEscortActive
                ? _helpingHand.EscortRemainingUses
                : (int?)null;
            state.HelpingHandEscortRemainingSec = _helpingHand != null && _helpingHand.IsEscortActive
                ? (float)Math.Round(_helpingHand.EscortRemainingSec, 1)
                : (float?)null;
            state.HelpingHandCooldownSec = _helpingHand != null && _helpingHand.CooldownRemainingSec > 0.1f
                ? (float)Math.Round(_helpingHand.CooldownRemainingSec, 1)
                : (float?)null;
            // Quota fields are reported only when a positive maximum exists; with a max of 0, both
            // quota fields are null.
            state.HelpingHandQuotaRemaining = _helpingHand != null && _helpingHand.LedgeQuotaMax > 0
                ? _helpingHand.LedgeQuotaRemaining
                : (int?)null;
            state.HelpingHandQuotaMax = _helpingHand != null && _helpingHand.LedgeQuotaMax > 0
                ? _helpingHand.LedgeQuotaMax
                : (int?)null;
            state.BagItem = _inventory != null ? _inventory.CurrentItemInfo : null;

            return state;
        }

        /// <summary>
        /// Forwards prank narrative edges unchanged to OnProactiveEvent subscribers; nothing
        /// happens when there are none.
        /// </summary>
        private void HandlePrankNarrativeEdge(string edgeType, string severity, string summary)
        {
            OnProactiveEvent?.Invoke(edgeType, severity, summary);
        }

        /// <summary>
        /// Only the Attached state is left before a prank flight; the companion stays in any other
        /// state as it is.
        /// </summary>
        public void DetachForPrankFlight()
        {
            if (_interactionState == CompanionInteractionState.Attached)
            {
                Character local = StateSampler.TryGetLocalCharacter();
                DetachToFloating(local);
            }
        }

        /// <summary>
        /// Rebuilds the visual from current config values and reapplies each config-driven
        /// presentation setting. It returns without any change when the visual manager, anchor or
        /// config is missing.
        /// </summary>
        public void ReloadVisualFromConfig()
        {
            if (_visualManager == null || _visualAnchor == null || _config == null) return;

            // The name is set before SetSpeakerName runs, because that call reads Loc.Name.
            Loc.CompanionName = _config.CompanionName.Value;
            _visualManager.Rebuild(_visualAnchor, _config.VisualMode.Value, _config.GlbFileName.Value, _config.CompanionScale.Value);
            _visualManager.SyncSpoutConfig(_config);
            // Setting force to true skips the 0.01 per-channel difference test, so the color is
            // applied to the freshly rebuilt visual.
            RefreshBaseColor(force: true);
            _bubbleUI?.SetSpeakerName(Loc.Name);
            // The height offset depends on the scale and on Live2D mode, both of which may have
            // changed in the rebuild.
            _bubbleUI?.SetHeightOffset(ComputeBubbleHeightOffset());
            _bubbleUI?.SetPlacementMode(_config.Live2DBubblePlacement.Value);
            // Voice output and synthesized sound effects share the same enable flag and volume.
            _voiceOutput?.ApplySettings(_config.EnableVoiceOutput.Value, _config.VoiceOutputVolume.Value);
            _sfxSynth?.ApplySettings(_config.EnableVoiceOutput.Value, _config.VoiceOutputVolume.Value);
        }

        /// <summary>
        /// Refreshes only the name and the audio settings, without rebuilding the visual as
        /// ReloadVisualFromConfig does.
        /// </summary>
        public void ApplyAudioAndNameConfig()
        {
            if (_config == null) return;

            Loc.CompanionName = _config.CompanionName.Value;
            _bubbleUI?.SetSpeakerName(Loc.Name);
            _voiceOutput?.ApplySettings(_config.EnableVoiceOutput.Value, _config.VoiceOutputVolume.Value);
            _sfxSynth?.ApplySettings(_config.EnableVoiceOutput.Value, _config.VoiceOutputVolume.Value);
        }

        /// <summary>
        /// Picks how high the bubble sits. With scale 0.34, Live2D mode gives 0.34*1.65 = 0.561,
        /// which is inside the 0.48..1.35 clamp; other modes give max(0.38, 0.425) = 0.425.
        /// </summary>
        private float ComputeBubbleHeightOffset()
        {
            // A scale of 0.34 is assumed when there is no config.
            float scale = _config != null ? _config.CompanionScale.Value : 0.34f;
            if (_visualManager != null && _visualManager.IsLive2DModeRequested)
            {
                return Mathf.Clamp(scale * 1.65f, 0.48f, 1.35f);
            }

            return Mathf.Max(0.38f, scale * 1.25f);
        }

        public void ShowVtuberSubtitle(string text, float speakDurationSec)
        {
            // Subtitles are suppressed for blank text and while merged with the player.
            if (string.IsNullOrWhiteSpace(text) || MergedWithPlayer)
            {
                return;
            }

            EnsureFreshLivePortraitForBubble();
            _bubbleUI?.ShowSubtitleLine(text, speakDurationSec);
        }

        public void CutVtuberSubtitle()
        {
            _bubbleUI?.CutSubtitle();
        }

        /// <summary>
        /// A preview bubble always lasts 5.5 seconds with the "happy" expression. Unlike subtitles,
        /// it is not suppressed while merged.
        /// </summary>
        public void ShowPreviewBubble(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            EnsureFreshLivePortraitForBubble();
            _bubbleUI?.ShowMessage(text, 5.5f, "happy");
        }

        /// <summary>
        /// Syncs Spout settings, ticks Spout for a portrait when Spout is wanted, then gives the
        /// bubble the live portrait texture (possibly null) along with a flag for whether it
        /// exists. It does nothing without a visual manager or config.
        /// </summary>
        private void EnsureFreshLivePortraitForBubble()
        {
            if (_visualManager == null || _config == null)
            {
                return;
            }

            _visualManager.SyncSpoutConfig(_config);
            if (_visualManager.IsSpoutWanted)
            {
                // A full-body frame is requested only in Live2D mode, while the portrait is always
                // requested; forceConnect is false, so no connection is forced from here.
                _visualManager.TickSpout(needFullBody: _visualManager.IsLive2DModeRequested, needPortrait: true, forceConnect: false);
            }

            Texture portrait = _visualManager.LivePortraitTexture;
            _bubbleUI?.SetPortraitTexture(portrait, portrait != null);
            _bubbleUI?.SetPlacementMode(_config.Live2DBubblePlacement.Value);
        }

        /// <summary>
        /// Resolves the desired base color and pushes it to the visual manager only when it differs
        /// from the current one, or when forced.
        /// </summary>
        public void RefreshBaseColor(bool force = false)
        {
            if (_config == null || _visualManager == null) return;

            // The second argument is the default light-blue color given to the hex parser.
            var color = CompanionConfig.ParseColorHex(_config.CustomColorHex.Value, new Color(0.55f, 0.84f, 0.98f));
            if (_config.FollowPlayerColor.Value)
            {
                Character local = StateSampler.TryGetLocalCharacter();
                if (local != null)
                {
                    try
                    {
                        // Looks for the customization component on the character first, then in
                        // its children, including inactive ones.
                        var cc = local.GetComponent<CharacterCustomization>() ?? local.GetComponentInChildren<CharacterCustomization>(true);
                        if (cc != null)
                        {
                            Color playerColor = cc.PlayerColor;
                            // Alpha is forced to 1 so the companion is never tinted translucent by
                            // the player color.
                            playerColor.a = 1f;
                            // Near-black player colors, where no channel exceeds 0.04, are ignored
                            // and the configured color is kept; for example, (0.02, 0.03, 0.01)
                            // keeps the config color. An exception anywhere in this block also
                            // keeps it.
                            if (playerColor.maxColorComponent > 0.04f)
                            {
                                color = playerColor;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            Color current = _visualManager.CurrentBaseColor;
            // The change threshold is 0.01 per RGB channel, and alpha is not compared; a shift of
            // r from 0.55 to 0.555 is ignored unless force is set.
            if (force || Mathf.Abs(current.r - color.r) > 0.01f || Mathf.Abs(current.g - color.g) > 0.01f || Mathf.Abs(current.b - color.b) > 0.01f)
            {
                _visualManager.SetBaseColor(color);
            }
        }

        /// <summary>
        /// Speaks a line. It warns voice output of incoming audio, applies the expression and
        /// emote, shows the bubble, plays any attached WAV, then raises OnSpoken. audioNote stays
        /// null unless playback reports an error.
        /// </summary>
        public void Say(
            string text,
            string expression,
            string emote,
            float? durationSec,
            string audioWavBase64,
            out string audioNote,
            bool expectVoice = false)
        {
            audioNote = null;
            // Voice output is notified, with the value 2.8, when the caller expects voice or when
            // audio is attached.
            if (expectVoice || !string.IsNullOrWhiteSpace(audioWavBase64))
            {
                _voiceOutput?.NotifyVoiceIncoming(2.8f);
            }

            if (!string.IsNullOrWhiteSpace(expression))
            {
                // The expression lasts for the line's duration clamped to 3..10 seconds, so 1.5
                // becomes 3 and 12 becomes 10; with no duration it lasts 5.5 seconds.
                float exprSec = durationSec.HasValue ? Mathf.Clamp(durationSec.Value, 3f, 10f) : 5.5f;
                SetExpressionTimed(expression, exprSec, forceVfx: true);
            }

            if (!string.IsNullOrWhiteSpace(emote))
            {
                TriggerEmote(emote, 1f, 1.4f);
            }

            EnsureFreshLivePortraitForBubble();
            // The bubble is given CurrentExpression, so it shows the expression just set above;
            // the text itself is not checked for blank here.
            _bubbleUI?.ShowMessage(text, durationSec, CurrentExpression);

            if (!string.IsNullOrWhiteSpace(audioWavBase64) && _voiceOutput != null)
            {
                // A playback failure does not end the method: the error goes into audioNote and
                // OnSpoken still fires.
                if (!_voiceOutput.TryPlayWavBase64(audioWavBase64, null, out string playErr))
                {
                    audioNote = playErr;
                }
            }

            OnSpoken?.Invoke(text, CurrentExpression, durationSec);
        }

        /// <summary>
        /// Returns false with a fixed message when voice output is not initialized; otherwise the
        /// result and error come from TryPlayWavBase64.
        /// </summary>
        public bool PlayVoice(string audioWavBase64, float? volumeOverride, out string error)
        {
            if (_voiceOutput == null)
            {
                error = "游戏内 3D 发声模块尚未初始化。";
                return false;
            }

            return _voiceOutput.TryPlayWavBase64(audioWavBase64, volumeOverride, out error);
        }

        public void StopVoice()
        {
            _voiceOutput?.StopAndReleaseClip("rpc_voice_stop");
        }

        public void SetMoveMode(string mode, float durationSec, float offsetMeters)
        {
            // Null or unknown modes fall back to "follow"; matching ignores case and surrounding
            // spaces.
            string normalized = (mode ?? "follow").Trim().ToLowerInvariant();
            if (normalized != "follow" && normalized != "ahead" && normalized != "high" && normalized != "orbit")
            {
                normalized = "follow";
            }

            // Do not let standing-move modes hijack active heavy rescue states.
            if (_interactionState == CompanionInteractionState.GripRescue
                || _interactionState == CompanionInteractionState.StunnedPhysics
                || MergedWithPlayer)
            {
                return;
            }

            if (_interactionState == CompanionInteractionState.Attached)
            {
                // An attached companion detaches for any non-follow mode. It also detaches for
                // "follow" when the AI made the attachment; a player-made attachment stays
                // attached under "follow".
                if (normalized != "follow" || _attachedByAi)
                {
                    Character local = StateSampler.TryGetLocalCharacter();
                    DetachToFloating(local);
                }
            }
            else if (_interactionState == CompanionInteractionState.PingInspecting
                || _interactionState == CompanionInteractionState.Guiding
                || _interactionState == CompanionInteractionState.HelpingHand)
            {
                if (_interactionState == CompanionInteractionState.HelpingHand)
                {
                    // The helping-hand routine is aborted, with a reason string, before the state
                    // is overwritten.
                    _helpingHand?.AbortForHigherPriority($"切换移动模式为 {normalized}");
                }

                StopGuidingBeacon();
                _isBriefSpotVisit = false;
                _briefSpotHasExplicitLookTarget = false;
                // "follow" sends the companion into Returning with a fresh start time; other modes
                // enter MoveMode.
                _interactionState = normalized == "follow"
                    ? CompanionInteractionState.Returning
                    : CompanionInteractionState.MoveMode;
                if (_interactionState == CompanionInteractionState.Returning)
                {
                    _returnStartTime = Time.unscaledTime;
                }
            }

            // The mode fields are stored even when the companion stays attached or stays in its
            // current state.
            _moveMode = normalized;
            // An offset of 0.1 or less defaults to 2.6 m, and the result is clamped to 0.8..12, so
            // 0.5 becomes 0.8 and 20 becomes 12.
            _moveModeOffset = Mathf.Clamp(offsetMeters > 0.1f ? offsetMeters : 2.6f, 0.8f, 12f);
            // "follow" has no expiry (0). Other modes expire after durationSec, which defaults to
            // 8 seconds when 0.5 or less and is clamped to 1.5..30; for example, 45 gives now+30.
            _moveModeUntil = normalized == "follow"
                ? 0f
                : Time.unscaledTime + Mathf.Clamp(durationSec > 0.5f ? durationSec : 8f, 1.5f, 30f);
            _orbitAngle = 0f;
        }

        /// <summary>
        /// Decides whether a hug could ease a passed-out player's cold, heat or drowsiness, and
        /// builds a localized list of those statuses. It returns false for a dead, airport or
        /// conscious player, for missing afflictions, and for collapses with no meaningful
        /// temporary status or that will zombify or petrify.
        /// </summary>
        public bool CanHugRelieveCollapsedPlayer(Character local, out string relievableSummary)
        {
            relievableSummary = string.Empty;

            if (local == null || local.data == null || local.inAirport || local.data.dead)
            {
                return false;
            }

            if (!local.data.passedOut && !local.data.fullyPassedOut)
            {
                return false;
            }

            if (local.refs == null || local.refs.afflictions == null)
            {
                return false;
            }

            var aff = local.refs.afflictions;
            if (!FallLethalityEstimator.HasMeaningfulTempStatuses(local)
                || aff.willZombify
                || local.data.shouldPetrify)
            {
                return false;
            }

            // Hug rules come from the inventory when present, otherwise from the balance policy
            // for the current config.
            HugAssistRules rules = _inventory != null
                ? _inventory.CurrentHugAssistRules
                : CompanionBalancePolicy.ResolveHugAssist(_config);
            bool itemCold = false;
            bool itemHot = false;
            bool itemDrowsy = false;
            // Effects from a lit light count only when they actually reduce a status, meaning
            // ReducePerSec is above 0.
            if (_inventory != null && _inventory.IsLightCurrentlyLit)
            {
                var lanternFx = _inventory.CollectActiveLanternEffects(out _, out _);
                for (int i = 0; i < lanternFx.Count; i++)
                {
                    if (lanternFx[i].ReducePerSec <= 0f)
                    {
                        continue;
                    }

                    if (lanternFx[i].StatusType == CharacterAfflictions.STATUSTYPE.Cold)
                    {
                        itemCold = true;
                    }
                    else if (lanternFx[i].StatusType == CharacterAfflictions.STATUSTYPE.Hot)
                    {
                        itemHot = true;
                    }
                    else if (lanternFx[i].StatusType == CharacterAfflictions.STATUSTYPE.Drowsy)
                    {
                        itemDrowsy = true;
                    }
                }
            }

            float cold = 0f;
            float hot = 0f;
            float drowsy = 0f;
            try
            {
                // Negative status values are raised to 0, and a throwing lookup leaves all three
                // at 0.
                cold = Mathf.Max(0f, aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold));
                hot = Mathf.Max(0f, aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot));
                drowsy = Mathf.Max(0f, aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy));
            }
            catch
            {
            }

            var parts = new List<string>(3);
            // A status is listed when it is at least 0.03 and either the hug rules relieve it
            // (rate above 0.0001) or a lit item does. Cold is also left out while the player is in
            // fog.
            if (cold >= 0.03f
                && !local.data.isInFog
                && (rules.ColdReliefPerSec > 0.0001f || itemCold))
            {
                parts.Add(Loc.T("寒冷", "Cold"));
            }

            if (hot >= 0.03f
                && (rules.HotReliefPerSec > 0.0001f || itemHot))
            {
                parts.Add(Loc.T("炎热", "Hot"));
            }

            if (drowsy >= 0.03f
                && (rules.DrowsyReliefPerSec > 0.0001f || itemDrowsy))
            {
                parts.Add(Loc.T("昏睡", "Drowsy"));
            }

            if (parts.Count == 0)
            {
                return false;
            }

            // Parts are joined with a localized separator, for example "Cold/Drowsy" in English.
            relievableSummary = string.Join(Loc.T("、", "/"), parts);
            return true;
        }

        /// <summary>
        /// Attaches the companion to the screen corner as a hug and returns a message for the
        /// caller. It refuses in blocking states, outside a run, and for a dead player.
        /// </summary>
        public bool TryStartHug(bool byAi, bool forCollapseRescue, out string message)
        {
            message = string.Empty;
            if (_interactionState == CompanionInteractionState.GripRescue
                || _interactionState == CompanionInteractionState.StunnedPhysics
                || MergedWithPlayer)
            {
                message = "你当前正处于抓手救援、物理眩晕或融合态，暂时无法主动贴贴。";
                return false;
            }

            Character local = StateSampler.TryGetLocalCharacter();
            if (local == null || local.data == null)
            {
                message = "当前不在爬山局内，无法主动贴贴。";
                return false;
            }

            if (local.data.dead)
            {
                message = "玩家已经阵亡，无法通过贴贴唤醒。";
                return false;
            }

            // For a passed-out player, _attachedForCollapseRescue is always true, whatever the
            // forCollapseRescue argument. The hug is refused when the collapse counts as
            // irreversible: no meaningful temporary status, zombify or petrify.
            if (local.data.passedOut || local.data.fullyPassedOut)
            {
                bool hasMeaningfulTempStatus = FallLethalityEstimator.HasMeaningfulTempStatuses(local);
                bool hardZombie = local.refs != null && local.refs.afflictions != null && local.refs.afflictions.willZombify;
                if (!hasMeaningfulTempStatus || hardZombie || local.data.shouldPetrify)
                {
                    message = "玩家当前已判定为不可逆真性死亡，贴贴无法救回，请视情况通过 peak_rescue 决策是否牺牲复活。";
                    return false;
                }

                // The hug starts either way; hugRelieves only selects which message is returned.
                bool hugRelieves = CanHugRelieveCollapsedPlayer(local, out string relievableSummary);
                Camera mainCam = ScoutCamera.ResolveMainCamera();
                AttachToScreenCorner(local, mainCam, emitProactive: false);
                _attachedByAi = byAi;
                _attachedForCollapseRescue = true;
                SetExpressionTimed("worried", 6f, forceVfx: true);
                message = hugRelieves
                    ? $"已主动飞到晕倒的玩家身旁贴贴，正在协助消退{relievableSummary}（不会叠加额外负重，玩家苏醒后自动松开）。"
                    : "已飞到晕倒的玩家身旁守候贴贴（当前档位或道具对现有异常无直接消退加成）。";
                return true;
            }

            // For a conscious player the attach is plain, and the caller's forCollapseRescue value
            // is kept as given.
            Camera cam = ScoutCamera.ResolveMainCamera();
            AttachToScreenCorner(local, cam, emitProactive: false);
            _attachedByAi = byAi;
            _attachedForCollapseRescue = forCollapseRescue;
            message = "已主动贴近玩家开始贴贴（随时可按互动键或调 peak_move(mode=\"follow\") 松开）。";
            return true;
        }

        /// <summary>
        /// Turns up to three scanned waypoints into hover positions and starts guiding toward the
        /// first. It returns false with a summary for empty input, blocking states, a missing
        /// player, or when no usable entry remains.
        /// </summary>
        public bool StartGuideWaypoints(List<TerrainScanner.CachedWaypoint> waypoints, float durationSec, out string summary)
        {
            summary = string.Empty;
            if (waypoints == null || waypoints.Count == 0)
            {
                summary = "缺少可飞往的带路路点。";
                return false;
            }

            if (_interactionState == CompanionInteractionState.GripRescue
                || _interactionState == CompanionInteractionState.StunnedPhysics
                || MergedWithPlayer)
            {
                summary = "你当前正处于救援、物理眩晕或融合态，暂时无法起飞带路。";
                return false;
            }

            Character local = StateSampler.TryGetLocalCharacter();
            if (local == null || local.data == null)
            {
                summary = "当前不在局内，无法起飞带路。";
                return false;
            }

            if (_interactionState == CompanionInteractionState.Attached)
            {
                DetachToFloating(local);
            }

            // The old queue, index and beacon are cleared before the new entries are built.
            StopGuidingBeacon();
            _guideQueue.Clear();

            // The leash is the ping max distance plus 4 m, clamped to 16..42, so 30 gives 34 and
            // 50 gives 42; it is 26 without config.
            float leash = Mathf.Clamp(_config != null ? _config.PingMaxDistance.Value + 4f : 26f, 16f, 42f);
            int terrainMask = GetTerrainMask();

            // Only the first three list entries are read; a null entry is skipped but still uses
            // one of the three slots.
            int seedCount = Mathf.Min(3, waypoints.Count);
            for (int si = 0; si < seedCount; si++)
            {
                var wp = waypoints[si];
                if (wp == null)
                {
                    continue;
                }

                Vector3 rawSurface = wp.Position;
                // A degenerate normal falls back to world up.
                Vector3 normal = wp.Normal.sqrMagnitude > 0.001f ? wp.Normal.normalized : Vector3.up;

                Vector3 toTarget = rawSurface - local.Head;
                float distFromHead = toTarget.magnitude;
                bool clamped = false;
                Vector3 hover;
                // A target beyond the leash is replaced by a point leash metres from the head
                // toward it, raised 0.55 m, and the surface is put 0.65 m below that hover point.
                // With leash 26 and a target 40 m away, the hover sits 26 m out along that
                // direction.
                if (distFromHead > leash && distFromHead > 0.01f)
                {
                    clamped = true;
                    Vector3 leashDir = toTarget / distFromHead;
                    Vector3 fakeTarget = local.Head + (leashDir * leash) + (Vector3.up * 0.55f);
                    rawSurface = fakeTarget - (Vector3.up * 0.65f);
                    normal = Vector3.up;
                    hover = fakeTarget;
                }
                else
                {
                    float hoverAbove = 0.72f;
                    // Within the leash, an upward ray from 0.15 m above the surface looks for an
                    // overhang within 1.45 m. The hover height becomes the hit distance minus
                    // 0.35, clamped to 0.32..0.72, so a ceiling at 0.9 m gives 0.55.
                    if (Physics.Raycast(rawSurface + (Vector3.up * 0.15f), Vector3.up, out RaycastHit clearanceHit, 1.45f, terrainMask, QueryTriggerInteraction.Ignore))
                    {
                        hoverAbove = Mathf.Clamp(clearanceHit.distance - 0.35f, 0.32f, 0.72f);
                    }

                    // The hover point lifts 0.32 m along the normal plus that height, then is
                    // pushed out of terrain using a point 1.15 m above the surface as known open
                    // air.
                    hover = rawSurface + (normal * 0.32f) + (Vector3.up * hoverAbove);
                    hover = TerrainClearanceHelper.PushOutOfTerrain(
                        hover,
                        safeAirOrigin: rawSurface + (Vector3.up * 1.15f),
                        preferredOutNormal: (normal + Vector3.up * 0.5f).normalized,
                        clearanceRadius: 0.28f,
                        terrainMask: terrainMask);
                }

                _guideQueue.Add(new GuideWaypointEntry
                {
                    Id = wp.Id,
                    Label = wp.Label,
                    Direction = wp.Direction,
                    SurfacePos = rawSurface,
                    SurfaceNormal = normal,
                    HoverPos = hover,
                    ClampedToLeash = clamped
                });
            }

            if (_guideQueue.Count == 0)
            {
                summary = "未解析到有效带路坐标。";
                return false;
            }

            _guideIndex = 0;
            // A hold time of 1 or less defaults to 20 seconds, and the result is clamped to 6..40.
            _guideHoldSec = Mathf.Clamp(durationSec > 1f ? durationSec : 20f, 6f, 40f);
            _guideStartTime = Time.unscaledTime;
            _guideArrivedTime = 0f;
            _guideArrived = false;
            // The first pulse is due 3.2 seconds after the start, while the trail is due at once.
            _guideNextPulseAt = Time.unscaledTime + 3.2f;
            _guideNextTrailAt = Time.unscaledTime;
            // Any timed move mode is cancelled, so it cannot take over once guiding ends.
            _moveMode = "follow";
            _moveModeUntil = 0f;
            if (_interactionState == CompanionInteractionState.HelpingHand)
            {
                _helpingHand?.AbortForHigherPriority("起飞带路");
            }

            _interactionState = CompanionInteractionState.Guiding;

            GuideWaypointEntry first = _guideQueue[0];
            // The beacon marks only the first waypoint's surface; later stops are reached in
            // sequence.
            _guideBeaconVfx?.ShowAt(first.SurfacePos, first.SurfaceNormal);
            SetExpressionTimed("excited", 6f, forceVfx: true);
            TriggerEmote("hop", 0.65f, 0.55f);
            _sfxSynth?.PlayBubblePop();

            // A single stop gets a direct summary, with a note when it was clamped to the leash;
            // several stops are listed as a relay chain.
            if (_guideQueue.Count == 1)
            {
                string clampNote = first.ClampedToLeash ? "（目标偏远，已飞至最远可视边界指向该方向）" : "";
                summary = $"已起飞带路前往 {first.Id}（{first.Label}·{first.Direction}），脚下已亮起引导光环并面向玩家等待{clampNote}。";
            }
            else
            {
                var ids = new List<string>(_guideQueue.Count);
                for (int i = 0; i < _guideQueue.Count; i++)
                {
                    var e = _guideQueue[i];
                    ids.Add($"{e.Id}({e.Label}·{e.Direction})");
                }

                summary = $"已开启 {_guideQueue.Count} 段接力带路：{string.Join(" -> ", ids)}；先飞往 {first.Id} 悬停带路，玩家靠近后自动起飞领往下一站。";
            }

            _log?.LogInfo($"[Guide] {summary}");
            return true;
        }

        /// <summary>
        /// Clears the guide queue and hides the beacon without changing _interactionState; callers
        /// set the next state themselves.
        /// </summary>
        private void StopGuidingBeacon()
        {
            _guideQueue.Clear();
            _guideIndex = 0;
            _guideArrived = false;
            _guideBeaconVfx?.Hide();
        }

        public void TriggerEmote(string emote, float intensity, float durationSec)
        {
            // Unknown or null emote names become "hop".
            string normalized = (emote ?? "hop").Trim().ToLowerInvariant();
            if (normalized != "spin" && normalized != "hop" && normalized != "wiggle" && normalized != "nod" && normalized != "cheer")
            {
                normalized = "hop";
            }

            _activeEmote = normalized;
            _emoteStartTime = Time.unscaledTime;
            // A duration of 0.2 or less defaults to 1.3 seconds, clamped to 0.4..6. An intensity
            // of 0.1 or less defaults to 1, clamped to 0.3..2.5. Say's (1, 1.4) passes through
            // unchanged.
            _emoteDuration = Mathf.Clamp(durationSec > 0.2f ? durationSec : 1.3f, 0.4f, 6f);
            _emoteIntensity = Mathf.Clamp(intensity > 0.1f ? intensity : 1f, 0.3f, 2.5f);
            OnEmoteTriggered?.Invoke(_activeEmote, _emoteDuration);
        }

        /// <summary>
        /// Picks a capture origin and a horizontal forward direction from one of three sources,
        /// captures a PNG through the scout camera, and then adds a terrain summary. It returns
        /// false with an error when the scout camera is missing.
        /// </summary>
        public bool CaptureScout(float forwardMeters, float upMeters, float pitchDeg, int width, int height, out ScoutResultDto result, out string error)
        {
            result = null;
            error = null;

            if (_scoutCamera == null)
            {
                error = "ScoutCamera 未就绪。";
                return false;
            }

            Character local = StateSampler.TryGetLocalCharacter();
            Vector3 captureOrigin = transform.position;
            Vector3 captureForward = Vector3.forward;
            // When merged, the view comes from the main camera, or from the player's head when
            // there is no camera. Offsets are clamped tightly to 0..1.5 m forward and -0.5..0.8 m
            // up.
            bool useEyes = MergedWithPlayer;
            if (useEyes)
            {
                Camera cam = ScoutCamera.ResolveMainCamera();
                if (cam != null)
                {
                    captureOrigin = cam.transform.position;
                    Vector3 viewForward = cam.transform.forward;
                    // The camera forward is flattened to horizontal; when the camera looks almost
                    // straight up or down, that vector is near zero and the unflattened forward is
                    // used instead.
                    viewForward.y = 0f;
                    captureForward = viewForward.sqrMagnitude > 0.001f ? viewForward.normalized : cam.transform.forward;
                }
                else if (local != null)
                {
                    captureOrigin = local.Head;
                    if (local.data != null && local.data.lookDirection_Flat.sqrMagnitude > 0.001f)
                    {
                        captureForward = local.data.lookDirection_Flat.normalized;
                    }
                }

                forwardMeters = Mathf.Clamp(forwardMeters, 0f, 1.5f);
                upMeters = Mathf.Clamp(upMeters, -0.5f, 0.8f);
            }
            else if (local != null)
            {
                try
                {
                    // When not merged, the companion's own position is used unless the companion
                    // is hidden, in which case the origin is 0.5 m above the player's head; the
                    // forward direction follows the player's flat look direction.
                    if (!IsVisible)
                    {
                        captureOrigin = local.Head + Vector3.up * 0.5f;
                    }
                    if (local.data != null && local.data.lookDirection_Flat.sqrMagnitude > 0.001f)
                    {
                        captureForward = local.data.lookDirection_Flat.normalized;
                    }
                }
                catch
                {
                }
            }
            else
            {
                // Without a local player, the main camera supplies both the origin and the forward
                // direction.
                Camera cam = ScoutCamera.ResolveMainCamera();
                if (cam != null)
                {
                    captureOrigin = cam.transform.position;
                    Vector3 viewForward = cam.transform.forward;
                    viewForward.y = 0f;
                    captureForward = viewForward.sqrMagnitude > 0.001f ? viewForward.normalized : cam.transform.forward;
                }
            }

            Vector3? focusOverride = null;
            Vector3? normalOverride = null;
            // The focus moves to the recent ping only when not looking through the player's eyes.
            // The companion must also be inspecting that ping (and not on a brief spot visit), or
            // the ping must be within 14 m of the capture origin.
            if (!useEyes && RecentPingPoint.HasValue
                && ((!_isBriefSpotVisit && _interactionState == CompanionInteractionState.PingInspecting)
                    || Vector3.Distance(captureOrigin, RecentPingPoint.Value) <= 14f))
            {
                focusOverride = RecentPingPoint.Value;
                normalOverride = RecentPingNormal;
            }

            // A non-positive width or height falls back to config, or to 768x432 without config.
            int w = width > 0 ? width : _config != null ? _config.ScoutDefaultWidth.Value : 768;
            int h = height > 0 ? height : _config != null ? _config.ScoutDefaultHeight.Value : 432;
            // The final argument is true only when not capturing through the player's eyes.
            bool ok = _scoutCamera.CapturePng(captureOrigin, captureForward, forwardMeters, upMeters, pitchDeg, w, h, out result, out error, focusOverride, normalOverride, !useEyes);
            if (ok && result != null)
            {
                result.ViaPlayerEyes = useEyes;
                try
                {
                    // The terrain scan centres on the ping when one was chosen, else on the
                    // player's centre, else on the capture origin, and the mode label records
                    // which.
                    Vector3 terrainFocusAnchor = focusOverride ?? ((local != null) ? local.Center : captureOrigin);
                    string terrainAnchorMode = focusOverride.HasValue ? "ping" : (local != null ? "player" : "companion");
                    // A failed terrain scan leaves TerrainSummary unset and does not change the
                    // returned result.
                    TerrainScanResultDto terrainScan = TerrainScanner.Scan(local, terrainFocusAnchor, captureForward, terrainAnchorMode, 2.5f);
                    result.TerrainSummary = terrainScan.CompactSummary;
                }
                catch
                {
                }
            }
            return ok;
        }
    }
}
