/*
 * Renders one still image from a hidden camera placed near a given origin and returns it as a
 * base64 PNG, together with the pose it was taken from. Initialize must run first. It creates the
 * child camera, leaves it disabled so it never renders on its own, and tries to attach URP
 * per-camera settings by reflection. CapturePng clamps the request and picks a flat view
 * direction. It then either computes a fixed offset pose or lets ResolvePanoramicUnobstructedPose
 * score physics-tested candidate spots. It copies view settings from the main camera, renders once
 * into a temporary RenderTexture and reads the pixels back.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakCompanion.Core;

/// <summary>独立探路摄像机：离屏 RenderTexture + Camera.Render() 拍一张 PNG。</summary>
public sealed class ScoutCamera : MonoBehaviour
{
    // 未指定尺寸时使用的默认截图大小。
    private const int DefaultWidth = 768;
    private const int DefaultHeight = 432;

    /// <summary>
    /// Hidden camera created by Initialize; while it is still null, CapturePng fails with an error
    /// instead of rendering.
    /// </summary>
    private Camera _cam;
    private ManualLogSource _log;

    public void Initialize(ManualLogSource log)
    {
        _log = log;
        var go = new GameObject("PeakCompanion_ScoutCam");
        go.transform.SetParent(transform, false);
        _cam = go.AddComponent<Camera>();
        _cam.enabled = false; // 离屏拍完就停，别每帧渲染
        _cam.stereoTargetEye = StereoTargetEyeMask.None;
        _cam.depth = -50f;
        _cam.allowHDR = false;
        _cam.allowMSAA = false;

        // Runs after the Camera is added, so the URP data component lands on the same GameObject.
        ConfigureUrpCameraData(go);
    }

    /// <summary>拍一张探路图。originPos + forwardFlat 给出"起点位置 + 视线方向（已投影到水平面）"。</summary>
    public bool CapturePng(Vector3 originPos, Vector3 forwardFlat, float forwardMeters, float upMeters, float pitchDeg, int width, int height, out ScoutResultDto result, out string error, Vector3? focusWorldPoint = null, Vector3? wallNormalHint = null, bool allowSmartPullback = true)
    {
        result = null;
        error = null;
        if (_cam == null)
        {
            error = "ScoutCamera 未初始化。";
            return false;
        }

        // A size of zero or less falls back to the 768x432 default, then each side is clamped; for
        // example, width 2000 becomes 1280 and height 100 becomes 144.
        var w = Mathf.Clamp(width <= 0 ? DefaultWidth : width, 256, 1280);
        var h = Mathf.Clamp(height <= 0 ? DefaultHeight : height, 144, 720);
        // Offsets are limited before use: forward -8..35 m, up -5..40 m, pitch ±80 degrees.
        var fwd = Mathf.Clamp(forwardMeters, -8f, 35f);
        var up = Mathf.Clamp(upMeters, -5f, 40f);
        var pitch = Mathf.Clamp(pitchDeg, -80f, 80f);

        var mainCam = ResolveMainCamera();
        // A near-zero forwardFlat first falls back to world forward. If a main camera exists, that
        // is replaced by the camera's forward with Y removed; if that is also near zero (looking
        // straight up or down), the unflattened forward is used.
        var dirFlat = forwardFlat.sqrMagnitude > 0.001f ? forwardFlat.normalized : Vector3.forward;
        if (mainCam != null && forwardFlat.sqrMagnitude <= 0.001f)
        {
            var flat = mainCam.transform.forward;
            flat.y = 0f;
            dirFlat = flat.sqrMagnitude > 0.001f ? flat.normalized : mainCam.transform.forward;
        }

        var pulledBack = 0f;
        Vector3 camPos;
        Quaternion camRot;
        // With pullback off the pose is plain arithmetic: origin (0,10,0), dirFlat (0,0,1), fwd 4
        // and up 2 give (0,12,4), yawed along dirFlat and pitched by pitch degrees, where positive
        // pitch tilts the view down.
        if (allowSmartPullback)
            ResolvePanoramicUnobstructedPose(originPos, dirFlat, fwd, up, pitch, focusWorldPoint, wallNormalHint, out camPos, out camRot, out pulledBack);
        else
        {
            camPos = originPos + dirFlat * fwd + Vector3.up * up;
            camRot = Quaternion.LookRotation(dirFlat, Vector3.up) * Quaternion.Euler(pitch, 0f, 0f);
        }

        RenderTexture rt = null;
        Texture2D tex = null;
        // The active render target is saved so the finally block can restore it after the
        // read-back changes it.
        var prev = RenderTexture.active;
        try
        {
            if (mainCam != null)
            {
                // Copying the main camera's layers and clear settings makes the shot match what a
                // player sees; the near plane is at least 0.08 and the far plane stays within
                // 150..3000.
                _cam.cullingMask = mainCam.cullingMask;
                _cam.clearFlags = mainCam.clearFlags;
                _cam.backgroundColor = mainCam.backgroundColor;
                _cam.nearClipPlane = Mathf.Max(0.08f, mainCam.nearClipPlane);
                _cam.farClipPlane = Mathf.Clamp(mainCam.farClipPlane, 150f, 3000f);
                // In pullback mode the field of view is forced into 78..92, so a main camera at 70
                // gives 78; otherwise the main camera's value is only clamped to 50..95.
                _cam.fieldOfView = allowSmartPullback ? Mathf.Clamp(Mathf.Max(mainCam.fieldOfView, 78f), 65f, 92f) : Mathf.Clamp(mainCam.fieldOfView, 50f, 95f);
            }
            else
            {
                // Without a main camera, fixed settings are used and the culling mask keeps
                // whatever value the camera already has.
                _cam.clearFlags = CameraClearFlags.Skybox;
                _cam.nearClipPlane = 0.1f;
                _cam.farClipPlane = 1200f;
                _cam.fieldOfView = 78f;
            }

            _cam.transform.position = camPos;
            _cam.transform.rotation = camRot;

            // The temporary texture has a 24-bit depth buffer so depth testing works during the
            // single render.
            rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            rt.antiAliasing = 1;
            _cam.targetTexture = rt;
            // The camera is enabled only around this one Render call; the finally block disables
            // it again.
            _cam.enabled = true;
            _cam.Render();

            // ReadPixels copies from RenderTexture.active, so the target must be made active
            // first; the rect covers the whole texture.
            RenderTexture.active = rt;
            tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            tex.Apply(false, false);

            var png = tex.EncodeToPNG();
            if (png == null || png.Length == 0)
            {
                error = "PNG 编码返回空字节。";
                return false;
            }

            // Values are rounded before going into the result: position to 2 decimals, direction
            // to 3, altitude and pullback to 1.
            var look = camRot * Vector3.forward;
            result = new ScoutResultDto
            {
                PngBase64 = Convert.ToBase64String(png),
                Width = w,
                Height = h,
                CameraPos = new Vec3Dto
                {
                    X = (float)Math.Round(camPos.x, 2),
                    Y = (float)Math.Round(camPos.y, 2),
                    Z = (float)Math.Round(camPos.z, 2),
                },
                LookDir = new Vec3Dto
                {
                    X = (float)Math.Round(look.x, 3),
                    Y = (float)Math.Round(look.y, 3),
                    Z = (float)Math.Round(look.z, 3),
                },
                AltitudeMeters = (float)Math.Round(camPos.y, 1),
                PulledBackMeters = (float)Math.Round(pulledBack, 1),
            };
            return true;
        }
        catch (Exception e)
        {
            // Any exception during rendering becomes a false return with the message in error;
            // result stays null.
            error = "离屏探路渲染异常: " + e.Message;
            _log?.LogWarning("[ScoutCamera] " + error);
            return false;
        }
        finally
        {
            // Cleanup runs on every return path, including the early return after an empty PNG, so
            // neither texture is left behind.
            if (_cam != null)
            {
                _cam.targetTexture = null;
                _cam.enabled = false;
            }
            RenderTexture.active = prev;
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
            if (tex != null) UnityEngine.Object.Destroy(tex);
        }
    }

    /// <summary>把镜头拉到墙外并抬高，同时保持面向目标点。
    /// 目标已知时，镜头朝向目标；否则沿视线方向取一个前方点。所有候选点都避开地形碰撞。</summary>
    private static void ResolvePanoramicUnobstructedPose(Vector3 companionPos, Vector3 dirFlat, float forwardMeters, float upMeters, float pitchDeg, Vector3? focusWorldPoint, Vector3? wallNormalHint, out Vector3 bestPos, out Quaternion bestRot, out float pulledBackMeters)
    {
        var layerMask = GetTerrainMask();
        // Without a focus point it aims at a spot ahead. Forward 4 and up 2 give a point 10.5 m
        // ahead (clamped 4.5..22) and 0.2 m up (2*0.4-0.6, clamped -3..6). A given focus point is
        // raised 0.6 m instead.
        var focus = focusWorldPoint.HasValue
            ? focusWorldPoint.Value + Vector3.up * 0.6f
            : companionPos + dirFlat * Mathf.Clamp(forwardMeters + 6.5f, 4.5f, 22f) + Vector3.up * Mathf.Clamp(upMeters * 0.4f - 0.6f, -3f, 6f);
        // wallAway is the horizontal direction the camera backs off in. By default it is opposite
        // the view. With a flattened wall normal whose squared length exceeds 0.04, it is a 72/28
        // blend of the normal and the reverse view. With only a focus point more than 0.5 m away
        // horizontally, it points from the focus back toward the start.
        var wallAway = -dirFlat;
        if (wallNormalHint != null)
        {
            var n = wallNormalHint.Value;
            n.y = 0f;
            if (n.sqrMagnitude > 0.04f)
                wallAway = (n.normalized * 0.72f + (-dirFlat) * 0.28f).normalized;
        }
        else if (focusWorldPoint.HasValue)
        {
            var awayFromFocus = companionPos - focusWorldPoint.Value;
            awayFromFocus.y = 0f;
            if (awayFromFocus.sqrMagnitude > 0.25f)
                wallAway = awayFromFocus.normalized;
        }

        // right is horizontal and perpendicular to wallAway; only the two side-angled candidates
        // use it.
        var right = Vector3.Cross(Vector3.up, -wallAway).normalized;
        if (right.sqrMagnitude < 0.001f)
            right = Vector3.right;
        var anchor = companionPos;
        // If the start point itself overlaps terrain, the anchor moves 0.85 m outward and 0.5 m
        // up, so the sphere casts don't begin inside geometry.
        if (Physics.CheckSphere(anchor, 0.35f, layerMask, QueryTriggerInteraction.Ignore))
            anchor += wallAway * 0.85f + Vector3.up * 0.5f;

        // upMeters is used only when above 0.5, otherwise 2.8, and the result is clamped to
        // 1.8..12.
        var baseHeight = Mathf.Clamp(upMeters > 0.5f ? upMeters : 2.8f, 1.8f, 12f);
        // Six candidates: straight back at two distances and heights, two diagonals to the left
        // and right, a close high one and a close low one.
        var offsets = new[]
        {
            wallAway * 5.2f + Vector3.up * baseHeight,
            wallAway * 7.2f + Vector3.up * (baseHeight + 2.2f),
            (wallAway * 0.82f + right * 0.57f) * 5.6f + Vector3.up * (baseHeight + 1.0f),
            (wallAway * 0.82f - right * 0.57f) * 5.6f + Vector3.up * (baseHeight + 1.0f),
            wallAway * 3.4f + Vector3.up * (baseHeight + 4.0f),
            wallAway * 2.8f + Vector3.up * 1.4f,
        };

        // Fallback pose if every candidate is rejected: 1.5 m above the anchor, looking at the
        // focus.
        bestPos = anchor + Vector3.up * 1.5f;
        bestRot = Quaternion.LookRotation((focus - bestPos).normalized, Vector3.up);
        var bestScore = float.NegativeInfinity;
        for (var i = 0; i < offsets.Length; i++)
        {
            var offset = offsets[i];
            var dist = offset.magnitude;
            var dirOut = offset / Mathf.Max(dist, 0.001f);
            var cand = anchor + offset;
            // A path that hits terrain shortens the candidate to 0.45 m before the hit, but never
            // closer than 0.45 m from the anchor.
            if (Physics.SphereCast(anchor, 0.36f, dirOut, out var hit, dist, layerMask, QueryTriggerInteraction.Ignore))
            {
                var clipped = Mathf.Max(0.45f, hit.distance - 0.45f);
                cand = anchor + dirOut * clipped;
            }

            // Candidates whose final spot still overlaps terrain are skipped and never scored.
            if (Physics.CheckSphere(cand, 0.28f, layerMask, QueryTriggerInteraction.Ignore))
                continue;

            var toTarget = focus - cand;
            var targetDist = toTarget.magnitude;
            var lookDir = targetDist > 0.1f ? toTarget / targetDist : dirFlat;
            var candRot = Quaternion.LookRotation(lookDir, Vector3.up);
            // Without a focus point, a pitch larger than 1 degree replaces the vertical angle of
            // the aim with the requested pitch, limited to ±60 degrees.
            if (focusWorldPoint == null && Mathf.Abs(pitchDeg) > 1f)
            {
                var flatLook = new Vector3(lookDir.x, 0f, lookDir.z);
                if (flatLook.sqrMagnitude > 0.01f)
                {
                    candRot = Quaternion.LookRotation(flatLook.normalized, Vector3.up) * Quaternion.Euler(Mathf.Clamp(pitchDeg, -60f, 60f), 0f, 0f);
                    lookDir = candRot * Vector3.forward;
                }
            }

            // Clearance is sampled straight ahead up to 18 m and 18 degrees to each side up to 14
            // m.
            var distForward = MeasureRayClearance(cand, lookDir, 18f, layerMask);
            var distLeft = MeasureRayClearance(cand, candRot * Quaternion.Euler(0f, -18f, 0f) * Vector3.forward, 14f, layerMask);
            var distRight = MeasureRayClearance(cand, candRot * Quaternion.Euler(0f, 18f, 0f) * Vector3.forward, 14f, layerMask);
            var minClear = Mathf.Min(distForward, Mathf.Min(distLeft, distRight));
            // 评分：前方与两侧越开阔越好；能直接看到目标、与起点保持适中距离时加分。
            var score = Mathf.Min(distForward, 12f) * 2.2f + Mathf.Min(distLeft + distRight, 20f) * 0.6f;
            // Worked example with both sides at 14: forward 18 scores 12*2.2 + 20*0.6 = 38.4.
            // Forward 1.2 scores 2.64 + 12 = 14.64, minus 30 for facing the wall and minus 4 for
            // the minimum clearance, giving -19.36.
            if (distForward < 2.2f) score -= (2.2f - distForward) * 30f; // 强惩罚看向墙
            if (minClear < 1.4f) score -= (1.4f - minClear) * 20f;
            // The +12 applies when the forward ray reaches to within 1.1 m of the focus distance,
            // so the focus is probably unobstructed.
            if (targetDist > 0.8f && distForward >= targetDist - 1.1f) score += 12f;
            var distFromStart = Vector3.Distance(cand, companionPos);
            if (distFromStart >= 3f && distFromStart <= 9.5f) score += 6f;

            // Strict greater-than keeps the earlier candidate in the list when two scores tie.
            if (score > bestScore)
            {
                bestScore = score;
                bestPos = cand;
                bestRot = candRot;
            }
        }
        // Pullback is measured from the original companion position, not from the nudged anchor.
        pulledBackMeters = Vector3.Distance(bestPos, companionPos);
    }

    /// <summary>
    /// Returns the distance to the first terrain hit, or maxDist when nothing is hit, so fully open
    /// directions score at the cap.
    /// </summary>
    private static float MeasureRayClearance(Vector3 origin, Vector3 dir, float maxDist, int mask)
    {
        return Physics.Raycast(origin, dir, out var hit, maxDist, mask, QueryTriggerInteraction.Ignore)
            ? hit.distance
            : maxDist;
    }

    private static int GetTerrainMask()
    {
        try
        {
            return (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        }
        catch
        {
            // 兜底：除 Ignore Raycast 外的所有 layer。
            return ~(1 << 2);
        }
    }

    /// <summary>URP 专属优化：在离屏相机挂 UniversalAdditionalCameraData 并关掉 PostProcessing。
    /// 反射实现避免硬依赖 com.unity.render-pipelines.universal 程序集。</summary>
    private void ConfigureUrpCameraData(GameObject camGo)
    {
        try
        {
            // The assembly-qualified lookup returns null when the URP assembly is not loaded,
            // which ends the setup quietly.
            var udType = Type.GetType("UnityEngine.Rendering.Universal.UniversalAdditionalCameraData, Unity.RenderPipelines.Universal.Runtime");
            if (udType == null) return;
            // An existing component is reused before a new one is added.
            var ud = camGo.GetComponent(udType) ?? camGo.AddComponent(udType);
            if (ud == null) return;

            var rppProp = udType.GetProperty("renderPostProcessing", BindingFlags.Public | BindingFlags.Instance);
            if (rppProp != null && rppProp.CanWrite) rppProp.SetValue(ud, false);

            // 探路缩略图对遮挡距离的判断有帮助，阴影关掉会让墙后看起来像开阔树林。
            var renderShadows = udType.GetProperty("renderShadows", BindingFlags.Public | BindingFlags.Instance);
            if (renderShadows != null && renderShadows.CanWrite) renderShadows.SetValue(ud, true);
        }
        catch (Exception e)
        {
            // Reflection failures are only logged at debug level; the camera keeps whatever
            // settings were already applied.
            _log?.LogDebug("[ScoutCamera] 配置 URP CameraData 跳过: " + e.Message);
        }
    }

    /// <summary>主相机解析：先取 Camera.main，再退回游戏的 MainCamera 单例。</summary>
    public static Camera ResolveMainCamera()
    {
        try
        {
            // The game's singleton is consulted only when Camera.main is null.
            if (Camera.main != null) return Camera.main;
            if (MainCamera.instance != null)
            {
                var c = MainCamera.instance.GetComponent<Camera>();
                if (c != null) return c;
            }
        }
        catch
        {
            // Unity 单例在某些生命周期阶段可能不可访问
        }
        // Null when neither source gives a camera or access throws; CapturePng then uses its fixed
        // camera settings.
        return null;
    }
}
