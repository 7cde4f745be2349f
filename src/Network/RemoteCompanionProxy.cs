using System;
using System.Collections.Generic;
using BepInEx.Logging;
using PeakCompanion.Audio;
using PeakCompanion.Config;
using PeakCompanion.Core;
using PeakCompanion.UI;
using PeakCompanion.Visual;
using UnityEngine;

namespace PeakCompanion.Network
{
    /// <summary>
    /// Client-side proxy for a remote player's companion.
    /// Interpolates toward last received position, displays expression emote, shows speech bubble
    /// when RemoteBubble arrives, and decodes chunked ADPCM voice.
    /// </summary>
    internal sealed class RemoteCompanionProxy : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time of the last pose, hit, bubble, emote or voice call; light-state calls do
        /// not refresh it. Initialize seeds it so a freshly built proxy does not look stale before
        /// its first packet.
        /// </summary>
        public float LastPacketTime { get; private set; }

        /// <summary>
        /// Builds the child hierarchy under a single anchor so Tick can bob and spin the whole
        /// avatar by moving one transform. The order matters: _sfx must exist before the bubble,
        /// which receives it. With no config, voice defaults to enabled at 0.85 volume.
        /// </summary>
        public void Initialize(int actorNumber, PhotonSync sync, CompanionConfig config, ManualLogSource log)
        {
            _ownerActorNumber = actorNumber;
            _sync = sync;
            _config = config;
            _log = log;
            LastPacketTime = UnityEngine.Time.unscaledTime;

            bool voiceEnabled = _config == null || _config.EnableVoiceOutput.Value;
            float voiceVol = _config != null ? _config.VoiceOutputVolume.Value : 0.85f;

            var anchorGo = new GameObject("RemoteAnchor");
            anchorGo.transform.SetParent(transform, false);
            _anchor = anchorGo.transform;

            // Prefers the embedded GLB fish and falls back to PlaceholderVisual when none is
            // embedded or Build fails; a loader that failed to build is disposed rather than kept.
            // The 0.36 build size matches the default _currentScale.
            if (GlbVisualLoader.HasEmbeddedDefaultFish())
            {
                var loader = GlbVisualLoader.CreateBuiltInFish(_log);
                if (loader.Build(_anchor, 0.36f))
                    _visual = loader;
                else
                    loader.Dispose();
            }

            if (_visual == null)
            {
                var ph = new PlaceholderVisual(_log);
                ph.Build(_anchor, 0.36f);
                _visual = ph;
            }

            _bubbleDepthPass = new FlatCompanionDepthRenderPass(_log, $"Remote{actorNumber}");

            _sfx = anchorGo.AddComponent<CompanionSfxSynth>();
            // The first argument is passed as null; this proxy only reaches the synth through the
            // bubble and the hit reactions.
            _sfx.Initialize(null, voiceEnabled, voiceVol, _log);

            var bubbleGo = new GameObject("RemoteBubble");
            bubbleGo.transform.SetParent(_anchor, false);
            _bubble = bubbleGo.AddComponent<WorldBubbleUI>();
            _bubble.Initialize(Loc.F("队友伴侣#{0}", "Ally Companion #{0}", actorNumber),
                ComputeBubbleHeightOffset(), _log, _sfx);

            _voice = anchorGo.AddComponent<CompanionVoiceOutput>();
            _voice.Initialize(voiceEnabled, voiceVol, _log);

            // The lambda reads _voice each time the bubble asks, so it is safe even though _voice
            // is assigned after the bubble is created.
            _bubble.BindVoiceBlipSuppressor(() => _voice != null && _voice.ShouldSuppressBubbleBlips);

            _lightRig = new CompanionLightRig(_anchor, $"Remote{actorNumber}", _log);

            // Runs while _currentScale is still 0.36, so the trigger radius starts at Clamp(0.378,
            // 0.34, 0.56) = 0.378; UpdateTarget resizes it later.
            BuildHitTriggerAndVfx();
        }

        /// <summary>
        /// The bubble floats at 1.25 times the avatar scale, never below 0.38. For example, scale
        /// 0.36 gives 0.45, while scale 0.15 gives 0.1875, which is raised to 0.38.
        /// </summary>
        private float ComputeBubbleHeightOffset()
        {
            return Mathf.Max(0.38f, (_currentScale * 1.25f));
        }

        /// <summary>
        /// Material owned by this proxy: created for the burst renderer, recoloured on every burst
        /// and destroyed in OnDestroy.
        /// </summary>
        private Material _hitVfxMat;

        /// <summary>
        /// Forwards trigger hits from in-flight thrown items on this avatar's hitbox to the proxy.
        /// </summary>
        private sealed class RemoteHitTriggerForwarder : MonoBehaviour
        {
            public RemoteCompanionProxy Owner;

            /// <summary>
            /// Unity calls this on the child trigger object, so the hit is routed back to the
            /// proxy's own detection path.
            /// </summary>
            private void OnTriggerEnter(Collider other)
            {
                Owner?.HandleLocalThrowTriggerEnter(other);
            }
        }

