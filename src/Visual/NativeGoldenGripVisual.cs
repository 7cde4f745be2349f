/*
 * Builds and animates a see-through glowing hand effect from a hand mesh that the running game
 * already has loaded, and attaches it under a given transform. Build finds that mesh and caches it
 * in static fields shared by every instance. It then either clones the mesh into a core mesh and
 * an outward-pushed aura shell with new UVs, or uses the native mesh for both layers. It also
 * makes textures and transparent materials and adds a cuff halo and particle motes. After a
 * successful Build, the caller drives each frame through UpdateVisual (stress-driven gold-to-red)
 * or UpdateFriendlyVisual (companion colour, pulling or idle); both share the UV flow offset and
 * the pivot's base scale and rotation. Dispose destroys what the instance created, and Build calls
 * it first and again on failure, so Build can be called repeatedly.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakCompanion.Visual;

/// <summary>
/// Owns every GameObject, cloned mesh, texture and material it creates and destroys them in
/// Dispose. The native hand mesh is only borrowed and is never destroyed here.
/// </summary>
internal sealed class NativeGoldenGripVisual : IDisposable
{
    /// <summary>
    /// Prefab path tried first by Resources.Load; its child MeshFilters are searched for the hand
    /// mesh before any wider search.
    /// </summary>
    private const string PrimarySpikeHandResource = "0_items/climbingspikehammered_shitty hand";
    /// <summary>
    /// Length, in metres, that the mesh's long axis is scaled to. For example, a long axis of 0.23
    /// mesh units gives a uniform scale of 0.46 / 0.23 = 2.0.
    /// </summary>
    private const float TargetArmHeightMeters = 0.46f;

    private readonly ManualLogSource _log;
    /// <summary>
    /// Root of the whole effect; destroying it also removes the pivot, the core and aura objects,
    /// the halo and the motes.
    /// </summary>
    private GameObject _rootGo;
    /// <summary>
    /// Transform animated by breathe and twitch; the core, aura, halo and motes are its children,
    /// so they all move together.
    /// </summary>
    private Transform _handPivot;
    /// <summary>
    /// Set only when the readable-clone path succeeds; otherwise these stay null and the renderers
    /// share the native mesh, which Dispose must not destroy.
    /// </summary>
    private Mesh _clonedCoreMesh;
    private Mesh _clonedAuraMesh;
    private Texture2D _coreGradTex;
    private Texture2D _auraFlowTex;
    private Material _coreMat;
    private Material _auraMat;
    private Material _cuffGlowMat;
    private ParticleSystem _spiritMotes;
    private Material _motesMat;
    private Transform _cuffHaloTf;
    /// <summary>
    /// Accumulated V scroll of the aura texture, kept in [0, 1) and advanced by both update
    /// methods.
    /// </summary>
    private float _uvFlowOffset;

    /// <summary>
    /// Lookup result shared by all instances, so the costly search runs once per session after a
    /// success.
    /// </summary>
    private static Mesh _cachedNativeMesh;
    private static string _cachedNativeKind;
    /// <summary>
    /// Together with the retry time, this limits failed lookups to one every 2 seconds of unscaled
    /// time.
    /// </summary>
    private static bool _nativeLookupAttempted;
    private static float _nextLookupRetryAt;

    public GameObject Root => _rootGo;
    /// <summary>
    /// Also checks the root because Unity's overloaded null test is true for an object that was
    /// destroyed from outside.
    /// </summary>
    public bool IsBuilt => _built && _rootGo != null;
    public string ActiveMeshLabel { get; private set; } = string.Empty;

    private bool _built;
    /// <summary>
    /// Captured once at the end of Build; the animation multiplies on top of these every frame so
    /// scale and rotation never build up drift.
    /// </summary>
    private Vector3 _baseLocalScale = Vector3.one;
    private Quaternion _baseLocalRot = Quaternion.identity;

    public NativeGoldenGripVisual(ManualLogSource log)
    {
        _log = log;
    }

    /// <summary>
    /// Returns false for a null parent, when no hand mesh is found, or when any step throws; in
    /// every failure case no built objects remain. The leading Dispose tears down any earlier build
    /// before a new one starts.
    /// </summary>
    public bool Build(Transform parent, Character referencePlayer)
    {
        Dispose();
        if (parent == null)
        {
            return false;
        }

        if (!TryResolveNativeHandMesh(out Mesh sourceMesh, out string meshKind))
        {
            _log?.LogWarning("[GripRescue:GoldenHand] 暂未在游戏内存中定位到《PEAK》原版手部网格，已回退默认光翼。");
            return false;
        }

        try
        {
            _rootGo = new GameObject("NativeGoldenGripHandRoot");
            _rootGo.transform.SetParent(parent, false);
            _rootGo.transform.localPosition = Vector3.zero;
            _rootGo.transform.localRotation = Quaternion.identity;
            _rootGo.transform.localScale = Vector3.one;

            GameObject pivotGo = new GameObject("HandPivot");
            pivotGo.transform.SetParent(_rootGo.transform, false);
            _handPivot = pivotGo.transform;

            // The scale comes from the mesh's long axis: Z for the chubby kind, Y for the rest.
            // The 0.01 floor keeps a flat mesh from dividing by zero, which caps the scale at 46.
            Bounds bounds = sourceMesh.bounds;
            bool chubbyLongAxisZ = meshKind == "chubby_hand";
            float axisRaw = chubbyLongAxisZ
                ? Mathf.Max(0.01f, bounds.size.z)
                : Mathf.Max(0.01f, bounds.size.y);
            float uniformScale = TargetArmHeightMeters / axisRaw;

            // For the chubby kind, 96° about X followed by 180° about Y turns the mesh's +Z almost
            // straight down to -Y in pivot space. The other kinds only get an 18° tilt and the
            // 180° turn.
            Quaternion conformRot = chubbyLongAxisZ
                ? Quaternion.Euler(96f, 180f, 0f)
                : Quaternion.Euler(18f, 180f, 0f);

            // Offset, in mesh units, that brings the chosen anchor point of the mesh onto the
            // pivot origin; it is later scaled and rotated the same way as the mesh.
            Vector3 pivotToBottom;
            // Nudges this kind only slightly: 45% of the centre X and 20% of the centre Z are
            // removed, and it is raised by 5% of the axis length. For example, center.x 0.02 gives
            // an X offset of -0.009.
            if (meshKind == "hand")
            {
                // 斧头把手的手指在局部 -Y 方向（尖）
                pivotToBottom = new Vector3(
                    -bounds.center.x * 0.45f,
                    0.05f * axisRaw,
                    -bounds.center.z * 0.2f);
            }
            else if (chubbyLongAxisZ)
            {
                // 只挪沿指根方向的一刀：不要直接把包围盒中心对到旋转轴上，否则会顺带压碎大拇指。
                float zPivot = Mathf.Lerp(bounds.max.z, bounds.min.z, 0.22f);
                // The Z anchor sits 22% of the way from max Z toward min Z. For example, max 0.10
                // and min -0.10 give 0.10 - 0.20 * 0.22 = 0.056.
                pivotToBottom = new Vector3(
                    -bounds.center.x,
                    -bounds.center.y,
                    -zPivot);
            }
            else
            {
                // Used for ghost_hand and any kind other than the two above. The anchor is 16% of
                // the way up the Y range; for example, min -0.05 and max 0.15 give -0.05 + 0.20 *
                // 0.16 = -0.018.
                float yPivot = Mathf.Lerp(bounds.min.y, bounds.max.y, 0.16f);
                pivotToBottom = new Vector3(
                    -bounds.center.x,
                    -yPivot,
                    -bounds.center.z);
            }

            bool usedReadableClone = false;
            Mesh coreSourceMesh = sourceMesh;
            Mesh auraSourceMesh = sourceMesh;

            // Cloning needs CPU-readable vertex data, so a non-readable mesh skips straight to
            // sharing the native mesh for both layers.
            if (sourceMesh.isReadable &&
                TryBuildReadableSpiritMeshes(sourceMesh, chubbyLongAxisZ, axisRaw, out _clonedCoreMesh, out _clonedAuraMesh))
            {
                coreSourceMesh = _clonedCoreMesh;
                auraSourceMesh = _clonedAuraMesh;
                usedReadableClone = true;
            }

            // The top fade is used only with cloned meshes, because only their regenerated V runs
            // along the long axis; on native UVs the fade would fall on unknown parts of the
            // model.
            _coreGradTex = BuildCoreGoldenTexture(usedReadableClone);
            _auraFlowTex = BuildAuraFlowTexture(usedReadableClone);
            _coreMat = CreateGoldenTranslucentCoreMaterial(_coreGradTex);
            _auraMat = CreateGoldenAdditiveAuraMaterial(_auraFlowTex);

            GameObject coreGo = new GameObject("GoldenHandCore");
            coreGo.transform.SetParent(_handPivot, false);
            coreGo.transform.localRotation = conformRot;
            coreGo.transform.localScale = Vector3.one * uniformScale;
            // Because the child's own rotation and scale apply to its mesh, the offset is
            // transformed the same way so that the anchor point lands exactly on the pivot origin.
            coreGo.transform.localPosition = conformRot * (pivotToBottom * uniformScale);
            coreGo.AddComponent<MeshFilter>().sharedMesh = coreSourceMesh;
            MeshRenderer coreRen = coreGo.AddComponent<MeshRenderer>();
            coreRen.sharedMaterial = _coreMat;
            coreRen.shadowCastingMode = ShadowCastingMode.Off;
            coreRen.receiveShadows = false;

            GameObject auraGo = new GameObject("GoldenHandAuraShell");
            auraGo.transform.SetParent(_handPivot, false);
            auraGo.transform.localRotation = conformRot;
            // A cloned aura already has its vertices pushed out along the normals, so it keeps
            // scale 1. A shared native mesh is instead enlarged by 4.5% so the shell surrounds the
            // core.
            float auraScaleMul = usedReadableClone ? 1.0f : 1.045f;
            auraGo.transform.localScale = Vector3.one * (uniformScale * auraScaleMul);
            auraGo.transform.localPosition = conformRot * (pivotToBottom * uniformScale);
            auraGo.AddComponent<MeshFilter>().sharedMesh = auraSourceMesh;
            MeshRenderer auraRen = auraGo.AddComponent<MeshRenderer>();
            auraRen.sharedMaterial = _auraMat;
            auraRen.shadowCastingMode = ShadowCastingMode.Off;
            auraRen.receiveShadows = false;

            // Cuff height = 0.46 * 0.72 = 0.3312 in pivot space; the halo and motes are placed as
            // fractions of it.
            BuildCuffHaloAndMotes(_handPivot, TargetArmHeightMeters * 0.72f, usedReadableClone);

            if (referencePlayer != null)
            {
                // The layer is taken from the reference player, preferring its main renderer's
                // layer. The empty catch keeps Build going if reading those references throws.
                int layer = referencePlayer.gameObject.layer;
                try
                {
                    if (referencePlayer.refs != null && referencePlayer.refs.mainRenderer != null)
                    {
                        layer = referencePlayer.refs.mainRenderer.gameObject.layer;
                    }
                }
                catch { }
                Camera mainCam = Camera.main;
                // The layer is copied only when there is no main camera or the main camera renders
                // it. For example, layer 9 tests the mask bit 1 << 9 = 512, so the effect is never
                // moved onto a layer that camera culls.
                if (mainCam == null || (mainCam.cullingMask & (1 << layer)) != 0)
                {
                    ApplyLayerRecursive(_rootGo.transform, layer);
                }
            }

            // Must run after all children exist and before the first UpdateVisual, which scales
            // and rotates relative to these values.
            _baseLocalScale = _handPivot.localScale;
            _baseLocalRot = _handPivot.localRotation;
            _built = true;
            ActiveMeshLabel = $"{sourceMesh.name} ({meshKind}, readable={sourceMesh.isReadable})";
            // Applies one calm frame (stress 0, full flicker, roughly a 60 fps step) so the
            // materials show the safe gold at once instead of their creation colours.
            UpdateVisual(0f, 1f, Time.unscaledTime, 0.016f);

            _log?.LogInfo($"[GripRescue:GoldenHand] 已构建《PEAK》原版半透明金色抓手：{ActiveMeshLabel}, scale={uniformScale:F4}");
            return true;
        }
        catch (Exception ex)
        {
            _log?.LogWarning($"[GripRescue:GoldenHand] 构建原版金色抓手失败: {ex.Message}");
            // Removes whatever was created before the exception, so a failed Build leaves nothing
            // behind.
            Dispose();
            return false;
        }
    }

    /// <summary>
    /// Returns without doing anything before a successful Build. Stress and flicker are clamped to
    /// [0, 1]; pulse swings between 0 and 1 at 3.4 rad/s when calm and up to 9.9 rad/s at full
    /// stress.
    /// </summary>
    public void UpdateVisual(float stress, float flicker, float time, float dt)
    {
        if (!_built || _rootGo == null)
        {
            return;
        }

        float t = Mathf.Clamp01(stress);
        float fl = Mathf.Clamp01(flicker);
        float pulse = 0.5f + 0.5f * Mathf.Sin(time * (3.4f + (t * 6.5f)));

        Color safeGold = new Color(0.96f, 0.72f, 0.18f, 1f);
        Color warmGold = new Color(0.96f, 0.70f, 0.16f, 1f);
        Color mediumAmber = new Color(0.96f, 0.46f, 0.12f, 1f);
        Color highStressRed = new Color(0.94f, 0.24f, 0.10f, 1f);

        // Below 0.01 the colour is a fixed gold. Up to 0.65 it blends from gold to amber, and
        // above that from amber to red. For example, t = 0.325 is halfway to amber and t = 0.825
        // gives (0.175 / 0.35) = 0.5, halfway to red.
        Color tone;
        if (t < 0.01f)
        {
            tone = safeGold;
        }
        else if (t < 0.65f)
        {
            tone = Color.Lerp(warmGold, mediumAmber, t / 0.65f);
        }
        else
        {
            tone = Color.Lerp(mediumAmber, highStressRed, (t - 0.65f) / 0.35f);
        }

        // Pulls the tone 38% toward a pale gold for the aura and cuff, so those layers read
        // lighter than the core.
        Color soulDraw = Color.Lerp(tone, new Color(1f, 0.88f, 0.48f, 1f), 0.38f);

        // 核心层：原模型外壳——必须极度通透，里面才能看见手掌内部。
        if (_coreMat != null)
        {
            // Alpha stays low so the inside of the hand shows through: 0.22 to 0.28 with the
            // pulse, scaled by 0.42 to 1.0 with flicker. For example, flicker 0 gives 0.092 to
            // 0.118.
            float coreA = Mathf.Lerp(0.22f, 0.28f, pulse) * Mathf.Lerp(0.42f, 1.0f, fl);
            Color cc = new Color(tone.r, tone.g, tone.b, coreA);
            ShaderHelper.ApplyColor(_coreMat, cc);
            if (_coreMat.HasProperty("_EmissionColor"))
            {
                // Emission grows with pulse and stress and goes to zero with flicker. For example,
                // t = 1, pulse = 1 and flicker = 1 give 0.22 + 0.08 + 0.26 = 0.56.
                float emul = (0.22f + (0.08f * pulse) + (t * 0.26f)) * fl;
                _coreMat.SetColor("_EmissionColor", tone * emul);
            }
        }

        // 模型原 UV 浅纵向流动光（主光场，不是圆圈贴花）
        if (_auraMat != null)
        {
            // Clamping dt caps one long frame at a step of 0.1 * 1.03 = 0.103. The modulo keeps
            // the offset in [0, 1) so the float never grows without bound.
            _uvFlowOffset = (_uvFlowOffset + Mathf.Clamp(dt, 0.0001f, 0.1f) * (0.38f + t * 0.65f)) % 1f;
            float aa = (0.06f + 0.04f * pulse + t * 0.06f) * fl;
            Color ac = new Color(soulDraw.r, soulDraw.g, soulDraw.b, aa);
            ShaderHelper.ApplyColor(_auraMat, ac);
            // Both texture names are set because the fallback shaders expose one or the other.
            if (_auraMat.HasProperty("_BaseMap"))
            {
                _auraMat.SetTextureOffset("_BaseMap", new Vector2(0f, _uvFlowOffset));
            }
            if (_auraMat.HasProperty("_MainTex"))
            {
                _auraMat.SetTextureOffset("_MainTex", new Vector2(0f, _uvFlowOffset));
            }
        }

        if (_cuffGlowMat != null)
        {
            Color gc = new Color(soulDraw.r, soulDraw.g, soulDraw.b, (0.14f + 0.08f * pulse) * fl);
            ShaderHelper.ApplyColor(_cuffGlowMat, gc);
        }

        if (_cuffHaloTf != null)
        {
            // The halo spins about its own axis at 50°/s when calm and up to 180°/s at full
            // stress, and its width wobbles by ±7%.
            _cuffHaloTf.Rotate(0f, dt * (50f + t * 130f), 0f, Space.Self);
            float ws = 1f + (Mathf.Sin(time * 4.2f) * 0.07f);
            _cuffHaloTf.localScale = new Vector3(0.145f * ws, 0.008f, 0.145f * ws);
        }

        if (_handPivot != null)
        {
            // Only X and Z breathe, so the hand swells without growing longer. The amplitude is
            // ±1.2% at stress 0 and ±3% at stress 1.
            float breathe = 1f + (Mathf.Sin(time * (3f + t * 10f)) * (0.012f + t * 0.018f));
            _handPivot.localScale = new Vector3(
                _baseLocalScale.x * breathe,
                _baseLocalScale.y,
                _baseLocalScale.z * breathe);

            // A roll about Z whose amplitude grows from 0.6° at stress 0 to 4.4° at stress 1, and
            // whose speed also rises with stress.
            float twitch = Mathf.Sin(time * (18f + t * 22f)) * (0.6f + t * 3.8f);
            _handPivot.localRotation = _baseLocalRot * Quaternion.Euler(0f, 0f, twitch);
        }
    }

    /// <summary>
    /// 玩家友军模式：手颜色跟随自己的灵狗、核心更稳、不参与玩家惊恐/红色判定。
    /// 仍然保持“半透明 + 原 UV 流动”，不另外造圆圈贴花。
    /// </summary>
    public void UpdateFriendlyVisual(Color companionColor, bool isPulling, float time, float dt)
    {
        if (!_built || _rootGo == null)
        {
            return;
        }

        // Pulse runs at 7.2 rad/s while pulling and 3.2 rad/s when idle. There is no stress input
        // here, so the colour never moves toward red.
        float pulse = 0.5f + 0.5f * Mathf.Sin(time * (isPulling ? 7.2f : 3.2f));

        // The companion colour is pulled 36% toward a pale blue-white for the core, then a further
        // 45% toward white for the aura, cuff and motes.
        Color spiritDraw = Color.Lerp(
            companionColor,
            new Color(0.90f, 0.96f, 1.00f, 1f),
            0.36f);

        Color soulDraw = Color.Lerp(spiritDraw, Color.white, 0.45f);

        if (_coreMat != null)
        {
            // The core is a little more opaque and brighter while pulling (alpha 0.30 to 0.38)
            // than when idle (alpha 0.20 to 0.27).
            float coreA = isPulling ? Mathf.Lerp(0.30f, 0.38f, pulse) : Mathf.Lerp(0.20f, 0.27f, pulse);
            ShaderHelper.ApplyColor(
                _coreMat,
                new Color(spiritDraw.r, spiritDraw.g, spiritDraw.b, coreA));

            if (_coreMat.HasProperty("_EmissionColor"))
            {
                float emul = isPulling ? 0.34f + 0.14f * pulse : 0.18f + 0.07f * pulse;
                _coreMat.SetColor("_EmissionColor", spiritDraw * emul);
            }
        }

        if (_auraMat != null)
        {
            // Flow speed is a fixed 0.85 or 0.32 of the texture height per second, with the same
            // dt clamp and wrap as the stress mode.
            _uvFlowOffset = (_uvFlowOffset + Mathf.Clamp(dt, 0.0001f, 0.1f) * (isPulling ? 0.85f : 0.32f)) % 1f;
            ShaderHelper.ApplyColor(
                _auraMat,
                new Color(soulDraw.r, soulDraw.g, soulDraw.b, isPulling ? 0.11f + 0.05f * pulse : 0.05f + 0.03f * pulse));
            if (_auraMat.HasProperty("_BaseMap"))
            {
                _auraMat.SetTextureOffset("_BaseMap", new Vector2(0f, _uvFlowOffset));
            }
            if (_auraMat.HasProperty("_MainTex"))
            {
                _auraMat.SetTextureOffset("_MainTex", new Vector2(0f, _uvFlowOffset));
            }
        }

        if (_cuffGlowMat != null)
        {
            ShaderHelper.ApplyColor(
                _cuffGlowMat,
                new Color(soulDraw.r, soulDraw.g, soulDraw.b, isPulling ? 0.24f : 0.14f));
        }

        if (_cuffHaloTf != null)
        {
            _cuffHaloTf.Rotate(0f, dt * (isPulling ? 95f : 42f), 0f, Space.Self);
            float ws = 1f + (Mathf.Sin(time * 3.8f) * 0.06f);
            _cuffHaloTf.localScale = new Vector3(0.14f * ws, 0.008f, 0.14f * ws);
        }

        if (_motesMat != null)
        {
            ShaderHelper.ApplyColor(
                _motesMat,
                new Color(soulDraw.r, soulDraw.g, soulDraw.b, isPulling ? 0.92f : 0.65f));
        }

        if (_spiritMotes != null)
        {
            var main = _spiritMotes.main;
            // Each new mote takes a random colour between the two, so already live particles keep
            // their old colour until they expire.
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(soulDraw.r, soulDraw.g, soulDraw.b, 0.85f),
                new Color(spiritDraw.r, spiritDraw.g, spiritDraw.b, 0.55f));

            var emission = _spiritMotes.emission;
            // Idle motes emit 11 per second. Pulling motes emit 26 per second, which at the
            // longest 1.35 s lifetime keeps about 35 alive, just under the 36 cap.
            emission.rateOverTime = isPulling ? 26f : 11f;
        }

        if (_handPivot != null)
        {
            // In this mode the twitch is a nod about X, not a roll about Z. Pulling gives a fast
            // 2° shake; idle gives a slow 5.5° sway.
            float twitch = isPulling ? Mathf.Sin(time * 14f) * 2.0f : Mathf.Sin(time * 3.4f) * 5.5f;
            float breathe = isPulling
                ? 1f + Mathf.Sin(time * 11f) * 0.025f
                : 1f + Mathf.Sin(time * 2.8f) * 0.010f;

            _handPivot.localScale = new Vector3(
                _baseLocalScale.x * breathe,
                _baseLocalScale.y,
                _baseLocalScale.z * breathe);
            _handPivot.localRotation = _baseLocalRot * Quaternion.Euler(twitch, 0f, 0f);
        }
    }

    /// <summary>
    /// Search order: static cache, then retry throttle, then the prefab at the fixed path, then
    /// every loaded Mesh, then item prefabs, then a ghost-hand mesh. The first hit is cached and
    /// returned with its kind, which Build uses to choose the axis, rotation and anchor.
    /// </summary>
    private static bool TryResolveNativeHandMesh(out Mesh mesh, out string kind)
    {
        if (_cachedNativeMesh != null)
        {
            mesh = _cachedNativeMesh;
            kind = _cachedNativeKind;
            return true;
        }

        // After a failed search, later calls within the next 2 seconds fail at once without
        // searching again.
        if (_nativeLookupAttempted && Time.unscaledTime < _nextLookupRetryAt)
        {
            mesh = null;
            kind = null;
            return false;
        }

        _nativeLookupAttempted = true;
        // Set before searching so that a search which throws is throttled too.
        _nextLookupRetryAt = Time.unscaledTime + 2.0f;

        // 斧头“手”优先：其 mesh 手指朝 -Y（尖），这正是我们要的形状。
        try
        {
            GameObject prefab = Resources.Load<GameObject>(PrimarySpikeHandResource);
            if (prefab != null)
            {
                // Passing true includes inactive children, since the hand object on a prefab may
                // be disabled.
                MeshFilter[] filters = prefab.GetComponentsInChildren<MeshFilter>(true);
                Mesh best = null;
                for (int i = 0; i < filters.Length; i++)
                {
                    Mesh candidate = filters[i] != null ? filters[i].sharedMesh : null;
                    // Meshes under 300 vertices are skipped. A mesh named exactly "Hand" wins at
                    // once; otherwise the mesh with the most vertices is kept.
                    if (candidate == null || candidate.vertexCount < 300)
                    {
                        continue;
                    }
                    if (string.Equals(candidate.name, "Hand", StringComparison.OrdinalIgnoreCase))
                    {
                        best = candidate;
                        break;
                    }
                    if (best == null || candidate.vertexCount > best.vertexCount)
                    {
                        best = candidate;
                    }
                }
                if (best != null)
                {
                    _cachedNativeMesh = best;
                    _cachedNativeKind = "hand";
                    mesh = best;
                    kind = "hand";
                    return true;
                }
            }
        }
        catch { }

        // 次选：Chubby Hand 类原版拳套（手指朝 -Z）
        try
        {
            // Covers every Mesh loaded in memory, including assets that are not in any scene, so
            // it can find meshes from items not currently spawned.
            Mesh[] all = Resources.FindObjectsOfTypeAll<Mesh>();
            Mesh chubby = null;
            Mesh ghostHand = null;
            for (int i = 0; i < all.Length; i++)
            {
                Mesh m = all[i];
                if (m == null)
                {
                    continue;
                }
                string nm = m.name ?? string.Empty;
                // A "Hand" mesh of at least 500 vertices returns at once, even if a chubby mesh
                // appeared earlier in the array. For the other two names, only the first match is
                // kept.
                if (string.Equals(nm, "Hand", StringComparison.OrdinalIgnoreCase) && m.vertexCount >= 500)
                {
                    _cachedNativeMesh = m;
                    _cachedNativeKind = "hand";
                    mesh = m;
                    kind = "hand";
                    return true;
                }
                if (chubby == null && string.Equals(nm, "Chubby Hand", StringComparison.OrdinalIgnoreCase) && m.vertexCount >= 300)
                {
                    chubby = m;
                }
                if (ghostHand == null && nm.IndexOf("GhostHand", StringComparison.OrdinalIgnoreCase) >= 0 && m.vertexCount >= 80)
                {
                    ghostHand = m;
                }
            }

            if (chubby != null)
            {
                _cachedNativeMesh = chubby;
                _cachedNativeKind = "chubby_hand";
                mesh = chubby;
                kind = "chubby_hand";
                return true;
            }

            // 原版食物拳套：Coconut/Marshmallow/Lantern 等都带名为 "Chubby Hand" 的 MeshFilter
            Mesh foodHand = TryFindChubbyHandInItemDatabase();
            if (foodHand != null)
            {
                _cachedNativeMesh = foodHand;
                _cachedNativeKind = "chubby_hand";
                mesh = foodHand;
                kind = "chubby_hand";
                return true;
            }

            if (ghostHand != null)
            {
                _cachedNativeMesh = ghostHand;
                _cachedNativeKind = "ghost_hand";
                mesh = ghostHand;
                kind = "ghost_hand";
                return true;
            }
        }
        catch { }

        mesh = null;
        kind = null;
        return false;
    }

    /// <summary>
    /// Tries a short list of named items first, then item IDs 0 to 79. Each lookup has its own try,
    /// so one failing item does not stop the scan. Returns the first match, or null.
    /// </summary>
    private static Mesh TryFindChubbyHandInItemDatabase()
    {
        string[] names = { "Coconut", "Marshmallow", "RopeSpool", "Lantern", "Bandages", "Airplane Food" };
        for (int n = 0; n < names.Length; n++)
        {
            try
            {
                if (ItemDatabase.TryGetItem(names[n], out Item item) && item != null)
                {
                    Mesh m = ExtractChubbyHandFromObject(item.gameObject);
                    if (m != null)
                    {
                        return m;
                    }
                }
            }
            catch { }
        }

        for (ushort id = 0; id < 80; id++)
        {
            try
            {
                if (ItemDatabase.TryGetItem(id, out Item single) && single != null)
                {
                    Mesh m = ExtractChubbyHandFromObject(single.gameObject);
                    if (m != null)
                    {
                        return m;
                    }
                }
            }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// Returns the first mesh, in child order and including inactive children, whose name contains
    /// the chubby hand name (ignoring case) and that has at least 300 vertices.
    /// </summary>
    private static Mesh ExtractChubbyHandFromObject(GameObject root)
    {
        if (root == null)
        {
            return null;
        }

        MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            Mesh m = filters[i] != null ? filters[i].sharedMesh : null;
            if (m == null || m.name == null)
            {
                continue;
            }
            if (m.name.IndexOf("Chubby Hand", StringComparison.OrdinalIgnoreCase) >= 0 && m.vertexCount >= 300)
            {
                return m;
            }
        }

        return null;
    }

    /// <summary>
    /// Makes two meshes that share one topology: the core uses the source vertices, and the aura
    /// moves each vertex out along its normal. Both get UVs where U is the angle around the long
    /// axis and V is the distance toward the tip. Returns false only for fewer than 12 vertices;
    /// the caller must already have checked that the mesh is readable.
    /// </summary>
    private static bool TryBuildReadableSpiritMeshes(
        Mesh src,
        bool alongZ,
        float rawLen,
        out Mesh coreMesh,
        out Mesh auraMesh)
    {
        coreMesh = null;
        auraMesh = null;

        Vector3[] verts = src.vertices;
        if (verts == null || verts.Length < 12)
        {
            return false;
        }

        // Missing or mismatched normals become zeros here, and each zero normal is replaced below
        // by the direction from the bounds centre.
        Vector3[] normals = src.normals;
        if (normals == null || normals.Length != verts.Length)
        {
            normals = new Vector3[verts.Length];
        }

        Bounds b = src.bounds;
        float axisMin = alongZ ? b.min.z : b.min.y;
        float axisMax = alongZ ? b.max.z : b.max.y;
        // The 0.001 floor keeps a flat mesh from dividing by zero.
        float axisLen = Mathf.Max(0.001f, axisMax - axisMin);

        Vector2[] uvs = new Vector2[verts.Length];
        float[] distal = new float[verts.Length];
        Vector3[] shifted = new Vector3[verts.Length];
        // The aura shell sits 1.5% of the long-axis length outside the core. For example, a length
        // of 0.2 gives 0.003 mesh units.
        float shellOffsetRaw = rawLen * 0.015f;

        for (int i = 0; i < verts.Length; i++)
        {
            Vector3 v = verts[i];
            // With Z as the long axis, V = 0 at max Z and 1 at min Z; with Y, V = 0 at min Y and 1
            // at max Y. This matches the side Build anchors from, so V grows toward the tip.
            float d01 = alongZ
                ? Mathf.Clamp01((axisMax - v.z) / axisLen)
                : Mathf.Clamp01((v.y - axisMin) / axisLen);

            distal[i] = d01;

            // Atan2 returns an angle in [-π, π], which is mapped to [0, 1]. For example, a vertex
            // straight along +X from the centre has angle 0, which gives U = 0.5.
            float ang = alongZ
                ? Mathf.Atan2(v.y - b.center.y, v.x - b.center.x) / (Mathf.PI * 2f) + 0.5f
                : Mathf.Atan2(v.z - b.center.z, v.x - b.center.x) / (Mathf.PI * 2f) + 0.5f;

            uvs[i] = new Vector2(ang, d01);

            Vector3 n = normals[i];
            if (n.sqrMagnitude < 0.001f)
            {
                n = (v - b.center).normalized;
            }
            shifted[i] = v + n.normalized * shellOffsetRaw;
        }

        int[] srcTris = src.triangles;
        var keptTris = new List<int>(srcTris.Length);
        // Drops any triangle whose three vertices all lie in the last 1.8% toward the tip, opening
        // the cap so the faded end shows no hard lid.
        for (int t = 0; t + 2 < srcTris.Length; t += 3)
        {
            int a = srcTris[t];
            int bIndex = srcTris[t + 1];
            int c = srcTris[t + 2];

            if (distal[a] > 0.982f && distal[bIndex] > 0.982f && distal[c] > 0.982f)
            {
                continue;
            }

            keptTris.Add(a);
            keptTris.Add(bIndex);
            keptTris.Add(c);
        }
        // If fewer than 30 indices (10 triangles) remain, the full triangle list is restored so a
        // small mesh never ends up empty.
        if (keptTris.Count < 30)
        {
            keptTris.Clear();
            keptTris.AddRange(srcTris);
        }

        int[] tris = keptTris.ToArray();

        coreMesh = new Mesh { name = "PeakGoldenGripCore" };
        coreMesh.vertices = verts;
        coreMesh.uv = uvs;
        coreMesh.triangles = tris;
        // The source normals are checked again because the local array may be the zero-filled
        // substitute; in that case normals are recalculated from the kept triangles.
        if (src.normals != null && src.normals.Length == verts.Length)
        {
            coreMesh.normals = normals;
        }
        else
        {
            coreMesh.RecalculateNormals();
        }
        coreMesh.RecalculateBounds();

        auraMesh = new Mesh { name = "PeakGoldenGripAura" };
        auraMesh.vertices = shifted;
        auraMesh.uv = uvs;
        auraMesh.triangles = tris;
        // The aura reuses the core normals, which is valid because the shell only moves vertices
        // and keeps the same triangles.
        auraMesh.normals = coreMesh.normals;
        auraMesh.RecalculateBounds();

        return true;
    }

    /// <summary>
    /// A 64 × 128 brightness ramp used as the core tint. U repeats so the angle seam at U = 0/1
    /// tiles. V is clamped so the faded top does not bleed back to the base.
    /// </summary>
    private static Texture2D BuildCoreGoldenTexture(bool withTopFade)
    {
        Texture2D tex = new Texture2D(64, 128, TextureFormat.RGBA32, false);
        tex.wrapModeU = TextureWrapMode.Repeat;
        tex.wrapModeV = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;

        Color[] px = new Color[64 * 128];
        for (int y = 0; y < 128; y++)
        {
            float d = y / 127f;
            float vFade = 1f;
            // Above 70% of the height, alpha falls as (1 - k)^1.85 and reaches 0 at the top row.
            // For example, d = 0.85 gives k = 0.5 and alpha ≈ 0.28.
            if (withTopFade && d > 0.70f)
            {
                float k = Mathf.Clamp01((d - 0.70f) / 0.30f);
                vFade = Mathf.Pow(1f - k, 1.85f);
            }

            // Brightness falls from 1 at the base to 0.86 at d ≥ 0.714.
            float vHighlight = Mathf.Lerp(1f, 0.86f, Mathf.Clamp01(d * 1.4f));

            for (int x = 0; x < 64; x++)
            {
                float u = x / 64f;
                // Five soft bands around U, ranging from 0.94 to 1.0. Using u = x / 64 makes
                // column 64 match column 0, so the wrap has no seam.
                float tileJitter = 0.94f + (0.06f * Mathf.Sin((u * Mathf.PI * 10f) + (d * 5f)));
                float bright = vHighlight * tileJitter;
                px[(y * 64) + x] = new Color(bright, bright * 0.96f, bright * 0.84f, vFade);
            }
        }

        tex.SetPixels(px);
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return tex;
    }

    /// <summary>
    /// V repeats here, unlike the core texture, because the update methods keep scrolling the V
    /// offset and a clamped texture would smear its edge row.
    /// </summary>
    private static Texture2D BuildAuraFlowTexture(bool withTopFade)
    {
        Texture2D tex = new Texture2D(64, 128, TextureFormat.RGBA32, false);
        tex.wrapModeU = TextureWrapMode.Repeat;
        tex.wrapModeV = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;

        Color[] px = new Color[64 * 128];
        for (int y = 0; y < 128; y++)
        {
            float d = y / 127f;
            float vFade = 1f;
            if (withTopFade && d > 0.68f)
            {
                float k = Mathf.Clamp01((d - 0.68f) / 0.32f);
                vFade = Mathf.Pow(1f - k, 1.7f);
            }

            for (int x = 0; x < 64; x++)
            {
                float u = x / 64f;
                // Because the row factor reaches whole cycles at d = 1 (4 and 2), the top and
                // bottom rows match and the scroll wraps without a seam when there is no fade.
                // Alpha ranges from 0.48 to 1.0 before the fade.
                float streak = 0.5f + (0.5f * Mathf.Sin((u * 6f + (d * 4f)) * Mathf.PI * 2f));
                float ripple = 0.5f + (0.5f * Mathf.Sin((u * 3f - (d * 2f)) * Mathf.PI * 2f));
                float a = (0.48f + 0.34f * streak + 0.18f * ripple) * vFade;
                px[(y * 64) + x] = new Color(1f, 0.97f, 0.86f, Mathf.Clamp01(a));
            }
        }

        tex.SetPixels(px);
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return tex;
    }

    private static Material CreateGoldenTranslucentCoreMaterial(Texture2D tex)
    {
        // Each property is set only if the chosen shader has it, because the fallback shaders
        // expose different sets.
        Shader sh =
            Shader.Find("Universal Render Pipeline/Particles/Unlit")
            ?? Shader.Find("Universal Render Pipeline/Unlit")
            ?? Shader.Find("Sprites/Default");

        Material mat = new Material(sh);
        if (mat.HasProperty("_BaseMap"))
        {
            mat.SetTexture("_BaseMap", tex);
        }
        if (mat.HasProperty("_MainTex"))
        {
            mat.SetTexture("_MainTex", tex);
        }
        if (mat.HasProperty("_Surface"))
        {
            // Transparent surface with standard alpha blending. Depth writes are off so the
            // see-through core does not hide the aura and motes behind it.
            mat.SetFloat("_Surface", 1f);
        }
        if (mat.HasProperty("_Blend"))
        {
            mat.SetFloat("_Blend", 0f);
        }
        if (mat.HasProperty("_SrcBlend"))
        {
            mat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        }
        if (mat.HasProperty("_DstBlend"))
        {
            mat.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        }
        if (mat.HasProperty("_ZWrite"))
        {
            mat.SetFloat("_ZWrite", 0f);
        }
        if (mat.HasProperty("_Cull"))
        {
            mat.SetFloat("_Cull", (float)CullMode.Back);
        }
        if (mat.HasProperty("_AlphaClip"))
        {
            mat.SetFloat("_AlphaClip", 0f);
        }

        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.DisableKeyword("_ALPHATEST_ON");
        mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        mat.SetOverrideTag("RenderType", "Transparent");
        // Queue 3000 is the start of the transparent range. The aura at 3002 and the halo at 3003
        // are drawn after it.
        mat.renderQueue = 3000;
        ShaderHelper.ApplyColor(mat, new Color(0.98f, 0.76f, 0.22f, 0.25f));
        return mat;
    }

    private static Material CreateGoldenAdditiveAuraMaterial(Texture2D tex)
    {
        Shader sh =
            Shader.Find("Universal Render Pipeline/Particles/Unlit")
            ?? Shader.Find("Universal Render Pipeline/Unlit")
            ?? Shader.Find("Particles/Standard Unlit")
            ?? Shader.Find("Sprites/Default");

        Material mat = new Material(sh);
        if (mat.HasProperty("_BaseMap"))
        {
            mat.SetTexture("_BaseMap", tex);
        }
        if (mat.HasProperty("_MainTex"))
        {
            mat.SetTexture("_MainTex", tex);
        }
        if (mat.HasProperty("_Surface"))
        {
            mat.SetFloat("_Surface", 1f);
        }
        if (mat.HasProperty("_Blend"))
        {
            // Value 2 selects the additive option in URP's blend enum. Destination factor One adds
            // the aura's light on top of what is behind it.
            mat.SetFloat("_Blend", 2f);
        }
        if (mat.HasProperty("_SrcBlend"))
        {
            mat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        }
        if (mat.HasProperty("_DstBlend"))
        {
            mat.SetFloat("_DstBlend", (float)BlendMode.One);
        }
        if (mat.HasProperty("_ZWrite"))
        {
            mat.SetFloat("_ZWrite", 0f);
        }
        if (mat.HasProperty("_Cull"))
        {
            mat.SetFloat("_Cull", (float)CullMode.Back);
        }

        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.SetOverrideTag("RenderType", "Transparent");
        mat.renderQueue = 3002;
        ShaderHelper.ApplyColor(mat, new Color(1f, 0.86f, 0.44f, 0.08f));
        return mat;
    }

    /// <summary>
    /// The halo is built only on the native-mesh path, where no top fade hides the open wrist. The
    /// motes are always built.
    /// </summary>
    private void BuildCuffHaloAndMotes(Transform pivot, float cuffHeight, bool hasTopFade)
    {
        if (!hasTopFade)
        {
            GameObject haloDisc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            haloDisc.name = "SpiritCuffHalo";
            haloDisc.transform.SetParent(pivot, false);
            // The halo sits at 96% of the cuff height and is tilted 18°. It is a cylinder
            // flattened to a disc 0.145 across and 0.008 thick, and UpdateVisual later resizes it
            // with the same thickness.
            haloDisc.transform.localPosition = new Vector3(0f, cuffHeight * 0.96f, 0.10f);
            haloDisc.transform.localRotation = Quaternion.Euler(18f, 0f, 0f);
            haloDisc.transform.localScale = new Vector3(0.145f, 0.008f, 0.145f);
            ShaderHelper.StripAllColliders(haloDisc);

            Shader shHalo = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                           ?? Shader.Find("Universal Render Pipeline/Unlit")
                           ?? Shader.Find("Sprites/Default");
            _cuffGlowMat = new Material(shHalo);
            if (_cuffGlowMat.HasProperty("_Surface"))
            {
                _cuffGlowMat.SetFloat("_Surface", 1f);
            }
            if (_cuffGlowMat.HasProperty("_SrcBlend"))
            {
                _cuffGlowMat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            }
            if (_cuffGlowMat.HasProperty("_DstBlend"))
            {
                _cuffGlowMat.SetFloat("_DstBlend", (float)BlendMode.One);
            }
            if (_cuffGlowMat.HasProperty("_ZWrite"))
            {
                _cuffGlowMat.SetFloat("_ZWrite", 0f);
            }
            _cuffGlowMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _cuffGlowMat.renderQueue = 3003;
            ShaderHelper.ApplyColor(_cuffGlowMat, new Color(1f, 0.92f, 0.56f, 0.40f));

            Renderer haloRen = haloDisc.GetComponent<Renderer>();
            if (haloRen != null)
            {
                haloRen.sharedMaterial = _cuffGlowMat;
                haloRen.shadowCastingMode = ShadowCastingMode.Off;
                haloRen.receiveShadows = false;
            }
            _cuffHaloTf = haloDisc.transform;
        }

        GameObject motesGo = new GameObject("GoldenSpiritMotes");
        motesGo.transform.SetParent(pivot, false);
        motesGo.transform.localPosition = new Vector3(0f, cuffHeight * 0.55f, 0.06f);

        _spiritMotes = motesGo.AddComponent<ParticleSystem>();
        var main = _spiritMotes.main;
        main.loop = true;
        main.playOnAwake = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.65f, 1.35f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.12f, 0.42f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.058f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1.0f, 0.95f, 0.68f, 0.85f),
            new Color(1.0f, 0.74f, 0.24f, 0.65f));
        main.gravityModifier = -0.06f;
        // World space makes motes already released stay behind as the hand moves. The small
        // negative gravity makes them drift slowly upward.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 36;

        var emission = _spiritMotes.emission;
        emission.enabled = true;
        emission.rateOverTime = 16f;

        var shape = _spiritMotes.shape;
        // A zero-angle cone acts as a cylinder of radius 0.14 and length 0.9 of the cuff height
        // (about 0.298). Rotating it -90° about X points its length up +Y.
        shape.shapeType = ParticleSystemShapeType.ConeVolume;
        shape.angle = 0f;
        shape.radius = 0.14f;
        shape.length = cuffHeight * 0.9f;
        shape.rotation = new Vector3(-90f, 0f, 0f);

        var sol = _spiritMotes.sizeOverLifetime;
        sol.enabled = true;
        // Each mote grows from 20% to full size by a quarter of its life, then shrinks to nothing.
        sol.size = new ParticleSystem.MinMaxCurve(
            1f,
            new AnimationCurve(
                new Keyframe(0f, 0.2f),
                new Keyframe(0.25f, 1f),
                new Keyframe(1f, 0f)));

        var psRen = _spiritMotes.GetComponent<ParticleSystemRenderer>();
        if (psRen != null)
        {
            Shader shParticle = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                               ?? Shader.Find("Particles/Standard Unlit")
                               ?? Shader.Find("Sprites/Default");
            if (shParticle != null)
            {
                _motesMat = new Material(shParticle);
                if (_motesMat.HasProperty("_Surface"))
                {
                    _motesMat.SetFloat("_Surface", 1f);
                }
                if (_motesMat.HasProperty("_SrcBlend"))
                {
                    _motesMat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                }
                if (_motesMat.HasProperty("_DstBlend"))
                {
                    _motesMat.SetFloat("_DstBlend", (float)BlendMode.One);
                }
                if (_motesMat.HasProperty("_ZWrite"))
                {
                    _motesMat.SetFloat("_ZWrite", 0f);
                }
                _motesMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                ShaderHelper.ApplyColor(_motesMat, new Color(1f, 0.90f, 0.48f, 0.90f));
                psRen.sharedMaterial = _motesMat;
            }

            psRen.shadowCastingMode = ShadowCastingMode.Off;
            psRen.receiveShadows = false;
        }
    }

    /// <summary>
    /// Returns without change for a null root or a layer outside Unity's 0 to 31 range; otherwise
    /// sets the layer depth-first on every descendant.
    /// </summary>
    private static void ApplyLayerRecursive(Transform root, int layer)
    {
        if (root == null || layer < 0 || layer > 31)
        {
            return;
        }
        root.gameObject.layer = layer;
        for (int i = 0; i < root.childCount; i++)
        {
            ApplyLayerRecursive(root.GetChild(i), layer);
        }
    }

    /// <summary>
    /// Can be called at any time and more than once. References are cleared first so the update
    /// methods stop at once. Destroying the root removes the whole hierarchy, while meshes,
    /// textures and materials are separate assets that must each be destroyed explicitly.
    /// </summary>
    public void Dispose()
    {
        _built = false;
        _handPivot = null;
        _cuffHaloTf = null;
        _spiritMotes = null;

        if (_rootGo != null)
        {
            UnityEngine.Object.Destroy(_rootGo);
            _rootGo = null;
        }

        if (_clonedCoreMesh != null)
        {
            UnityEngine.Object.Destroy(_clonedCoreMesh);
            _clonedCoreMesh = null;
        }
        if (_clonedAuraMesh != null)
        {
            UnityEngine.Object.Destroy(_clonedAuraMesh);
            _clonedAuraMesh = null;
        }
        if (_coreGradTex != null)
        {
            UnityEngine.Object.Destroy(_coreGradTex);
            _coreGradTex = null;
        }
        if (_auraFlowTex != null)
        {
            UnityEngine.Object.Destroy(_auraFlowTex);
            _auraFlowTex = null;
        }
        if (_coreMat != null)
        {
            UnityEngine.Object.Destroy(_coreMat);
            _coreMat = null;
        }
        if (_auraMat != null)
        {
            UnityEngine.Object.Destroy(_auraMat);
            _auraMat = null;
        }
        if (_cuffGlowMat != null)
        {
            UnityEngine.Object.Destroy(_cuffGlowMat);
            _cuffGlowMat = null;
        }
        if (_motesMat != null)
        {
            UnityEngine.Object.Destroy(_motesMat);
            _motesMat = null;
        }
    }
}
