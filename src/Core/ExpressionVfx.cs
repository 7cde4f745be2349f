using UnityEngine;

namespace PeakCompanion.Core
{
    /// <summary>
    /// 伴侣身边的小粒子效果：表情切换时的一小簇粒子，贴贴时的冷暖脉冲与回气波纹。
    /// Sits on the "VisualAnchor" child. One burst system does all of it: emission stays off and
    /// each effect sets colour, speed and size, then emits a counted burst in world space, so the
    /// particles stay where they were born while the companion moves on.
    /// </summary>
    public sealed class ExpressionVfx : MonoBehaviour
    {
        /// <summary>Bursts closer together than this are dropped unless forced.</summary>
        private const float MinExpressionBurstIntervalSec = 0.25f;

        private ParticleSystem? _burst;
        private Material? _burstMat;
        private float _lastExpressionBurstAt = -99f;

        public void Initialize()
        {
            if (_burst != null)
                return;

            var go = new GameObject("ExpressionVfx");
            go.transform.SetParent(transform, false);
            // A little above the pivot, around the companion's face.
            go.transform.localPosition = new Vector3(0f, 0.12f, 0f);

            _burst = go.AddComponent<ParticleSystem>();
            var main = _burst.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.06f);
            main.gravityModifier = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 64;
            var emission = _burst.emission;
            // Particles come only from Emit in EmitBurst.
            emission.enabled = false;
            var shape = _burst.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.16f;

            var psRenderer = go.GetComponent<ParticleSystemRenderer>();
            if (psRenderer != null)
            {
                psRenderer.renderMode = ParticleSystemRenderMode.Billboard;
                Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                if (sh == null)
                    sh = Shader.Find("Sprites/Default");
                if (sh != null)
                {
                    // The material is this component's own; OnDestroy destroys it.
                    _burstMat = new Material(sh);
                    if (_burstMat.HasProperty("_BaseColor")) _burstMat.SetColor("_BaseColor", Color.white);
                    if (_burstMat.HasProperty("_Color")) _burstMat.SetColor("_Color", Color.white);
                    psRenderer.sharedMaterial = _burstMat;
                }
            }
        }

        /// <summary>
        /// Plays the burst that goes with an expression. Neutral and unknown names play nothing.
        /// Without force, a burst within 0.25 s of the previous one is skipped.
        /// </summary>
        public void PlayForExpression(string expr, bool force)
        {
            if (_burst == null)
                return;
            if (!force && Time.unscaledTime - _lastExpressionBurstAt < MinExpressionBurstIntervalSec)
                return;

            string key = string.IsNullOrWhiteSpace(expr) ? "neutral" : expr.Trim().ToLowerInvariant();
            switch (key)
            {
                case "happy":
                case "cheer":
                    // Warm golden sparkles drifting up.
                    EmitBurst(new Color(1f, 0.86f, 0.36f, 0.95f), new Color(1f, 0.97f, 0.72f, 0.95f), 10, 0.35f, 0.8f, 0.025f, 0.05f, -0.08f, 0.18f);
                    break;
                case "excited":
                    EmitBurst(new Color(1f, 0.78f, 0.3f, 0.95f), new Color(1f, 0.6f, 0.82f, 0.95f), 16, 0.6f, 1.3f, 0.03f, 0.06f, -0.05f, 0.2f);
                    break;
                case "surprised":
                    // A quick pop outwards.
                    EmitBurst(new Color(1f, 0.64f, 0.82f, 0.95f), Color.white, 12, 0.9f, 1.6f, 0.02f, 0.045f, 0f, 0.12f);
                    break;
                case "worried":
                case "nervous":
                case "warn":
                    // A few cool drops that fall away.
                    EmitBurst(new Color(0.55f, 0.72f, 1f, 0.9f), new Color(0.8f, 0.9f, 1f, 0.9f), 5, 0.15f, 0.4f, 0.025f, 0.04f, 0.35f, 0.14f);
                    break;
                case "scout":
                case "thinking":
                    EmitBurst(new Color(0.76f, 0.68f, 1f, 0.85f), new Color(0.9f, 0.86f, 1f, 0.85f), 5, 0.1f, 0.3f, 0.02f, 0.04f, -0.04f, 0.2f);
                    break;
                case "angry":
                case "annoyed":
                case "mad":
                    EmitBurst(new Color(1f, 0.28f, 0.22f, 0.95f), new Color(1f, 0.5f, 0.3f, 0.95f), 8, 0.5f, 1.1f, 0.035f, 0.06f, -0.1f, 0.12f);
                    break;
                default:
                    return;
            }

            _lastExpressionBurstAt = Time.unscaledTime;
        }

        /// <summary>
        /// Hug comfort pulse. prefersCold means the player's cold is being eased: warm orange motes
        /// rise. Otherwise heat is being eased (or the parasol gives shade): cool blue motes sink.
        /// Enhanced (parasol glide, or a lantern shared while held) is denser and wider.
        /// </summary>
        public void PlayThermalPulse(bool prefersCold, bool enhanced)
        {
            if (_burst == null)
                return;

            int count = enhanced ? 14 : 8;
            float radius = enhanced ? 0.3f : 0.22f;
            if (prefersCold)
                EmitBurst(new Color(1f, 0.62f, 0.28f, 0.8f), new Color(1f, 0.84f, 0.5f, 0.8f), count, 0.08f, 0.25f, 0.03f, 0.06f, -0.12f, radius);
            else
                EmitBurst(new Color(0.5f, 0.82f, 1f, 0.8f), new Color(0.82f, 0.95f, 1f, 0.8f), count, 0.08f, 0.25f, 0.03f, 0.06f, 0.06f, radius);
        }

        /// <summary>Soft green ripple while the hug boosts the player's grounded stamina regen.</summary>
        public void PlayHugRegenPulse()
        {
            if (_burst == null)
                return;
            EmitBurst(new Color(0.45f, 1f, 0.55f, 0.75f), new Color(0.8f, 1f, 0.7f, 0.75f), 6, 0.1f, 0.3f, 0.025f, 0.045f, -0.1f, 0.26f);
        }

        private void EmitBurst(Color colorA, Color colorB, int count, float speedMin, float speedMax,
            float sizeMin, float sizeMax, float gravity, float radius)
        {
            if (_burst == null)
                return;
            try
            {
                var main = _burst.main;
                main.startColor = new ParticleSystem.MinMaxGradient(colorA, colorB);
                main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
                main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
                // Negative gravity makes the particles rise.
                main.gravityModifier = gravity;
                var shape = _burst.shape;
                shape.radius = radius;
                _burst.Emit(count);
            }
            catch
            {
                // The effect is cosmetic.
            }
        }

        private void OnDestroy()
        {
            if (_burstMat != null)
            {
                Destroy(_burstMat);
                _burstMat = null;
            }
        }
    }
}