        private void BuildHitTriggerAndVfx()
        {
            _hitTriggerGo = new GameObject("RemoteCompanionHitTrigger");
            _hitTriggerGo.transform.SetParent(transform, false);
            _hitTriggerGo.transform.localPosition = Vector3.zero;
            // NameToLayer returns -1 when the layer name is unknown; the fallback 2 is Unity's
            // built-in Ignore Raycast index. This keeps the trigger sphere out of ordinary
            // raycasts.
            int ignoreRaycast = LayerMask.NameToLayer("Ignore Raycast");
            _hitTriggerGo.layer = ignoreRaycast >= 0 ? ignoreRaycast : 2;
            _hitTriggerCol = _hitTriggerGo.AddComponent<SphereCollider>();
            _hitTriggerCol.isTrigger = true;
            _hitTriggerCol.radius = Mathf.Clamp(_currentScale * 1.05f, 0.34f, 0.56f);
            // Unity only raises trigger messages when at least one of the two colliders has a
            // Rigidbody. A kinematic, gravity-free body makes the trigger fire against item
            // colliders without the physics moving it.
            var rb = _hitTriggerGo.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.detectCollisions = true;
            var fwd = _hitTriggerGo.AddComponent<RemoteHitTriggerForwarder>();
            fwd.Owner = this;

            // Burst only — rates managed by manual Emit().
            var burstGo = new GameObject("RemoteHitBurstVfx");
            burstGo.transform.SetParent(transform, false);
            burstGo.transform.localPosition = Vector3.zero;
            // Emission is turned off so particles appear only through EmitHitBurst. maxParticles
            // of 48 leaves room for overlapping bursts of 18 or 26.
            _hitVfx = burstGo.AddComponent<ParticleSystem>();
            var main = _hitVfx.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.55f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.28f, 0.55f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.2f, 5.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
            main.gravityModifier = 0.65f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 48;
            var emission = _hitVfx.emission;
            emission.enabled = false;
            var shape = _hitVfx.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.14f;
            var rendererBurst = burstGo.GetComponent<ParticleSystemRenderer>();
            if (rendererBurst != null)
            {
                // Tries the URP unlit particle shader first, then two built-in fallbacks. If none
                // is found the renderer keeps its default material, and only startColor carries
                // the burst colour.
                Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                            ?? Shader.Find("Sprites/Default")
                            ?? Shader.Find("UI/Default");
                if (sh != null)
                {
                    _hitVfxMat = new Material(sh);
                    if (_hitVfxMat.HasProperty("_BaseColor")) _hitVfxMat.SetColor("_BaseColor", Color.white);
                    if (_hitVfxMat.HasProperty("_Color")) _hitVfxMat.SetColor("_Color", Color.white);
                    rendererBurst.sharedMaterial = _hitVfxMat;
                }
            }
        }

