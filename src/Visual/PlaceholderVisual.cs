/*
 * Builds a small companion figure out of Unity primitive meshes under a given parent, then
 * animates and recolors it. Build disposes any earlier figure, creates body, accent and eye
 * materials through ShaderHelper and attaches a sphere body with capsule fins, a crown dot and two
 * eyes. While the root exists, Tick drives breathing, fin flapping and a velocity-based tilt each
 * frame. SetBaseColor and SetExpression share the stored base color and last expression key, and
 * both route through ApplyPalette, which rewrites the shared body and accent materials. Dispose
 * destroys the root and all three materials.
 */
using BepInEx.Logging;
using UnityEngine;

namespace PeakCompanion.Visual
{
    /// <summary>
    /// Build-free fallback companion.
    /// </summary>
    public sealed class PlaceholderVisual : ICompanionVisual
    {
        /// <summary>
        /// Passed to ShaderHelper whenever a material is created.
        /// </summary>
        private readonly ManualLogSource _log;

        /// <summary>
        /// IsBuilt and Root are derived from this, and Tick does nothing while it is null.
        /// </summary>
        private GameObject _root;
        private Transform _bodyTransform;
        private Transform _leftFin;
        private Transform _rightFin;
        private Material _bodyMat;
        private Material _accentMat;
        private Material _eyeMat;

        /// <summary>
        /// Accumulated animation seconds; Dispose does not reset it, so a rebuilt figure continues
        /// the same breathing and flapping phase.
        /// </summary>
        private float _animTime;
        private float _baseScale = 0.38f;
        private Color _baseBodyColor = new Color(0.55f, 0.84f, 0.98f, 1f);
        /// <summary>
        /// Build reads these target colors, so a palette chosen before Build carries over into the
        /// new materials.
        /// </summary>
        private Color _targetBodyColor = new Color(0.55f, 0.84f, 0.98f, 1f);
        private Color _targetAccentColor = new Color(0.98f, 0.88f, 0.52f, 1f);
        /// <summary>
        /// Already normalized, so it can be replayed by SetBaseColor without trimming again.
        /// </summary>
        private string _lastExpression = "neutral";

        public PlaceholderVisual(ManualLogSource log)
        {
            _log = log;
        }

        public string ModeId => "placeholder";

        public bool IsBuilt => _root != null;

        public Transform Root => _root != null ? _root.transform : null;

        public Color BaseBodyColor => _baseBodyColor;

        public bool Build(Transform parent, float scale)
        {
            // Tears down any previous root and materials so repeated Build calls replace the
            // figure rather than stacking copies.
            Dispose();

            // For example, 2 becomes 1.5 and 0.1 becomes 0.15.
            _baseScale = Mathf.Clamp(scale, 0.15f, 1.5f);
            _root = new GameObject("PlaceholderVisual");
            _root.transform.SetParent(parent, false);
            _root.transform.localPosition = Vector3.zero;
            _root.transform.localRotation = Quaternion.identity;
            _root.transform.localScale = Vector3.one * _baseScale;

            _bodyMat = ShaderHelper.CreateOpaqueMaterial(
                _targetBodyColor,
                new Color(0.14f, 0.28f, 0.38f, 1f),
                _log);
            _accentMat = ShaderHelper.CreateOpaqueMaterial(
                _targetAccentColor,
                new Color(0.25f, 0.2f, 0.08f, 1f),
                _log);
            _eyeMat = ShaderHelper.CreateOpaqueMaterial(
                new Color(0.1f, 0.12f, 0.18f, 1f),
                null,
                _log);

            // This body scale is the rest shape that Tick oscillates around.
            var bodyGo = CreatePart(PrimitiveType.Sphere, "Body", _root.transform, Vector3.zero, new Vector3(1f, 0.86f, 0.95f), _bodyMat);
            _bodyTransform = bodyGo.transform;

            // Fins are children of the body, so they follow its breathing scale and tilt; the ±55
            // degree rest angles are the bases Tick adds flapping to.
            var finLeftGo = CreatePart(PrimitiveType.Capsule, "LeftAccent", bodyGo.transform, new Vector3(-0.52f, 0.02f, -0.02f), new Vector3(0.24f, 0.22f, 0.24f), _accentMat);
            finLeftGo.transform.localRotation = Quaternion.Euler(0f, 0f, 55f);
            _leftFin = finLeftGo.transform;

            var finRightGo = CreatePart(PrimitiveType.Capsule, "RightAccent", bodyGo.transform, new Vector3(0.52f, 0.02f, -0.02f), new Vector3(0.24f, 0.22f, 0.24f), _accentMat);
            finRightGo.transform.localRotation = Quaternion.Euler(0f, 0f, -55f);
            _rightFin = finRightGo.transform;

            CreatePart(PrimitiveType.Sphere, "CrownDot", bodyGo.transform, new Vector3(0f, 0.56f, 0.05f), new Vector3(0.22f, 0.22f, 0.22f), _accentMat);
            CreatePart(PrimitiveType.Sphere, "EyeLeft", bodyGo.transform, new Vector3(-0.19f, 0.1f, 0.44f), new Vector3(0.14f, 0.18f, 0.1f), _eyeMat);
            CreatePart(PrimitiveType.Sphere, "EyeRight", bodyGo.transform, new Vector3(0.19f, 0.1f, 0.44f), new Vector3(0.14f, 0.18f, 0.1f), _eyeMat);

            ShaderHelper.StripAllColliders(_root);

            // There is no failure path, so the result is always true.
            return true;
        }

