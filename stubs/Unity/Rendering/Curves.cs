// Stand-in for UnityEngine's AnimationCurve, Keyframe and Gradient (the engine is not available here): curves
// evaluate as cubic Hermite segments between keys, gradients blend their colour and alpha keys linearly.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keys are sorted by time when a curve is built and when a gradient's keys are set; times
    /// outside the keys clamp to the end values, and a gradient looks up colour and alpha in
    /// separate lists before joining them.
    /// </summary>
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }
    }

    public class AnimationCurve
    {
        readonly List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys != null) m_Keys.AddRange(keys);
            m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
        }

        /// <summary>
        /// A read-only copy here, while Unity's keys property can also be assigned.
        /// </summary>
        public Keyframe[] keys => m_Keys.ToArray();

        public int length => m_Keys.Count;

        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            Keyframe last = m_Keys[m_Keys.Count - 1];
            if (time >= last.time) return last.value;
            for (int i = 0; i < m_Keys.Count - 1; i++)
            {
                Keyframe a = m_Keys[i], b = m_Keys[i + 1];
                if (time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
                return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * a.outTangent * dt
                     + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * b.inTangent * dt;
            }
            return last.value;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        GradientColorKey[] m_Colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_Colors = (GradientColorKey[])colorKeys.Clone();
            m_Alphas = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(m_Colors, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(m_Alphas, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            for (int i = 0; i < m_Colors.Length; i++)
            {
                if (i == 0 && time <= m_Colors[0].time) { c = m_Colors[0].color; break; }
                if (i == m_Colors.Length - 1) { c = m_Colors[i].color; break; }
                if (time <= m_Colors[i + 1].time)
                {
                    float span = m_Colors[i + 1].time - m_Colors[i].time;
                    c = Color.Lerp(m_Colors[i].color, m_Colors[i + 1].color, span > 0f ? (time - m_Colors[i].time) / span : 1f);
                    break;
                }
            }
            float a = 1f;
            for (int i = 0; i < m_Alphas.Length; i++)
            {
                if (i == 0 && time <= m_Alphas[0].time) { a = m_Alphas[0].alpha; break; }
                if (i == m_Alphas.Length - 1) { a = m_Alphas[i].alpha; break; }
                if (time <= m_Alphas[i + 1].time)
                {
                    float span = m_Alphas[i + 1].time - m_Alphas[i].time;
                    float t = span > 0f ? (time - m_Alphas[i].time) / span : 1f;
                    a = m_Alphas[i].alpha + (m_Alphas[i + 1].alpha - m_Alphas[i].alpha) * t;
                    break;
                }
            }
            c.a = a;
            return c;
        }
    }
}
