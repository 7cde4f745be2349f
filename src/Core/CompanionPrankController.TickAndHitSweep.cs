/*
 * Detects thrown items hitting the companion, drives its knockback and ailment visuals, and judges
 * how the companion's own throws turned out. Every physics step the controller sweeps each moving
 * item against the companion. It also gets trigger-collider entries. Both paths hand candidate
 * hits to TryProcessHitFromItem. Tick decays the knockback and spin state that
 * EvaluateVisualModifiers later reads, and it gates the trigger collider. Initialize must run
 * first. Until a config and controller are set, every eligibility check fails. A separate
 * coroutine watches each companion throw and emits one narrative line through
 * OnPrankNarrativeEdge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using PeakCompanion.Config;
using PeakCompanion.UI;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakCompanion.Core
{
    /// <summary>
    /// Companion prank handling: hit detection from thrown items, hit reactions and thrown-item outcomes.
    /// </summary>
    public sealed partial class CompanionPrankController : MonoBehaviour
    {
        /// <summary>
        /// In this file the event fires with the key "prank_throw_outcome", the level "high" and
        /// the finished sentence. It fires at most once per monitored throw.
        /// </summary>
        public event Action<string, string, string> OnPrankNarrativeEdge;

        /// <summary>
        /// Coroutine that follows one companion throw on physics steps until it can classify the
        /// result or its watch window ends. The OutcomeReported flag on rec is shared, and it is
        /// checked after every yield. If any other code marks the outcome first, this routine exits
        /// without announcing anything.
        /// </summary>
        private IEnumerator MonitorThrownPrankOutcomeRoutine(RecentCompanionThrow rec)
        {
            if (rec == null || rec.Item == null || rec.IntendedTarget == null) yield break;

            Item item = rec.Item;
            Character target = rec.IntendedTarget;
            string targetDesc = FormatTargetDesc(target, rec.TargetLabel);
            // Examples: a flight time of 0.5 s gives a 1.95 s window, and a flight time of 2.0 s
            // gives 3.45 s, clamped to 2.75 s.
            float maxWatchTime = Mathf.Clamp(rec.ExpectedFlightTime + 1.45f, 1.35f, 2.75f);

            // Seeded from the launch velocity so the first physics step already has a speed and
            // direction to compare against.
            Vector3 prevVel = item.rig != null ? item.rig.linearVelocity : Vector3.zero;
            float prevSpeed = prevVel.magnitude;
            float maxTargetHorizMove = 0f;
            bool suspectedDirectHit = false;
            float directHitDetectedAt = -1f;
            bool wasCaughtByTarget = false;
            bool wasStuckToTarget = false;

            // Measured in unscaled time, so time-scale changes do not stretch or shrink the watch
            // window.
            while (!rec.OutcomeReported && Time.unscaledTime - rec.LaunchedAt < maxWatchTime)
            {
                yield return new WaitForFixedUpdate();

                if (rec.OutcomeReported) yield break;

                float now = Time.unscaledTime;
                float elapsed = now - rec.LaunchedAt;

                // A despawned target or item ends the watch. The outcome is then judged from
                // whatever flags and distances were gathered so far.
                if (target == null || target.data == null || item == null || !item.gameObject.activeInHierarchy)
                {
                    break;
                }

                // Counts as a catch when the target is now holding this exact item.
                if (target.data.currentItem == item)
                {
                    wasCaughtByTarget = true;
                    break;
                }

                // A stick waits 0.16 s of real time before the outcome is reported. The re-check
                // after the loop covers anything that reported during that wait.
                if (IsItemStuckToCharacter(item, target))
                {
                    wasStuckToTarget = true;
                    yield return new WaitForSecondsRealtime(0.16f);
                    break;
                }

                Vector3 itemPos = item.transform.position;
                Vector3 vel = item.rig != null ? item.rig.linearVelocity : Vector3.zero;
                float speed = vel.magnitude;

                float d = DistanceToCharacterBody(itemPos, target);
                // Only ever lowers the value stored on rec. At 134, values of 99 or more are
                // treated as never measured.
                if (d < rec.ClosestApproachDist) rec.ClosestApproachDist = d;

                // Target displacement from its start position, ignoring height. Its peak is used
                // later to word a miss as a dodge.
                Vector3 tm = target.Center - rec.TargetStartPos;
                tm.y = 0f;
                float moveH = tm.magnitude;
                if (moveH > maxTargetHorizMove) maxTargetHorizMove = moveH;

                // Direct-hit heuristic. After 0.06 s, with the item within 0.6 m of the body and
                // last moving at 4 m/s or more, it needs a sharp slowdown or a turn. Example:
                // prevSpeed 10 and speed 6 qualifies, since 6 < 6.8.
                if (!suspectedDirectHit && elapsed >= 0.06f && d <= 0.6f && prevSpeed >= 4f)
                {
                    bool sharplySlowed = speed < prevSpeed * 0.68f;
                    // The 0.3 floor avoids normalising a near-zero velocity. A dot product below
                    // 0.52 means the direction changed by roughly 59° or more.
                    bool turned = speed > 0.3f && Vector3.Dot(vel / speed, prevVel / prevSpeed) < 0.52f;
                    if (sharplySlowed || turned)
                    {
                        suspectedDirectHit = true;
                        directHitDetectedAt = now;
                    }
                }

                // The loop keeps running 0.24 s after a suspected hit. The catch and stick checks
                // come earlier in each step, so they can still override the hit.
                if (suspectedDirectHit && now - directHitDetectedAt >= 0.24f)
                {
                    break;
                }

                // Miss checks begin only after the later of 0.45 s and flight time plus 0.24 s.
                // Example: a flight time of 0.5 s delays them to 0.74 s.
                if (!suspectedDirectHit &&
                    elapsed >= Mathf.Max(0.45f, rec.ExpectedFlightTime + 0.24f))
                {
                    Vector3 away = itemPos - target.Center;
                    // Passed: the item lies more than 1.35 along the launch direction beyond the
                    // target's centre, and its velocity points further away from the target.
                    bool itemPassedTarget = Vector3.Dot(away, rec.LaunchDir) > 1.35f &&
                                            Vector3.Dot(vel, -away) < -0.4f;
                    // Stalled: the item is nearly at rest (under 1.6 m/s) while still more than
                    // 0.78 m from the body.
                    bool stalledBeyond = elapsed >= rec.ExpectedFlightTime + 0.35f &&
                                         speed < 1.6f && d > 0.78f;
                    // Receded: the item came within 2.8 m, then moved off. Example: with a closest
                    // approach of 1.0 and d at 2.6, the tests 2.6 > 2.45 and 2.6 > 1.35 both hold,
                    // so the watch ends.
                    bool recededAfterNear = elapsed >= rec.ExpectedFlightTime + 0.3f &&
                                            rec.ClosestApproachDist < 2.8f &&
                                            d > rec.ClosestApproachDist + 1.45f &&
                                            d > 1.35f;
                    if (itemPassedTarget || stalledBeyond || recededAfterNear)
                        break;
                }

                prevVel = vel;
                prevSpeed = speed;
            }

            // Checked again because the stuck branch yields once more before breaking.
            if (rec.OutcomeReported) yield break;
            // The flag is set before the text is built, so any other path that checks it will not
            // report the same throw twice.
            rec.OutcomeReported = true;

            string announce;
            // Precedence: catch, then stick, then direct hit, then the banana landing wording,
            // then dodge or miss.
            if (wasCaughtByTarget)
                announce = targetDesc + "接住了" + Loc.Name + "丢出的「" + rec.ItemName + "」！";
            else if (wasStuckToTarget)
                announce = Loc.Name + "丢出的「" + rec.ItemName + "」命中并粘在了" + targetDesc + "身上。";
            else if (suspectedDirectHit)
                announce = Loc.Name + "丢出的「" + rec.ItemName + "」砸中了" + targetDesc + "，对方没有倒地。";
            else if (rec.ItemKind == "banana")
            {
                // Uses the current item-to-target distance while both still exist. Otherwise it
                // falls back to the closest approach.
                float f = item != null && target != null
                    ? Vector3.Distance(item.transform.position, target.Center)
                    : rec.ClosestApproachDist;
                announce = Loc.Name + "丢出的「" + rec.ItemName + "」落在了" + targetDesc +
                           "附近（距 " + f.ToString("F1") + "m），暂时还没踩到。";
            }
            else
            {
                // A closest approach of 99 or more is shown as 0.
                float reach = rec.ClosestApproachDist < 99f ? rec.ClosestApproachDist : 0f;
                // Worded as a dodge if the target moved at least 0.65 m sideways or the item
                // passed within 1.85 m. Example: a closest approach of 2.4 m with 0.2 m of target
                // movement is a plain miss.
                bool dodged = maxTargetHorizMove >= 0.65f || reach <= 1.85f;
                announce = dodged
                    ? Loc.Name + "丢出的「" + rec.ItemName + "」擦身飞过，被" + targetDesc + "走位躲开了（最近距 " + reach.ToString("F1") + "m）。"
                    : Loc.Name + "丢出的「" + rec.ItemName + "」没有砸中" + targetDesc + "（最近距 " + reach.ToString("F1") + "m）。";
            }

            _log?.LogInfo("[Prank:Outcome] " + announce);
            OnPrankNarrativeEdge?.Invoke("prank_throw_outcome", "high", announce);
        }

        /// <summary>
        /// Toggles the whole trigger object. Tick separately toggles the collider component, so
        /// both must be on for trigger entries. Disabling also drops any pending offline
        /// retaliation and its target.
        /// </summary>
        public void SetHitTriggerEnabled(bool enabled)
        {
            if (_hitTriggerGo != null && _hitTriggerGo.activeSelf != enabled)
                _hitTriggerGo.SetActive(enabled);
            if (!enabled)
            {
                _hasPendingOfflineRetaliation = false;
                _pendingRetaliateTarget = null;
            }
        }

        /// <summary>
        /// Maps the config string, trimmed and lower-cased, to one of three modes. Example: " Auto
        /// " becomes "playful_auto". A null config, a null value or any unknown word gives
        /// "retaliate_only".
        /// </summary>
        public string ResolveNormalizedOfflinePrankMode()
        {
            string raw = _config != null
                ? (_config.OfflinePrankRetaliate.Value ?? "retaliate_only").Trim().ToLowerInvariant()
                : "retaliate_only";

            if (raw == "off" || raw == "disabled" || raw == "none") return "off";
            if (raw == "playful_auto" || raw == "auto") return "playful_auto";
            return "retaliate_only";
        }

        public event Action OnPrankWatchChanged;

        /// <summary>
        /// Must run before Tick or the physics sweep can produce any hits. A repeat call keeps the
        /// existing trigger and effects, because the builder returns early.
        /// </summary>
        public void Initialize(PeakCompanion.Config.CompanionConfig config, CompanionController controller, ManualLogSource log)
        {
            _config = config;
            _controller = controller;
            _log = log;
            BuildHitTriggerAndVfx();
        }

        private void BuildHitTriggerAndVfx()
        {
            // Guard that makes building idempotent.
            if (_hitTriggerGo != null) return;

            _hitTriggerGo = new GameObject("CompanionHitTrigger");
            _hitTriggerGo.transform.SetParent(transform, false);
            _hitTriggerGo.transform.localPosition = Vector3.zero;
            int layer = LayerMask.NameToLayer("Ignore Raycast");
            // Falls back to layer index 2 if the named layer cannot be found.
            _hitTriggerGo.layer = layer >= 0 ? layer : 2; // Ignore Raycast
            _hitTriggerCol = _hitTriggerGo.AddComponent<SphereCollider>();
            _hitTriggerCol.isTrigger = true;
            _hitTriggerCol.radius = 0.4f;

            // Unity sends trigger messages only when a rigidbody is involved. A kinematic one lets
            // the trigger follow the companion transform without being pushed by physics.
            var rb = _hitTriggerGo.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.detectCollisions = true;

            // Owner links the forwarder component back to this controller.
            var fwd = _hitTriggerGo.AddComponent<TriggerForwarder>();
            fwd.Owner = this;

            // A one-shot burst system. With emission disabled, it spawns nothing by itself and
            // shows particles only when they are emitted explicitly.
            var vfxGo = new GameObject("CompanionHitBurstVfx");
            vfxGo.transform.SetParent(transform, false);
            _hitVfx = vfxGo.AddComponent<ParticleSystem>();
            var main = _hitVfx.main;
            main.playOnAwake = false;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.72f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.4f, 3.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.055f, 0.115f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0.65f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 48;
            var em = _hitVfx.emission;
            em.enabled = false;
            var sh = _hitVfx.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.14f;
            var sol = _hitVfx.sizeOverLifetime;
            sol.enabled = true;
            // Each particle shrinks linearly from full size to zero over its lifetime.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
            var pr = _hitVfx.GetComponent<ParticleSystemRenderer>();
            if (pr != null)
            {
                // Tries the shaders in order, from the URP particle shader down to the sprite
                // shader. If none is found, the renderer keeps its default material.
                Shader sh0 = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                             ?? Shader.Find("Particles/Standard Unlit")
                             ?? Shader.Find("Sprites/Default");
                if (sh0 != null)
                {
                    // DontUnloadUnusedAsset keeps this runtime material from being removed by
                    // Resources.UnloadUnusedAssets.
                    _hitVfxMat = new Material(sh0) { hideFlags = HideFlags.DontUnloadUnusedAsset };
                    pr.sharedMaterial = _hitVfxMat;
                }
                pr.shadowCastingMode = ShadowCastingMode.Off;
                pr.receiveShadows = false;
            }
        }

        /// <summary>
        /// Same normalisation as the offline mode. "chaos" and "full" map to "chaotic". A null
        /// config, a null value or any unknown word gives "playful".
        /// </summary>
        public string ResolveNormalizedMischiefMode()
        {
            string raw = _config != null ? (_config.MischiefMode.Value ?? "playful").Trim().ToLowerInvariant() : "playful";
            if (raw == "off" || raw == "disabled" || raw == "none") return "off";
            if (raw == "chaotic" || raw == "chaos" || raw == "full") return "chaotic";
            return "playful";
        }

        public void Tick(float dt)
        {
            // Clamping dt keeps one long frame from throwing the knockback offset far in a single
            // step.
            float safeDt = Mathf.Clamp(dt, 0.0001f, 0.1f);
            // An expired ailment resets to "none", which switches off the ailment branch of
            // EvaluateVisualModifiers.
            if (_activeAilment != "none" && Time.unscaledTime >= _ailmentEndsAt)
                _activeAilment = "none";

            if (_knockbackVel.sqrMagnitude > 1e-4f || _knockbackOffset.sqrMagnitude > 1e-4f)
            {
                // Integrates the offset, then decays both vectors exponentially, so the result is
                // frame-rate independent. At dt 0.1, about 53% of the velocity and 41% of the
                // offset are removed.
                _knockbackOffset += _knockbackVel * safeDt;
                _knockbackVel = Vector3.Lerp(_knockbackVel, Vector3.zero, 1f - Mathf.Exp(-7.5f * safeDt));
                _knockbackOffset = Vector3.Lerp(_knockbackOffset, Vector3.zero, 1f - Mathf.Exp(-5.2f * safeDt));
                // Caps the visible displacement at 1.35 m, whatever impulse was applied.
                if (_knockbackOffset.magnitude > 1.35f)
                    _knockbackOffset = _knockbackOffset.normalized * 1.35f;
                // Snaps tiny residues to zero so this branch stops running once the motion has
                // settled.
                if (_knockbackVel.sqrMagnitude < 5e-4f && _knockbackOffset.sqrMagnitude < 5e-4f)
                {
                    _knockbackVel = Vector3.zero;
                    _knockbackOffset = Vector3.zero;
                }
            }

            // Spin uses the same integrate-then-decay scheme. Below 0.1° and 0.5°/s, both values
            // are zeroed outright.
            if (Mathf.Abs(_knockbackSpinDeg) > 0.1f || Mathf.Abs(_knockbackSpinVel) > 0.5f)
            {
                _knockbackSpinDeg += _knockbackSpinVel * safeDt;
                _knockbackSpinVel = Mathf.Lerp(_knockbackSpinVel, 0f, 1f - Mathf.Exp(-6.5f * safeDt));
                _knockbackSpinDeg = Mathf.Lerp(_knockbackSpinDeg, 0f, 1f - Mathf.Exp(-5.5f * safeDt));
            }
            else
            {
                _knockbackSpinDeg = 0f;
                _knockbackSpinVel = 0f;
            }

            if (_hitTriggerCol != null)
            {
                // Mirrors the sweep's eligibility rules, without the cutscene and cooldown checks.
                bool hitTriggerActive =
                    _config != null && _config.EnableCompanionHitReaction.Value &&
                    _controller != null &&
                    _controller.IsVisible &&
                    !_controller.MergedWithPlayer &&
                    _controller.InteractionState != CompanionInteractionState.Attached &&
                    _controller.InteractionState != CompanionInteractionState.GripRescue &&
                    _controller.InteractionState != CompanionInteractionState.Merged;

                if (_hitTriggerCol.enabled != hitTriggerActive)
                    _hitTriggerCol.enabled = hitTriggerActive;

                if (_config != null)
                {
                    // Radius follows the companion scale. Scale 0.5 gives 0.575. Scale 1 gives
                    // 1.15, clamped to 0.72. Scale 0.2 gives 0.23, raised to 0.34.
                    _hitTriggerCol.radius = Mathf.Clamp(_config.CompanionScale.Value * 1.15f, 0.34f, 0.72f);
                }
            }
        }

        /// <summary>
        /// In-range test over all live item rigidbodies (with a segment sweep between
        /// last-known positions) so fast throws are caught, not only slow placement moves.
        /// </summary>
        private void FixedUpdate()
        {
            SweepActiveProjectilesForHit();
        }

        private void SweepActiveProjectilesForHit()
        {
            // With no active items, the position history is cleared so stale IDs cannot act as a
            // previous position later.
            List<Item> all = Item.ALL_ACTIVE_ITEMS;
            if (all == null || all.Count == 0)
            {
                if (_prevActiveItemPos.Count > 0) _prevActiveItemPos.Clear();
                return;
            }

            // Includes the hit cooldown. It is set false after a processed hit, so at most one hit
            // is handled per physics step.
            bool companionAvailable =
                _config != null &&
                _config.EnableCompanionHitReaction.Value &&
                _controller != null &&
                _controller.IsVisible &&
                !_controller.MergedWithPlayer &&
                _controller.InteractionState != CompanionInteractionState.Attached &&
                _controller.InteractionState != CompanionInteractionState.GripRescue &&
                _controller.InteractionState != CompanionInteractionState.Merged &&
                (CutsceneCompanionDirector.Instance == null || !CutsceneCompanionDirector.Instance.IsCutsceneActive) &&
                Time.unscaledTime >= _nextHitReactAt;

            Vector3 compPos = transform.position;
            // The sweep radius is never under 0.4, even when Tick has shrunk the collider to 0.34.
            float triggerR = _hitTriggerCol != null ? Mathf.Max(_hitTriggerCol.radius, 0.4f) : 0.42f;

            // Every live item's position is recorded, even when the companion is unavailable, so
            // the history stays current for the next step.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                Item item = all[i];
                if (item == null || item.gameObject == null || !item.gameObject.activeInHierarchy) continue;

                int id = item.GetInstanceID();
                Vector3 now = item.transform.position;
                bool hadPrev = _prevActiveItemPos.TryGetValue(id, out Vector3 prev);
                _prevActiveItemPos[id] = now;

                // Only items in the Ground state are tested.
                if (!companionAvailable || item.itemState != ItemState.Ground) continue;

                Rigidbody rb = item.rig;
                if (rb == null || rb.isKinematic) continue;

                Vector3 vel = rb.linearVelocity;
                float speed = vel.magnitude;
                // Speeds outside the MinChargedThrowHitSpeed to MaxPlausibleHitSpeed window are
                // ignored.
                if (speed < MinChargedThrowHitSpeed) continue;
                if (speed > MaxPlausibleHitSpeed) continue;

                // With no history, or a jump of more than 4 m (16 is 4 squared), a previous point
                // is made by stepping back one fixed step. Example: 20 m/s at 0.02 s puts it 0.4 m
                // behind.
                if (!hadPrev || (now - prev).sqrMagnitude > 16f)
                    prev = now - vel * Mathf.Clamp(Time.fixedDeltaTime, 0.01f, 0.05f);

                float itemR = MeasureProjectileHitRadius(item);
                float sphereR = triggerR + itemR;

                // Capsule test along the item's path this step. Example: trigger 0.4 plus
                // basketball 0.25 means the path must pass within 0.65 m.
                if (DistancePointToSegment(compPos, prev, now) > sphereR) continue;

                if (TryProcessHitFromItem(item, prev))
                    companionAvailable = false;
            }

            // The history is bounded by wiping it whole. Items then use the synthesized previous
            // point for one step.
            if (_prevActiveItemPos.Count > 48) _prevActiveItemPos.Clear();
        }

        /// <summary>Distance from P to segment AB.</summary>
        internal static float DistancePointToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            // Projects P onto AB and clamps to the segment. A near-zero-length segment is treated
            // as the single point A.
            Vector3 ab = b - a;
            float denom = ab.sqrMagnitude;
            if (denom < 1e-5f) return Vector3.Distance(p, a);
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / denom);
            return Vector3.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Per-type radii, found by searching inactive children too. A null item gives 0.16 and any
        /// other item 0.17.
        /// </summary>
        internal static float MeasureProjectileHitRadius(Item item)
        {
            if (item == null) return 0.16f;
            if (item.GetComponentInChildren<Basketball>(true) != null) return 0.25f;
            if (item.GetComponentInChildren<Frisbee>(true) != null) return 0.22f;
            if (item.GetComponentInChildren<Snowball>(true) != null) return 0.18f;
            return 0.17f;
        }

        /// <summary>
        /// Knockback offset and spin always pass through, and ailments add wobble, roll and tint on
        /// top. k fades the effects over the last 1.2 s. Example: 0.6 s left gives k = 0.5.
        /// </summary>
        public void EvaluateVisualModifiers(
            out Vector3 worldOffset,
            out Vector3 localJitter,
            out float extraRollDeg,
            out Color ailmentTint)
        {
            worldOffset = _knockbackOffset;
            localJitter = Vector3.zero;
            extraRollDeg = _knockbackSpinDeg;
            ailmentTint = Color.white;

            string a = ActiveAilment;
            if (a == "none") return;

            float t = Time.unscaledTime;
            float k = Mathf.Clamp01(AilmentRemainingSec / 1.2f);

            if (a == "frosted")
            {
                localJitter = new Vector3(
                    Mathf.Sin(t * 28f) * 0.008f,
                    Mathf.Cos(t * 22f) * 0.005f,
                    0f) * k;
                extraRollDeg += Mathf.Sin(t * 24f) * 1.8f * k;
                ailmentTint = Color.Lerp(Color.white, new Color(0.74f, 0.9f, 1f, 1f), 0.58f * k);
            }
            else if (a == "prickled")
            {
                // Scaling the sine by 1.6 then clamping gives a pulse that holds at 1 through much
                // of each positive half and stays at 0 during the negative half.
                float pulse = Mathf.Clamp01(Mathf.Sin(t * 6.5f) * 1.6f);
                localJitter = new Vector3(
                    Mathf.Sin(t * 58f) * 0.024f,
                    Mathf.Abs(Mathf.Cos(t * 42f)) * 0.018f,
                    0f) * pulse * k;
                extraRollDeg += Mathf.Sin(t * 46f) * 9f * pulse * k;
                ailmentTint = Color.Lerp(Color.white, new Color(1f, 0.8f, 0.74f, 1f), 0.42f * k);
            }
            else if (a == "dizzy")
            {
                localJitter = new Vector3(
                    Mathf.Sin(t * 4.2f) * 0.045f,
                    Mathf.Cos(t * 3.1f) * 0.032f,
                    0f) * k;
                extraRollDeg += Mathf.Sin(t * 3.6f) * 14f * k;
                ailmentTint = Color.Lerp(Color.white, new Color(0.86f, 0.74f, 1f, 1f), 0.52f * k);
            }
            else if (a == "bonked")
            {
                extraRollDeg += Mathf.Sin(t * 14f) * 8.5f * k;
            }
        }

        /// <summary>
        /// Refreshes at most every 1.8 s unless forceRefresh is set. "off" mode clears the cache
        /// and returns an empty list.
        /// </summary>
        public List<NearbyPrankItemDto> GetNearbyPrankItemsSnapshot(bool forceRefresh = false)
        {
            string mischief = ResolveNormalizedMischiefMode();
            if (mischief == "off") 
            {
                _cachedNearbyDtos.Clear();
                return new List<NearbyPrankItemDto>();
            }

            if (forceRefresh || Time.unscaledTime >= _nextScanCacheAt)
            {
                _nextScanCacheAt = Time.unscaledTime + 1.8f;
                _cachedNearbyDtos.Clear();

                var list = ScanNearbyGroundCandidates(mischief == "chaotic", null);
                
                // Aggregate identical items
                var aggregated = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < list.Count; i++)
                {
                    var c = list[i];
                    // Rows are keyed by kind, name and pile flag. A repeat raises Count and keeps
                    // the smaller rounded distance. New keys stop at 12 rows, but repeats of
                    // existing keys are still counted.
                    string key = $"{c.Kind}|{c.DisplayName}|{(c.IsSourcePile ? 1 : 0)}";
                    if (aggregated.TryGetValue(key, out int idx))
                    {
                        var dto = _cachedNearbyDtos[idx];
                        dto.Count = (dto.Count ?? 1) + 1;
                        float rd = (float)Math.Round(c.Distance, 1);
                        if (rd < dto.DistanceMeters) dto.DistanceMeters = rd;
                    }
                    else if (_cachedNearbyDtos.Count < 12)
                    {
                        aggregated[key] = _cachedNearbyDtos.Count;
                        _cachedNearbyDtos.Add(new NearbyPrankItemDto
                        {
                            Name = c.DisplayName,
                            Kind = c.Kind,
                            Tier = c.Tier,
                            DistanceMeters = (float)Math.Round(c.Distance, 1),
                            Count = 1,
                            IsSourcePile = c.IsSourcePile ? (bool?)true : null
                        });
                    }
                }
            }

            // Return a copy so callers cannot mutate the cache
            return new List<NearbyPrankItemDto>(_cachedNearbyDtos);
        }

        /// <summary>
        /// Groups candidates by kind and pile flag in first-seen order, then takes them
        /// round-robin. Example: groups A(3), B(1) and C(2) give A1 B1 C1 A2 C2 A3, capped at
        /// maxProbes. Null entries are skipped.
        /// </summary>
        private static List<PrankItemCandidate> BuildDiverseProbeList(List<PrankItemCandidate> candidates, int maxProbes = 12)
        {
            var result = new List<PrankItemCandidate>();
            if (candidates == null || candidates.Count == 0) return result;

            var groups = new List<List<PrankItemCandidate>>();
            var keyIndex = new Dictionary<string, List<PrankItemCandidate>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (c == null) continue;
                string key = $"{c.Kind}|{(c.IsSourcePile ? 1 : 0)}";
                if (!keyIndex.TryGetValue(key, out var grp))
                {
                    grp = new List<PrankItemCandidate>();
                    keyIndex[key] = grp;
                    groups.Add(grp);
                }

                grp.Add(c);
            }

            int cursor = 0;
            while (result.Count < maxProbes)
            {
                bool pushedThisRound = false;
                for (int g = 0; g < groups.Count && result.Count < maxProbes; g++)
                {
                    if (cursor < groups[g].Count)
                    {
                        result.Add(groups[g][cursor]);
                        pushedThisRound = true;
                    }
                }

                if (!pushedThisRound) break;
                cursor++;
            }

            return result;
        }

        /// <summary>
        /// Marks the item as thrown locally. When aimed at the local player, the thrower is left
        /// null and no RPC is sent. Otherwise every client gets the thrower's view ID, and any
        /// exception from the RPC call is swallowed.
        /// </summary>
        public static void ApplyThrownDataForCompanion(Item item, Character local, bool aimedAtLocalPlayer)
        {
            if (item == null) return;
            SetThrownFields(item, Time.time, 1f, aimedAtLocalPlayer ? null : local);

            if (!aimedAtLocalPlayer && item.photonView != null && local != null && local.photonView != null)
            {
                try
                {
                    item.photonView.RPC("RPC_SetThrownData", RpcTarget.All,
                        local.photonView.ViewID, 1f);
                }
                catch { }
            }
        }

        /// <summary>
        /// Variant that takes an explicit view ID. The RPC is sent only for an ID above 0. It
        /// always finishes by marking the item bonkable and globally thrown.
        /// </summary>
        internal static void ApplyMasterAuthoritativeThrowMetadata(
            Item item, Character thrower, int throwerViewId, bool aimedAtOwnerNullThrower)
        {
            if (item == null) return;
            SetThrownFields(item, Time.time, 1f, aimedAtOwnerNullThrower ? null : thrower);
            if (!aimedAtOwnerNullThrower && item.photonView != null && throwerViewId > 0)
            {
                try
                {
                    item.photonView.RPC("RPC_SetThrownData", RpcTarget.All, throwerViewId, 1f);
                }
                catch { }
            }

            MarkBonkableAndGlobalThrown(item);
        }

        /// <summary>
        /// A repeat call overwrites the deadline. Expired entries are pruned only once more than 24
        /// are stored.
        /// </summary>
        public void RegisterCompanionIgnoredItem(Item item, float durationSec = 3.2f)
        {
            if (item == null) return;
            float now = Time.unscaledTime;
            // The ignore window is clamped to between 0.5 s and 15 s.
            _ignoredItemIdsUntil[item.GetInstanceID()] = now + Mathf.Clamp(durationSec, 0.5f, 15f);

            // Prune stale entries
            if (_ignoredItemIdsUntil.Count > 24)
            {
                List<int> stale = null;
                foreach (var kv in _ignoredItemIdsUntil)
                {
                    if (now >= kv.Value)
                    {
                        if (stale == null) stale = new List<int>();
                        stale.Add(kv.Key);
                    }
                }

                if (stale != null)
                    for (int i = 0; i < stale.Count; i++) _ignoredItemIdsUntil.Remove(stale[i]);
            }
        }

        /// <summary>
        /// Removes an expired entry lazily when it is looked up, so the dictionary shrinks even
        /// without a prune.
        /// </summary>
        private bool IsIgnoredOwnItem(Item item)
        {
            if (item == null) return false;
            int id = item.GetInstanceID();
            if (_ignoredItemIdsUntil.TryGetValue(id, out float until))
            {
                if (Time.unscaledTime < until) return true;
                _ignoredItemIdsUntil.Remove(id);
            }

            return false;
        }

        /// <summary>
        /// Reports stuck if any of three signals holds: a stuck character, the reflected bool
        /// field, or the reflected transform field. Either reflected field may be absent, and any
        /// exception yields false.
        /// </summary>
        private static bool IsItemStuckToBody(Item item)
        {
            if (item == null) return false;
            try
            {
                var sc = item.GetComponentInChildren<StickyItemComponent>(true);
                if (sc != null)
                {
                    if (sc.stuckToCharacter != null) return true;
                    if (StickyStuckField != null)
                    {
                        object o = StickyStuckField.GetValue(sc);
                        if (o is bool b && b) return true;
                    }

                    if (StickyTransformField != null)
                    {
                        if (StickyTransformField.GetValue(sc) is Transform tr && tr != null) return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Resolves the item through Item.TryGetItemFromCollider, falling back to a parent search
        /// if that fails or throws. The last swept position is passed along when one exists, and
        /// null otherwise.
        /// </summary>
        private void HandleTriggerEnter(Collider other)
        {
            if (other == null) return;
            Item item = null;
            try
            {
                if (!Item.TryGetItemFromCollider(other, ref item) || item == null)
                    item = other.GetComponentInParent<Item>();
            }
            catch
            {
                item = other.GetComponentInParent<Item>();
            }

            if (item == null) return;

            Vector3? prevPos = _prevActiveItemPos.TryGetValue(item.GetInstanceID(), out Vector3 p)
                ? (Vector3?)p : null;

            TryProcessHitFromItem(item, prevPos);
        }
    }
}