        public void Tick(float deltaTime, Vector3 velocity, Camera mainCamera)
        {
            // Makes Tick a no-op before Build and after Dispose.
            if (_root == null || _bodyTransform == null)
                return;

            _animTime += deltaTime;

            // Breathe swings ±0.04 about every 2.4 seconds; height grows while width and depth
            // shrink by half as much, so 0.04 gives (0.98, 0.90, 0.93).
            var breathe = Mathf.Sin(_animTime * 2.6f) * 0.04f;
            _bodyTransform.localScale = new Vector3(1f - breathe * 0.5f, 0.86f + breathe, 0.95f - breathe * 0.5f);

            // The flap is ±10 degrees, applied with opposite signs so the fins move as a mirrored
            // pair.
            var finFlap = Mathf.Sin(_animTime * 4.2f) * 10f;
            if (_leftFin != null)
                _leftFin.localRotation = Quaternion.Euler(0f, 0f, 55f + finFlap);
            if (_rightFin != null)
                _rightFin.localRotation = Quaternion.Euler(0f, 0f, -55f - finFlap);

            // Expressing velocity in the parent's space makes the tilt relative to the direction
            // the parent faces.
            var localVel = _root.transform.parent != null
                ? _root.transform.parent.InverseTransformDirection(velocity)
                : velocity;
            // Forward speed 2 gives 10 degrees of pitch and 5 clamps to 18; a sideways speed of 3
            // gives -18 degrees of roll, within the ±22 limit.
            var targetPitch = Mathf.Clamp(localVel.z * 5f, -18f, 18f);
            var targetRoll = Mathf.Clamp(-localVel.x * 6f, -22f, 22f);
            var targetRot = Quaternion.Euler(targetPitch, 0f, targetRoll);
            // At 60 frames per second the blend factor is about 0.13 per frame; Clamp01 stops a
            // long frame from pushing the factor past 1.
            _bodyTransform.localRotation = Quaternion.Slerp(
                _bodyTransform.localRotation,
                targetRot,
                Mathf.Clamp01(deltaTime * 8f));
        }

        public void SetBaseColor(Color color)
        {
            // Alpha is forced to 1 so the opaque materials never get a translucent color.
            color.a = 1f;
            _baseBodyColor = color;
            ApplyPalette(_lastExpression);
        }

        public void SetExpression(string expression)
        {
            // Null or blank input falls back to neutral, and " Happy " becomes "happy".
            _lastExpression = string.IsNullOrWhiteSpace(expression)
                ? "neutral"
                : expression.Trim().ToLowerInvariant();

            ApplyPalette(_lastExpression);
        }

