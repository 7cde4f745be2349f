/*
 * Clones the ping prefab from the local character's PointPinger into a hidden object that persists
 * across scene loads, and shows it as a pulsing marker on a surface point. Creation is lazy and is
 * retried by ShowAt, Tick and EmitArrivalBurst, so calls made before the local character exists do
 * nothing visible until it appears. ShowAt stores the point and normal, Tick advances the
 * animation clock and repositions the clone each frame while active, and Hide deactivates it.
 * OnDestroy frees both the clone and its copied material.
 */
using System;
using UnityEngine;

namespace PeakCompanion.Visual;

/// <summary>
/// Native Peak world ping beacon. Instantiates the game's own ping mesh/ring from the
/// local character's PointPinger prefab.
/// </summary>
public sealed class GuideBeaconVfx : MonoBehaviour
{
    private GameObject? _beaconGo;
    private MeshRenderer? _pingMeshRenderer;
    private SpriteRenderer? _pingRingRenderer;
    private Material? _pingMaterial;
    private SFX_Instance? _pingSound;

    private bool _active;
    private float _animTime;
    /// <summary>
    /// Fallback sizes, replaced only when the prefab's PointPing carries values above small
    /// thresholds.
    /// </summary>
    private Vector2 _minMaxScale = new(0.35f, 1.35f);
    private float _sizeOfFrustum = 0.045f;
    private Vector3 _surfacePos;
    private Vector3 _surfaceNormal = Vector3.up;

    public bool IsActive => _active;

    public void Initialize()
    {
        TryEnsureNativeBeacon();
    }

