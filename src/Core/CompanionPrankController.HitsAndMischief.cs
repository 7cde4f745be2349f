/*
 * Decides whether the companion reacts to being struck by a moving item, and runs offline mischief
 * when the bridge is down. TryProcessHitFromItem screens a hit through companion state, cooldown,
 * item state, a speed window, approach direction and throw recency. It then sets an ailment and
 * either a stun or a soft knockback, plays effects, logs, and raises OnPrankNarrativeEdge;
 * offline, it may also queue a retaliation. TryEvaluateLocalPlayerThrowHitItem computes launch
 * values for a local player's throw, and ApplyNetworkPredictedHit applies an always-stunning
 * reaction from supplied values after clamping them. TickOfflineMischief consumes the queued
 * retaliation and periodic auto pranks, and all hit paths share _nextHitReactAt, the ailment
 * fields and the knockback fields.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using PeakCompanion.UI;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionPrankController : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when a reaction was applied. When prevPosOverride is null, the item's
        /// previous position is estimated by stepping back along its current velocity.
        /// </summary>
        private bool TryProcessHitFromItem(Item hitItem, Vector3? prevPosOverride)
        {
            // Hit reactions can be switched off in config; without a config nothing reacts.
            if ((UnityEngine.Object)hitItem == (UnityEngine.Object)null || _config == null || !_config.EnableCompanionHitReaction.Value)
            {
                return false;
            }
            if ((UnityEngine.Object)_controller == (UnityEngine.Object)null || !_controller.IsVisible || _controller.MergedWithPlayer)
            {
                return false;
            }
            // While attached, in a grip rescue or merged, the companion is not a free body that
            // can be knocked around, so hits are ignored.
            if (_controller.InteractionState == CompanionInteractionState.Attached
                || _controller.InteractionState == CompanionInteractionState.GripRescue
                || _controller.InteractionState == CompanionInteractionState.Merged)
            {
                return false;
            }
            if ((UnityEngine.Object)CutsceneCompanionDirector.Instance != (UnityEngine.Object)null && CutsceneCompanionDirector.Instance.IsCutsceneActive)
            {
                return false;
            }
            // _nextHitReactAt is pushed forward after every accepted hit, so one throw cannot
            // register repeatedly while the item keeps touching the companion.
            if (Time.unscaledTime < _nextHitReactAt) return false;
            // The companion's own carried prank item, and the one it just threw, must not count as
            // hitting itself.
            if ((UnityEngine.Object)hitItem == (UnityEngine.Object)_carriedPrankItem) return false;
            if ((UnityEngine.Object)hitItem == (UnityEngine.Object)_recentlyThrownPrankItem && Time.unscaledTime < _recentlyThrownPrankUntil) return false;
            if (IsIgnoredOwnItem(hitItem)) return false;
            // Only items in the Ground state are considered; held or stowed items are rejected.
            if (hitItem.itemState != ItemState.Ground) return false;
            if (IsItemStuckToBody(hitItem)) return false;

            Rigidbody rig = hitItem.rig;
            if ((UnityEngine.Object)rig == (UnityEngine.Object)null || rig.isKinematic) return false;
            Vector3 velocity = rig.linearVelocity;
            float speed = velocity.magnitude;
            // Any speed below MinChargedThrowHitSpeed is rejected here, so the later per-case
            // thresholds can only raise this floor.
            if (speed > MaxPlausibleHitSpeed || speed < MinChargedThrowHitSpeed) return false;

            Vector3 itemPos = hitItem.transform.position;
            // Fallback estimate with the step clamped to 0.01 to 0.05 s: at velocity (10,0,0) and
            // a 0.02 s fixed step, prevPos is itemPos minus (0.2,0,0).
            Vector3 prevPos = prevPosOverride.HasValue
                ? prevPosOverride.Value
                : itemPos - velocity * Mathf.Clamp(Time.fixedDeltaTime, 0.01f, 0.05f);
            Vector3 moveDir = velocity / speed;
            Vector3 toSelfNow = base.transform.position - itemPos;
            Vector3 toSelfPrev = base.transform.position - prevPos;
            // An item counts as moving away when it is more than 0.2 m off and its direction
            // points away from the companion. Both the current and the previous position must
            // agree, so an item that has just passed through the body still counts, because its
            // previous position lay on the approach side.
            bool movingAwayNow = toSelfNow.sqrMagnitude > 0.04f && Vector3.Dot(moveDir, toSelfNow.normalized) < -0.05f;
            bool movingAwayPrev = toSelfPrev.sqrMagnitude > 0.04f && Vector3.Dot(moveDir, toSelfPrev.normalized) < -0.1f;
            if (movingAwayNow && movingAwayPrev) return false;

            // A throw time of zero or less means no throw is recorded, and sinceThrow becomes
            // MaxValue. This age uses Time.time, while the cooldowns use unscaled time.
            float thrownAt = GetLastThrownTime(hitItem);
            float sinceThrow = thrownAt > 0f ? Time.time - thrownAt : float.MaxValue;
            bool recentlyThrown = thrownAt > 0f && sinceThrow <= 3.8f;
            float throwAmount = GetLastThrownAmount(hitItem);
            Character thrower = GetLastThrownCharacter(hitItem);
            // There are three tiers. A charged throw within 3.8 s needs only the base minimum. A
            // recent uncharged throw by a known thrower uses one of two drop thresholds, split at
            // 1.2 s. Anything else must reach MinAmbientHitSpeed.
            if (recentlyThrown && throwAmount >= MinChargedThrowAmount)
            {
                if (speed < MinChargedThrowHitSpeed) return false;
            }
            else if ((UnityEngine.Object)thrower != (UnityEngine.Object)null && recentlyThrown)
            {
                float minDropSpeed = sinceThrow <= 1.2f ? MinUnchargedRecentDropHitSpeed : MinUnchargedDropHitSpeed;
                if (speed < minDropSpeed) return false;
            }
            else if (speed < MinAmbientHitSpeed)
            {
                return false;
            }

            // Read before any state changes, because it decides later between adding an impulse to
            // an existing stun and entering a new one.
            bool alreadyStunned = _controller.InteractionState == CompanionInteractionState.StunnedPhysics;
            string itemName;
            string itemKind;
            // The kind string returned here drives the outcome switch and the particle count.
            ClassifyItem(hitItem, out itemName, out itemKind, out _, out _);

            // The label names a flying item when there is no thrower, the local player by name
            // when one is set, or a teammate with a fallback name.
            string hitterLabel;
            if ((UnityEngine.Object)thrower == (UnityEngine.Object)null)
            {
                hitterLabel = "飞来的「" + itemName + "」";
            }
            else if (thrower.IsLocal)
            {
                string playerName = !string.IsNullOrWhiteSpace(thrower.characterName) ? thrower.characterName.Trim() : string.Empty;
                hitterLabel = string.IsNullOrEmpty(playerName)
                    ? "玩家用「" + itemName + "」"
                    : "玩家「" + playerName + "」用「" + itemName + "」";
            }
            else
            {
                string mateName = !string.IsNullOrWhiteSpace(thrower.characterName) ? thrower.characterName.Trim() : "队友";
                hitterLabel = "队友「" + mateName + "」用「" + itemName + "」";
            }

            // The hit direction follows the item's travel; it falls back to the item-to-companion
            // line, and then to straight up when both are degenerate.
            Vector3 hitDir = speed > 0.2f ? velocity.normalized : (base.transform.position - hitItem.transform.position).normalized;
            if (hitDir.sqrMagnitude < 0.01f) hitDir = Vector3.up;

            // Bounces the item back. Reflecting about -hitDir reverses the velocity: (10,0,0)
            // becomes (-10,0,0), which is scaled to (-3.2,0.6,0) after the lift. It is written
            // only offline, when there is no view, or when this client owns the view, and any
            // exception is swallowed.
            if ((UnityEngine.Object)rig != (UnityEngine.Object)null && !rig.isKinematic)
            {
                PhotonView view = ((MonoBehaviourPun)hitItem).photonView;
                if (!PhotonNetwork.InRoom || (UnityEngine.Object)view == (UnityEngine.Object)null || view.IsMine)
                {
                    try
                    {
                        rig.linearVelocity = Vector3.Reflect(velocity, -hitDir) * 0.32f + Vector3.up * 0.6f;
                    }
                    catch { }
                }
            }

            bool stun = false;
            float stunSec = 0f;
            string outcome;
            Color burstColor;
            // Snowball and cactus stun only at 7.5 m/s or more; scorpion, beehive and any other
            // kind always stun. The ailment end time is in unscaled time.
            switch (itemKind)
            {
                case "snowball":
                    _activeAilment = "frosted";
                    _ailmentEndsAt = Time.unscaledTime + 5.5f;
                    stun = speed >= 7.5f;
                    stunSec = 4.5f;
                    outcome = stun ? "被砸飞滚落，浑身沾霜发抖，晕眩约 4.5 秒" : "浑身沾霜发抖约 5.5 秒";
                    burstColor = new Color(0.76f, 0.94f, 1f, 1f);
                    _controller.SetExpressionTimed("surprised", 5.5f, true, true);
                    break;
                case "cactus":
                    _activeAilment = "prickled";
                    _ailmentEndsAt = Time.unscaledTime + 10f;
                    stun = speed >= 7.5f;
                    stunSec = 5.5f;
                    outcome = stun ? "被砸飞滚落并扎了一身刺，晕眩约 5.5 秒" : "被扎了一身刺，慌张抖动约 10 秒";
                    burstColor = new Color(1f, 0.56f, 0.3f, 1f);
                    _controller.SetExpressionTimed("worried", 6.5f, true, true);
                    break;
                case "scorpion":
                case "beehive":
                    _activeAilment = "dizzy";
                    _ailmentEndsAt = Time.unscaledTime + 10f;
                    stun = true;
                    stunSec = 8.5f;
                    outcome = itemKind == "scorpion" ? "被蛰晕并飞出翻滚，晕眩约 8.5 秒" : "被砸晕并飞出翻滚，晕眩约 8.5 秒";
                    burstColor = new Color(0.84f, 0.52f, 1f, 1f);
                    _controller.SetExpressionTimed("worried", 8.5f, true, true);
                    break;
                default:
                    _activeAilment = "bonked";
                    _ailmentEndsAt = Time.unscaledTime + 5.2f;
                    stun = true;
                    stunSec = 5f;
                    outcome = "被砸晕并飞出翻滚，晕眩约 5 秒";
                    burstColor = new Color(1f, 0.88f, 0.38f, 1f);
                    _controller.SetExpressionTimed("surprised", 5.2f, true, true);
                    break;
            }

            // A stunning cactus hit blocks new reactions for 5.5 + 0.8 = 6.3 s; a non-stunning hit
            // blocks them for 2 s.
            _nextHitReactAt = Time.unscaledTime + (stun ? stunSec + 0.8f : 2f);
            if (stun)
            {
                // A prank item being carried is released at its current pose before the companion
                // is launched.
                if ((UnityEngine.Object)_carriedPrankItem != (UnityEngine.Object)null)
                {
                    TrySetItemKinematicNetworked(_carriedPrankItem, false, _carriedPrankItem.transform.position, _carriedPrankItem.transform.rotation);
                    _carriedPrankItem = null;
                }
                // At 12 m/s, horizontal is clamp(8.16, 4.6, 16.5) = 8.16 and vertical is
                // clamp(3.27, 1.8, 4.6) = 3.27.
                float horizontal = Mathf.Clamp(speed * 0.68f, 4.6f, 16.5f);
                float vertical = Mathf.Clamp(speed * 0.16f + 1.35f, 1.8f, 4.6f);
                Vector3 launchVel = hitDir * horizontal + Vector3.up * vertical;
                // The spin axis is perpendicular to both up and the hit direction, so the
                // companion tumbles along the flight path. A vertical hit makes the cross product
                // near zero, so the axis falls back to right.
                Vector3 spinAxis = Vector3.Cross(Vector3.up, hitDir);
                if (spinAxis.sqrMagnitude < 0.01f) spinAxis = Vector3.right;
                Vector3 angularVel = spinAxis.normalized * Mathf.Clamp(speed * 0.95f, 5.5f, 16f) + UnityEngine.Random.insideUnitSphere * 3.8f;
                // Soft knockback state is cleared so it does not stack on top of the stunned
                // physics.
                _knockbackVel = Vector3.zero;
                _knockbackOffset = Vector3.zero;
                _knockbackSpinDeg = 0f;
                _knockbackSpinVel = 0f;
                // A companion that is already stunned gets a weaker added impulse (72% linear, 75%
                // angular) with the new duration, instead of re-entering the stun.
                if (alreadyStunned)
                {
                    _controller.ApplyStunnedPhysicsImpulse(launchVel * 0.72f, angularVel * 0.75f, stunSec);
                }
                else
                {
                    _controller.EnterStunnedPhysics(launchVel, angularVel, stunSec, _activeAilment);
                }
            }
            else
            {
                // A soft push for non-stunning hits. At 8 m/s, push is 3.36 and spin is 520 with a
                // random sign.
                float push = Mathf.Clamp(speed * 0.42f, 2.2f, 6.2f);
                _knockbackVel = hitDir * push + Vector3.up * 0.9f;
                _knockbackSpinVel = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * Mathf.Clamp(speed * 65f, 320f, 780f);
            }

            // Snowball hits emit 26 particles; all other kinds emit 18.
            EmitHitBurst(burstColor, itemKind == "snowball" ? 26 : 18);
            _controller.SfxSynth?.PlayBubblePop();
            string summary = string.Format("{0}砸中了{1}（{2:F1} m/s），{3}{4}。", hitterLabel, Loc.Name, speed, Loc.Name, outcome);
            _log?.LogInfo("[Prank:Hit] " + summary);

            // Bubbles and retaliation happen only while the bridge is offline.
            if (!_controller.IsBridgeOnline)
            {
                if (_config.EnableOfflineBubbles.Value)
                {
                    // Without a configured action key, the bubble tells the player to press C.
                    string callKey = _config != null && !string.IsNullOrWhiteSpace(_config.CompanionActionKey.Value)
                        ? _config.CompanionActionKey.Value.Trim()
                        : "C";
                    string bubble = itemKind == "snowball"
                        ? Loc.T("呜哇好冰！！谁拿雪球砸我！", "Brrr so cold!! Who threw that snowball?!")
                        : itemKind == "cactus"
                            ? Loc.T("好痛好痛！别拿仙人球扔我呀！", "Ow ow ow! Don't throw a cactus at me!")
                            : Loc.F("哎哟喂——飞出去了！快按 {0} 叫我回来！", "Whoa— I'm flying! Press {0} to call me back!", callKey);
                    _controller.ShowRescueBubble(bubble, "surprised");
                }
                // Retaliation needs both mischief modes on and a known thrower. A later hit
                // overwrites the target and due time, and TickOfflineMischief consumes it.
                if (ResolveNormalizedMischiefMode() != "off" && ResolveNormalizedOfflinePrankMode() != "off"
                    && (UnityEngine.Object)thrower != (UnityEngine.Object)null)
                {
                    _hasPendingOfflineRetaliation = true;
                    _pendingRetaliateTarget = thrower;
                    _pendingRetaliateAt = Time.unscaledTime + (stun ? stunSec + 1.5f : 1.8f);
                }
            }

            // Raised whether the bridge is online or offline.
            OnPrankNarrativeEdge?.Invoke("companion_hit_by_item", "high", summary);
            return true;
        }

        /// <summary>
        /// Accepts both item kinds and ailment names (for example frosted or snowball), trimmed and
        /// lower-cased; null or unknown input gives the default color used for bonked.
        /// </summary>
        internal static Color ResolveHitBurstColor(string kind)
        {
            switch ((kind ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "snowball":
                case "frosted":
                    return new Color(0.76f, 0.94f, 1f, 1f);
                case "prickled":
                case "cactus":
                    return new Color(1f, 0.56f, 0.3f, 1f);
                case "scorpion":
                case "beehive":
                case "dizzy":
                    return new Color(0.84f, 0.52f, 1f, 1f);
                default:
                    return new Color(1f, 0.88f, 0.38f, 1f);
            }
        }

        /// <summary>
        /// A static counterpart of the local hit test, run against any target position. It accepts
        /// only throws by the local character recorded within 3.8 s; it has no ambient path and no
        /// companion-state or cooldown checks. All outputs are set first, so every false return
        /// leaves them defined. Its one side effect is bouncing the item's velocity, and it always
        /// computes a stun-style launch without choosing between stun and soft knockback.
        /// </summary>
        internal static bool TryEvaluateLocalPlayerThrowHitItem(Item hitItem, Vector3 targetPos, Vector3? prevPosOverride,
            out Vector3 launchVel, out Vector3 angularVel, out string itemName, out string itemKind,
            out float impactSpeed, out string throwerName, out Color burstColor)
        {
            launchVel = Vector3.zero;
            angularVel = Vector3.zero;
            itemName = string.Empty;
            itemKind = "bonked";
            impactSpeed = 0f;
            throwerName = string.Empty;
            burstColor = ResolveHitBurstColor("bonked");
            if ((UnityEngine.Object)hitItem == (UnityEngine.Object)null || hitItem.itemState != ItemState.Ground || IsItemStuckToBody(hitItem))
            {
                return false;
            }

            Rigidbody rig = hitItem.rig;
            if ((UnityEngine.Object)rig == (UnityEngine.Object)null || rig.isKinematic) return false;
            Vector3 velocity = rig.linearVelocity;
            float speed = velocity.magnitude;
            if (speed > MaxPlausibleHitSpeed || speed < MinChargedThrowHitSpeed) return false;

            Vector3 itemPos = hitItem.transform.position;
            Vector3 prevPos = prevPosOverride.HasValue
                ? prevPosOverride.Value
                : itemPos - velocity * Mathf.Clamp(Time.fixedDeltaTime, 0.01f, 0.05f);
            Vector3 moveDir = velocity / speed;
            Vector3 toTargetNow = targetPos - itemPos;
            Vector3 toTargetPrev = targetPos - prevPos;
            bool movingAwayNow = toTargetNow.sqrMagnitude > 0.04f && Vector3.Dot(moveDir, toTargetNow.normalized) < -0.05f;
            bool movingAwayPrev = toTargetPrev.sqrMagnitude > 0.04f && Vector3.Dot(moveDir, toTargetPrev.normalized) < -0.1f;
            if (movingAwayNow && movingAwayPrev) return false;

            float thrownAt = GetLastThrownTime(hitItem);
            float sinceThrow = thrownAt > 0f ? Time.time - thrownAt : float.MaxValue;
            // Rejects items with no recorded throw or a throw older than 3.8 s.
            if (thrownAt <= 0f || sinceThrow > 3.8f) return false;
            Character thrower = GetLastThrownCharacter(hitItem);
            // Only throws by the local character qualify.
            if ((UnityEngine.Object)thrower == (UnityEngine.Object)null || !thrower.IsLocal) return false;

            if (GetLastThrownAmount(hitItem) >= MinChargedThrowAmount)
            {
                if (speed < MinChargedThrowHitSpeed) return false;
            }
            else
            {
                float minDropSpeed = sinceThrow <= 1.2f ? MinUnchargedRecentDropHitSpeed : MinUnchargedDropHitSpeed;
                if (speed < minDropSpeed) return false;
            }

            ClassifyItem(hitItem, out itemName, out itemKind, out _, out _);
            // When the thrower has no usable name, the teammate fallback label is used.
            throwerName = !string.IsNullOrWhiteSpace(thrower.characterName) ? thrower.characterName.Trim() : "队友";
            impactSpeed = speed;
            burstColor = ResolveHitBurstColor(itemKind);

            Vector3 hitDir = speed > 0.2f ? velocity.normalized : (targetPos - hitItem.transform.position).normalized;
            if (hitDir.sqrMagnitude < 0.01f) hitDir = Vector3.up;

            // The same ownership rule as the local path: the bounce is written only when this
            // client may drive the item's physics.
            PhotonView view = ((MonoBehaviourPun)hitItem).photonView;
            if (!PhotonNetwork.InRoom || (UnityEngine.Object)view == (UnityEngine.Object)null || view.IsMine)
            {
                try
                {
                    rig.linearVelocity = Vector3.Reflect(velocity, -hitDir) * 0.32f + Vector3.up * 0.6f;
                }
                catch { }
            }

            float horizontal = Mathf.Clamp(speed * 0.68f, 4.6f, 16.5f);
            float vertical = Mathf.Clamp(speed * 0.16f + 1.35f, 1.8f, 4.6f);
            launchVel = hitDir * horizontal + Vector3.up * vertical;
            Vector3 spinAxis = Vector3.Cross(Vector3.up, hitDir);
            if (spinAxis.sqrMagnitude < 0.01f) spinAxis = Vector3.right;
            // The random jitter here is 3.2, slightly below the 3.8 used by TryProcessHitFromItem.
            angularVel = spinAxis.normalized * Mathf.Clamp(speed * 0.95f, 5.5f, 16f) + UnityEngine.Random.insideUnitSphere * 3.2f;
            return true;
        }

        /// <summary>
        /// Applies a hit from supplied values. It uses the same companion gates and cooldown as the
        /// local path, and also requires the impact to be within 4.5 m of the companion. This path
        /// always stuns and never queues a retaliation or shows a bubble.
        /// </summary>
        public bool ApplyNetworkPredictedHit(int throwerActorNr, string throwerName, Vector3 impactPos, Vector3 launchVel,
            Vector3 angularVel, string itemName, string itemKind, float impactSpeed)
        {
            if (_config == null || !_config.EnableCompanionHitReaction.Value) return false;
            if ((UnityEngine.Object)_controller == (UnityEngine.Object)null || !_controller.IsVisible || _controller.MergedWithPlayer)
            {
                return false;
            }
            if (_controller.InteractionState == CompanionInteractionState.Attached
                || _controller.InteractionState == CompanionInteractionState.GripRescue
                || _controller.InteractionState == CompanionInteractionState.Merged)
            {
                return false;
            }
            if ((UnityEngine.Object)CutsceneCompanionDirector.Instance != (UnityEngine.Object)null && CutsceneCompanionDirector.Instance.IsCutsceneActive)
            {
                return false;
            }
            if (Time.unscaledTime < _nextHitReactAt) return false;
            if (Vector3.Distance(base.transform.position, impactPos) > 4.5f) return false;

            // Out-of-range speeds are clamped rather than rejected, so an impactSpeed above
            // MaxPlausibleHitSpeed is treated as exactly that limit.
            float speed = Mathf.Clamp(impactSpeed, MinChargedThrowHitSpeed, MaxPlausibleHitSpeed);
            // A launch under about 0.71 m/s or over 28 m/s is rebuilt. Its direction is kept (or
            // set to up when near zero), and its size comes from the local horizontal formula plus
            // 2.2 upward.
            if (launchVel.sqrMagnitude < 0.5f || launchVel.magnitude > 28f)
            {
                launchVel = (launchVel.sqrMagnitude > 0.01f ? launchVel.normalized : Vector3.up) * Mathf.Clamp(speed * 0.68f, 4.6f, 16.5f)
                    + Vector3.up * 2.2f;
            }
            // Spin above 28 is rescaled to 16 along the same axis.
            if (angularVel.magnitude > 28f)
            {
                angularVel = angularVel.normalized * 16f;
            }

            bool alreadyStunned = _controller.InteractionState == CompanionInteractionState.StunnedPhysics;
            // Normalized so it matches the switch cases; empty input becomes bonked.
            string kind = string.IsNullOrWhiteSpace(itemKind) ? "bonked" : itemKind.Trim().ToLowerInvariant();
            string itemLabel = string.IsNullOrWhiteSpace(itemName) ? "道具" : itemName.Trim();
            // With no name supplied, the label falls back to the actor number.
            string throwerLabel = !string.IsNullOrWhiteSpace(throwerName) ? throwerName.Trim() : string.Format("队友#{0}", throwerActorNr);
            Color burstColor = ResolveHitBurstColor(kind);
            string outcome;
            float stunSec;
            // This is the same ailment table as the local path. Every kind here uses its stun
            // duration, including snowball and cactus at any speed.
            switch (kind)
            {
                case "snowball":
                    _activeAilment = "frosted";
                    _ailmentEndsAt = Time.unscaledTime + 5.5f;
                    stunSec = 4.5f;
                    outcome = "被砸飞滚落，浑身沾霜发抖，晕眩约 4.5 秒";
                    _controller.SetExpressionTimed("surprised", 5.5f, true, true);
                    break;
                case "cactus":
                    _activeAilment = "prickled";
                    _ailmentEndsAt = Time.unscaledTime + 10f;
                    stunSec = 5.5f;
                    outcome = "被砸飞滚落并扎了一身刺，晕眩约 5.5 秒";
                    _controller.SetExpressionTimed("worried", 6.5f, true, true);
                    break;
                case "scorpion":
                case "beehive":
                    _activeAilment = "dizzy";
                    _ailmentEndsAt = Time.unscaledTime + 10f;
                    stunSec = 8.5f;
                    outcome = kind == "scorpion" ? "被蛰晕并飞出翻滚，晕眩约 8.5 秒" : "被砸晕并飞出翻滚，晕眩约 8.5 秒";
                    _controller.SetExpressionTimed("worried", 8.5f, true, true);
                    break;
                default:
                    _activeAilment = "bonked";
                    _ailmentEndsAt = Time.unscaledTime + 5.2f;
                    stunSec = 5f;
                    outcome = "被砸晕并飞出翻滚，晕眩约 5 秒";
                    _controller.SetExpressionTimed("surprised", 5.2f, true, true);
                    break;
            }

            // The cooldown always uses the stun form, stunSec + 0.8.
            _nextHitReactAt = Time.unscaledTime + stunSec + 0.8f;
            if ((UnityEngine.Object)_carriedPrankItem != (UnityEngine.Object)null)
            {
                TrySetItemKinematicNetworked(_carriedPrankItem, false, _carriedPrankItem.transform.position, _carriedPrankItem.transform.rotation);
                _carriedPrankItem = null;
            }
            _knockbackVel = Vector3.zero;
            _knockbackOffset = Vector3.zero;
            _knockbackSpinDeg = 0f;
            _knockbackSpinVel = 0f;
            if (alreadyStunned)
            {
                _controller.ApplyStunnedPhysicsImpulse(launchVel * 0.72f, angularVel * 0.75f, stunSec);
            }
            else
            {
                _controller.EnterStunnedPhysics(launchVel, angularVel, stunSec, _activeAilment);
            }

            EmitHitBurst(burstColor, kind == "snowball" ? 26 : 18);
            _controller.SfxSynth?.PlayBubblePop();
            string summary = string.Format("队友「{0}」用「{1}」砸中了{2}（{3:F1} m/s），{4}{5}。",
                throwerLabel, itemLabel, Loc.Name, speed, Loc.Name, outcome);
            _log?.LogInfo("[Prank:NetHit] " + summary);
            OnPrankNarrativeEdge?.Invoke("companion_hit_by_item", "high", summary);
            return true;
        }

        /// <summary>
        /// Tints the particle start color and the material under both the _BaseColor and the _Color
        /// property names, whichever the shader has. It then moves the emitter to the companion and
        /// emits. It does nothing without an emitter, and exceptions are swallowed.
        /// </summary>
        internal void EmitHitBurst(Color color, int count)
        {
            if ((UnityEngine.Object)_hitVfx == (UnityEngine.Object)null) return;
            try
            {
                ParticleSystem.MainModule main = _hitVfx.main;
                main.startColor = color;
                if ((UnityEngine.Object)_hitVfxMat != (UnityEngine.Object)null && _hitVfxMat.HasProperty("_BaseColor"))
                {
                    _hitVfxMat.SetColor("_BaseColor", color);
                }
                if ((UnityEngine.Object)_hitVfxMat != (UnityEngine.Object)null && _hitVfxMat.HasProperty("_Color"))
                {
                    _hitVfxMat.SetColor("_Color", color);
                }
                _hitVfx.transform.position = base.transform.position;
                _hitVfx.Emit(count);
            }
            catch { }
        }

        /// <summary>
        /// Runs only while the bridge is offline and the companion is free to act. A queued
        /// retaliation is handled first; the playful auto prank is handled otherwise.
        /// </summary>
        public void TickOfflineMischief(Character local, bool isBridgeOnline, float dt)
        {
            if (isBridgeOnline || _config == null || !_config.Enabled.Value || (UnityEngine.Object)_controller == (UnityEngine.Object)null)
            {
                return;
            }
            if ((UnityEngine.Object)local == (UnityEngine.Object)null || (UnityEngine.Object)local.data == (UnityEngine.Object)null || local.data.dead)
            {
                return;
            }
            if (!_controller.IsVisible || _controller.MergedWithPlayer || _isExecutingPrank) return;
            if (_controller.InteractionState == CompanionInteractionState.GripRescue
                || _controller.InteractionState == CompanionInteractionState.StunnedPhysics
                || _controller.InteractionState == CompanionInteractionState.Attached)
            {
                return;
            }
            // Turning either mode off drops any queued retaliation, so it cannot fire later when
            // the mode is turned back on.
            if (ResolveNormalizedMischiefMode() == "off")
            {
                _hasPendingOfflineRetaliation = false;
                return;
            }
            string prankMode = ResolveNormalizedOfflinePrankMode();
            if (prankMode == "off")
            {
                _hasPendingOfflineRetaliation = false;
                return;
            }

            float now = Time.unscaledTime;
            // The flag is cleared before the attempt, so a retaliation that fails (cooldown, no
            // item, no arc) is dropped, not retried. On failure, control falls through to the
            // auto-prank check.
            if (_hasPendingOfflineRetaliation && now >= _pendingRetaliateAt)
            {
                _hasPendingOfflineRetaliation = false;
                // A thrower that is gone or dead is replaced by the local character as the target.
                Character retaliateTarget = (UnityEngine.Object)_pendingRetaliateTarget != (UnityEngine.Object)null
                    && (UnityEngine.Object)_pendingRetaliateTarget.data != (UnityEngine.Object)null
                    && !_pendingRetaliateTarget.data.dead
                        ? _pendingRetaliateTarget
                        : local;
                _pendingRetaliateTarget = null;
                if (PrankCooldownRemainingSec <= 0.1f && TryLaunchOfflineSafePrank(local, retaliateTarget, true))
                {
                    if (_config.EnableOfflineBubbles.Value)
                    {
                        _controller.ShowRescueBubble(Loc.T("哼，礼尚往来！接招吧！", "Hey! Right back at ya!"), "excited");
                    }
                    return;
                }
            }

            if (prankMode == "playful_auto" && now >= _nextOfflineAutoPrankAt && PrankCooldownRemainingSec <= 0.1f)
            {
                // The next probe time is advanced before the readiness check, so a player who is
                // not ready is re-checked after 7.5 s.
                _nextOfflineAutoPrankAt = now + 7.5f;
                float afflictions = (local.refs != null && (UnityEngine.Object)local.refs.afflictions != (UnityEngine.Object)null)
                    ? local.refs.afflictions.statusSum : 0f;
                // In the airport the player always counts as ready. Elsewhere the player must be
                // grounded, not climbing, not passed out, and have a status sum below 0.45.
                bool playerReady = local.inAirport
                    || (local.data.isGrounded && !local.data.isClimbingAnything && !local.data.passedOut && afflictions < 0.45f);
                if (!playerReady) return;
                if (TryLaunchOfflineSafePrank(local, local, false))
                {
                    // After a launched prank, the wait grows to 22 s in the airport or 65 s
                    // elsewhere.
                    _nextOfflineAutoPrankAt = now + (local.inAirport ? 22f : 65f);
                    if (_config.EnableOfflineBubbles.Value)
                    {
                        _controller.ShowRescueBubble(Loc.T("嘿嘿，小心接招！", "Hehe, catch this!"), "excited");
                    }
                }
            }
        }

        /// <summary>
        /// Returns true once a prank coroutine has started, not when the throw lands. The target
        /// must be within 18 m of the companion, alive, conscious, grounded, not climbing, and have
        /// a status sum below 0.65.
        /// </summary>
        private bool TryLaunchOfflineSafePrank(Character local, Character target, bool isRetaliation)
        {
            if ((UnityEngine.Object)local == (UnityEngine.Object)null || (UnityEngine.Object)target == (UnityEngine.Object)null
                || (UnityEngine.Object)target.data == (UnityEngine.Object)null)
            {
                return false;
            }
            if (Vector3.Distance(base.transform.position, target.Center) > 18f)
            {
                return false;
            }

            float targetAfflictions = (target.refs != null && (UnityEngine.Object)target.refs.afflictions != (UnityEngine.Object)null)
                ? target.refs.afflictions.statusSum : 0f;
            if (target.data.dead || target.data.passedOut || target.data.fullyPassedOut
                || target.data.isClimbing || !target.data.isGrounded || targetAfflictions >= 0.65f)
            {
                return false;
            }

            List<PrankItemCandidate> candidates = ScanNearbyGroundCandidates(false, null);
            if (candidates.Count == 0) return false;
            // Up to 10 varied candidates are probed. The first one that is still available, within
            // 14.5 m, and has a clear vantage and arc is chosen.
            List<PrankItemCandidate> probes = BuildDiverseProbeList(candidates, 10);
            PrankItemCandidate best = null;
            for (int i = 0; i < probes.Count; i++)
            {
                PrankItemCandidate cand = probes[i];
                if (cand == null) continue;
                if (!cand.IsStillAvailable() || cand.Distance > 14.5f) continue;
                Vector3 src = cand.SourcePosition + Vector3.up * 0.34f;
                // Set only for the duration of the arc search and cleared right after, so it never
                // carries over to the next probe. The arc outputs themselves are discarded; only
                // success matters here.
                _ignoredSourceFakeTf = (UnityEngine.Object)cand.SourceFakeItem != (UnityEngine.Object)null
                    ? cand.SourceFakeItem.transform
                    : null;
                Vector3 bestPerch;
                Vector3 launchPos;
                Vector3 launchVel;
                float flightTime;
                string err;
                bool pOk = TryFindClearVantageAndArc(src, target, cand.PrototypeItem, cand.Kind,
                    out bestPerch, out launchPos, out launchVel, out flightTime, out err);
                _ignoredSourceFakeTf = null;
                if (!pOk) continue;
                best = cand;
                break;
            }
            if (best == null) return false;

            // Outside the airport, a retaliation passes 30 s and an auto prank passes 55 s to the
            // routine's debounce argument.
            float debounce = local.inAirport ? PrankOpportunityMinDebounceSec : (isRetaliation ? 30f : 55f);
            string targetLabel = target.IsLocal ? Loc.T("玩家", "player") : (!string.IsNullOrWhiteSpace(target.characterName) ? target.characterName : Loc.T("队友", "teammate"));
            StartCoroutine(PrankPickupAndThrowRoutine(local, target, targetLabel, best, false, debounce, false));
            return true;
        }

        /// <summary>
        /// Throttled to one EvaluatePrankWatch call per WatchEvalIntervalSec. The next time is set
        /// before the evaluation, so a slow or failing evaluation is not retried every frame.
        /// </summary>
        public void TickPrankWatch(Character local, bool isBridgeOnline)
        {
            if (!_prankWatchActive) return;
            if (ResolveNormalizedMischiefMode() == "off" || (UnityEngine.Object)_controller == (UnityEngine.Object)null
                || !_controller.IsVisible || _controller.MergedWithPlayer || _isExecutingPrank)
            {
                return;
            }
            if ((UnityEngine.Object)local == (UnityEngine.Object)null || (UnityEngine.Object)local.data == (UnityEngine.Object)null)
            {
                return;
            }
            float now = Time.unscaledTime;
            if (now < _nextPrankWatchEvalAt) return;
            _nextPrankWatchEvalAt = now + WatchEvalIntervalSec;
            // isBridgeOnline is passed for both of the last two arguments.
            EvaluatePrankWatch(local, isBridgeOnline, isBridgeOnline);
        }
    }
}
