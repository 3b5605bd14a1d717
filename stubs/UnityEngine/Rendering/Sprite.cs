// Stand-in for UnityEngine.Sprite / TextAsset (Unity assets): plain data holders.
using System.Text;

namespace UnityEngine
{
    public sealed partial class Sprite : Object
    {
        [field: SerializeField] public Texture2D texture { get; private set; }
        [field: SerializeField] public Rect rect { get; private set; }
        [field: SerializeField] public Vector2 pivot { get; private set; }
        [field: SerializeField] public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        // pivot is normalized (0..1) as in Unity; Sprite.pivot reads back in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                name = texture != null ? texture.name : string.Empty
            };
        }
    }

    public partial class TextAsset : Object
    {
        [SerializeField] private byte[] _bytes;

        public TextAsset() : this(string.Empty)
        {
        }

        public TextAsset(string text)
        {
            _bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        public string text => Encoding.UTF8.GetString(_bytes);
        public override string ToString() => text;
    }
}