    /// <summary>
    /// Caches nothing on failure: a missing character, pointer or prefab, or any exception, returns
    /// false so the next caller tries again.
    /// </summary>
    private bool TryEnsureNativeBeacon()
    {
        if (_beaconGo != null)
            return true;
        try
        {
            var localChar = Character.localCharacter;
            var pointer = localChar != null
                ? (localChar.GetComponent<PointPinger>() ?? localChar.GetComponentInChildren<PointPinger>(true))
                : null;
            var prefab = pointer != null ? pointer.pointPrefab : null;
            if (prefab == null)
                return false;

            var go = UnityEngine.Object.Instantiate(prefab);
            go.name = "PeakCompanion_NativePointBeacon";
            UnityEngine.Object.DontDestroyOnLoad(go);

            var ping = go.GetComponent<PointPing>();
            if (ping != null)
            {
                _pingMeshRenderer = ping.renderer;
                _pingRingRenderer = ping.ringRenderer;
                _pingSound = ping.pingSound;
                if (ping.minMaxScale.y > 0.01f)
                    _minMaxScale = ping.minMaxScale;
                if (ping.sizeOfFrustum > 0.001f)
                    _sizeOfFrustum = ping.sizeOfFrustum;
                // Removed right after its references and sizes are copied, so from here on only
                // this class moves, scales and colours the clone.
                UnityEngine.Object.DestroyImmediate(ping);
            }
            // Fallback searches include inactive children.
            if (_pingMeshRenderer == null)
                _pingMeshRenderer = go.GetComponentInChildren<MeshRenderer>(true);
            if (_pingRingRenderer == null)
                _pingRingRenderer = go.GetComponentInChildren<SpriteRenderer>(true);

            if (_pingMeshRenderer != null && localChar.refs != null &&
                localChar.refs.mainRenderer != null && localChar.refs.mainRenderer.sharedMaterial != null)
            {
                // A private copy, so setting _Ping does not alter the character's shared material;
                // OnDestroy destroys this copy.
                _pingMaterial = UnityEngine.Object.Instantiate(localChar.refs.mainRenderer.sharedMaterial);
                var pingProp = Shader.PropertyToID("_Ping");
                if (_pingMaterial.HasProperty(pingProp))
                    _pingMaterial.SetFloat(pingProp, 1f);
                _pingMeshRenderer.material = _pingMaterial;
            }

            ShaderHelper.StripAllColliders(go);
            // Stays inactive until ShowAt or Tick turns it on.
            go.SetActive(false);
            _beaconGo = go;
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ------------------------------------------------------------------ //
    // Public API
    // ------------------------------------------------------------------ //

    public void ShowAt(Vector3 surfacePos, Vector3 surfaceNormal)
    {
        _surfacePos = surfacePos;
        // A near-zero normal falls back to world up so the rotation always has a direction.
        _surfaceNormal = surfaceNormal.sqrMagnitude > 0.001f ? surfaceNormal.normalized : Vector3.up;
        _active = true;
        _animTime = 0f;

        // State is stored before this check, so if creation fails now, Tick still shows the beacon
        // once it succeeds.
        if (!TryEnsureNativeBeacon() || _beaconGo == null)
            return;
        PositionBeaconTransform(arrived: false);
        if (!_beaconGo.activeSelf)
            _beaconGo.SetActive(true);
    }

    public void Hide()
    {
        _active = false;
        if (_beaconGo != null && _beaconGo.activeSelf)
            _beaconGo.SetActive(false);
    }

    /// <summary>No-op in native-ping mode. Kept so existing callers compile unchanged.</summary>
    public void EmitFlightTrail(Vector3 worldPos, int count = 2)
    {
    }

    public void EmitArrivalBurst(Vector3 surfacePos)
    {
        _surfacePos = surfacePos;
        if (!TryEnsureNativeBeacon())
            return;
        try
        {
            // Plays at the given point even while the beacon is hidden.
            _pingSound?.Play(surfacePos);
        }
        catch
        {
            // PointPinger sound is cosmetic.
        }
    }

    public void Tick(float dt, bool arrived)
    {
        if (!_active)
            return;
        if (_beaconGo == null && !TryEnsureNativeBeacon())
            return;
        if (!_beaconGo!.activeSelf)
            _beaconGo.SetActive(true);

        // Clamping means a long frame stall advances the pulse by at most 0.1 s, and a zero or
        // negative dt still moves it forward.
        _animTime += Mathf.Clamp(dt, 0.0001f, 0.1f);
        PositionBeaconTransform(arrived);
    }

    private void PositionBeaconTransform(bool arrived)
    {
        if (_beaconGo == null)
            return;

        // Raised 0.04 units along the normal, off the surface.
        _beaconGo.transform.position = _surfacePos + _surfaceNormal * 0.04f;
        var cam = Camera.main;
        var scale = 0.72f;
        if (cam != null)
        {
            var distance = Vector3.Distance(cam.transform.position, _surfacePos);
            // Frustum height at distance d is 2·d·tan(fov/2). For d = 10 and fov = 60, that gives
            // 11.55 × 0.045 ≈ 0.52, inside [0.35, 1.35], so on-screen size stays roughly constant
            // until the clamp bites. With no main camera the scale stays 0.72.
            scale = Mathf.Clamp(2f * distance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * _sizeOfFrustum, _minMaxScale.x, _minMaxScale.y);
        }
        // ±5% at 2.2 rad/s normally, and ±10% at 3.6 rad/s once arrived.
        var pulse = 1f + Mathf.Sin(_animTime * (arrived ? 3.6f : 2.2f)) * (arrived ? 0.1f : 0.05f);
        _beaconGo.transform.localScale = Vector3.one * (scale * pulse);

        // The forward axis points into the surface, opposite the normal.
        var toCam = -_surfaceNormal;
        if (toCam.sqrMagnitude < 0.001f)
            toCam = Vector3.down;
        // Within about 23° of vertical, world up is nearly parallel to the look direction, so
        // forward is used as the up hint instead.
        var up = Mathf.Abs(Vector3.Dot(toCam.normalized, Vector3.up)) > 0.92f ? Vector3.forward : Vector3.up;
        _beaconGo.transform.rotation = Quaternion.LookRotation(toCam.normalized, up);
        if (_pingRingRenderer != null)
        {
            // The colour swings between warm yellow and cyan, with a period of π seconds.
            var ringColor = Color.Lerp(new Color(1f, 0.88f, 0.46f, 0.92f), new Color(0.55f, 0.94f, 1f, 0.92f), 0.5f + 0.5f * Mathf.Sin(_animTime * 2f));
            _pingRingRenderer.color = ringColor;
        }
    }

    private void OnDestroy()
    {
        if (_pingMaterial != null)
        {
            Destroy(_pingMaterial);
            _pingMaterial = null;
        }

        if (_beaconGo != null)
        {
            Destroy(_beaconGo);
            _beaconGo = null;
        }
        _pingMeshRenderer = null;
        _pingRingRenderer = null;
        _pingSound = null;
    }
}
