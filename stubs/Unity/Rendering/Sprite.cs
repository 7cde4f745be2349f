// Stand-in for UnityEngine's Sprite (the engine is not available here): a plain holder of its texture, rect,
// pivot, pixels-per-unit and border (nothing here reads more than the texture).
namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        Rect m_Rect;
        Vector2 m_Pivot;
        float m_PixelsPerUnit;
        Vector4 m_Border;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture,
                m_Rect = rect,
                // The engine keeps the pivot in pixels; the argument is normalised to the rect.
                m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                m_PixelsPerUnit = pixelsPerUnit,
                m_Border = border
            };
        }
    }
}