        /// <summary>
        /// Recolours both the particle start colour and the shared material, then emits count
        /// particles at the avatar's current position. Because the simulation space is World,
        /// emitted particles stay where the hit happened while the avatar moves on. Any exception
        /// from the particle system is swallowed so a visual failure cannot break hit handling.
        /// </summary>
        private void EmitHitBurst(Color color, int count)
        {
            if (_hitVfx == null)
            {
                return;
            }
            try
            {
                var main = _hitVfx.main;
                main.startColor = color;
                if (_hitVfxMat != null)
                {
                    if (_hitVfxMat.HasProperty("_BaseColor")) _hitVfxMat.SetColor("_BaseColor", color);
                    if (_hitVfxMat.HasProperty("_Color")) _hitVfxMat.SetColor("_Color", color);
                }

                _hitVfx.transform.position = transform.position;
                _hitVfx.Emit(count);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Swept hit test run every physics step. It remembers each active item's position by
        /// instance id, so a fast item that crosses the avatar between two steps is still caught by
        /// testing the segment from the previous position to the current one.
        /// </summary>
        private void FixedUpdate()
        {
            var activeItems = Item.ALL_ACTIVE_ITEMS;
            if (activeItems == null || activeItems.Count == 0)
            {
                // With no active items the position cache is emptied, so stale ids cannot produce
                // bogus segments later.
                if (_prevActiveItemPos.Count > 0)
                {
                    _prevActiveItemPos.Clear();
                }

                return;
            }

            // Evaluates once, up front, the same gates TryTriggerLocalThrowHitItem checks, so the
            // per-item loop can skip the geometry when a hit could not be accepted anyway.
            bool predictEnabled = _hasPose
                && _config != null && _config.EnableCompanionHitReaction.Value
                && (CutsceneCompanionDirector.Instance == null || !CutsceneCompanionDirector.Instance.IsCutsceneActive)
                && UnityEngine.Time.unscaledTime >= _nextLocalPredictAt;

            Vector3 avatarCenter = transform.position;
            // The hit sphere used here is at least 0.4 even when the trigger collider is smaller,
            // and 0.42 if the collider is missing.
            float sphereR = _hitTriggerCol != null ? Mathf.Max(_hitTriggerCol.radius, 0.4f) : 0.42f;

            for (int i = activeItems.Count - 1; i >= 0; i--)
            {
                Item item = activeItems[i];
                if (item == null || item.gameObject == null || !item.gameObject.activeInHierarchy)
                {
                    continue;
                }

                int id = item.GetInstanceID();
                Vector3 curr = item.transform.position;
                bool hadPrev = _prevActiveItemPos.TryGetValue(id, out Vector3 prev);
                // Positions are recorded before any filtering, even while prediction is disabled,
                // so a valid previous point exists as soon as prediction turns back on.
                _prevActiveItemPos[id] = curr;

                // Only items whose itemState is Ground and that have a non-kinematic rigidbody
                // moving between 6.5 and 42 units per second are tested.
                if (!predictEnabled || item.itemState != ItemState.Ground)
                {
                    continue;
                }

                Rigidbody rb = item.rig;
                if (rb == null || rb.isKinematic)
                {
                    continue;
                }

                Vector3 v = rb.linearVelocity;
                float speed = v.magnitude;
                if (speed < 6.5f || speed > 42f)
                {
                    continue;
                }

                // With no usable previous point, or a jump of more than 4 units (squared 16) that
                // looks like a teleport, a previous point is rebuilt by stepping back one clamped
                // fixed step along the velocity. For example, v = (10,0,0) with fixedDeltaTime
                // 0.02 gives prev = curr - (0.2,0,0).
                if (!hadPrev || (curr - prev).sqrMagnitude > 16f)
                {
                    prev = curr - (v * Mathf.Clamp(UnityEngine.Time.fixedDeltaTime, 0.01f, 0.05f));
                }

                // Reach is the avatar sphere plus the projectile's own radius; for example 0.4 +
                // 0.1 = 0.5. A hit needs the closest point of the prev-to-curr segment to lie
                // within that distance of the avatar centre.
                float reach = sphereR + CompanionPrankController.MeasureProjectileHitRadius(item);
                float distSeg = CompanionPrankController.DistancePointToSegment(avatarCenter, prev, curr);
                if (distSeg > reach)
                {
                    continue;
                }

                // After one accepted hit the flag is cleared, so no second item can trigger in the
                // same step; the 1.5 s cooldown covers later steps.
                if (TryTriggerLocalThrowHitItem(item, prev))
                {
                    predictEnabled = false;
                }
            }

            // Coarse cap on the cache. Clearing it only costs one step of synthetic previous
            // points for the items still in flight.
            if (_prevActiveItemPos.Count > 48)
            {
                _prevActiveItemPos.Clear();
            }
        }

        /// <summary>
        /// Trigger-based path for items that actually touch the hit sphere. It resolves the Item
        /// first through Item.TryGetItemFromCollider, and falls back to GetComponentInParent when
        /// that call returns false, yields null or throws. The previous position from FixedUpdate
        /// is passed along when one exists; otherwise null is passed.
        /// </summary>
        private void HandleLocalThrowTriggerEnter(Collider other)
        {
            if (other == null)
            {
                return;
            }

            Item item = null;
            try
            {
                if (!Item.TryGetItemFromCollider(other, ref item) || item == null)
                {
                    item = other.GetComponentInParent<Item>();
                }
            }
            catch
            {
                item = other.GetComponentInParent<Item>();
            }

            if (item == null)
            {
                return;
            }

            TryTriggerLocalThrowHitItem(item, _prevActiveItemPos.TryGetValue(item.GetInstanceID(), out Vector3 prev) ? prev : (Vector3?)null);
        }

        /// <summary>
        /// Common gate for both detection paths. It requires a received pose, the hit-reaction
        /// option, no active cutscene and an expired cooldown, and then lets
        /// CompanionPrankController decide whether the local player's throw hit and with what
        /// launch. On success it plays the reaction at once and reports the hit through _sync with
        /// the owner's actor number, then returns true.
        /// </summary>
        private bool TryTriggerLocalThrowHitItem(Item hitItem, Vector3? prevPosOverride)
        {
            if (!_hasPose || hitItem == null || _config == null || !_config.EnableCompanionHitReaction.Value)
            {
                return false;
            }

            if (CutsceneCompanionDirector.Instance != null && CutsceneCompanionDirector.Instance.IsCutsceneActive)
            {
                return false;
            }

            if (UnityEngine.Time.unscaledTime < _nextLocalPredictAt)
            {
                return false;
            }

            if (!CompanionPrankController.TryEvaluateLocalPlayerThrowHitItem(
                    hitItem,
                    transform.position,
                    prevPosOverride,
                    out Vector3 launchPred,
                    out Vector3 angPred,
                    out string itemName,
                    out string itemKind,
                    out float impactSpeed,
                    out string throwerName,
                    out Color burstColor))
            {
                return false;
            }

            // Sets the shared cooldown read by both FixedUpdate and the gate above, so one hit
            // cannot be reported repeatedly from consecutive steps or triggers.
            _nextLocalPredictAt = UnityEngine.Time.unscaledTime + 1.5f;

            // Starts a short optimistic stun of 1.15 s that Tick integrates locally. If the owner
            // never confirms it, the stun simply runs out on this clock.
            _simStunActive = true;
            _simIsOptimistic = true;
            _simVel = launchPred;
            _simAngVel = angPred;
            _simStunEndsAt = UnityEngine.Time.unscaledTime + 1.15f;
            _visual?.SetExpression("surprised");
            EmitHitBurst(burstColor, itemKind == "snowball" ? 26 : 18);
            _sfx?.PlayBubblePop();

            _sync?.SendRemoteHitRequest(_ownerActorNumber, transform.position,
                launchPred, angPred, itemName, itemKind, impactSpeed, throwerName);
            return true;
        }

        /// <summary>
        /// Applied when the OWNER tells everyone this companion was hit by a throw.
        /// All clients share the same <paramref name="pos"/>
        /// and <paramref name="launchVel"/>, so the deterministic ballistic sim arcs the avatar
        /// identically everywhere.
        /// </summary>
        public void ApplyRemoteHitStun(Vector3 pos, Vector3 launchVel, Vector3 angVel, float durationSec, string ailmentKind)
        {
            // Remembers whether a local optimistic prediction is already playing, so the burst and
            // sound are not repeated when the owner's confirmation arrives.
            LastPacketTime = UnityEngine.Time.unscaledTime;
            bool alreadyLocallySim = _simStunActive && _simIsOptimistic;

            _targetPos = pos;
            _remoteIsStunned = true;
            _simStunActive = true;
            _simIsOptimistic = false;
            _simVel = launchVel;
            _simAngVel = angVel;
            // The owner's duration is clamped to 1.5–14 s; for example 0.5 becomes 1.5 and 20
            // becomes 14. The stun is marked authoritative, so Tick blends toward _targetPos
            // instead of free-flying.
            _simStunEndsAt = UnityEngine.Time.unscaledTime + Mathf.Clamp(durationSec, 1.5f, 14f);

            // The avatar snaps to the owner's hit position when there is no pose yet, or when it
            // is more than 2.2 units away; a smaller error is left for Tick's blend to absorb.
            if (!_hasPose)
            {
                transform.position = pos;
                _hasPose = true;
            }
            else if (Vector3.Distance(transform.position, pos) > 2.2f)
            {
                transform.position = pos;
            }

            if (!alreadyLocallySim)
            {
                _visual?.SetExpression("surprised");
                Color burst = CompanionPrankController.ResolveHitBurstColor(ailmentKind);
                EmitHitBurst(burst, ailmentKind == "frosted" ? 26 : 18);
                _sfx?.PlayBubblePop();
            }
        }

        /// <summary>
        /// Stores the latest pose for Tick to approach. It also reconciles the stun state, applies
        /// name and colour, and rescales the avatar and its bubble and hit sphere.
        /// </summary>
        public void UpdateTarget(Vector3 pos, float yaw, string name, string expression, float scale,
            Color? bodyColor = null, Quaternion? fullRotation = null, bool isStunned = false)
        {
            LastPacketTime = UnityEngine.Time.unscaledTime;
            _targetPos = pos;
            _targetYaw = yaw;
            _remoteIsStunned = isStunned;
            // A full rotation is followed as given; otherwise only yaw is tracked, and Tick later
            // rebuilds the target from _targetYaw.
            if (fullRotation != null)
            {
                _targetRot = fullRotation.Value;
                _hasFullRot = true;
            }
            else
            {
                _targetRot = Quaternion.Euler(0f, yaw, 0f);
                _hasFullRot = false;
            }

            // The owner reporting a stun while the local sim is optimistic promotes it to
            // authoritative and keeps it alive for at least 1.2 s more. A report of no stun ends
            // only an authoritative sim; an optimistic one keeps running until its own end time.
            if (isStunned && _simIsOptimistic)
            {
                _simIsOptimistic = false;
                _simStunEndsAt = Mathf.Max(_simStunEndsAt, UnityEngine.Time.unscaledTime + 1.2f);
            }
            else if (!isStunned && _simStunActive && !_simIsOptimistic)
            {
                _simStunActive = false;
            }

            // The first pose snaps the transform so the avatar does not glide in from the origin.
            if (!_hasPose)
            {
                transform.position = pos;
                transform.rotation = _targetRot;
                _hasPose = true;
            }

            if (!string.IsNullOrWhiteSpace(name)) _bubble?.SetSpeakerName(name);
            // The colour is kept in _bodyColor for the ghost overlay and pushed to whichever of
            // the two known visual types is in use.
            if (bodyColor != null)
            {
                _bodyColor = bodyColor.Value;
                var glb = _visual as GlbVisualLoader;
                if (glb != null) glb.SetBaseColor(bodyColor.Value);
                else if (_visual is PlaceholderVisual ph) ph.SetBaseColor(bodyColor.Value);
            }
            _visual?.SetExpression(expression);

            // Scale is clamped to 0.15–1.5. The bubble height and trigger radius are recomputed
            // only when the scale changes by more than 0.005, while the visual root is rescaled on
            // every call.
            float s = Mathf.Clamp(scale, 0.15f, 1.5f);
            if (Mathf.Abs(s - _currentScale) > 0.005f)
            {
                _currentScale = s;
                _bubble?.SetHeightOffset(ComputeBubbleHeightOffset());
                if (_hitTriggerCol != null)
                {
                    _hitTriggerCol.radius = Mathf.Clamp(_currentScale * 1.05f, 0.34f, 0.56f);
                }
            }

            if (_visual != null && _visual.Root != null)
            {
                _visual.Root.localScale = Vector3.one * s;
            }
        }

        public void ShowBubble(string text, string expression, float? durationSec, string speakerName)
        {
            LastPacketTime = UnityEngine.Time.unscaledTime;
            if (!string.IsNullOrWhiteSpace(speakerName)) _bubble?.SetSpeakerName(speakerName);
            _visual?.SetExpression(expression);
            _bubble?.ShowMessage(text, durationSec, expression);
        }

        /// <summary>
        /// Emote durations are clamped to 0.4–6 s; Tick animates the emote only while unscaled time
        /// is before _emoteUntil.
        /// </summary>
        public void TriggerEmote(string emote, float durationSec)
        {
            LastPacketTime = UnityEngine.Time.unscaledTime;
            _activeEmote = emote;
            _emoteUntil = UnityEngine.Time.unscaledTime + Mathf.Clamp(durationSec, 0.4f, 6.0f);
        }

        /// <summary>
        /// Reassembles an IMA ADPCM voice clip sent in up to 32 chunks, then decodes it and plays
        /// it as mono PCM. Chunks of one session may arrive in any order; duplicates are ignored.
        /// Playback happens once, on the call that fills the last missing slot.
        /// </summary>
        public void ReceiveVoiceChunk(int sessionId, int chunkIndex, int totalChunks,
            int sampleRate, int sampleCount, byte[] chunkData)
        {
            LastPacketTime = UnityEngine.Time.unscaledTime;
            // Malformed chunks are dropped silently, though they still count as a packet for
            // LastPacketTime.
            if (chunkData == null || chunkData.Length == 0 || totalChunks <= 0 || totalChunks > 32
                || chunkIndex < 0 || chunkIndex >= totalChunks)
            {
                return;
            }

            // A new buffer is started for a different session id, a changed chunk count, or a
            // session older than 8 s. Any partial clip is discarded in that case.
            if (sessionId != _voiceRxSessionId || _voiceRxChunks == null
                || _voiceRxTotalChunks != totalChunks || UnityEngine.Time.unscaledTime - _voiceRxStartedAt > 8.0f)
            {
                _voiceRxSessionId = sessionId;
                _voiceRxTotalChunks = totalChunks;
                _voiceRxReceivedCount = 0;
                // The sample rate is clamped to 8000–48000 Hz, and the sample count is forced to
                // at least 1 before decoding.
                _voiceRxSampleRate = Mathf.Clamp(sampleRate, 8000, 48000);
                _voiceRxSampleCount = Mathf.Max(1, sampleCount);
                _voiceRxChunks = new byte[totalChunks][];
                _voiceRxStartedAt = UnityEngine.Time.unscaledTime;
                _voice?.NotifyVoiceIncoming(2.5f);
            }

            // Only the first copy of each index is counted, so a resent chunk cannot push the
            // received count past the real number of distinct chunks.
            if (_voiceRxChunks[chunkIndex] == null)
            {
                _voiceRxChunks[chunkIndex] = chunkData;
                _voiceRxReceivedCount++;
            }

            if (_voiceRxReceivedCount < _voiceRxTotalChunks) return;

            // Reassemble the ADPCM blob in chunk order.
            int total = 0;
            for (int i = 0; i < _voiceRxTotalChunks; i++)
            {
                if (_voiceRxChunks[i] == null) return;
                total += _voiceRxChunks[i].Length;
            }
            byte[] blob = new byte[total];
            int o = 0;
            for (int i = 0; i < _voiceRxTotalChunks; i++)
            {
                Buffer.BlockCopy(_voiceRxChunks[i], 0, blob, o, _voiceRxChunks[i].Length);
                o += _voiceRxChunks[i].Length;
            }

            int outRate = _voiceRxSampleRate;
            int outSampleCount = _voiceRxSampleCount;
            // Clearing the buffer and setting the id to -1 before decoding forces any further
            // chunk, even one with the same session id, to start a fresh buffer.
            _voiceRxChunks = null;
            _voiceRxSessionId = -1;

            float[] samples = AdpcmCodec.DecodeImaAdpcm(blob, outSampleCount);
            if (samples == null || samples.Length == 0) return;

            // Plays as one channel at the sender's clamped rate; the output value of the call is
            // discarded.
            _voice?.TryPlayPcmSamples(samples, 1, outRate, null, out _);
        }

        // ---------------------------------------------------------------
        // Headlamp / light ability sync (owner is authoritative)
        // ---------------------------------------------------------------

        public void ApplyRemoteLightState(bool lit, ushort itemId, bool playSfx = false)
        {
            // The owner decides the light state. The cached prefab is reused when the item id is
            // unchanged, and a failed database lookup leaves the prefab null. Switching off clears
            // the id and prefab. The toggle sound plays only when the lit state really flips, and
            // it uses the previous prefab when turning off.
            bool wasLit = _remoteLightLit;
            Item prevPrefab = _remoteLightPrefab;
            Item prefab = null;
            if (lit && itemId > 0)
            {
                if (_remoteLightItemId == itemId && _remoteLightPrefab != null)
                {
                    prefab = _remoteLightPrefab;
                }
                else
                {
                    try { ItemDatabase.TryGetItem(itemId, out prefab); } catch { prefab = null; }
                }
            }

            _remoteLightLit = lit;
            _remoteLightItemId = lit ? itemId : (ushort)0;
            _remoteLightPrefab = lit ? prefab : null;

            // The light rig stays dark while in ghost mode, even if the owner reports the light as
            // lit.
            _lightRig?.SetState(_remoteLightLit && !_ghostMode, _remoteLightPrefab);

            if (playSfx && wasLit != lit)
            {
                CompanionLightRig.PlayToggleSfx(prefab ?? prevPrefab, lit, transform.position);
            }
        }

        /// <summary>
        /// Time accumulated since the aura last applied its effects.
        /// </summary>
        private float _remoteLightAuraAccumDt;

        /// <summary>
        /// While the remote light is lit, it reduces statuses on the local player at most every
        /// 0.25 s, using the whole accumulated time as the step. The reduction is min(current,
        /// ReducePerSec * step); for example, 0.1 per second over 0.26 s removes 0.026 when at
        /// least that much is present. Time in which the local character is unusable is dropped,
        /// because the accumulator is reset before that check.
        /// </summary>
        private void TickRemoteLightTeamAura(float dt)
        {
            if (!_remoteLightLit || _ghostMode || _remoteLightPrefab == null)
            {
                _remoteLightAuraAccumDt = 0f;
                return;
            }

            _remoteLightAuraAccumDt += dt;
            if (_remoteLightAuraAccumDt < 0.25f)
            {
                return;
            }

            float step = _remoteLightAuraAccumDt;
            _remoteLightAuraAccumDt = 0f;

            Character local = StateSampler.TryGetLocalCharacter();
            if (local == null || local.inAirport || local.data == null || local.data.dead
                || local.refs == null || local.refs.afflictions == null)
            {
                return;
            }

            List<LanternStatusEffect> effects = CompanionInventory.CollectEffectsForPrefab(
                    _remoteLightPrefab, out float effRadius, out bool _);
            if (effects.Count == 0)
            {
                return;
            }

            float dist = Vector3.Distance(transform.position, local.Center);
            // The overall effect radius is checked first, then each effect's own radius. Statuses
            // that are already near zero are skipped, and a failure on one effect does not stop
            // the others.
            if (dist > effRadius)
            {
                return;
            }

            CharacterAfflictions afflictions = local.refs.afflictions;
            for (int i = 0; i < effects.Count; i++)
            {
                LanternStatusEffect eff = effects[i];
                if (dist > eff.Radius || eff.ReducePerSec <= 0f)
                {
                    continue;
                }

                try
                {
                    float cur = Mathf.Max(
                        0f,
                        afflictions.GetCurrentStatus((CharacterAfflictions.STATUSTYPE)eff.StatusType));
                    if (cur <= 0.001f)
                    {
                        continue;
                    }

                    float dec = Mathf.Min(cur, eff.ReducePerSec * step);
                    afflictions.SubtractStatus(
                        (CharacterAfflictions.STATUSTYPE)eff.StatusType,
                        dec,
                        false,
                        true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Ghost mode overlays the visual root in the body colour and forces the light rig off.
        /// Turning ghost mode off restores the rig from the stored light state.
        /// </summary>
        public void SetGhostMode(bool enabled)
        {
            _ghostMode = enabled;
            _ghostOverlay.SetActive(_visual != null ? _visual.Root : null, enabled, _bodyColor);
            _lightRig?.SetState(_remoteLightLit && !_ghostMode, _remoteLightPrefab);
        }

        /// <summary>
        /// Drops the pose, the stun, the emote, a partial voice clip, the shading alignment and the
        /// light state. Tick then does nothing until the next UpdateTarget or ApplyRemoteHitStun
        /// snaps a pose in, and the shading is aligned again after that.
        /// </summary>
        public void ResetForSceneChange()
        {
            _hasPose = false;
            _hasFullRot = false;
            _remoteIsStunned = false;
            _simStunActive = false;
            _simIsOptimistic = false;
            _simStunEndsAt = 0f;
            _activeEmote = null;
            _emoteUntil = 0f;
            _voiceRxChunks = null;
            _voiceRxSessionId = -1;
            _voiceRxReceivedCount = 0;
            _peakShadingAligned = false;
            _remoteLightLit = false;
            _remoteLightItemId = 0;
            _remoteLightPrefab = null;
            _remoteLightAuraAccumDt = 0f;
            _lightRig?.SetState(false, null);
            _bubble?.HideImmediately();
            _bubbleDepthPass?.ClearBubblePending();
        }

        /// <summary>
        /// During cutscenes the director's pose is applied directly, without needing a received
        /// pose. Any simulated stun and ghost mode are cancelled on every call. The light rig and
        /// team aura are not ticked here.
        /// </summary>
        public void TickInCutscene(float dt, Vector3 pos, Quaternion rot, string expression, Camera cutsceneCam)
        {
            // Clamping dt to 0.0001–0.1 keeps the velocity division below finite and stops a long
            // hitch from over-advancing the bob.
            float cdt = Mathf.Clamp(dt, 0.0001f, 0.1f);
            _bobTime += cdt;
            _simStunActive = false;

            SetGhostMode(false);

            var prevPos = transform.position;

            // The proxy follows the cutscene pose directly; root local pose is zero.
            transform.position = pos;
            transform.rotation = rot;
            _anchor.localPosition = Vector3.zero;
            _anchor.localRotation = Quaternion.identity;

            if (_visual != null && _visual.Root != null)
            {
                CutsceneCompanionDirector.EnsureVisibleToCutsceneCamera(_visual.Root, cutsceneCam, _log);
            }

            if (!string.IsNullOrEmpty(expression))
            {
                _visual?.SetExpression(expression);
            }

            // The visual's velocity is derived from this frame's displacement over the clamped dt.
            _visual?.Tick(cdt, (pos - prevPos) / cdt, cutsceneCam);
            TickRemoteBubble(cutsceneCam, true, cdt);
        }

        /// <summary>
        /// Per-frame driver, which does nothing until a first pose exists. It ends the stun when
        /// its clock runs out, then moves the transform by ballistics or by smoothing toward the
        /// target. After that it animates the anchor, aligns shading once, and ticks the visual,
        /// ghost overlay, light rig, aura and bubble in that order.
        /// </summary>
        public void Tick(float dt, Camera mainCam, Character ownerCharacter = null)
        {
            if (!_hasPose) return;

            float cdt = Mathf.Clamp(dt, 0.0001f, 0.1f);
            _bobTime += cdt;
            Vector3 prevPos = transform.position;

            // Stun clock: once we've run out the simulated duration, drop the simulated stun
            // locally and fall back to following received poses.
            if (_simStunActive && UnityEngine.Time.unscaledTime >= _simStunEndsAt)
            {
                _simStunActive = false;
                _simIsOptimistic = false;
            }

            // The owner's stun flag alone still counts as stunned after the local sim has ended,
            // so emote and bob motion stay suppressed until the owner clears it.
            bool effectiveStun = _simStunActive || _remoteIsStunned;

            if (_simStunActive)
            {
                int mask = CompanionController.ResolveTerrainMask();

                // Ballistics — every client integrates the same gravity + drag
                // from the same launch vector, so the visual arc agrees on every screen.
                _simVel += Physics.gravity * cdt;
                // Exponential drag; at dt 0.02 the velocity keeps exp(-0.0044), which is about
                // 99.56%, per frame.
                _simVel *= Mathf.Exp(-0.22f * cdt);
                Vector3 predLocal = transform.position + _simVel * cdt;

                // Sphere-cast along the predicted move segment so the avatar slides on terrain
                // instead of tunneling through it.
                Vector3 seg = predLocal - transform.position;
                float segLen = seg.magnitude;
                if (segLen > 1e-3f
                    && Physics.SphereCast(transform.position, 0.18f, seg / segLen, out RaycastHit hit,
                        segLen + 0.04f, mask, QueryTriggerInteraction.Ignore))
                {
                    // On contact the avatar is placed 0.2 units off the surface and bounces with
                    // 45% of the reflected velocity, and its spin drops to 72%. For example,
                    // (0,-10,0) hitting flat ground becomes (0,4.5,0).
                    predLocal = hit.point + hit.normal * 0.2f;
                    Vector3 reflected = Vector3.Reflect(_simVel, hit.normal);
                    _simVel = reflected * 0.45f;
                    _simAngVel *= 0.72f;
                }

                // Optimistic local sim until the owner confirms the stun; after that we
                // gently Lerp toward the authoritative pose so we never drift apart over time.
                if (!_simIsOptimistic)
                {
                    // Frame-rate independent blend; at dt 0.016 it gives 1 - exp(-0.224), about
                    // 0.20, of the way from the predicted point to the owner's pose.
                    float followBlend = 1f - Mathf.Exp(-14f * cdt);
                    transform.position = Vector3.Lerp(predLocal, _targetPos, followBlend);
                    if (_hasFullRot)
                    {
                        transform.rotation = Quaternion.Slerp(transform.rotation, _targetRot,
                            1f - Mathf.Exp(-16f * cdt));
                    }
                    else
                    {
                        // Angular velocity is in radians per second and is converted to degrees
                        // for this frame; rotations under 0.1 degree are skipped.
                        float degAngVel = _simAngVel.magnitude * Mathf.Rad2Deg * cdt;
                        if (degAngVel > 0.1f)
                        {
                            transform.rotation = Quaternion.AngleAxis(degAngVel, _simAngVel.normalized)
                                * transform.rotation;
                        }
                    }
                }
                else
                {
                    transform.position = predLocal;
                    float degAngVel = _simAngVel.magnitude * Mathf.Rad2Deg * cdt;
                    if (degAngVel > 0.1f)
                    {
                        transform.rotation = Quaternion.AngleAxis(degAngVel, _simAngVel.normalized)
                            * transform.rotation;
                    }
                }
            }
            else
            {
                // Normal lerp toward last received pose. Use snappier blend while the owner still
                // reports a stun so clients re-center on the owner's pose quickly.
                float posLerp = _remoteIsStunned ? 20f : 12f;
                float rotLerp = _remoteIsStunned ? 18f : 10f;
                // Exponential smoothing with 1 - exp(-rate * dt); at rate 12 and dt 0.016 the
                // avatar covers about 17.5% of the remaining gap per frame.
                transform.position = Vector3.Lerp(transform.position, _targetPos,
                    1f - Mathf.Exp(-posLerp * cdt));
                Quaternion target = _hasFullRot ? _targetRot : Quaternion.Euler(0f, _targetYaw, 0f);
                transform.rotation = Quaternion.Slerp(transform.rotation, target,
                    1f - Mathf.Exp(-rotLerp * cdt));
            }

            if (effectiveStun)
            {
                // The anchor is zeroed during a stun so bob and emote offsets do not add to the
                // ballistic or authoritative motion.
                _anchor.localPosition = Vector3.zero;
                _anchor.localRotation = Quaternion.identity;
            }
            else
            {
                // Emote-driven local animation on the anchor (root offset).
                float emoteBounce = 0f;
                float emoteYaw = 0f;
                if (!string.IsNullOrEmpty(_activeEmote) && UnityEngine.Time.unscaledTime < _emoteUntil)
                {
                    // Spin and cheer turn the avatar one full revolution per second of _bobTime.
                    // Hop and cheer add a bounce of up to 0.22 at |sin(10t)|. A constant 0.05 idle
                    // bob at 2.1 rad/s sits underneath.
                    if (_activeEmote == "spin" || _activeEmote == "cheer")
                        emoteYaw = (_bobTime * 360f) % 360f;
                    if (_activeEmote == "hop" || _activeEmote == "cheer")
                        emoteBounce = Mathf.Abs(Mathf.Sin(_bobTime * 10f)) * 0.22f;
                }

                _anchor.localPosition = new Vector3(
                    0f,
                    Mathf.Sin(_bobTime * 2.1f) * 0.05f + emoteBounce,
                    0f);
                _anchor.localRotation = Quaternion.Euler(0f, emoteYaw, 0f);
            }

            // The alignment is retried each frame until it succeeds once; it is skipped in ghost
            // mode, and ResetForSceneChange makes it run again.
            if (!_peakShadingAligned && !_ghostMode && _visual != null && _visual.Root != null)
            {
                Character peakLocal = ownerCharacter != null ? ownerCharacter : StateSampler.TryGetLocalCharacter();
                if (peakLocal != null)
                {
                    _peakShadingAligned = ShaderHelper.TryAlignVisualWithPeakPlayer(
                        _visual.Root, peakLocal, true, _log);
                }
            }

            _visual?.Tick(cdt, (transform.position - prevPos) / cdt, mainCam);

            if (_ghostMode)
            {
                _ghostOverlay.Tick(cdt, _bodyColor);
            }

            _lightRig?.Tick(cdt, mainCam, suppressVisualGlow: false);
            TickRemoteLightTeamAura(cdt);

            TickRemoteBubble(mainCam, isCutscene: false, cdt);
        }

        /// <summary>
        /// Feeds the bubble the active camera, the depth pass, a lighting tint sampled at the
        /// anchor, and a depth anchor at the same height offset the bubble uses. With no config,
        /// world-depth mode is on. If the bubble is missing, any pending depth-pass work is cleared
        /// instead.
        /// </summary>
        private void TickRemoteBubble(Camera activeCam, bool isCutscene, float dt)
        {
            if (_bubble == null)
            {
                _bubbleDepthPass?.ClearBubblePending();
                return;
            }

            int terrainMask = CompanionController.ResolveTerrainMask();
            Vector3 anchorPos = _anchor != null ? _anchor.position : transform.position;

            bool depthEnabled = _config == null || _config.BubbleWorldDepthMode.Value;
            Color lightingTint = _bubbleDepthPass != null
                ? _bubbleDepthPass.LightingSampler.SampleLightingTint(anchorPos, terrainMask, isCutscene, dt)
                : Color.white;

            var depthAnchorWorld = anchorPos + (Vector3.up * ComputeBubbleHeightOffset());

            _bubble.Tick(
                activeCam,
                null,
                _bubbleDepthPass,
                depthEnabled,
                depthAnchorWorld,
                lightingTint,
                isCutscene,
                terrainMask,
                dt);
        }

        /// <summary>
        /// Releases the objects this proxy owns that are not components; the child GameObjects and
        /// their components go away with this GameObject.
        /// </summary>
        private void OnDestroy()
        {
            _lightRig?.Dispose();
            _lightRig = null;
            _bubbleDepthPass?.Dispose();
            _bubbleDepthPass = null;
            _ghostOverlay.Dispose();
            _visual?.Dispose();
            if (_hitVfxMat != null)
            {
                Destroy(_hitVfxMat);
                _hitVfxMat = null;
            }
        }

        private int _ownerActorNumber;
        private PhotonSync _sync;
        private CompanionConfig _config;
        private ICompanionVisual _visual;
        private FlatCompanionDepthRenderPass _bubbleDepthPass;
        private bool _ghostMode;
        private bool _peakShadingAligned;
        private readonly GhostEffectOverlay _ghostOverlay = new GhostEffectOverlay();
        private Color _bodyColor = new Color(0.55f, 0.84f, 0.98f, 1f);
        private float _currentScale = 0.36f;
        private WorldBubbleUI _bubble;
        private CompanionVoiceOutput _voice;
        private CompanionSfxSynth _sfx;
        private Transform _anchor;
        private GameObject _hitTriggerGo;
        private SphereCollider _hitTriggerCol;
        private ParticleSystem _hitVfx;
        private ManualLogSource _log;
        private Vector3 _targetPos;
        private float _targetYaw;
        private Quaternion _targetRot = Quaternion.identity;
        /// <summary>
        /// A value far in the past, so the very first hit is never blocked by the cooldown.
        /// </summary>
        private float _nextLocalPredictAt = -999f;
        /// <summary>
        /// Last seen position of each active item, keyed by instance id, for the swept test; capped
        /// at 48 entries.
        /// </summary>
        private readonly Dictionary<int, Vector3> _prevActiveItemPos = new Dictionary<int, Vector3>();
        private bool _hasFullRot;
        // Local ballistics state; a stun packet from the owner overwrites an optimistic
        // local prediction in the same fields.
        private bool _remoteIsStunned;
        /// <summary>
        /// False until the first pose arrives; it gates Tick and both hit-detection paths.
        /// </summary>
        private bool _hasPose;
        private float _bobTime;
        private string _activeEmote;
        private float _emoteUntil;
        private bool _simStunActive;
        /// <summary>
        /// True while the stun comes only from this client's own prediction and has not yet been
        /// confirmed by the owner.
        /// </summary>
        private bool _simIsOptimistic;
        private float _simStunEndsAt;
        private Vector3 _simVel;
        private Vector3 _simAngVel;
        private CompanionLightRig _lightRig;
        private bool _remoteLightLit;
        private ushort _remoteLightItemId;
        private Item _remoteLightPrefab;

        /// <summary>
        /// -1 means no voice clip is being assembled.
        /// </summary>
        private int _voiceRxSessionId = -1;
        private int _voiceRxTotalChunks;
        private int _voiceRxReceivedCount;
        private int _voiceRxSampleRate;
        private int _voiceRxSampleCount;
        /// <summary>
        /// One slot per chunk index; null marks a chunk that has not arrived yet.
        /// </summary>
        private byte[][] _voiceRxChunks;
        private float _voiceRxStartedAt;
    }
}