        private void ApplyPalette(string key)
        {
            // The body target is reset from the base on every call so tints do not compound, and
            // scout or thinking keep the plain base body.
            _targetBodyColor = _baseBodyColor;

            switch (key)
            {
                case "happy":
                case "cheer":
                case "excited":
                    _targetBodyColor = Color.Lerp(_baseBodyColor, Color.white, 0.12f);
                    _targetAccentColor = new Color(1.0f, 0.86f, 0.36f, 1f);
                    break;

                case "worried":
                case "nervous":
                case "warn":
                    _targetBodyColor = Color.Lerp(_baseBodyColor, new Color(0.45f, 0.52f, 0.72f, 1f), 0.18f);
                    _targetAccentColor = new Color(1f, 0.5f, 0.4f, 1f);
                    break;

                case "scout":
                case "thinking":
                    _targetAccentColor = new Color(0.76f, 0.68f, 1f, 1f);
                    break;

                case "surprised":
                    _targetBodyColor = Color.Lerp(_baseBodyColor, Color.white, 0.16f);
                    _targetAccentColor = new Color(1f, 0.64f, 0.82f, 1f);
                    break;

                case "angry":
                case "annoyed":
                case "mad":
                    _targetBodyColor = Color.Lerp(_baseBodyColor, new Color(1f, 0.36f, 0.28f, 1f), 0.24f);
                    _targetAccentColor = new Color(1f, 0.28f, 0.22f, 1f);
                    break;

                // Neutral and any unrecognized key take an accent derived from the base color.
                default:
                    _targetAccentColor = ComputeHarmoniousAccent(_baseBodyColor);
                    break;
            }

            ShaderHelper.ApplyColor(_bodyMat, _targetBodyColor);
            // Emission is set to 24% of the surface color, and only when the shader exposes that
            // property.
            if (_bodyMat != null && _bodyMat.HasProperty("_EmissionColor"))
                _bodyMat.SetColor("_EmissionColor", _targetBodyColor * 0.24f);

            ShaderHelper.ApplyColor(_accentMat, _targetAccentColor);
            if (_accentMat != null && _accentMat.HasProperty("_EmissionColor"))
                _accentMat.SetColor("_EmissionColor", _targetAccentColor * 0.24f);
        }

        private static Color ComputeHarmoniousAccent(Color body)
        {
            Color.RGBToHSV(body, out var h, out var s, out var v);
            // The default body (0.55, 0.84, 0.98) has hue about 0.554, saturation 0.44 and value
            // 0.98, giving accent hue 0.674, saturation 0.485 and value 0.98.
            var accentHue = (h + 0.12f) % 1f;
            var accentSat = Mathf.Clamp(s * 0.65f + 0.20f, 0.25f, 0.78f);
            // The value is held between 0.88 and 1, so a dark body still gets a bright accent.
            var accentValue = Mathf.Clamp(Mathf.Max(v, 0.88f), 0.82f, 1f);
            var accent = Color.HSVToRGB(accentHue, accentSat, accentValue);
            accent.a = 1f;
            return accent;
        }

        /// <summary>
        /// Each reference is nulled after destruction, so repeated calls do nothing more and
        /// IsBuilt reads false.
        /// </summary>
        public void Dispose()
        {
            if (_root != null)
            {
                Object.Destroy(_root);
                _root = null;
            }
            if (_bodyMat != null)
            {
                Object.Destroy(_bodyMat);
                _bodyMat = null;
            }
            if (_accentMat != null)
            {
                Object.Destroy(_accentMat);
                _accentMat = null;
            }
            if (_eyeMat != null)
            {
                Object.Destroy(_eyeMat);
                _eyeMat = null;
            }
        }

        /// <summary>
        /// Creates one primitive under the given parent at the given local position and scale,
        /// removes its own collider and gives it the shared material with shadows off.
        /// </summary>
        private static GameObject CreatePart(
            PrimitiveType primitive,
            string name,
            Transform parent,
            Vector3 localPos,
            Vector3 localScale,
            Material mat)
        {
            var go = GameObject.CreatePrimitive(primitive);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;

            var col = go.GetComponent<Collider>();
            if (col != null)
                Object.Destroy(col);

            var renderer = go.GetComponent<Renderer>();
            if (renderer != null && mat != null)
            {
                // Several parts share one material instance, so each color change in ApplyPalette
                // reaches all of them.
                renderer.sharedMaterial = mat;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            return go;
        }
    }
}
