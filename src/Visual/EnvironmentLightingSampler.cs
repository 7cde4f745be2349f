/*
 * Samples the scene's current lighting at a world position so CPU-side geometry can be tinted to
 * match it. SampleLightingField builds an EnvironmentLightField from four inputs: hemisphere
 * ambient from RenderSettings and light probes, a sun term with raycast shadowing, the four
 * strongest point or spot lights in reach, and fog. It smooths the ambient, shadow and combined
 * tint over time in per-instance fields. EvaluateVertexLighting then lights single vertices from
 * that field with the same tone curve, so a caller samples once per frame and evaluates many
 * vertices. The scene light list and fallback sun are static, shared by every instance, and
 * rescanned at most every 0.6 s or when the active scene changes.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace PeakCompanion.Visual
{
    /// <summary>
    /// Real-time environment lighting sampler.
    /// Evaluates scene ambient probes, sun (directional light), up to 4 local point/spot lights,
    /// and distance fog so callers can tint their geometry with the current lighting.
    /// </summary>
    public sealed class EnvironmentLightingSampler
    {
        /// <summary>
        /// Reusable buffer for the six spherical-harmonics evaluations, indexed like ProbeDirs: 0
        /// is up, 1 to 4 are the horizontal directions and 5 is down.
        /// </summary>
        private readonly Color[] _probeEvals = new Color[6];
        /// <summary>
        /// False until the first SampleLightingField call finishes; while false, every smoothed
        /// value snaps to its target instead of blending.
        /// </summary>
        private bool _hasSample;
        /// <summary>
        /// 1 means fully sunlit; targets run from 0.08 (sun below horizon) to 1, and 0.15 when
        /// there is no usable sun.
        /// </summary>
        private float _smoothedShadowFactor = 1f;
        private Color _smoothedLightTint = Color.white;
        private Color _smoothedSkyAmbient = Color.white;
        private Color _smoothedEquatorAmbient = Color.white;
        private Color _smoothedGroundAmbient = Color.gray;

        // Shared across instances so that many samplers don't each rescan the scene lights and the sun.
        private static readonly Vector3[] ProbeDirs = { Vector3.up, Vector3.forward, -Vector3.forward, Vector3.right, -Vector3.right, Vector3.down };
        /// <summary>
        /// Refreshed by EnsureSharedSceneLightsFresh; entries can be destroyed between scans, so
        /// readers must null-check each one.
        /// </summary>
        private static Light[] _sharedSceneLights = Array.Empty<Light>();
        /// <summary>
        /// Starts far in the past so the very first call always scans.
        /// </summary>
        private static float _sharedNextLightScanAt = -999f;
        /// <summary>
        /// int.MinValue never matches a real scene handle, so the first call is treated as a scene
        /// change.
        /// </summary>
        private static int _sharedLastSceneHandle = int.MinValue;
        /// <summary>
        /// Fallback sun chosen during the scan; ResolveMainDirectionalLight only uses it when
        /// RenderSettings.sun is unusable.
        /// </summary>
        private static Light _sharedCachedSun;

        /// <summary>
        /// Sampler state is per instance, so each tracked object needs its own sampler for its
        /// smoothing to stay independent; call once per frame with that frame's dt.
        /// </summary>
        public EnvironmentLightField SampleLightingField(Vector3 worldPos, float cameraDistance, int shadowOccludeMask, bool isCutscene, float dt)
        {
            // A hitch is treated as at most 0.1 s, so the ambient blend below never exceeds 1 -
            // e^-0.7, about 0.50, in one step; the lower bound keeps blends from stalling at zero.
            float deltaClamp = Mathf.Clamp(dt, 0.0005f, 0.1f);

            // Re-scan scene lights periodically so torches/flares are picked up quickly.
            EnsureSharedSceneLightsFresh();

            // 1) Ambient hemisphere (scene probes + RenderSettings fallback).
            SampleHemisphereAmbient(worldPos, out Color skyAmb, out Color equatorAmb, out Color groundAmb);

            // Temporal smoothing so standing under a cliff ledge doesn't snap ambient every frame.
            if (!_hasSample)
            {
                _smoothedSkyAmbient = skyAmb;
                _smoothedEquatorAmbient = equatorAmb;
                _smoothedGroundAmbient = groundAmb;
            }
            else
            {
                // Frame-rate independent exponential smoothing: at dt = 1/60, ambientBlend = 1 -
                // e^-0.117, about 0.11, and two 1/120 steps give the same result as one 1/60 step.
                float ambientBlend = 1f - Mathf.Exp(-7.0f * deltaClamp);
                _smoothedSkyAmbient = Color.Lerp(_smoothedSkyAmbient, skyAmb, ambientBlend);
                _smoothedEquatorAmbient = Color.Lerp(_smoothedEquatorAmbient, equatorAmb, ambientBlend);
                _smoothedGroundAmbient = Color.Lerp(_smoothedGroundAmbient, groundAmb, ambientBlend);
            }

            // 2) Sun (directional light) + raycast contact shadow outside cutscenes.
            Light sun = ResolveMainDirectionalLight();
            bool hasSun = false;
            Vector3 toSunDir = Vector3.up;
            Color sunColor = Color.black;
            // The sun only counts when it is enabled, active in the hierarchy and brighter than
            // 0.01; otherwise HasSun stays false and SunColor stays black.
            if (sun != null && sun.enabled && sun.gameObject.activeInHierarchy && sun.intensity > 0.01f)
            {
                hasSun = true;
                // A directional light shines along its forward axis, so the negated forward points
                // toward the sun; a degenerate vector falls back to straight up.
                toSunDir = -sun.transform.forward;
                if (toSunDir.sqrMagnitude < 1e-4f) toSunDir = Vector3.up;
                toSunDir.Normalize();

                float targetShadow = 1f;
                if (!isCutscene)
                {
                    try
                    {
                        // Two short rays at different heights approximate a contact shadow
                        // against cliff faces without blacking out the entire lit side of the scene.
                        if (toSunDir.y <= -0.06f)
                        {
                            targetShadow = 0.08f; // below horizon — full occlusion
                        }
                        else
                        {
                            // Both rays start slightly above the sample point and run 52 units
                            // toward the sun, ignoring triggers. Both blocked gives 0.12, one
                            // blocked gives 0.48 and none gives 1; a throw from the physics query
                            // leaves the point fully lit.
                            bool occLow = Physics.Raycast(worldPos + Vector3.up * 0.06f, toSunDir, 52f, shadowOccludeMask, QueryTriggerInteraction.Ignore);
                            bool occHigh = Physics.Raycast(worldPos + Vector3.up * 0.28f, toSunDir, 52f, shadowOccludeMask, QueryTriggerInteraction.Ignore);
                            if (occLow && occHigh) targetShadow = 0.12f;
                            else if (occLow || occHigh) targetShadow = 0.48f;
                            else targetShadow = 1f;
                        }
                    }
                    catch { targetShadow = 1f; }
                }

                // Shadow changes move linearly at 4.2 per second, so going from fully lit to 0.12
                // takes about 0.21 s.
                if (!_hasSample)
                    _smoothedShadowFactor = targetShadow;
                else
                    _smoothedShadowFactor = Mathf.MoveTowards(_smoothedShadowFactor, targetShadow, deltaClamp * 4.2f);

                // Example: intensity 1.5 with shadow 0.48 scales sun.color by 1.5 × 0.64 × 0.48,
                // about 0.46; intensities above 2.2 count as 2.2.
                float sunIntensity = Mathf.Clamp(sun.intensity, 0f, 2.2f);
                sunColor = sun.color * (sunIntensity * 0.64f * _smoothedShadowFactor);
            }
            else
            {
                // Ease the shadow factor toward a dim value while there is no sun.
                _smoothedShadowFactor = Mathf.MoveTowards(_smoothedShadowFactor, 0.15f, deltaClamp * 4.2f);
            }

            // 3) Pick the 4 most-impactful local lights by per-light contribution score.
            EnvironmentLightField outField = new EnvironmentLightField
            {
                SkyAmbient    = _smoothedSkyAmbient,
                EquatorAmbient = _smoothedEquatorAmbient,
                GroundAmbient = _smoothedGroundAmbient,
                HasSun        = hasSun,
                ToSunDir      = toSunDir,
                SunColor      = sunColor,
                ShadowFactor  = _smoothedShadowFactor,
                LightSpotCos0 = -2f, LightSpotCos1 = -2f, LightSpotCos2 = -2f, LightSpotCos3 = -2f,
            };

            // Scores of the four kept slots in descending order; 0 marks an empty slot, so only
            // lights with a positive score can enter.
            float best0 = 0f, best1 = 0f, best2 = 0f, best3 = 0f;
            Color localAccum = Color.black;

            // The list is the shared one from the last scan; Unity's null check also catches
            // lights destroyed since then.
            foreach (Light light in _sharedSceneLights)
            {
                if (light == null || !light.enabled || !light.gameObject.activeInHierarchy) continue;
                if (light.type != LightType.Point && light.type != LightType.Spot) continue;
                if (light.intensity <= 0.01f || light.range <= 0.1f) continue;

                Vector3 lightPos = light.transform.position;
                Vector3 fromLight = worldPos - lightPos;
                float distSq = fromLight.sqrMagnitude;
                // The reach is 1.25 times the light's range so falloff fades past the nominal
                // edge, and this widened range is what gets stored in the slot.
                float range = light.range * 1.25f;
                if (distSq >= range * range) continue;

                float d = Mathf.Sqrt(distSq);
                float distAtten = Mathf.Clamp01(1f - d / range);
                // Quadratic falloff: a light of range 8 reaches 10, and a point 5 away gets
                // attenuation 0.5 and contribution 0.25.
                float contribution = distAtten * distAtten;

                // -2 marks "no cone"; a spot light closer than 0.05 to the point keeps it and is
                // lit like a point light.
                float spotCutoff = -2f; // < -1.5 = point light, no spot cone
                Vector3 lightDir = light.transform.forward;
                if (light.type == LightType.Spot && d > 0.05f)
                {
                    // The half-angle is 0.56 × spotAngle, never below 6°; spotAngle 60 gives 33.6°
                    // and a cutoff near 0.833. Points outside the cone are skipped, and inside it
                    // the weight rises linearly from 0 at the edge to 1 on the axis.
                    spotCutoff = Mathf.Cos(Mathf.Max(6f, light.spotAngle * 0.56f) * Mathf.Deg2Rad);
                    // fromLight points from the light to the sampled point, so it is compared with
                    // the light's forward directly.
                    float spotDot = Vector3.Dot(lightDir, fromLight / d);
                    if (spotDot <= spotCutoff) continue;
                    contribution *= Mathf.Clamp01((spotDot - spotCutoff) / Mathf.Max(0.05f, 1f - spotCutoff));
                }

                // Example: a white light of intensity 2 becomes colour 1.44 per channel; with
                // contribution 0.25 its score is 1.44 × 0.25 = 0.36.
                float cappedIntensity = Mathf.Min(light.intensity, 6f);
                Color lightColor = light.color * (cappedIntensity * 0.72f);
                float lightScore = lightColor.maxColorComponent * contribution;

                // Accumulate full distribution for AverageTint regardless of capping.
                localAccum += lightColor * contribution;

                // Insertion into the sorted top four: slots shift from the bottom up so each is
                // copied before it is overwritten, and the old slot 3 is dropped. A tie does not
                // displace an existing entry because the comparisons are strict.
                if (lightScore > best0)
                {
                    ShiftLightSlot(ref outField, dst: 3, src: 2, ref best3, best2);
                    ShiftLightSlot(ref outField, dst: 2, src: 1, ref best2, best1);
                    ShiftLightSlot(ref outField, dst: 1, src: 0, ref best1, best0);
                    WriteLightSlot(ref outField, 0, lightPos, lightDir, lightColor, range, spotCutoff);
                    best0 = lightScore;
                }
                else if (lightScore > best1)
                {
                    ShiftLightSlot(ref outField, dst: 3, src: 2, ref best3, best2);
                    ShiftLightSlot(ref outField, dst: 2, src: 1, ref best2, best1);
                    WriteLightSlot(ref outField, 1, lightPos, lightDir, lightColor, range, spotCutoff);
                    best1 = lightScore;
                }
                else if (lightScore > best2)
                {
                    ShiftLightSlot(ref outField, dst: 3, src: 2, ref best3, best2);
                    WriteLightSlot(ref outField, 2, lightPos, lightDir, lightColor, range, spotCutoff);
                    best2 = lightScore;
                }
                else if (lightScore > best3)
                {
                    WriteLightSlot(ref outField, 3, lightPos, lightDir, lightColor, range, spotCutoff);
                    best3 = lightScore;
                }
            }

            {
                // Slots fill in score order, so the count is the highest slot scoring above 0.001,
                // plus one; a slot written with a score of 0.001 or less is not counted and so is
                // never read by EvaluateVertexLighting.
                int localCount = 0;
                if (best0 > 0.001f) localCount = 1;
                if (best1 > 0.001f) localCount = 2;
                if (best2 > 0.001f) localCount = 3;
                if (best3 > 0.001f) localCount = 4;
                outField.LocalLightCount = localCount;
            }

            // 4) Fog color and factor (RenderSettings distance fog plus global height-fog properties).
            SampleFog(worldPos, cameraDistance, out Color fogCol, out float fogFac);
            // AverageTint below does not include fog; fog is only carried in the field for
            // EvaluateVertexLighting.
            outField.FogColor = fogCol;
            outField.FogFactor = fogFac;

            // 5) Combine ambient, sun and local lights into one tone-mapped tint,
            //    smoothed over time.
            Color rawTint = _smoothedSkyAmbient * 0.42f + _smoothedEquatorAmbient * 0.40f + _smoothedGroundAmbient * 0.18f
                          + sunColor * 0.85f + localAccum;

            // Before toning, the ambient weights sum to 1.0, the sun enters at 0.85, and every
            // local light in reach is added, not just the top four.
            Color targetTint = ApplyPeakFilmicTone(rawTint);
            // _hasSample is only set here, after every smoothing step above has read it, so the
            // whole first call snaps and blending starts on the next call.
            if (!_hasSample)
            {
                _smoothedLightTint = targetTint;
                _hasSample = true;
            }
            else
            {
                // Slightly faster than the ambient rate; alpha is forced back to 1 after the
                // blend.
                float tintBlend = 1f - Mathf.Exp(-7.5f * deltaClamp);
                _smoothedLightTint = Color.Lerp(_smoothedLightTint, targetTint, tintBlend);
                _smoothedLightTint.a = 1f;
            }
            outField.AverageTint = _smoothedLightTint;
            return outField;
        }

        public Color SampleLightingTint(Vector3 worldPos, int shadowOccludeMask, bool isCutscene, float dt)
        {
            // AverageTint is independent of fog, so the fixed camera distance of 1 does not change
            // the returned colour.
            return SampleLightingField(worldPos, 1f, shadowOccludeMask, isCutscene, dt).AverageTint;
        }

        /// <summary>Evaluate the lighting of one vertex on the CPU from a sampled light field:
        /// hemisphere ambient, sun, local lights, tone curve and optional fog.</summary>
        public static Color EvaluateVertexLighting(Vector3 vertexWorldPos, Vector3 vertexWorldNormal,
            in EnvironmentLightField field, bool applyCpuFog)
        {
            // A zero or tiny normal falls back to up, so such vertices take the sky side of the
            // hemisphere ambient.
            Vector3 n = vertexWorldNormal.sqrMagnitude > 1e-4f ? vertexWorldNormal.normalized : Vector3.up;

            // 1) Hemisphere ambient.
            Color ambient = (n.y >= 0f)
                ? Color.Lerp(field.EquatorAmbient, field.SkyAmbient, Mathf.Clamp01(n.y))
                : Color.Lerp(field.EquatorAmbient, field.GroundAmbient, Mathf.Clamp01(-n.y));

            // 2) Sun contribution.
            Color sunContribution = Color.black;
            if (field.HasSun)
            {
                // Wrap lighting maps n·L from -0.42..1 onto 0..1, and the quadratic shaping keeps
                // terminator regions dim. A normal at 90° to the sun gets s ≈ 0.296 and factor ≈
                // 0.19, while a normal facing the sun gets 1.
                float sunNorm = Mathf.Clamp01((Vector3.Dot(n, field.ToSunDir) + 0.42f) / 1.42f);
                float sunFactor = sunNorm * (0.48f + 0.52f * sunNorm);
                sunContribution = field.SunColor * sunFactor;
            }

            // 3) Local lights (spot cone + distance falloff).
            Color localContribution = Color.black;
            // Only the counted slots are read; slots past LocalLightCount may hold stale or
            // default data.
            for (int i = 0; i < field.LocalLightCount; i++)
            {
                ReadLightSlot(in field, i, out Vector3 lpos, out Vector3 lfwd, out Color lcol, out float lrange, out float lspotCos);
                // The vector here runs from the vertex to the light, the reverse of the sampler's
                // fromLight, which is why the cone test negates it.
                Vector3 to = lpos - vertexWorldPos;
                float distSq = to.sqrMagnitude;
                if (distSq >= lrange * lrange) continue;
                float dist = Mathf.Sqrt(distSq);
                Vector3 toN = dist > 1e-3f ? to / dist : Vector3.up;

                float distAtten = Mathf.Clamp01(1f - dist / lrange);
                float contribution = distAtten * distAtten;

                // -1.5 separates real cone cosines, which are at least -1, from the -2 point-light
                // marker.
                if (lspotCos > -1.5f)
                {
                    float spotDot = Vector3.Dot(lfwd, -toN);
                    if (spotDot <= lspotCos) continue;
                    contribution *= Mathf.Clamp01((spotDot - lspotCos) / Mathf.Max(0.05f, 1f - lspotCos));
                }

                // Wrapped diffuse: n·L from -0.35..1 maps to 0..1, and the 0.35 floor means even
                // back-facing vertices get 35% of the light.
                float ndotl = Mathf.Clamp01((Vector3.Dot(n, toN) + 0.35f) / 1.35f);
                localContribution += lcol * (contribution * (0.35f + 0.65f * ndotl));
            }

            // Fog is applied after tone mapping; with FogFactor capped at 0.88, at most about 69%
            // of the colour is replaced by fog.
            Color finalColor = ApplyPeakFilmicTone(ambient + sunContribution + localContribution);
            if (applyCpuFog && field.FogFactor > 0.01f)
                finalColor = Color.Lerp(finalColor, field.FogColor, field.FogFactor * 0.78f);
            finalColor.a = 1f;
            return finalColor;
        }

        // ---------------------------------------------------------------------
        // Internal helpers
        // ---------------------------------------------------------------------

        /// <summary>Shape raw ambient+sun+local colors with a soft highlight curve, keep the
        /// result within a (0.1, 0.12, 0.16)..0.94 band so nothing goes pitch-black or blows out,
        /// then lift it slightly toward white.</summary>
        private static Color ApplyPeakFilmicTone(Color raw)
        {
            // Simple rational curve: 0.96x / (1 + 0.24x).
            // Compress highlights smoothly without a linear saturation shoulder.
            float curvedR = Mathf.Max(0f, raw.r);
            float curvedG = Mathf.Max(0f, raw.g);
            float curvedB = Mathf.Max(0f, raw.b);

            // The curve approaches 4 asymptotically: x = 1 gives 0.96 / 1.24 ≈ 0.774, and x = 4
            // gives 3.84 / 1.96 ≈ 1.96, which the step below compresses.
            curvedR = curvedR * 0.96f / (1f + curvedR * 0.24f);
            curvedG = curvedG * 0.96f / (1f + curvedG * 0.24f);
            curvedB = curvedB * 0.96f / (1f + curvedB * 0.24f);

            float curveMax = Mathf.Max(curvedR, Mathf.Max(curvedG, curvedB));
            Color tone;

            // Preserve chromatic ratio first, clamp only when needed.
            if (curveMax > 0.94f)
            {
                // All channels are scaled by one factor so hue is kept. Raw (4, 1, 0.2) curves to
                // (1.96, 0.774, 0.183); the factor is 0.48, giving (0.94, 0.371, 0.088).
                float toneCompress = 0.94f / curveMax;
                curvedR *= toneCompress;
                curvedG *= toneCompress;
                curvedB *= toneCompress;
            }

            // Floor at (0.1, 0.12, 0.16) so pitch-black shadow pockets never
            // collapse to silhouette.
            curvedR = Mathf.Max(curvedR, 0.10f);
            // The floors are applied after compression, so they can shift the ratio of dark
            // channels; in the example above, blue rises from 0.088 to 0.16.
            curvedG = Mathf.Max(curvedG, 0.12f);
            curvedB = Mathf.Max(curvedB, 0.16f);

            // The final lerp computes 0.04 + 0.96 × tone, so outputs range from about (0.136,
            // 0.155, 0.194) to 0.942 per channel.
            tone = new Color(curvedR, curvedG, curvedB, 1f);

            // Blend four percent toward white.
            Color toned = Color.Lerp(Color.white, tone, 0.96f);
            toned.a = 1f;
            return toned;
        }

        /// <summary>
        /// Copies slot src into slot dst, including its score; callers move lower slots first so no
        /// entry is lost before it is copied.
        /// </summary>
        private static void ShiftLightSlot(ref EnvironmentLightField f, int dst, int src, ref float dstScore, float srcScore)
        {
            ReadLightSlot(in f, src, out Vector3 pos, out Vector3 fwd, out Color col, out float range, out float spotCos);
            WriteLightSlot(ref f, dst, pos, fwd, col, range, spotCos);
            dstScore = srcScore;
        }

        /// <summary>
        /// Indices outside 0 to 3 write nothing.
        /// </summary>
        private static void WriteLightSlot(ref EnvironmentLightField f, int idx, Vector3 pos, Vector3 fwd, Color col, float range, float spotCos)
        {
            switch (idx)
            {
                case 0: f.LightPos0 = pos; f.LightFwd0 = fwd; f.LightCol0 = col; f.LightRange0 = range; f.LightSpotCos0 = spotCos; break;
                case 1: f.LightPos1 = pos; f.LightFwd1 = fwd; f.LightCol1 = col; f.LightRange1 = range; f.LightSpotCos1 = spotCos; break;
                case 2: f.LightPos2 = pos; f.LightFwd2 = fwd; f.LightCol2 = col; f.LightRange2 = range; f.LightSpotCos2 = spotCos; break;
                case 3: f.LightPos3 = pos; f.LightFwd3 = fwd; f.LightCol3 = col; f.LightRange3 = range; f.LightSpotCos3 = spotCos; break;
            }
        }

        /// <summary>
        /// Any index other than 0, 1 or 2 reads slot 3, because every out parameter must be
        /// assigned.
        /// </summary>
        private static void ReadLightSlot(in EnvironmentLightField f, int idx, out Vector3 pos, out Vector3 fwd, out Color col, out float range, out float spotCos)
        {
            switch (idx)
            {
                case 0: pos = f.LightPos0; fwd = f.LightFwd0; col = f.LightCol0; range = f.LightRange0; spotCos = f.LightSpotCos0; break;
                case 1: pos = f.LightPos1; fwd = f.LightFwd1; col = f.LightCol1; range = f.LightRange1; spotCos = f.LightSpotCos1; break;
                case 2: pos = f.LightPos2; fwd = f.LightFwd2; col = f.LightCol2; range = f.LightRange2; spotCos = f.LightSpotCos2; break;
                default: pos = f.LightPos3; fwd = f.LightFwd3; col = f.LightCol3; range = f.LightRange3; spotCos = f.LightSpotCos3; break;
            }
        }

        /// <summary>
        /// Static and stateless: distance fog from RenderSettings, height fog from global shader
        /// values, with the stronger one winning and the result capped at 0.88.
        /// </summary>
        public static void SampleFog(Vector3 worldPos, float cameraDistance, out Color fogColor, out float fogFactor)
        {
            fogColor = RenderSettings.fogColor;
            fogFactor = 0f;

            // ---------------------------------------------------------------------
            // 1. Standard distance fog (Unity RenderSettings)
            // ---------------------------------------------------------------------
            if (RenderSettings.fog && cameraDistance > 0.2f)
            {
                FogMode mode = RenderSettings.fogMode;
                switch (mode)
                {
                    case FogMode.Exponential:
                        // Example: density 0.02 at distance 50 gives 1 - e^-1, about 0.63.
                        float denseFac = Mathf.Exp(-RenderSettings.fogDensity * cameraDistance);
                        fogFactor = Mathf.Clamp01(1f - denseFac);
                        break;
                    case FogMode.Linear:
                        float start = RenderSettings.fogStartDistance;
                        // Keeping the end at least 0.5 past the start avoids a zero or negative
                        // span. With start 10, end 60 and distance 35, the factor is 0.5.
                        float end = Mathf.Max(start + 0.5f, RenderSettings.fogEndDistance);
                        fogFactor = Mathf.Clamp01((cameraDistance - start) / (end - start));
                        break;
                    default:
                        // This branch covers exponential-squared fog: density 0.02 at distance 50
                        // gives 1 - e^-1, about 0.63, the same as exponential fog at that point.
                        float dsq = RenderSettings.fogDensity * cameraDistance;
                        float expSqFac = Mathf.Exp(-(dsq * dsq));
                        fogFactor = Mathf.Clamp01(1f - expSqFac);
                        break;
                }
            }

            // ---------------------------------------------------------------------
            // 2. Height fog read from global shader properties:
            //   _HeightFogAmount / HeightFogAmount: fog strength
            //   _HeightFogColor / HeightFogColor: fog color
            // The stronger of the two fog sources wins.
            // ---------------------------------------------------------------------
            try
            {
                // The underscore-prefixed name is tried first, and the unprefixed name only when
                // that value is 0.0001 or less; the colour lookup below follows the same order.
                float heightAmount = Shader.GetGlobalFloat("_HeightFogAmount");
                if (heightAmount <= 0.0001f) heightAmount = Shader.GetGlobalFloat("HeightFogAmount");

                if (heightAmount > 0.01f && cameraDistance > 1.2f)
                {
                    Color heightCol = Shader.GetGlobalColor("_HeightFogColor");
                    if (heightCol.maxColorComponent < 0.001f) heightCol = Shader.GetGlobalColor("HeightFogColor");
                    if (heightCol.maxColorComponent < 0.001f) heightCol = fogColor;

                    // Height fog ramps in between 1.2 and 23.2 units from the camera. Amount 0.5
                    // at distance 12.2 gives ramp 0.5 and factor 0.25.
                    float distanceRamp = Mathf.Clamp01((cameraDistance - 1.2f) / 22f);
                    float volumetricFac = Mathf.Clamp01(heightAmount * distanceRamp);

                    // Height fog replaces the distance result only when it is stronger; its colour
                    // is mixed 72% into the current fog colour instead of replacing it.
                    if (volumetricFac > fogFactor)
                    {
                        fogColor = Color.Lerp(fogColor, heightCol, 0.72f);
                        fogFactor = volumetricFac;
                    }
                }
            }
            catch { }

            // The factor is capped so fogged geometry never fully turns into fog colour.
            fogFactor = Mathf.Clamp(fogFactor, 0f, 0.88f);
        }

        private void SampleHemisphereAmbient(Vector3 worldPos, out Color sky, out Color equator, out Color ground)
        {
            // Ambient intensity is clamped to 0.25..1.35 before it scales any of the colours
            // below.
            float envAmbient = Mathf.Clamp(RenderSettings.ambientIntensity, 0.25f, 1.35f);
            switch (RenderSettings.ambientMode)
            {
                // Trilight uses the three configured colours directly.
                case AmbientMode.Trilight:
                    sky = RenderSettings.ambientSkyColor * envAmbient;
                    equator = RenderSettings.ambientEquatorColor * envAmbient;
                    ground = RenderSettings.ambientGroundColor * envAmbient;
                    break;
                case AmbientMode.Flat:
                {
                    // Flat ambient is split into a slightly brighter sky and a darker ground.
                    Color flat = RenderSettings.ambientLight * envAmbient;
                    sky = flat * 1.06f; equator = flat; ground = flat * 0.72f;
                    break;
                }
                default:
                {
                    // This branch covers all other modes: it uses ambientLight when it is not near
                    // black, otherwise the sky colour at 72%.
                    Color baseSkyAmbient = RenderSettings.ambientLight.maxColorComponent > 0.01f
                        ? RenderSettings.ambientLight * envAmbient
                        : RenderSettings.ambientSkyColor * (0.72f * envAmbient);
                    sky = baseSkyAmbient * 1.08f; equator = baseSkyAmbient; ground = baseSkyAmbient * 0.70f;
                    break;
                }
            }

            try
            {
                // Probe SH is evaluated in six directions and the four sides are averaged. When
                // the up or side readings are bright enough, each band moves 65% toward the probe
                // value; if the call throws, the RenderSettings values stay.
                LightProbes.GetInterpolatedProbe(worldPos, null, out SphericalHarmonicsL2 sh);
                sh.Evaluate(ProbeDirs, _probeEvals);
                Color shUp = _probeEvals[0];
                Color shSide = (_probeEvals[1] + _probeEvals[2] + _probeEvals[3] + _probeEvals[4]) * 0.25f;
                Color shDown = _probeEvals[5];
                if (shUp.maxColorComponent > 0.01f || shSide.maxColorComponent > 0.01f)
                {
                    sky = Color.Lerp(sky, shUp, 0.65f);
                    equator = Color.Lerp(equator, shSide, 0.65f);
                    ground = Color.Lerp(ground, shDown, 0.65f);
                }
            }
            catch { }

            // Tone down raw scene ambient readings slightly.
            sky *= 0.86f;
            equator *= 0.84f;
            ground *= 0.8f;
        }

        /// <summary>
        /// Rescans when the active scene changes or 0.6 s of unscaled time has passed, so scans
        /// keep running while the game is paused.
        /// </summary>
        private static void EnsureSharedSceneLightsFresh()
        {
            float time = Time.unscaledTime;
            int sceneHandle = SceneManager.GetActiveScene().handle;
            if (sceneHandle == _sharedLastSceneHandle && time < _sharedNextLightScanAt) return;

            _sharedLastSceneHandle = sceneHandle;
            _sharedNextLightScanAt = time + 0.6f; // rescan scene lights every 600 ms at most
            try { _sharedSceneLights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None); }
            catch { _sharedSceneLights = Array.Empty<Light>(); }
            // Prefers RenderSettings.sun; if that is missing or disabled, the brightest enabled
            // directional light is used instead, and the strict comparison means the first light
            // found wins a tie and zero-intensity lights never qualify.
            _sharedCachedSun = RenderSettings.sun;
            if (_sharedCachedSun == null || !_sharedCachedSun.enabled)
            {
                float bestIntensity = 0f;
                for (int i = 0; i < _sharedSceneLights.Length; i++)
                {
                    Light light = _sharedSceneLights[i];
                    if (light == null || !light.enabled || light.type != LightType.Directional) continue;
                    if (light.intensity <= bestIntensity) continue;
                    bestIntensity = light.intensity;
                    _sharedCachedSun = light;
                }
            }
        }

        private static Light ResolveMainDirectionalLight()
        {
            // The live RenderSettings.sun is checked on every call, so a sun assigned between
            // scans is used at once; the cached fallback is not re-checked here, which leaves that
            // to the caller.
            if (RenderSettings.sun != null && RenderSettings.sun.enabled && RenderSettings.sun.gameObject.activeInHierarchy)
                return RenderSettings.sun;

            return _sharedCachedSun;
        }
    }
}
