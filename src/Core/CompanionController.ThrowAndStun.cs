/*
 * Runs the companion's per-frame behaviour for thermal relief while it is carried, the hug screen
 * tint, charged throws, physics-driven stuns and the flight back to the player. The states share
 * `_interactionState`: a throw moves Thrown to Returning, a stun moves StunnedPhysics to
 * Returning, and Returning moves to Hovering on arrival. During a stun, a separate GameObject that
 * survives scene loads holds a Rigidbody and sphere collider, and its pose is copied onto this
 * transform each tick. Thermal relief works on time gathered in 0.25 s batches, and the screen
 * effect reads `_thermalComfortActive`, which that tick sets.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using PeakCompanion.Audio;
using PeakCompanion.UI;
using PeakCompanion.Visual;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionController : MonoBehaviour
    {
		// -------------------- 热量舒适度：灯笼效果 + 抱持时的缓解（纯本地）--------------------
		private void TickThermalComfort(Character local, float dt)
		{
			// Any missing reference, a dead player or being in the airport resets the comfort
			// flags and discards the time gathered so far, so relief never builds up while it
			// cannot apply.
			if (local == null || local.data == null || local.inAirport || local.data.dead || local.refs == null || local.refs.afflictions == null || _inventory == null)
			{
				_thermalComfortActive = false;
				_thermalComfortMode = "none";
				_thermalAccumDt = 0f;
				return;
			}

			bool held = _interactionState == CompanionInteractionState.Attached;
			// Clearing at once when not held makes the flags read false during frames before the
			// next 0.25 s batch completes.
			if (!held)
			{
				_thermalComfortActive = false;
				_thermalComfortMode = "none";
			}

			// Time is batched so status changes happen about four times a second. At 60 fps the
			// body runs roughly every 15 frames with dtl near 0.25.
			_thermalAccumDt += dt;
			if (_thermalAccumDt < 0.25f)
				return;

			float dtl = _thermalAccumDt;
			_thermalAccumDt = 0f;
			_thermalComfortActive = false;
			_thermalComfortMode = "none";

			var afflictions = local.refs.afflictions;
			var hug = _inventory.CurrentHugAssistRules;

			bool hasFaerieLantern;
			var lanternEffects = _inventory.CollectActiveLanternEffects(out _, out hasFaerieLantern);
			// A lit light counts as an active lantern even when no effects are listed. In that
			// case fuel is still spent but nothing is reduced.
			bool hasActiveLantern = lanternEffects.Count > 0 || (_inventory.IsLightCurrentlyLit);

			if (hasActiveLantern)
			{
				bool didReduce = false;
				bool usedCold = false;
				bool usedHot = false;
				// Lantern relief is applied only while the companion is carried. The fuel line
				// below runs either way.
				if (held && lanternEffects.Count > 0)
				{
					float lanternMul = hug.LanternEffectMultiplier;
					for (int i = 0; i < lanternEffects.Count; i++)
					{
						LanternStatusEffect effect = lanternEffects[i];
						// A failing status call skips only that effect, and the loop goes on with
						// the rest.
						try
						{
							float current = Mathf.Max(0f, afflictions.GetCurrentStatus(effect.StatusType));
							if (current > 0.001f && effect.ReducePerSec > 0f)
							{
								float rate = effect.ReducePerSec * lanternMul;
								// Capped at the current value so the status never goes below zero.
								// Example: ReducePerSec 2, multiplier 1.5 and dtl 0.25 give 0.75,
								// but with a current value of 0.5 only 0.5 is subtracted.
								float amount = Mathf.Min(current, rate * dtl);
								afflictions.SubtractStatus(effect.StatusType, amount, fromScoutmaster: false, playSfx: true);
								didReduce = true;
								if (effect.StatusType == CharacterAfflictions.STATUSTYPE.Cold) usedCold = true;
								if (effect.StatusType == CharacterAfflictions.STATUSTYPE.Hot) usedHot = true;
							}
						}
						catch {}
					}
				}
				// Fuel use is charged with the whole batched interval, so it tracks real time, not
				// frame count.
				_inventory.ConsumeLanternFuel(dtl);
				if (didReduce)
				{
					_thermalComfortActive = true;
					string lanternKind = hasFaerieLantern ? "faerie_lantern" : "lantern";
					_thermalComfortMode = lanternKind + ":hug_" + hug.TierId;
					// Uses unscaled time so the 1.05 s pulse cooldown still runs out while the
					// game's time scale is changed.
					if (Time.unscaledTime >= _nextThermalVfxTime)
					{
						_nextThermalVfxTime = Time.unscaledTime + 1.05f;
						// The pulse is shown as the cold variant unless Hot was the only status
						// reduced.
						_expressionVfx?.PlayThermalPulse(usedCold || !usedHot, held);
					}
				}
				else if (held && CompanionInventory.IsGroundedRegenBoostingNow && Time.unscaledTime >= _nextRegenVfxTime)
				{
					_nextRegenVfxTime = Time.unscaledTime + 1.20f;
					_expressionVfx?.PlayHugRegenPulse();
				}
				// Returning here means that while a lantern is active, the carry-bonus relief
				// below is never applied in the same batch.
				return;
			}

			var bonus = _inventory.EvaluateThermalCarryBonus();
			float cold = 0f;
			float hot = 0f;
			float drowsy = 0f;
			bool refilledFromMist = false;
			try
			{
				cold = Mathf.Max(0f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold));
				hot = Mathf.Max(0f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot));
				drowsy = Mathf.Max(0f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy));
				// Treats Drowsy as coming from mist if it was last added under 1.2 s ago in scaled
				// game time. The mist rate then replaces the normal drowsy rate.
				refilledFromMist = Time.time - afflictions.LastAddedStatus(CharacterAfflictions.STATUSTYPE.Drowsy) < 1.2f;
			}
			catch { return; }

			bool didCold = false;
			bool didHot = false;
			bool didDrowsy = false;
			// If a status read above fails, the method returns early, and that batch's time is
			// already spent. When not carried, nothing below runs, so the values read are unused.
			if (held)
			{
				if (cold > 0.001f && bonus.HeldColdReliefPerSec > 0f)
				{
					float rate = bonus.HeldColdReliefPerSec;
					float amount = Mathf.Min(cold, rate * dtl);
					afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, amount, fromScoutmaster: false, playSfx: true);
					didCold = true;
				}
				if (hot > 0.001f && bonus.HeldHotReliefPerSec > 0f)
				{
					float rate = bonus.HeldHotReliefPerSec;
					float amount = Mathf.Min(hot, rate * dtl);
					afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hot, amount, fromScoutmaster: false, playSfx: true);
					didHot = true;
				}

				float drowsyRate = refilledFromMist ? bonus.HeldDrowsyInMistReliefPerSec : bonus.HeldDrowsyReliefPerSec;
				if (drowsy > 0.001f && drowsyRate > 0f)
				{
					float amount = Mathf.Min(drowsy, drowsyRate * dtl);
					afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Drowsy, amount, fromScoutmaster: false, playSfx: true);
					didDrowsy = true;
				}

				if (didCold || didHot || didDrowsy)
				{
					_thermalComfortActive = true;
					// The label follows a fixed priority: cold relief wins over hot, and hot wins
					// over drowsy, even when more than one was reduced in the same batch.
					string axis = didCold ? ":warm" : didHot ? ":cool" : ":wake";
					_thermalComfortMode = bonus.SourceLabel + axis;
					if (Time.unscaledTime >= _nextThermalVfxTime)
					{
						// An enhanced bonus pulses every 1.05 s, and a plain one every 1.30 s.
						_nextThermalVfxTime = Time.unscaledTime + (bonus.IsEnhanced ? 1.05f : 1.30f);
						if (didCold || didHot)
							_expressionVfx?.PlayThermalPulse(prefersCold: didCold || !didHot, enhanced: bonus.IsEnhanced);
						else
							_expressionVfx?.PlayHugRegenPulse();
					}
				}
				else if (CompanionInventory.IsLocalSharingOpenParasol && Time.unscaledTime >= _nextThermalVfxTime)
				{
					// Shares the thermal cooldown but uses a longer 1.45 s gap, and pulses only
					// when no status was reduced.
					_nextThermalVfxTime = Time.unscaledTime + 1.45f;
					_expressionVfx?.PlayThermalPulse(prefersCold: false, enhanced: false);
				}
				else if (CompanionInventory.IsGroundedRegenBoostingNow && Time.unscaledTime >= _nextRegenVfxTime)
				{
					// 只出现低调恢复波纹，不直接减温。
					_nextRegenVfxTime = Time.unscaledTime + 1.20f;
					_expressionVfx?.PlayHugRegenPulse();
				}
			}
		}

		// 抱着伴侣时的屏幕效果（无文字条）。
		private void TickHugScreenVfx(Character local, bool isHugging, float dt)
		{
			// Both intensities stay zero unless hugging, and Tick is still called, so the screen
			// effect receives zero targets when the hug ends.
			float cold01 = 0f;
			float fog01 = 0f;
			if (isHugging && local != null && local.data != null && !local.inAirport && !local.data.dead &&
				local.refs != null && local.refs.afflictions != null)
			{
				float cold = 0f, hot = 0f, drowsy = 0f;
				try
				{
					cold = Mathf.Max(0f, local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold));
					hot = Mathf.Max(0f, local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot));
					drowsy = Mathf.Max(0f, local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy));
				}
				catch { }

				// Without an inventory, the hug rules are resolved straight from config so the
				// tint can still be chosen.
				var hug = _inventory != null ? _inventory.CurrentHugAssistRules : CompanionBalancePolicy.ResolveHugAssist(_config);
				bool shareLitLantern = _inventory != null && _inventory.IsLightCurrentlyLit;
				bool parasolSharing = CompanionInventory.IsLocalSharingOpenParasol;
				// Cold tint priority: a lit shared light gives 0.62 while relief is active (0.34
				// otherwise), cold relief gives 0.48, and a grounded regen boost gives 0.28 only
				// if no hot or drowsy relief applies and no parasol is shared.
				bool groundedRegen = CompanionInventory.IsGroundedRegenBoostingNow;

				// 优先级：点亮的灯笼 > 抱持驱寒 > 地面回复 > 无。
				if (shareLitLantern)
					cold01 = _thermalComfortActive ? 0.62f : 0.34f;
				else if (hug.ColdReliefPerSec > 0.0001f && cold > 0.005f)
					cold01 = 0.48f;
				else if (groundedRegen && !(hug.HotReliefPerSec > 0.0001f && hot > 0.005f)
					&& !(hug.DrowsyReliefPerSec > 0.0001f && drowsy > 0.005f)
					&& !parasolSharing)
					cold01 = 0.28f;
				// Fog is chosen on its own. A shared open parasol wins (0.64 if hot, else 0.56),
				// then hot relief (0.48), then drowsy relief (0.38). The last two are blocked by a
				// lit light.
				if (parasolSharing)
					fog01 = hot > 0.005f ? 0.64f : 0.56f;
				else if (!shareLitLantern && hug.HotReliefPerSec > 0.0001f && hot > 0.005f)
					fog01 = 0.48f;
				else if (!shareLitLantern && hug.DrowsyReliefPerSec > 0.0001f && drowsy > 0.005f)
					fog01 = 0.38f;
			}
			_hugScreenVfx.Tick(cold01, fog01, dt);
		}

        // 抛出：方向 = 相机前向；蓄力决定初速（高蓄力 = 远距离抛投）；
        // 引力 + 落地弹跳 + 滚动飞行段由 UpdateThrownState 接管运动。
        private void LaunchThrow(Character local, Camera mainCam, float charge)
        {
            // Ending the charge first keeps a later charge from starting at the old value.
            HideNativeThrowBar();
            _isChargingThrow = false;
            _throwCharge = 0f;

            // Without a camera, the player's look direction is used, and Vector3.forward if that
            // is near zero. `local.data` is read here and below without a null check.
            var forward = mainCam != null
                ? mainCam.transform.forward.normalized
                : (local.data.lookDirection.sqrMagnitude > 1e-3f ? local.data.lookDirection.normalized : Vector3.forward);

            // 初速按蓄力线性插值
            float minS = Mathf.Clamp(_config.MinThrowSpeed.Value, 3f, 16f);
            // The max is kept at least 1 m/s above the min. Example: config 5 and 20 with charge
            // 0.5 give a launch speed of 12.5 m/s and an upward push of 3.0 m/s. Mathf.Lerp clamps
            // charge to 0..1.
            float maxS = Mathf.Clamp(_config.MaxThrowSpeed.Value, minS + 1f, 35f);
            float launchSpeed = Mathf.Lerp(minS, maxS, charge);
            float upward = Mathf.Lerp(1.8f, 4.2f, charge);

            // 投掷起点对齐屏幕侧分身的位置
            if (_visualManager != null && _visualManager.UsesScreenSideAttach && mainCam != null)
            {
                // Places the throw start at a fixed camera-local point on the preferred side, so
                // it leaves from where the screen-side copy was drawn. `_lastPosition` is synced
                // so no jump is read as movement.
                float side = _preferredSide < 0 ? -1f : 1f;
                var desiredScreen = new Vector3(side * 0.34f, -0.12f, 0.74f);
                transform.position = mainCam.transform.TransformPoint(desiredScreen);
                _lastPosition = transform.position;
            }

            // A third of the player's own velocity is inherited, so throws while running carry
            // that momentum.
            _throwVelocity = forward * launchSpeed + Vector3.up * upward + local.data.avarageVelocity * 0.35f;
            _throwStartTime = Time.unscaledTime;
            _throwHasBounced = false;
            _throwSpinAngle = 0f;

            _thrownStandeeRot = ComputeInitialStandeeRotation(mainCam, transform.position, transform.rotation);
            Vector3 hCross = Vector3.Cross(Vector3.up, forward);
            // The tumble axis is horizontal and perpendicular to the throw. A near-vertical throw
            // has no such axis and falls back to world right.
            _thrownTumbleAxis = hCross.sqrMagnitude > 0.01f ? hCross.normalized : Vector3.right;

            _interactionState = CompanionInteractionState.Thrown;
            SetExpressionTimed(charge >= 0.45f ? "surprised" : "excited", 4.5f, playVfx: true);
            _log?.LogInfo($"[CompanionController] 伴侣已蓄力丢出（蓄力={charge:P0}，速度={launchSpeed:F1} m/s）。");
            // Only strong throws outside the airport raise a proactive event, and that event is
            // further limited by the shared 45 s cooldown.
            if (charge >= 0.45f && local != null && !local.inAirport)
            {
                EmitProactiveEvent("companion_interacted", "normal",
                    $"玩家蓄力把{Loc.Name}远远抛了出去（蓄力 {charge:P0}，初速 {launchSpeed:F1} m/s）");
            }
        }

        private void EmitProactiveEvent(string edgeType, string severity, string summary)
        {
            // Events inside the 45 s window are dropped, not queued, and every edge type shares
            // the one timer.
            if (Time.unscaledTime < _nextProactiveInteractAt)
                return;
            _nextProactiveInteractAt = Time.unscaledTime + 45f;
            OnProactiveEvent?.Invoke(edgeType, severity, summary);
        }

        private void UpdateThrownState(Character local, float dt)
        {
            double elapsed = Time.unscaledTime - _throwStartTime;
            float returnDelay = Mathf.Clamp(_config.ThrowReturnDelaySec.Value, 0.8f, 6f);

            // 重力 + 阻尼 + 碰撞反弹
            _throwVelocity += Vector3.down * 14.5f * dt;
            // Drag scales velocity by 1 - 0.16·dt each tick. At dt 1/60 that is about 0.9973, a
            // loss of roughly 15 % per second.
            _throwVelocity *= Mathf.Clamp01(1f - 0.16f * dt);

            Vector3 delta = _throwVelocity * dt;
            float dist = delta.magnitude;
            if (dist > 5e-4f)
            {
                int mask = GetTerrainMask();
                RaycastHit hit;
                // A sphere of radius 0.22 is swept along this frame's move, so thin geometry is
                // not tunnelled through at high speed.
                if (Physics.SphereCast(transform.position, 0.22f, delta / dist, out hit, dist, mask, QueryTriggerInteraction.Ignore))
                {
                    // Pushing out 0.24 along the normal, a little more than the sweep radius,
                    // leaves the sphere clear of the surface so the next cast does not start
                    // inside it.
                    transform.position = hit.point + hit.normal * 0.24f;
                    // Each bounce keeps 42 % of the reflected speed. Example: a 10 m/s hit leaves
                    // 4.2 m/s, and anything under 1.2 m/s is cut again to 35 %, which damps it
                    // quickly.
                    _throwVelocity = Vector3.Reflect(_throwVelocity, hit.normal) * 0.42f;
                    if (_throwVelocity.magnitude < 1.2f) _throwVelocity *= 0.35f;
                    _throwHasBounced = true;
                }
                else
                {
                    transform.position += delta;
                }
            }

            // 单层滚动（空中快、落地后减速）
            float tumbleDelta = dt * (_throwHasBounced ? 185f : 420f);
            _throwSpinAngle += tumbleDelta;
            _thrownStandeeRot = Quaternion.AngleAxis(tumbleDelta, _thrownTumbleAxis) * _thrownStandeeRot;

            _visualAnchor.localPosition = Vector3.zero;
            _visualAnchor.localRotation = Quaternion.Euler(_throwSpinAngle * 0.45f, _throwSpinAngle, 0f);

            float distHead = Vector3.Distance(transform.position, local.Head);
            // Once it has bounced and slowed below 1.6 m/s, it may return after min(delay, 1.15 s)
            // rather than waiting out the full delay.
            bool landedAndStopped = _throwHasBounced && elapsed >= Mathf.Min(returnDelay, 1.15f) && _throwVelocity.magnitude < 1.6f;
            // Any one of these ends the throw. The fixed 3.8 s cap wins over a configured delay up
            // to 6 s, and going past 32 m from the head also ends it.
            if (elapsed >= returnDelay || landedAndStopped || distHead > 32f || elapsed >= 3.8f)
            {
                _interactionState = CompanionInteractionState.Returning;
                _returnStartTime = Time.unscaledTime;
                // 从当前位置低速飞回（上限 3 m/s），不瞬移
                _currentMoveSpeed = Mathf.Min(3f, _throwVelocity.magnitude * 0.25f);
                UpdatePreferredSideFromPosition(local, ScoutCamera.ResolveMainCamera(), force: true);
                SetExpressionTimed("happy", 3.5f, playVfx: true);
            }
        }

		// -------------------- 眩晕物理态：球形碰撞体 + Rigidbody，被击中时弹飞，落地倒伏 --------------------
			// 球形碰撞体 + 带弹性的 Rigidbody，眩晕期间伴侣跟随它移动。
			private void EnsureStunPhysicsBody()
			{
				// Creates the body only once. Later calls return at once while all three parts
				// exist.
				if (_stunBodyGo != null && _stunRb != null && _stunCollider != null) return;
				_stunBodyGo = new GameObject("PeakCompanion_StunPhysicsBody");
				// The body is kept across scene loads. It is switched off with SetActive rather
				// than destroyed.
				UnityEngine.Object.DontDestroyOnLoad(_stunBodyGo);
				_stunBodyGo.layer = 0;
				// Maximum bounce combine means the higher bounciness of the two touching surfaces
				// is used, so the 0.46 here is a lower bound.
				_stunPhysMat = new PhysicsMaterial("PeakCompanion_StunBounce")
				{
					bounciness = 0.46f,
					dynamicFriction = 0.38f,
					staticFriction = 0.5f,
					bounceCombine = PhysicsMaterialCombine.Maximum,
					frictionCombine = PhysicsMaterialCombine.Average,
				};
				_stunCollider = _stunBodyGo.AddComponent<SphereCollider>();
				_stunCollider.isTrigger = false;
				// Radius is 0.58 × companion scale, kept within 0.17..0.38. Without a config it is
				// 0.22.
				_stunCollider.radius = Mathf.Clamp(_config != null ? _config.CompanionScale.Value * 0.58f : 0.22f, 0.17f, 0.38f);
				_stunCollider.sharedMaterial = _stunPhysMat;
				_stunRb = _stunBodyGo.AddComponent<Rigidbody>();
				_stunRb.mass = 0.45f;
				_stunRb.linearDamping = 0.18f;
				_stunRb.angularDamping = 0.35f;
				_stunRb.useGravity = true;
				_stunRb.isKinematic = false;
				// Continuous dynamic detection stops the light, fast body from passing through
				// terrain after strong hits.
				_stunRb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
				_stunRb.interpolation = RigidbodyInterpolation.Interpolate;
				_stunBodyGo.AddComponent<StunCollisionForwarder>().Owner = this;
				// Left inactive until a stun begins.
				_stunBodyGo.SetActive(false);
			}

			// 被击中时调用：转入物理眩晕态
			public void EnterStunnedPhysics(Vector3 launchVelocity, Vector3 angularVelocity, float durationSec, string ailmentKind)
			{
				// 合体、抓握救援、被抱持或不可见时不进入眩晕
				if (MergedWithPlayer || _interactionState == CompanionInteractionState.GripRescue
					|| _interactionState == CompanionInteractionState.Attached || !IsVisible)
					return;
				// 先停止引导光柱
				StopGuidingBeacon();
				// 关闭蓄力条与背包菜单
				HideNativeThrowBar();
				// A stun cancels any throw being charged and closes the bag menu, so neither
				// continues during the stun.
				_isChargingThrow = false;
				_throwCharge = 0f;
				_inventory?.CloseBagMenu();
				_moveMode = "follow";
				_moveModeUntil = 0f;
				EnsureStunPhysicsBody();
				// Radius is reapplied on every entry so a scale change made after creation takes
				// effect.
				_stunCollider.radius = Mathf.Clamp(_config != null ? _config.CompanionScale.Value * 0.58f : 0.22f, 0.17f, 0.38f);
				Quaternion worldPose = ComputeInitialStandeeRotation(ScoutCamera.ResolveMainCamera(), transform.position, transform.rotation);
				_stunBodyGo.transform.position = transform.position;
				_stunBodyGo.transform.rotation = worldPose;
				_stunBodyGo.SetActive(true);
				// The random roll sign decides which way the flat roll and the lying tilt lean.
				_stunRollSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
				// 角速度偏低时补一个与飞出方向垂直的滚动角速度
				Vector3 spin = angularVelocity;
				// A spin below about 2.45 rad/s (squared 6) is replaced, not added to. Example: a
				// launch along +z gives the roll axis (1,0,0) and a spin of (6.8, ±3.4, 0).
				if (spin.sqrMagnitude < 6f)
				{
					Vector3 launchDir = launchVelocity.sqrMagnitude > 0.01f ? launchVelocity.normalized : Vector3.forward;
					Vector3 rollAxis = Vector3.Cross(Vector3.up, launchDir);
					if (rollAxis.sqrMagnitude < 0.01f) rollAxis = Vector3.right;
					spin = rollAxis.normalized * 6.8f + Vector3.up * (_stunRollSign * 3.4f);
				}
				_stunRb.isKinematic = false;
				_stunRb.linearVelocity = launchVelocity;
				_stunRb.angularVelocity = spin;
				// Duration is kept within 2..14 s, and the event below reports that clamped value.
				_stunEndsAt = Time.unscaledTime + Mathf.Clamp(durationSec, 2f, 14f);
				_stunFlatRollDeg = 0f;
				_stunStandeeRot = worldPose;
				_stunRestGroundPoint = transform.position;
				_stunRestGroundNormal = Vector3.up;
				_stunIsLyingOnGround = false;
				_interactionState = CompanionInteractionState.StunnedPhysics;
				if (_visualAnchor != null) { _visualAnchor.localPosition = Vector3.zero; _visualAnchor.localRotation = Quaternion.identity; }
				_log?.LogInfo($"[CompanionController] 伴侣进入真实物理眩晕态（ailment={ailmentKind}, 初速={launchVelocity.magnitude:F1}m/s, 持续={durationSec:F1}s，期间不主动飞回，可按互动键召回）。");
				// 通知订阅者眩晕已触发
				OnStunnedPhysicsTriggered?.Invoke(transform.position, launchVelocity, spin, Mathf.Clamp(durationSec, 2f, 14f), ailmentKind ?? "bonked");
			}

			// 眩晕中再次受击：叠加速度与旋转并延长眩晕；否则直接进入眩晕
			public void ApplyStunnedPhysicsImpulse(Vector3 impulseVelocity, Vector3 extraSpin, float extendDurationSec)
			{
				// If no stun is running, the impulse becomes a fresh stun: the impulse is the
				// launch velocity and the extension is the duration, clamped there to 2..14 s.
				if (_interactionState != CompanionInteractionState.StunnedPhysics || _stunBodyGo == null || !_stunBodyGo.activeSelf || _stunRb == null)
				{
					EnterStunnedPhysics(impulseVelocity, extraSpin, extendDurationSec, "bonked");
					return;
				}
				// VelocityChange adds the value straight to velocity and ignores the 0.45 kg mass.
				_stunRb.AddForce(impulseVelocity, ForceMode.VelocityChange);
				_stunRb.angularVelocity += extraSpin;
				// The end time can only move later. Example: with 3 s left, extending by 2 s
				// changes nothing, and extending by 5 s leaves 5 s.
				_stunEndsAt = Mathf.Max(_stunEndsAt, Time.unscaledTime + Mathf.Clamp(extendDurationSec, 1.5f, 12f));
				_stunRollSign = -_stunRollSign;
				// 广播当前线/角速度与剩余时长
				OnStunnedPhysicsTriggered?.Invoke(transform.position, _stunRb.linearVelocity, _stunRb.angularVelocity, Mathf.Max(1.5f, _stunEndsAt - Time.unscaledTime), "bonked");
			}

		// 从相机看向伴侣的水平朝向
		private static Quaternion ComputeInitialStandeeRotation(Camera cam, Vector3 worldPos, Quaternion fallback)
		{
			// Uses only the horizontal part of the camera-to-companion direction, so the standee
			// faces away from the camera without pitch. Directly above or below the camera, the
			// full direction with camera up is used. If the points coincide, the fallback is used.
			if (cam == null) return fallback;
			Vector3 fromCam = worldPos - cam.transform.position;
			Vector3 flat = new Vector3(fromCam.x, 0f, fromCam.z);
			if (flat.sqrMagnitude > 1e-3f)
				return Quaternion.LookRotation(flat.normalized, Vector3.up);
			if (fromCam.sqrMagnitude > 1e-3f)
				return Quaternion.LookRotation(fromCam.normalized, cam.transform.up);
			return fallback;
		}

		private void RecallFromStun(Character local)
		{
			// Stun state is cleared before the switch to Returning so the stun update does not run
			// again for this stun.
			DeactivateStunPhysicsBody();
			_stunEndsAt = 0f;
			_stunFlatRollDeg = 0f;
			_stunIsLyingOnGround = false;
			_interactionState = CompanionInteractionState.Returning;
			_returnStartTime = Time.unscaledTime;
			// A recall flies back at a fixed 3.2 m/s, faster than the 2 m/s start used when a stun
			// times out.
			_currentMoveSpeed = 3.2f;
			UpdatePreferredSideFromPosition(local, ScoutCamera.ResolveMainCamera(), force: true);
			SetExpressionTimed("happy", 3.5f, playVfx: true);
			TriggerEmote("hop", 0.55f, 0.55f);
			_sfxSynth?.PlayBubblePop();
			_log?.LogInfo($"[CompanionController] 玩家按互动键主动召回了眩晕倒地中的{Loc.Name}，正在飞回身边！");
			// The dizzy bubble appears only when no bridge check is set or it reports no
			// connection, and offline bubbles are enabled.
			if (_isBridgeConnectedFn == null || !_isBridgeConnectedFn())
			{
				if (_config != null && _config.EnableOfflineBubbles.Value)
					ShowRescueBubble(Loc.T("呜呜头好晕…谢谢叫我，这就飞回来！", "Oof I'm dizzy... thanks for calling me back!"), "happy");
			}
		}

		private void HandleStunCollision(Collision collision)
		{
			if (_interactionState != CompanionInteractionState.StunnedPhysics || collision == null) return;
			float speed = collision.relativeVelocity.magnitude;
			// Impacts under 2.2 m/s relative speed are ignored, and feedback is limited to once
			// per 0.22 s.
			if (speed < 2.2f || Time.unscaledTime < _nextStunBounceSfxAt)
				return;
			_nextStunBounceSfxAt = Time.unscaledTime + 0.22f;
			_prankController?.EmitHitBurst(new Color(0.95f, 0.9f, 0.72f, 1f), speed > 6f ? 14 : 8);
			_sfxSynth?.PlayBubblePop();
			// Hard impacts above 4.5 m/s flip the roll direction.
			if (speed > 4.5f) _stunRollSign = -_stunRollSign;
		}

		private void UpdateStunnedPhysicsState(Character local, float dt)
		{
			// If the body is gone or inactive, the state switches straight to Returning without
			// setting a return speed.
			if (_stunBodyGo == null || !_stunBodyGo.activeSelf || _stunRb == null)
			{
				_interactionState = CompanionInteractionState.Returning;
				_returnStartTime = Time.unscaledTime;
				return;
			}

			// The companion follows the physics body. The visual anchor is zeroed so no other
			// offset adds to that pose.
			transform.position = _stunBodyGo.transform.position;
			transform.rotation = _stunBodyGo.transform.rotation;
			_visualAnchor.localPosition = Vector3.zero;
			_visualAnchor.localRotation = Quaternion.identity;

			float linSpeed = _stunRb.linearVelocity.magnitude;
			float angSpeed = _stunRb.angularVelocity.magnitude;
			// Counts as moving above 0.65 m/s or 0.55 rad/s. Otherwise it is at rest and settles
			// into a lying pose.
			if (linSpeed > 0.65f || angSpeed > 0.55f)
			{
				// 运动中跟随物体旋转，保留真实滚动
				_stunStandeeRot = _stunBodyGo.transform.rotation;
				_stunIsLyingOnGround = false;
				// Converts spin to a flat roll rate kept within 45..480°/s. Example: 5 rad/s gives
				// 5 × 57.3 × 0.65 ≈ 186°/s.
				float tumbleDeg = Mathf.Clamp(angSpeed * Mathf.Rad2Deg * 0.65f, 45f, 480f);
				_stunFlatRollDeg += _stunRollSign * tumbleDeg * dt;
			}
			else
			{
				float targetRoll = _stunRollSign * 34f + Mathf.Sin(_bobTime * 4.2f) * 6.5f;
				// Wrapping into −180..180 first keeps the blend toward ±34° from unwinding many
				// turns built up while tumbling.
				float cur = Mathf.DeltaAngle(0f, _stunFlatRollDeg);
				// Frame-rate-independent smoothing: at dt 1/60 the blend factor is 1 − e^(−0.1) ≈
				// 0.095 per frame.
				_stunFlatRollDeg = Mathf.Lerp(cur, targetRoll, 1f - Mathf.Exp(-6f * dt));

				// 落地后按测得的地面法线平躺。
				int mask = GetTerrainMask();
				// Casts from 0.25 m above down 0.95 m, so ground up to 0.7 m below the body counts
				// as lying on it.
				if (Physics.Raycast(transform.position + Vector3.up * 0.25f, Vector3.down, out RaycastHit lyingHit, 0.95f, mask, QueryTriggerInteraction.Ignore))
				{
					_stunRestGroundPoint = lyingHit.point;
					_stunRestGroundNormal = lyingHit.normal.sqrMagnitude > 0.01f ? lyingHit.normal.normalized : Vector3.up;
					_stunIsLyingOnGround = true;
					// Keeps the previous up direction, flattened onto the ground, as the lying
					// orientation. When that is degenerate it falls back to the right axis, and
					// then to fixed axes.
					Vector3 preferredSideOnSurface = Vector3.ProjectOnPlane(_stunStandeeRot * Vector3.up, _stunRestGroundNormal);
					if (preferredSideOnSurface.sqrMagnitude < 0.01f)
						preferredSideOnSurface = Vector3.ProjectOnPlane(_stunStandeeRot * Vector3.right, _stunRestGroundNormal);
					if (preferredSideOnSurface.sqrMagnitude < 0.01f)
					{
						preferredSideOnSurface = Vector3.Cross(_stunRestGroundNormal, Vector3.right);
						if (preferredSideOnSurface.sqrMagnitude < 0.01f)
							preferredSideOnSurface = Vector3.forward;
					}
					preferredSideOnSurface.Normalize();
					// Forward points into the surface along the negative normal. The extra −11°
					// pitch and a small sine sway are then applied on top.
					Quaternion faceUp = Quaternion.LookRotation(-_stunRestGroundNormal, preferredSideOnSurface);
					Quaternion target = faceUp * Quaternion.Euler(-11f, 0f, Mathf.Sin(_bobTime * 3.8f) * 3.2f);
					_stunStandeeRot = Quaternion.Slerp(_stunStandeeRot, target, 1f - Mathf.Exp(-6.5f * dt));
				}
				else
				{
					// 尚未得到地面命中时（例如刚滚落边缘）暂用物体朝向。
					_stunStandeeRot = _stunBodyGo.transform.rotation;
					_stunIsLyingOnGround = false;
				}
			}

			float distHead = local != null ? Vector3.Distance(transform.position, local.Head) : 0f;
			bool longestLimitReached = Time.unscaledTime >= _stunEndsAt;
			// It also gives up if it drifts 68 m from the head or drops 45 m below it. With no
			// local player, only the timer can end the stun.
			bool fellFarOrLost = local != null && (distHead > 68f || transform.position.y < local.Head.y - 45f);
			if (longestLimitReached || fellFarOrLost)
			{
				// 时间到或离得太远就飞回
				DeactivateStunPhysicsBody();
				_stunFlatRollDeg = 0f;
				_stunIsLyingOnGround = false;
				_interactionState = CompanionInteractionState.Returning;
				_returnStartTime = Time.unscaledTime;
				_currentMoveSpeed = 2f;
				UpdatePreferredSideFromPosition(local, ScoutCamera.ResolveMainCamera(), force: true);
				SetExpressionTimed("worried", 2.8f, playVfx: false);
			}
		}

		/// <summary>
		/// Safe to call repeatedly: it returns when no body exists and swallows exceptions while
		/// stopping it.
		/// </summary>
		private void DeactivateStunPhysicsBody()
		{
			if (_stunBodyGo == null) return;
			try
			{
				// Velocities are zeroed only on a non-kinematic body, so a later reactivation does
				// not carry old motion.
				if (_stunRb != null && !_stunRb.isKinematic)
				{
					_stunRb.linearVelocity = Vector3.zero;
					_stunRb.angularVelocity = Vector3.zero;
				}
				if (_stunBodyGo.activeSelf) _stunBodyGo.SetActive(false);
			}
			catch { }
		}

        private void UpdateReturningState(Character local, Camera mainCam, float dt)
        {
            Vector3 headPosition = UpdateFilteredHeadPosition(local, isPlayerMoving: true, dt);

            float targetYaw = GetPlayerFlatYaw(local, mainCam);
            _anchorYaw = Mathf.SmoothDampAngle(_anchorYaw, targetYaw, ref _anchorYawVel, 1.6f, 65f, dt);
            UpdatePreferredSideFromPosition(local, mainCam, false);

            // 目标先按距离抬高，再做障碍躲避，避免飞回途中穿过屋顶或墙壁。
            Vector3 target = ComputeHoverTargetPosition(local, headPosition, dt, out _, facePlayer: false);
            Vector3 diff = target - transform.position;
            float distDiff = diff.magnitude;
            // Climbs higher the farther it is: liftProgress = clamp01((d − 2.2) / 10). Example: d
            // = 7.2 gives 0.5 and a lift of 0.725 m, and d ≥ 12.2 gives the full 1.45 m.
            float liftProgress = Mathf.Clamp01((distDiff - 2.2f) / 10f);
            float airborneTerrainLift = liftProgress * 1.45f;
            Vector3 airborneTarget = target + Vector3.up * airborneTerrainLift;
            // Avoidance uses mask −1, which tests every layer, and a 0.24 m body radius.
            Vector3 safeTarget = local != null
                ? TerrainClearanceHelper.ComputeObstacleAvoidanceTarget(transform.position, airborneTarget, local.Head, bodyRadius: 0.24f,
                    terrainMask: -1)
                : airborneTarget;

            MoveDistanceProportional(safeTarget, dt,
                baseSpeed: Mathf.Clamp(_config.ReturnBaseSpeed.Value, 0.25f, 3f),
                distanceFactor: Mathf.Clamp(_config.ReturnDistanceFactor.Value, 0.15f, 1.5f),
                maxSpeed: Mathf.Clamp(_config.ReturnMaxSpeed.Value, 3.5f, 25f));

            // 根据飞行方向朝向
            Vector3 hDiff = diff;
            // Vertical difference is scaled to 35 % so the companion looks where it flies with
            // only gentle pitch.
            hDiff.y *= 0.35f;
            if (hDiff.sqrMagnitude > 0.001f)
            {
                Quaternion targetRot = Quaternion.LookRotation(hDiff.normalized, Vector3.up);
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, Mathf.Clamp01(dt * 4.5f));
            }

            float bob = Mathf.Sin(_bobTime * 2.8f) * 0.05f;
            _visualAnchor.localPosition = new Vector3(0f, bob, 0f);
            _visualAnchor.localRotation = Quaternion.Slerp(_visualAnchor.localRotation, Quaternion.identity, Mathf.Clamp01(dt * 5f));

            double elapsed = Time.unscaledTime - _returnStartTime;
            // Arrival uses the distance measured before this frame's move. After 16 s it counts as
            // arrived regardless of distance.
            if (distDiff < 0.65f || elapsed > 16.0)
            {
                _interactionState = CompanionInteractionState.Hovering;
                _currentMoveSpeed = 0f;
                SetExpressionTimed("happy", 3.2f, playVfx: true);
                TriggerEmote("hop", 0.65f, durationSec: 0.80f);
            }
        }

        private static bool TryComputeClampedLookRotation(Vector3 rawDir, float maxPitchDeg, out Quaternion rot)
        {
            rot = Quaternion.identity;
            // Rejects directions shorter than 0.05 and those whose horizontal part is under 0.05,
            // since those are almost straight up or down.
            if (rawDir.sqrMagnitude < 0.0025f)
                return false;

            float horizontal = rawDir.x * rawDir.x + rawDir.z * rawDir.z;
            if (horizontal < 0.0025f)
                return false;

            // 若期望抬起/俯视超过 maxPitchDeg，则把方向投影到以水平长度为半径的俯仰倾角锥内。
            float maxHalf = Mathf.Sqrt(horizontal) * Mathf.Tan(Mathf.Clamp(maxPitchDeg, 5f, 60f) * Mathf.Deg2Rad);
            Vector3 clampedDir = new Vector3(
                rawDir.x,
                Mathf.Clamp(rawDir.y, -maxHalf, maxHalf),
                rawDir.z
            );
            if (clampedDir.sqrMagnitude < 1e-4f) return false;
            rot = Quaternion.LookRotation(clampedDir.normalized, Vector3.up);
            return true;
        }
	}
}
